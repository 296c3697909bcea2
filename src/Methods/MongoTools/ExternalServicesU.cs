/*
 * Holds a lazily created MongoDB client and database for one document type T and prepares the
 * configured collection for it. DBInit must run after Init.MongoConst has set the connection
 * constants. It opens the database and registers an automatic class map for T. If the collection
 * does not exist yet, it creates it with an ascending index on each mapped element name. DB
 * exposes the database and stays null until DBInit has reached GetDatabase.
 */
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using UsefullStuff.Common.Methods.MongoTools.Constants;

namespace UsefullStuff.Common.Methods.MongoTools
{
    public class ExternalServicesU<T> where T : new()
    {
        #region dataM
        /// <summary>
        /// These fields are static per closed generic type, so each T has its own client and
        /// database handle.
        /// </summary>
        private static MongoClient _client;
        private static IMongoDatabase _db;

        private static MongoClient Get()
        {
            if (_client != null)
            {
                return _client;
            }
            _client = new MongoClient(Consts.MongoConnString);
            return _client;
        }
        public static void DBInit()
        {
            try
            {
                // Only the first call does any work. Once _db is assigned, later calls skip the
                // block, even if a step after the assignment threw and was swallowed.
                if (_db == null)
                {
                    _db = Get().GetDatabase(Consts.MongoDBName);

                    if (!MongoDB.Bson.Serialization.BsonClassMap.IsClassMapRegistered(typeof(T)))
                    {
                        MongoDB.Bson.Serialization.BsonClassMap.RegisterClassMap<T>(cm => { cm.AutoMap(); });
                    }
                    // Collection names are read from the name element of each document that
                    // ListCollections returns.
                    var dbCollectionNames = new HashSet<string>(_db.ListCollections().ToList().Select(x => x.GetElement("name").Value.ToString()));

                    if (!dbCollectionNames.Contains(Consts.MongoCollectionName))
                    {
                        T TT = new T();
                        List<string> fieldsF = MRTools.GetFields_MongoMod(TT);
                        List<CreateIndexModel<T>> IndexList = new List<CreateIndexModel<T>>();
                        foreach (string field in fieldsF)
                        {
                            // _id is skipped because MongoDB already indexes it on every
                            // collection.
                            if (field != "_id")
                                IndexList.Add(new CreateIndexModel<T>(Builders<T>.IndexKeys.Ascending(field), new CreateIndexOptions { Unique = false }));
                        }

                        _db.CreateCollection(Consts.MongoCollectionName);
                        _db.GetCollection<T>(Consts.MongoCollectionName).Indexes.CreateMany(IndexList);
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        public static IMongoDatabase DB
        {
            get { return _db; }
        }
        #endregion dataM
    }
}
