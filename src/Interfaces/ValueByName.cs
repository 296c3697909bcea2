/*
 * Default interface methods that let an implementing class read its own public members by name
 * through reflection, with this.GetType() giving the concrete type, not the interface. They are
 * reached only through a reference typed as ValueByName, and both turn any exception into a
 * returned string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UsefullStuff.Common.Interfaces
{
    public interface ValueByName
    {
        object GetVal(string ValN)
        {
            Type localtype = this.GetType();
            try
            {
                foreach (var memberInfo in localtype.GetMembers())
                {
                    // The match is exact and case-sensitive. A method or event with the name is
                    // passed over and the loop keeps looking, and no match at all gives null.
                    if (memberInfo.Name == ValN)
                    {
                        if (memberInfo.MemberType == MemberTypes.Field)
                        {
                            FieldInfo fi = localtype.GetField(ValN);
                            return fi.GetValue(this);
                        }
                        else if (memberInfo.MemberType == MemberTypes.Property)
                        {
                            PropertyInfo pi = localtype.GetProperty(ValN);
                            return pi.GetValue(this);
                        }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        List<string> GetFields()
        {
            //get list of names of properties in class
            Type Ctype = this.GetType();
            try
            {
                // Only public properties are listed, not fields, so GetVal can read names that
                // this list omits.
                MemberInfo[] memberInfos = Ctype.GetProperties();

                List<String> props = new List<string>(from x in memberInfos select x.Name);
                return props;
            }
            catch (Exception ex)
            {
                return new List<string>() { ex.Message };
            }

        }
    }
}
