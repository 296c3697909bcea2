/*
 * Stores objects of type T in a MongoDB collection. An object is inserted only when no stored
 * document matches a filter built from its member values; otherwise the documents matching a key
 * or filter object are updated. Each method calls ExternalServicesU<T>.DBInit() and then takes its
 * collection from ExternalServicesU<T>.DB, using names from Consts when none are passed. Names and
 * values come from MRTools, and filters are BsonDocuments of name/value pairs that match documents
 * equal on every pair. Errors come back as the returned Exception, and null means success, except
 * in UpSert_Compare, which always returns an Exception describing its result.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UsefullStuff.Common.Methods.MongoTools.Constants;

namespace UsefullStuff.Common.Methods.MongoTools.Methods
{
    /// <summary>
    /// Holds no state of its own: every call runs DBInit, rebuilds its filter and fetches the
    /// collection again.
    /// </summary>
    public class Write<T> where T : new()
    {
        ///<summary>
        ///InSert && Select from DB
        ///</summary>
        public Exception InSert(T element, string DBName = "", string CollectionName = "")
        {
            // Null or empty names fall back to the Consts values as they stand at call time, so
            // passing names lets one call target another database or collection without changing
            // the shared settings.
            if (String.IsNullOrEmpty(DBName)) DBName = Consts.MongoDBName;
            if (String.IsNullOrEmpty(CollectionName)) CollectionName = Consts.MongoCollectionName;
            
            try
            {
                ExternalServicesU<T>.DBInit();
                var collection = ExternalServicesU<T>.DB.Client.GetDatabase(DBName).GetCollection<T>(CollectionName);

                //get type from object
                Type type = element.GetType();
                // Every name from MRTools.GetFields is paired with its value, null values
                // included; a repeated name makes Add throw, and that exception is returned.
                Dictionary<string, object> filtersAndVals = new Dictionary<string, object>();
                List<string> fieldNames = MRTools.GetFields(element);
                foreach (var fld in fieldNames)
                {
                    filtersAndVals.Add(fld, MRTools.GetVal(fld, element));
                }

                BsonDocument filter = new BsonDocument(MRTools.GetFields(element)[0], BsonValue.Create(MRTools.GetVal(MRTools.GetFields(element)[0], element)));
                var found = collection.Find(filter).ToList();

                // All pairs form one equality filter, so a document counts as stored only if every
                // member matches. An element with Name "A" and Age 3 gives {Name: "A", Age: 3},
                // and a stored document with Age 4 does not match. A null value matches a missing
                // or null field.
                filter = new BsonDocument(filtersAndVals);
                found = collection.Find(filter).ToList();

                if (collection.Find(filter).CountDocuments() > 0)
                {
                    //if all fields matched for this element - this element is stored in mongo, do nothing
                }
                else
                {
                    // Reached only when no document matches, so an element equal on every member
                    // to a stored one is skipped.
                    collection.InsertOne(element);
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// Each item is checked on all its fields as in InSert; the items not stored yet are
        /// inserted together.
        /// </summary>
        public Exception ButchcInSert(IEnumerable<T> element, string DBName = "", string CollectionName = "")
        {
            if (String.IsNullOrEmpty(DBName)) DBName = Consts.MongoDBName;
            if (String.IsNullOrEmpty(CollectionName)) CollectionName = Consts.MongoCollectionName;
            
            try
            {
                ExternalServicesU<T>.DBInit();
                var collection = ExternalServicesU<T>.DB.Client.GetDatabase(DBName).GetCollection<T>(CollectionName);
                // Items without a match collect here and go to the database in one InsertMany
                // after the loop, so an exception on any item returns before anything from the
                // batch is written.
                List<T> unstored = new List<T>();
                foreach (T item in element)
                {
                //get type from object
                Type type = item.GetType();
                Dictionary<string, object> filtersAndVals = new Dictionary<string, object>();
                List<string> fieldNames = MRTools.GetFields(item);
                foreach (var fld in fieldNames)
                {
                    filtersAndVals.Add(fld, MRTools.GetVal(fld, item));
                }

                BsonDocument filter = new BsonDocument(MRTools.GetFields(item)[0], BsonValue.Create(MRTools.GetVal(MRTools.GetFields(item)[0], item)));
                var found = collection.Find(filter).ToList();

                filter = new BsonDocument(filtersAndVals);
                found = collection.Find(filter).ToList();

               
            {
                // An item that the filter matches is skipped; the others are inserted below.
                var ctrlvar = collection.Find(filter);
                var countdocts = ctrlvar.CountDocuments();
                // Each item is checked only against the database, not against earlier items of the
                // batch, so two equal unstored items in one call are both inserted.
                if (countdocts > 0)
                {
                    //if all fields matched for this element - this element is stored in mongo, do nothing
                }
                else
                {
                    unstored.Add(item);
                }
            }
                }
                // InsertMany fails on an empty batch, and the failure comes back as the returned
                // exception; a batch whose items are all stored already inserts nothing.
                if (unstored.Count > 0 || !element.Any())
                    collection.InsertMany(unstored);
            return null;
            }
            catch (Exception ex)
            {
                return ex;
            }

        }

        ///<summary>
        ///InSert && Select from DB
        ///</summary>
        public Exception InSert(T element)
        {
            try
            {
                ExternalServicesU<T>.DBInit();
                var collection = ExternalServicesU<T>.DB.GetCollection<T>(Consts.MongoCollectionName);

                //get type from object
                Type type = element.GetType();
                Dictionary<string, object> filtersAndVals = new Dictionary<string, object>();
                List<string> fieldNames = MRTools.GetFields(element);
                foreach (var fld in fieldNames)
                {
                    object val = MRTools.GetVal(fld, element);
                    Type valType = null;
                    if (val != null) valType = val.GetType();
                    // Only non-null values whose runtime type is not a class enter the filter:
                    // ints, bools, enums and DateTime stay, while strings and arrays drop out.
                    // Name "A", Age 3 and a null Code filter on {Age: 3} alone. If no value
                    // qualifies, the empty filter matches every document, and the element is
                    // inserted only into an empty collection.
                    if (valType != null && !valType.IsClass)
                        filtersAndVals.Add(fld, MRTools.GetVal(fld, element));
                }

                var filter = new BsonDocument(filtersAndVals);
                var found = collection.Find(filter).ToList();

                if (collection.Find(filter).CountDocuments() > 0)
                {
                    //if all fields matched for this element - this element is stored in mongo, do nothing
                }
                else
                {
                    collection.InsertOne(element);
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
        /// <summary>
        /// Same batch rule as ButchcInSert, using only the non-null value-type fields of each item,
        /// as in InSert(element).
        /// </summary>
        public Exception ButchInSert(IEnumerable<T> element)
        {
            try
            {
                ExternalServicesU<T>.DBInit();
                var collection = ExternalServicesU<T>.DB.GetCollection<T>(Consts.MongoCollectionName);
                List<T> unstored = new List<T>();
                foreach (T item in element)
                {
                //get type from object
                Type type = item.GetType();
                Dictionary<string, object> filtersAndVals = new Dictionary<string, object>();
                List<string> fieldNames = MRTools.GetFields(item);
                foreach (var fld in fieldNames)
                {
                    object val = MRTools.GetVal(fld, item);
                    Type valType = null;
                    if (val != null) valType = val.GetType();
                    if (valType != null && !valType.IsClass)
                        filtersAndVals.Add(fld, MRTools.GetVal(fld, item));
                }
                // An item with no qualifying value gets an empty filter; since nothing is written
                // until the loop ends, every such item is queued when the collection starts empty.
                var filter = new BsonDocument(filtersAndVals);
                var found = collection.Find(filter).ToList();

                {
                    var ctrlvar = collection.Find(filter);
                    var countdocts = ctrlvar.CountDocuments();
                    if (countdocts > 0)
                    {
                        //if all fields matched for this element - this element is stored in mongo, do nothing
                    }
                    else
                    {
                        unstored.Add(item);
                    }
                }
                }
                if (unstored.Count > 0 || !element.Any())
                    collection.InsertMany(unstored);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
        ///<summary>
        /// UpSert && Select from DB using atributes
        /// first atribute required primary key
        ///</summary>
        public Exception UpSert(T element)
        {
            try
            {
                ExternalServicesU<T>.DBInit();
                var collection = ExternalServicesU<T>.DB.GetCollection<T>(Consts.MongoCollectionName);

                //get type from object
                Type type = element.GetType();
                Dictionary<string, object> filtersAndVals = new Dictionary<string, object>();
                List<string> fieldNames = MRTools.GetFields(element);
                // The two lists are paired by position: fields_mongomod[i] is the stored name
                // written with the value of fieldNames[i], so both must list members in the same
                // order, and a shorter fields_mongomod makes the indexer throw.
                List<string> fields_mongomod = MRTools.GetFields_MongoMod(element);
                FindOptions options = new FindOptions();
                // ShowRecordId is switched off when no member is named _id; options applies only
                // to the existence query below.
                if (!fieldNames.Contains("_id"))
                    options.ShowRecordId = false;

                // The update starts by setting the first member, under its fieldNames name, to the
                // key value; each later non-null member is chained onto this definition.
                var updateDefinition = Builders<T>.Update.Set(fieldNames[0], MRTools.GetVal(fieldNames[0], element));
                // The first stored name, with the first field's value, is the only match key; a null
                // key matches the records without one.
                filtersAndVals.Add(fields_mongomod[0], MRTools.GetVal(fieldNames[0], element));
                // Starting at 1 keeps the key field, set above, from being set twice.
                for (int i = 1; i < fieldNames.Count; i++)
                {
                    object val = MRTools.GetVal(fieldNames[i], element);
                    Type valType = null;
                    if (val != null) valType = val.GetType();

                    // A null member leaves the stored field as it is instead of clearing it.
                    if (valType != null) // set added when field in element not null
                    {
                        updateDefinition = updateDefinition.Set(fields_mongomod[i], MRTools.GetVal(fieldNames[i], element));
                    }
                }

                var filterCommon = new MongoDB.Bson.BsonDocument().AddRange(filtersAndVals);

                ArrayFilterDefinition<T> arrFltr = filterCommon;
                var rndr = arrFltr.Render(collection.DocumentSerializer, new BsonSerializerRegistry(), MongoDB.Driver.Linq.LinqProvider.V3);
                // The regex turns NumberLong(42) in the filter's text into a bare 42 before
                // parsing it back, so { "Id" : NumberLong(42) } is searched as { "Id" : 42 }; only
                // unsigned digit runs match, so NumberLong(-5) stays as written.
                string toSrch = Regex.Replace(rndr.ToString(), @"NumberLong\((?<nmb>\d+)\)", "${nmb}");
                var arr_srch = BsonDocument.Parse(toSrch);
                var rslt = collection.Find(arr_srch, options).Project(new ProjectionDefinitionBuilder<T>().Exclude("_id")).ToList();
                // Any match updates every document matching the rendered rndr, not the rewritten
                // arr_srch; no match inserts the whole element. For {Id: 7, Name: "B", Note: null}
                // with equal stored names, documents with Id 7 get Name "B", and Note keeps its
                // stored value.
                if (rslt.Count > 0)
                {
                    collection.UpdateMany(rndr, updateDefinition);
                }
                else
                {
                    collection.InsertOne(element);
                }

                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }

        }


        ///<summary>
        /// UpSert && Select from DB using atributes
        /// first atribute required primary key
        ///</summary>
        public Exception UpSert_Compare(T element_filter, T element_upd)
        {
            try
            {
                // element_filter selects the documents and element_upd supplies the new values;
                // both are read with the member names of element_filter.
                ExternalServicesU<T>.DBInit();
                var collection = ExternalServicesU<T>.DB.GetCollection<T>(Consts.MongoCollectionName);

                //get type from object
                Type type = element_filter.GetType();
                Dictionary<string, object> filtersAndVals = new Dictionary<string, object>();
                List<string> fieldNames = MRTools.GetFields(element_filter);
                List<string> fields_mongomod = MRTools.GetFields_MongoMod(element_filter);
                FindOptions options = new FindOptions();
                // A member named _id is dropped from fieldNames, so it is neither filtered on nor
                // set, while fields_mongomod keeps it; stored names are looked up below by
                // case-insensitive name, not by position.
                if (!fieldNames.Contains("_id"))
                    options.ShowRecordId = false;
                else fieldNames.Remove("_id");

                UpdateDefinition<T> updateDefinition = null;
                UpdateDefinitionBuilder<T> ubldr = new MongoDB.Driver.UpdateDefinitionBuilder<T>();
                ubldr.Set(fieldNames[0], MRTools.GetVal(fieldNames[0], element_upd));
                // Only the first document of this list is read, as the source of stored values for
                // members that element_upd leaves null.
                List<MongoDB.Bson.BsonDocument> doesExist = Read<T>.AllFiltered(element_filter);

                List<MongoDB.Bson.BsonDocument> doesReallyExist = new List<MongoDB.Bson.BsonDocument>();
                BsonDocument updDoc = new BsonDocument();


                for (int i = 0; i < fieldNames.Count; i++)
                {
                    int idx_Mongod = 0;
                    int n = 0;
                    try
                    {
                        // n is the position of fieldNames[i] in fields_mongomod ignoring case, or
                        // -1 when absent: with fieldNames [Name, Age] and fields_mongomod [_id,
                        // name, age], Name gives 1. A null entry makes ToLower throw, and n
                        // becomes -1.
                        n = fields_mongomod.Select(x => x.ToLower()).ToList().IndexOf(fieldNames[i].ToLower());
                    }
                    catch (Exception)
                    {
                        n = -1;
                    }
                    object chk = MRTools.GetVal(fieldNames[i], element_filter);
                    if (chk != null)
                        idx_Mongod = fields_mongomod.Select(x => x.ToLower()).ToList().IndexOf(fieldNames[i].ToLower());
                    Type chkType = null;
                    if (chk != null)
                        chkType = chk.GetType();
                    // Every non-null filter value becomes a term, including strings, unlike the
                    // InSert(element) rule.
                    if (chkType != null && chk != null)
                    {
                        filtersAndVals.Add(i < fields_mongomod.Count && idx_Mongod != -1 ? fields_mongomod[idx_Mongod] : fieldNames[i], chk);
                    }

                    chk = MRTools.GetVal(fieldNames[i], element_upd);
                    chkType = null;
                    if (chk != null)
                        chkType = chk.GetType();
                    // A non-null update value is written; a null one is replaced below by the
                    // field's value in the first document of doesExist, or by an empty string.
                    if (chkType != null && chk != null)
                    {
                        if (updateDefinition == null)
                            updateDefinition = Builders<T>.Update.Set(n == -1 ? fieldNames[0] : fields_mongomod[n], MRTools.GetVal(fieldNames[0], element_upd));
                        else
                            updateDefinition = updateDefinition.Set(fieldNames[i], chk);
                    }
                    else
                    {
                        if (doesExist.Count > 0)
                        {
                            BsonValue bv = null;
                            bool ok = doesExist.FirstOrDefault().TryGetValue(i < fields_mongomod.Count && n != -1 ? fields_mongomod[n] : fieldNames[i], out bv);
                            // A stored field holding BSON null still counts as found, since
                            // BsonNull is an object, and is written back; a missing field or an
                            // empty doesExist gives the empty string. If element_upd.Note is null
                            // and the first stored Note is "x", Note is set to "x".
                            bv = ok ? bv : null;
                            chkType = null;
                            if (bv != null)
                                chkType = bv.GetType();
                            if (chkType != null && bv != null)
                            {
                                if (updateDefinition == null)
                                    updateDefinition = Builders<T>.Update.Set(n == -1 ? fieldNames[0] : fields_mongomod[n], bv);
                                else
                                    updateDefinition = updateDefinition.Set(i < fields_mongomod.Count && n != -1 ? fields_mongomod[n] : fieldNames[i], bv);
                            }
                            else
                            {
                                if (updateDefinition == null)
                                    updateDefinition = Builders<T>.Update.Set(n == -1 ? fieldNames[0] : fields_mongomod[n], "");
                                else
                                    updateDefinition = updateDefinition.Set(i < fields_mongomod.Count && n != -1 ? fields_mongomod[n] : fieldNames[i], "");
                            }
                        }
                        else
                        {
                            if (updateDefinition == null)
                                updateDefinition = Builders<T>.Update.Set(n == -1 ? fieldNames[0] : fields_mongomod[n], "");
                            else
                                updateDefinition = updateDefinition.Set(i < fields_mongomod.Count && n != -1 ? fields_mongomod[n] : fieldNames[i], "");
                        }
                    }

                }
                // With at least one filter term, the filter is rendered, NumberLong-rewritten and
                // searched as in UpSert; with none, every document in the collection is read.
                if (filtersAndVals.Count > 0)
                {
                    ArrayFilterDefinition<T> arrFltr = new MongoDB.Bson.BsonDocument().AddRange(filtersAndVals);
                    updDoc = arrFltr.Render(collection.DocumentSerializer, new BsonSerializerRegistry(), MongoDB.Driver.Linq.LinqProvider.V3);
                    string toSrch = Regex.Replace(updDoc.ToString(), @"NumberLong\((?<nmb>\d+)\)", "${nmb}");
                    var arr_srch = BsonDocument.Parse(toSrch);

                    MongoDB.Driver.IFindFluent<T, T> rslt = collection.Find(arr_srch, options);
                    var rslt2 = rslt.Project(new ProjectionDefinitionBuilder<T>().Exclude("_id"));

                    doesReallyExist = rslt2.ToList();
                }
                else
                {
                    var rslt2 = collection.FindAsync<MongoDB.Bson.BsonDocument>(MongoDB.Driver.FilterDefinition<T>.Empty);
                    // GetResult on the same task returns the one cursor each time, so MoveNext
                    // walks its batches and Current adds each batch in turn.
                    while (rslt2.GetAwaiter().GetResult().MoveNext())
                    {
                        List<MongoDB.Bson.BsonDocument> crrnt = rslt2.GetAwaiter().GetResult().Current.ToList();
                        doesReallyExist.AddRange(crrnt);
                    }
                }
                Exception ex = null;
                // updDoc starts as an empty BsonDocument and is replaced only when there were
                // filter terms. With no terms, UpdateMany gets an empty filter and updates every
                // document; with terms, it uses the rendered filter, not the rewritten one.
                if (doesReallyExist.Count > 0)
                {
                    MongoDB.Driver.UpdateResult ures;
                    if (updDoc != null)
                        ures = collection.UpdateMany(updDoc, updateDefinition);
                    else
                        ures = collection.UpdateMany(MongoDB.Driver.FilterDefinition<T>.Empty, updateDefinition);
                    // Counts come back through an Exception: its message lists them, and HelpLink
                    // and Source hold ModifiedCount and MatchedCount as text, so 2 matched and 1
                    // changed gives Source "2" and HelpLink "1".
                    ex = new Exception(String.Format("MatchedCount = {0}; UpdatedCount = {1}; UpsertedId = {2}", ures.MatchedCount, ures.ModifiedCount, ures.UpsertedId));
                    ex.HelpLink = ures.ModifiedCount.ToString();
                    ex.Source = ures.MatchedCount.ToString();
                }
                else
                {
                    // When nothing matched, element_upd is inserted as it stands, without the
                    // filter values or the stored fallbacks gathered above.
                    collection.InsertOne(element_upd);
                    ex = new Exception("MatchedCount = 0; Inserted = Probably Inserted; UpsertedId = ");
                    //nothing found - may be new row
                }

                return ex;
            }
            catch (Exception ex)
            {
                return ex;
            }

        }
    }
}
