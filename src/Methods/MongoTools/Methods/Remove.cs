/*
 * Deletes documents of type T from the collection named in Consts in two ways. FilterAndRemove
 * deletes everything equal to the non-null fields of an example instance, and CompareAndRemove
 * deletes stored documents differing from a given instance in at most diff of the named fields.
 * Each method calls ExternalServicesU<T>.DBInit first and reads fields through MRTools. Results
 * come back as Exception objects: "DeletedCount = n" with n also in HelpLink, "DeletedCount =
 * null" when nothing matched, or the caught exception itself.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using UsefullStuff.Common.Methods.MongoTools.Constants;


namespace UsefullStuff.Common.Methods.MongoTools.Methods
{
    public static class Remove<T>  where T : new()
    {
        public static Exception FilterAndRemove(T element_filter)
        {
            try
            {

                ExternalServicesU<T>.DBInit();
                var collection = ExternalServicesU<T>.DB.GetCollection<T>(Consts.MongoCollectionName);

                Type t = element_filter.GetType();
                Dictionary<string, object> filter = new Dictionary<string, object>();
                List<string> flds = MRTools.GetFields(element_filter);
                var fields_mongomod = MRTools.GetFields_MongoMod(element_filter);

                var opt = new FindOptions();
                // A value in an _id field is never used as a condition.
                var idd = flds.Contains("_id");
                if (!idd)
                {
                   opt.ShowRecordId = false;
                }
                else
                {
                    flds.Remove("_id");
                }

                for (int i = 0; i < flds.Count; i++)
                {
                    int b = 0;
                    var valNull = MRTools.GetVal(flds[i], element_filter);
                    bool notNull = (valNull != null);

                    if (notNull)
                        b = fields_mongomod.Select(x => x.ToLower().Replace("_","")).ToList().IndexOf(flds[i].ToLower().Replace("_", ""));
                    Type sub = null;
                    if (notNull)
                    {
                        sub = valNull.GetType();
                    }
                    if (sub != null && valNull != null)
                    {
                        // With every field null the filter stays empty, so the check and the
                        // delete below match every document in the collection.
                        filter.Add(i >= fields_mongomod.Count || b == -1 ? flds[i] : fields_mongomod[b], valNull);
                    }
                };




                ArrayFilterDefinition<T> dd_filter = new BsonDocument().AddRange(filter);
                var _render = dd_filter.Render(collection.DocumentSerializer, new BsonSerializerRegistry(), MongoDB.Driver.Linq.LinqProvider.V3);
                var _render_repl_str = System.Text.RegularExpressions.Regex.Replace(_render.ToString(), @"NumberLong\((?<nmb>\d+)\)", "${nmb}");
                var _render_resultFilter = MongoDB.Bson.BsonDocument.Parse(_render_repl_str);



                var found = collection.Find(_render_resultFilter, opt).Project(new ProjectionDefinitionBuilder<T>().Exclude("_id")).ToList();
                
                var result = new Exception();

                if (found.Count > 0)
                {
                    // The delete takes the rendered filter from before the NumberLong rewrite, not
                    // the parsed one used for the check.
                    var del_res=collection.DeleteMany(_render);
                    result=new Exception($"DeletedCount = {del_res.DeletedCount}");
                    result.HelpLink = $"{del_res.DeletedCount}";
                }
                else
                {
                    result = new Exception($"DeletedCount = null");
                }

                return result;
            }
            catch (Exception e)
            {
                return e;
            }




        }
        
        
        /// <summary>
        /// Example with FieldsNames Name and Age and diff 0: element Name a, Age null against
        /// stored name a, age 5 gives one difference, so that document is kept; with diff 1 it is
        /// deleted.
        /// </summary>
        public static Exception CompareAndRemove(List<string> FieldsNames, int diff, T element_to_save)
        {
            try
            {
                ExternalServicesU<T>.DBInit();
                var collection = ExternalServicesU<T>.DB.GetCollection<T>(Consts.MongoCollectionName);

                Type t = element_to_save.GetType();
                Dictionary<string, object> filter = new Dictionary<string, object>();
                List<string> flds = MRTools.GetFields(element_to_save);
                var fields_mongomod = MRTools.GetFields_MongoMod(element_to_save);


    
               

                var filter0 =new T();
                // Passing new T() as the filter fetches every document with its _id only when a
                // fresh T has every field null, and the delete below needs _id. If AllFiltered
                // returns null, the list copy throws and that exception is returned.
                var all_to_cmp = Read<T>.AllFiltered(filter0);
                var all_to_cmp2 = new List<BsonDocument>(all_to_cmp);
                var compareList = new List<BsonDocument>();
                all_to_cmp2.Reverse();

                var tosave=new Dictionary<string, object>();
                // Values are keyed by field name exactly as GetFields gives it, so the lookup
                // below finds one only when the name in FieldsNames has the same case; TryAdd
                // keeps the first of a repeated name.
                foreach (string fl in flds)
                {
                    var currVal = MRTools.GetVal(fl, element_to_save);
                    if (currVal != null)
                        tosave.TryAdd(fl, currVal);
                }

                var result = new Exception();

                foreach (var stored in all_to_cmp2)
                {
                    // Counts the compared names whose stored value differs from element_to_save's.
                    int differs = 0;
                    foreach (string fn in FieldsNames)
                    {
                        int idx = fields_mongomod.Select(x => x.ToLower()).ToList().IndexOf(fn.ToLower());
                        BsonValue bv = null;
                        stored.TryGetValue(idx != -1 ? fields_mongomod[idx] : fn, out bv);
                        // A missing key and a BSON null both count as null; two nulls agree, while
                        // null against a value is a difference.
                        bool storedNull = bv == null || bv.IsBsonNull;
                        object sv = null;
                        if (!tosave.TryGetValue(fn, out sv))
                        {
                            if (!storedNull)
                                differs++;
                        }
                        else if (storedNull || bv.CompareTo(BsonValue.Create(sv)) != 0)
                            differs++;
                    }
                    if (differs <= diff)
                        compareList.Add(stored);
                }

                if (compareList.Count > 0)
                {
                    // Deletes by the collected _id values in one $in query; a document without _id
                    // makes the indexer throw, and that exception is returned.
                    var del_res = collection.DeleteMany(new BsonDocument("_id", new BsonDocument("$in", new BsonArray(compareList.Select(x => x["_id"])))));
                    result = new Exception($"DeletedCount = {del_res.DeletedCount}");
                    result.HelpLink = $"{del_res.DeletedCount}";
                }
                else
                {
                    result = new Exception($"DeletedCount = null");
                }

                return result;
            }
            catch (Exception e)
            {
                return e;
            }




        }


    }
}
