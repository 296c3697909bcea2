/*
 * Reads documents of type T from MongoDB, using an example instance of T as the query so that its
 * filled-in fields become equality conditions. Both methods replace empty database and collection
 * names with the Consts defaults and call ExternalServicesU<T>.DBInit before using
 * ExternalServicesU<T>.DB. They collect field names and values through MRTools. Check returns
 * typed objects and skips zero, false and empty values, while AllFiltered returns raw
 * BsonDocuments, keeps any non-null value and maps names to their stored spelling. Any exception
 * makes either method return null.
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
   public class Read<T>  where T : new()
    {
        public static List<T> Check(T element, string DBName = "", string CollectionName = "")
        {
            // Empty names fall back to the defaults in Consts.
            if (string.IsNullOrEmpty(DBName))
            {
                DBName = Consts.MongoDBName;
            }
            if (string.IsNullOrEmpty(CollectionName))
            {
                CollectionName = Consts.MongoCollectionName;
            }

            List<T> result;
            try
            {

                ExternalServicesU<T>.DBInit();

                var collection = ExternalServicesU<T>.DB.Client.GetDatabase(DBName).GetCollection<T>(CollectionName);
                Type t = element.GetType();
                Dictionary<string, object> filter = new Dictionary<string, object>();
                List<string> flds = MRTools.GetFields(element);
                var wholefields = MRTools.GetFields(element);
                foreach (string field in wholefields)
                {
                    var valNull = MRTools.GetVal(field, element);

                    // A field counts as unset when it is null or prints as "0", "false" (any case) or
                    // empty, so a real zero or false can never be searched for.
                    if (valNull == null || valNull.ToString() == "0" || valNull.ToString().ToLower() == "false" || valNull.ToString() == string.Empty)
                    {
                        flds.Remove(field);
                    }
                }

                foreach (string field in flds)
                {
                    // Keys are the names exactly as GetFields returns them, with no mapping to
                    // stored names as in AllFiltered; a repeated name makes Add throw, so the
                    // method returns null.
                    filter.Add(field, MRTools.GetVal(field, element));
                }

                // Counts the matches of the first filled-in field first. If no field is filled,
                // FirstOrDefault yields null and building the document throws, so Check returns
                // null.
                var dd_filter = new BsonDocument(MRTools.GetFields(element).Where(x => flds.Contains(x)).FirstOrDefault(), BsonValue.Create(MRTools.GetVal(MRTools.GetFields(element).Where(x => flds.Contains(x)).FirstOrDefault(), element)));
                // The result always comes from the full filter with all filled fields.
                if (collection.Find(dd_filter).CountDocuments() > 0)
                {
                    // The dictionary values are converted to BSON when the document is built, so a
                    // value the driver cannot map throws here and also ends in null.
                    result = collection.Find(new BsonDocument(filter)).ToList();
                }
                else
                {
                    dd_filter = new BsonDocument(filter);
                    var result2 = collection.Find(dd_filter).ToList();
                    result = result2;
                }




            }
            catch (Exception e)
            {
                // Every failure, from connection to filter building, ends here, so callers must
                // read null as an error and an empty list as no match.
                result = null;

            }

            return result;
        }

        /// <summary>
        /// Returns matching documents as BsonDocuments without their _id, or, when no field of
        /// element_filter is set, every document in the collection with its _id.
        /// </summary>
        public static List<BsonDocument> AllFiltered(T element_filter, string DBName = "", string CollectionName = "")
        {

            if (string.IsNullOrEmpty(DBName))
            {
                DBName = Consts.MongoDBName;
            }
            if (string.IsNullOrEmpty(CollectionName))
            {
                CollectionName = Consts.MongoCollectionName;
            }

            List<BsonDocument> result;
            try
            {

                ExternalServicesU<T>.DBInit();

                var collection = ExternalServicesU<T>.DB.Client.GetDatabase(DBName).GetCollection<T>(CollectionName);
                Type t = element_filter.GetType();
                Dictionary<string, object> filter = new Dictionary<string, object>();
                List<string> flds = MRTools.GetFields(element_filter);
                var fields_mongomod = MRTools.GetFields_MongoMod(element_filter);
                var opt = new FindOptions();

                for (int i = 0; i < flds.Count; i++)
                {
                    int idxof = 0;
                    try
                    {
                        // Finds this field's stored spelling case-insensitively, e.g. field Age
                        // against a GetFields_MongoMod entry age gives the index of age; -1 when
                        // absent.
                        idxof = fields_mongomod.Select(x => x.ToLower()).ToList().IndexOf(flds[i].ToLower());
                    }
                    catch (Exception e)
                    {
                        idxof = -1;
                    }
                    var valNull = MRTools.GetVal(flds[i], element_filter);
                    Type sub = null;
                    if (valNull != null)
                        sub = valNull.GetType();
                    // Unlike Check, any non-null value counts, so 0 and false become real
                    // conditions; the key is the mapped name only when idxof was found and i is
                    // within the mapped list, otherwise the plain field name.
                    if (sub != null && valNull != null)
                    {
                        filter.Add(i < fields_mongomod.Count && idxof != -1 ? fields_mongomod[idxof] : flds[i], valNull);
                    }


                };






                if (filter.Count > 0)
                {


                    ArrayFilterDefinition<T> dd_filter = new BsonDocument().AddRange(filter);
                    var _render = dd_filter.Render(collection.DocumentSerializer, new BsonSerializerRegistry(), MongoDB.Driver.Linq.LinqProvider.V3);
                    // Rendered Int64 values print as NumberLong(42); the pattern rewrites that to
                    // 42 so Parse reads a plain number, and forms with other characters inside the
                    // parentheses stay as written.
                    var _render_repl_str = System.Text.RegularExpressions.Regex.Replace(_render.ToString(), @"NumberLong\((?<nmb>\d+)\)", "${nmb}");
                    var _render_resultFilter = MongoDB.Bson.BsonDocument.Parse(_render_repl_str);


                   
                        // The projection drops _id, so these documents carry no id.
                        var resultFiltered = collection.Find(_render_resultFilter, opt).Project(new ProjectionDefinitionBuilder<T>().Exclude("_id")).ToList();
                        result = resultFiltered;
                }
                else
                {
                    var result2 = new List<BsonDocument>();
                    var filter2 = FilterDefinition<T>.Empty;
                    // With no condition the whole collection is read through the async cursor,
                    // blocking on each batch, with no projection, so each document keeps its _id;
                    // CompareAndRemove relies on that.
                    var cursor = collection.FindAsync<BsonDocument>(filter2).GetAwaiter().GetResult();
                    while (cursor.MoveNext())
                    {
                        result2.AddRange(cursor.Current.ToList());
                    }
                    result = result2;
                }




            }
            catch (Exception e)
            {
                result = null;

            }

            return result;
        }



    }
}
