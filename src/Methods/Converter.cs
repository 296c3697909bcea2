/*
 * Copies values between two object types by matching public property names regardless of case,
 * recursing into nested objects. The static fields of each closed Converter type are computed once
 * from throwaway instances. Every Convert call for that type pair then shares them: sorted
 * property arrays, sorted name lists and their case-insensitive intersection. Convert fills the
 * name-to-index maps on first use. Then, for each shared name, it either recurses through a
 * Converter built for the two property types or assigns the source value directly, reading and
 * writing members through MRTools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UsefullStuff.Common.Methods
{
    /// <summary>
    /// Both type arguments need parameterless constructors. The recursive call is built at run time
    /// with MakeGenericType, which throws when a nested property type lacks one, and that exception
    /// lands in the catch inside Convert.
    /// </summary>
    public class Converter<T_destination, T_source> where T_destination : new() where T_source : new()
    {
        /// <summary>
        /// These instances exist only so the static initializers below can reflect over their
        /// runtime types. Static initializers run in textual order, so these two must stay above
        /// the fields that use them.
        /// </summary>
        private static T_source _Source = new T_source();
        private static T_destination _Destination = new T_destination();
        private static List<string> CommonFieldTags = new List<string>();
        /// <summary>
        /// Keyed by lower-cased common name. Each value holds one entry mapping the property's real
        /// name to its index in the sorted name list and the matching property array. Convert fills
        /// it, and later calls reuse it.
        /// </summary>
        private static Dictionary<string, Dictionary<string, int>> SrcFlds = new Dictionary<string, Dictionary<string, int>>();
        private static Dictionary<string, Dictionary<string, int>> DstFlds = new Dictionary<string, Dictionary<string, int>>();
        /// <summary>
        /// Properties are sorted by name so their positions line up with the sorted name
        /// lists below.
        /// </summary>
        private static PropertyInfo[] piDst = _Destination.GetType().GetProperties().OrderBy(x => x.Name).ToArray();
        private static PropertyInfo[] piSrc = _Source.GetType().GetProperties().OrderBy(x => x.Name).ToArray();
        /// <summary>
        /// These are Mongo element names, meaning BsonElement names or plain property names, sorted
        /// and then lower-cased. They feed only CommonFieldTags.
        /// </summary>
        private static List<string> SourceFldsTags = MRTools.GetFields_MongoMod(_Source).OrderBy(x => x).Select(x => x.ToLower()).ToList();
        private static List<string> DestFldsTags = MRTools.GetFields_MongoMod(_Destination).OrderBy(x => x).Select(x => x.ToLower()).ToList();
        /// <summary>
        /// Sorted the same way as piSrc and piDst, so an index into SourceFields picks the matching
        /// PropertyInfo in piSrc.
        /// </summary>
        private static List<string> SourceFields = MRTools.GetFields(_Source).OrderBy(x => x).ToList();
        private static List<string> DestinationFields = MRTools.GetFields(_Destination).OrderBy(x => x).ToList();
        /// <summary>
        /// Takes the lower-cased source names and removes those missing from the destination, which
        /// leaves the case-insensitive intersection in source order, with duplicates dropped by
        /// Except. Example: source Age, Id, Name and destination id, Name give age, id, name minus
        /// age, so id and name.
        /// </summary>
        private static List<string> CommonFields = SourceFields.Select(x => x.ToLower()).Except(SourceFields.Select(x => x.ToLower()).Except(DestinationFields.Select(x => x.ToLower()))).ToList();
        /// <summary>
        /// Fills the members of Destination in place and returns the same instance. The current
        /// destination value of a nested property is passed down, so it is updated rather than
        /// replaced.
        /// </summary>
        public static T_destination Convert(T_destination Destination, T_source Source)
        {
            foreach (var com_fld in CommonFields)
            {
                // TryAdd leaves existing keys alone, so only the first Convert call for this type
                // pair fills the maps. If two names differ only in case, FirstOrDefault keeps the
                // first in sorted order.
                SrcFlds.TryAdd(com_fld, new Dictionary<string, int> { { SourceFields.Where(x => x.ToLower() == com_fld).Select(x => x).FirstOrDefault(), SourceFields.IndexOf(SourceFields.Where(x => x.ToLower() == com_fld).Select(x => x).FirstOrDefault()) } });
                DstFlds.TryAdd(com_fld, new Dictionary<string, int> { { DestinationFields.Where(x => x.ToLower() == com_fld).Select(x => x).FirstOrDefault(), DestinationFields.IndexOf(DestinationFields.Where(x => x.ToLower() == com_fld).Select(x => x).FirstOrDefault()) } });
            }
            // Both branches do the same copy.
            if (DestinationFields.Count < SourceFields.Count)
            {
                CommonFieldTags = SourceFldsTags.Except(SourceFldsTags.Except(DestFldsTags)).ToList();

                for (int i = 0; i < CommonFields.Count; i++)
                {
                    try
                    {
                        // The stored index points into the sorted property arrays, which share
                        // their order with the name lists.
                        PropertyInfo objDest = piDst[DstFlds[CommonFields[i]].Values.FirstOrDefault()];
                        PropertyInfo objSrc = piSrc[SrcFlds[CommonFields[i]].Values.FirstOrDefault()];
                        // Strings and value types report IsSealed, so they go to the plain
                        // assignment below. Only unsealed class types are converted recursively.
                        if (objDest != null && !objDest.PropertyType.IsSealed && !objSrc.PropertyType.IsSealed)
                        {
                            var val_d = MRTools.GetVal(DstFlds[CommonFields[i]].Keys.FirstOrDefault(), Destination);
                            var val_s = MRTools.GetVal(SrcFlds[CommonFields[i]].Keys.FirstOrDefault(), Source);
                            // If either side is null there is no object to recurse into, so the
                            // source value is assigned as it stands, including a null.
                            if (val_s != null && val_d != null)
                            {
                                // Builds Converter<destination property type, source property
                                // type> and calls its static Convert with the two current values,
                                // so the existing destination object gets filled.
                                var res = typeof(Converter<,>).MakeGenericType(objDest.PropertyType, objSrc.PropertyType).GetMethod("Convert").Invoke(null, new[] { val_d, val_s });
                                MRTools.SetVal(DstFlds[CommonFields[i]].Keys.FirstOrDefault(), res, Destination);
                            }
                            else
                                MRTools.SetVal(DstFlds[CommonFields[i]].Keys.FirstOrDefault(), MRTools.GetVal(SrcFlds[CommonFields[i]].Keys.FirstOrDefault(), Source), Destination);
                        }
                        else
                            MRTools.SetVal(DstFlds[CommonFields[i]].Keys.FirstOrDefault(), MRTools.GetVal(SrcFlds[CommonFields[i]].Keys.FirstOrDefault(), Source), Destination);
                    }
                    catch (Exception ex)
                    {
                        // The exception text is written into the destination member. When that
                        // member isn't a string, SetVal catches the type error and returns its
                        // message, which is discarded here.
                        MRTools.SetVal(DstFlds[CommonFields[i]].Keys.FirstOrDefault(), ex.Message, Destination);
                    }
                }
            }
            else
            {
                CommonFieldTags = DestFldsTags.Except(DestFldsTags.Select(x => x.ToLower()).Except(SourceFldsTags).Select(x => x.ToLower())).ToList();
                {
                    for (int i = 0; i < CommonFields.Count; i++)
                    {
                        // This lookup sits outside the try, so an exception from it leaves Convert
                        // instead of being written into the member.
                        PropertyInfo objDest = piDst[DstFlds[CommonFields[i]].Values.FirstOrDefault()];
                        try
                        {
                            PropertyInfo objSrc = piSrc[SrcFlds[CommonFields[i]].Values.FirstOrDefault()];
                            if (objDest != null && objSrc != null && !objDest.PropertyType.IsSealed && !objSrc.PropertyType.IsSealed)
                            {
                                var val_d = MRTools.GetVal(DstFlds[CommonFields[i]].Keys.FirstOrDefault(), Destination);
                                var val_s = MRTools.GetVal(SrcFlds[CommonFields[i]].Keys.FirstOrDefault(), Source);
                                if (val_s != null && val_d != null)
                                {
                                    var res = typeof(Converter<,>).MakeGenericType(objDest.PropertyType, objSrc.PropertyType).GetMethod("Convert").Invoke(null, new[] { val_d, val_s });
                                    MRTools.SetVal(DstFlds[CommonFields[i]].Keys.FirstOrDefault(), res, Destination);
                                }
                                else
                                    MRTools.SetVal(DstFlds[CommonFields[i]].Keys.FirstOrDefault(), MRTools.GetVal(SrcFlds[CommonFields[i]].Keys.FirstOrDefault(), Source), Destination);
                            }
                            else
                                MRTools.SetVal(DstFlds[CommonFields[i]].Keys.FirstOrDefault(), MRTools.GetVal(SrcFlds[CommonFields[i]].Keys.FirstOrDefault(), Source), Destination);
                        }
                        catch (Exception ex)
                        {
                            MRTools.SetVal(DstFlds[CommonFields[i]].Keys.FirstOrDefault(), ex.Message, Destination);
                        }
                    }
                }
            }
            return Destination;
        }
    }
}
