/*
 * Reflection helpers that read, write and list an object's members by name, used by Converter and
 * the Mongo setup code. Reads match the name regardless of case, while writes need the exact name.
 * The listers return public property names, either as declared or as their Mongo element names.
 * Most failures come back as the exception's message in place of a result, so a returned string
 * may be an error rather than a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UsefullStuff.Common.Methods
{
    public static class MRTools
    {
        /// <summary>
        /// Gets the property from the class
        /// </summary>
        /// <param name="ValN">Value Name from the class</param>
        /// <param name="class_ex">Class with the property</param>
        /// <returns>The value if found, the error message on failure, otherwise null</returns>
        public static object GetVal(string ValN, object class_ex)
        {
            // GetType runs before the try, so a null class_ex throws to the caller instead of
            // returning a message.
            Type type = class_ex.GetType();
            try
            {
                foreach (var item in type.GetMembers())
                {
                    // An empty or null ValN matches nothing, so the loop falls through and the
                    // method returns null.
                    if (!string.IsNullOrEmpty(ValN) && !string.IsNullOrEmpty(item.Name))
                    {
                        // Case-insensitive match: asking for "name" finds a member called Name.
                        // The first matching public member in GetMembers order decides whether the
                        // field or the property path runs.
                        if (item.Name.ToLower() == ValN.ToLower())
                        {
                            if (item.MemberType == MemberTypes.Field)
                            {
                                // These lookups are exact-case. The item.Name attempt uses the
                                // declared name of the member matched above.
                                FieldInfo field = type.GetField(ValN);
                                if (field == null)
                                    field = type.GetField(ValN.ToLower());
                                if (field == null)
                                    field = type.GetField(ValN.ToUpper());
                                if (field == null)
                                    field = type.GetField(item.Name);
                                if (field == null)
                                {
                                    // Last resort: tries successively longer prefixes of ValN,
                                    // stopping at the first prefix that finds nothing.
                                    for (int i = 1; i < ValN.Length; i++)
                                    {
                                        field = type.GetField(ValN.Substring(0, i), BindingFlags.IgnoreCase);
                                        if (field == null)
                                            break;
                                    }
                                }

                                // If every lookup failed, field is null here and the resulting
                                // exception comes back as its message from the catch below.
                                return field.GetValue(class_ex);
                            }

                            // A matching member that is neither a field nor a property, such as a
                            // method, is skipped and the search goes on.
                            if (item.MemberType == MemberTypes.Property)
                            {
                                PropertyInfo pr = type.GetProperty(ValN);
                                if (pr == null)
                                    pr = type.GetProperty(ValN.ToLower());
                                if (pr == null)
                                    pr = type.GetProperty(ValN.ToUpper());
                                if (pr == null)
                                    pr = type.GetProperty(ValN, BindingFlags.IgnoreCase);
                                if (pr == null)
                                    pr = type.GetProperty(item.Name);
                                if (pr == null)
                                {
                                    for (int i = 1; i < ValN.Length; i++)
                                    {
                                        pr = type.GetProperty(ValN.Substring(0, i), BindingFlags.IgnoreCase);
                                        if (pr == null)
                                            break;
                                    }
                                }

                                return pr.GetValue(class_ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The message is returned in place of the value, so Converter copies it onward
                // like any other value.
                return ex.Message;
            }

            // Reached when no public member matches ValN.
            return null;
        }
        /// <summary>
        /// Despite the name, lists public property names only, as declared. A null object yields an
        /// empty list, and a reflection failure yields a one-item list holding the message.
        /// </summary>
        public static List<string> GetFields(object class_ex)
        {
            if (class_ex == null)
                return new List<string>();
            Type type = class_ex.GetType();
            try
            {
                var members = type.GetProperties();
                var propT = members.Select(x => x.Name).ToList();
                return propT;
            }
            catch (Exception ex)
            {
                return new List<string> { ex.Message };
            }

        }
        /// <summary>
        /// Lists the element name each public property maps to in MongoDB. Example:
        /// [BsonElement("first_name")] FirstName gives first_name, [BsonIgnore] Age is omitted, and
        /// an unannotated Id gives Id.
        /// </summary>
        public static List<string> GetFields_MongoMod(object class_ex)
        {
            List<string> Result = new List<string>();
            Type type = class_ex.GetType();
            try
            {
                var members = type.GetProperties();
                foreach (var item in members)
                {
                    // Only the first custom attribute is inspected. A property whose first
                    // attribute is anything other than BsonElement with a string argument is left
                    // out entirely.
                    if (item.CustomAttributes.ToList().Count > 0)
                    {
                        var fo = item.CustomAttributes.FirstOrDefault();
                        if (fo != null && fo.AttributeType.Name != "BsonIgnoreAttribute")
                        {
                            var args = fo.ConstructorArguments.FirstOrDefault();
                            if (fo != null && (!string.IsNullOrEmpty(fo.AttributeType.Name) && fo.AttributeType.Name == "BsonElementAttribute" && !string.IsNullOrEmpty(args.ArgumentType.Name) && args.ArgumentType.Name == "String"))
                            {
                                Result.Add((string)args.Value);
                            }
                        }
                        continue;
                    }
                    else
                    {
                        Result.Add(item.Name);
                    }
                }
                return Result;
            }
            catch (Exception ex)
            {
                return new List<string> { ex.Message };
            }

        }
        /// <summary>
        /// Sets the property from the class
        /// </summary>
        /// <param name="ValN">Value Name from the class</param>
        /// <param name="ValueToSet">New value</param>
        /// <param name="class_ex">Class with the property</param>
        /// <returns>The value after setting, the error message on failure, otherwise null</returns>
        public static object SetVal(string ValN, object ValueToSet, object class_ex)
        {
            // As in GetVal, a null class_ex throws here rather than inside the try.
            Type type = class_ex.GetType();

            try
            {
                foreach (var item in type.GetMembers())
                {
                    // Unlike GetVal, the name must match exactly in case. A name that matches
                    // nothing returns null without setting anything.
                    if (item.Name == ValN)
                    {
                        if (item.MemberType == MemberTypes.Field)
                        {
                            FieldInfo field = type.GetField(ValN);
                            field.SetValue(class_ex, ValueToSet);
                            // The value is read back after setting, so the caller sees what the
                            // member now holds.
                            return field.GetValue(class_ex);
                        }

                        if (item.MemberType == MemberTypes.Property)
                        {
                            PropertyInfo prop = type.GetProperty(ValN);
                            // A value of the wrong type makes SetValue throw, and the catch below
                            // turns that into the returned message.
                            prop.SetValue(class_ex, ValueToSet);
                            if (ValueToSet == null)
                                prop.SetValue(class_ex, ValueToSet, null);

                            return prop.GetValue(class_ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return null;
        }
    }
}
