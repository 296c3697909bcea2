/*
 * Integration tests against a live MongoDB server, taken from MONGO_CONNSTRING or a local default.
 * The people collection sits in a fresh database for each run and is emptied before each test.
 * Each test seeds rows, calls Write, Read or Remove, then checks the stored rows or the returned
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using UsefullStuff.Common.Methods.MongoTools;
using UsefullStuff.Common.Methods.MongoTools.Methods;
using Xunit;

// Consts and ExternalServicesU<T> are process-wide, so the MongoDB tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UsefullStuff.Common.Tests
{
    [BsonIgnoreExtraElements]
    public class Person
    {
        public string Name { get; set; }
        public int? Age { get; set; }
        public string City { get; set; }
    }

    [BsonIgnoreExtraElements]
    public class Member { public string Name { get; set; } public bool Active { get; set; } }

    public class MongoToolsTests
    {
        const string Coll = "people";
        /// <summary>
        /// A new GUID-based name per run keeps this run's documents apart from earlier runs and
        /// from other databases on the server.
        /// </summary>
        static readonly string DbName = "tests_" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Runs once, when the class is first used, and sets the process-wide configuration that
        /// ExternalServicesU reads. Each constructor asserts that it succeeded.
        /// </summary>
        static readonly bool Configured = Init.MongoConst(
            Environment.GetEnvironmentVariable("MONGO_CONNSTRING") ?? "mongodb://127.0.0.1:27017", Coll, DbName);

        /// <summary>
        /// Runs before every test: DBInit prepares the database, and deleting every document gives
        /// each test an empty collection.
        /// </summary>
        public MongoToolsTests()
        {
            Assert.True(Configured);
            ExternalServicesU<Person>.DBInit();
            Stored.DeleteMany(FilterDefinition<BsonDocument>.Empty);
        }

        static IMongoCollection<BsonDocument> Stored => ExternalServicesU<Person>.DB.GetCollection<BsonDocument>(Coll);

        static Person P(string name, int? age, string city) => new Person { Name = name, Age = age, City = city };

        /// <summary>
        /// Seeds straight through the driver, bypassing Write, so the method under test starts from
        /// known rows.
        /// </summary>
        static void Seed(params Person[] people) => ExternalServicesU<Person>.DB.GetCollection<Person>(Coll).InsertMany(people);

        /// <summary>
        /// Each row becomes Name/Age/City, with BsonNull used for a missing element. The rows are
        /// sorted so assertions don't depend on storage order.
        /// </summary>
        static List<string> Rows() => Stored.Find(FilterDefinition<BsonDocument>.Empty).ToList()
            .Select(d => $"{d.GetValue("Name", BsonNull.Value)}/{d.GetValue("Age", BsonNull.Value)}/{d.GetValue("City", BsonNull.Value)}")
            .OrderBy(x => x).ToList();

        [Fact]
        public void MongoConst_AndDBInit_CreateTheCollectionWithOneIndexPerField()
        {
            // An empty connection string is refused with false, and the earlier configuration
            // stays, so DB is still set.
            Assert.False(Init.MongoConst("", Coll, DbName));
            Assert.NotNull(ExternalServicesU<Person>.DB);
            var keys = ExternalServicesU<Person>.DB.GetCollection<Person>(Coll).Indexes.List().ToList()
                .Select(i => i["key"].AsBsonDocument).Where(k => !k.Contains("_id")).ToList();
            // Apart from the _id index, each of the three Person properties has its own single-key
            // index, ascending since each key value is 1.
            Assert.Equal(new[] { "Age", "City", "Name" }, keys.Select(k => k.Names.Single()).OrderBy(x => x));
            Assert.All(keys, k => Assert.Equal(1, k[0].ToInt32()));
        }

        [Fact]
        public void InSert_StoresAnElementOnce()
        {
            var write = new Write<Person>();
            Assert.Null(write.InSert(P("Ann", 30, "Oslo"), DbName, Coll));
            // The same Ann document is inserted twice. Rows shows it stored once, yet both calls
            // answer null.
            Assert.Null(write.InSert(P("Ann", 30, "Oslo"), DbName, Coll));
            // The one-argument form compares the value-type fields only.
            Assert.Null(write.InSert(P("Bob", 30, "Lima")));
            // Bob/30/Lima was not stored because its Age 30 matched Ann's. With Age 40 nothing
            // matches, so this one is stored.
            Assert.Null(write.InSert(P("Bob", 40, "Lima")));
            // This goes to a second database, so it is missing from Rows and is counted there
            // instead.
            Assert.Null(write.InSert(P("Eve", 20, "Rome"), DbName + "_b", Coll));
            Assert.Equal(new[] { "Ann/30/Oslo", "Bob/40/Lima" }, Rows());
            Assert.Equal(1, ExternalServicesU<Person>.DB.Client.GetDatabase(DbName + "_b").GetCollection<Person>(Coll).CountDocuments(p => p.Name == "Eve"));
        }

        [Fact]
        public void BatchInserts_StoreEveryItem_AndAnEmptyBatchFails()
        {
            var write = new Write<Person>();
            Assert.Null(write.ButchcInSert(new List<Person> { P("Ann", 30, "Oslo"), P("Bob", 40, "Lima") }));
            Assert.Null(write.ButchInSert(new List<Person> { P("Cid", 50, "Paris") }));
            // Items already stored are left out, the others are stored.
            Assert.Null(write.ButchcInSert(new List<Person> { P("Ann", 30, "Oslo"), P("Dan", 60, "Rome") }));
            // Cid is already stored and Rows lists it once, so ButchInSert skips stored items too.
            Assert.Null(write.ButchInSert(new List<Person> { P("Cid", 50, "Paris") }));
            Assert.Equal(new[] { "Ann/30/Oslo", "Bob/40/Lima", "Cid/50/Paris", "Dan/60/Rome" }, Rows());
            // An empty list answers a non-null result.
            Assert.NotNull(write.ButchInSert(new List<Person>()));
        }

        [Fact]
        public void UpSert_UpdatesOnTheFirstField_ElseInserts()
        {
            Seed(P("Ann", 30, "Oslo"));
            var write = new Write<Person>();
            // Name, the first property, matches the stored Ann, so Age and City are replaced:
            // Ann/30/Oslo becomes Ann/31/Rome.
            Assert.Null(write.UpSert(P("Ann", 31, "Rome")));
            Assert.Null(write.UpSert(P("Bob", 40, "Lima")));
            Assert.Equal(new[] { "Ann/31/Rome", "Bob/40/Lima" }, Rows());
        }

        [Fact]
        public void UpSert_Compare_KeepsStoredValuesForNullFields_OrInsertsTheUpdate()
        {
            Seed(P("Ann", 30, "Oslo"), P("Cid", 50, "Paris"));
            var write = new Write<Person>();
            // The filter finds Cid, and the update's null City keeps Paris, so the row becomes
            // Cid/55/Paris. Message and Source carry the matched count 1.
            var result = write.UpSert_Compare(new Person { Name = "Cid" }, new Person { Name = "Cid", Age = 55 });
            Assert.StartsWith("MatchedCount = 1;", result.Message);
            Assert.Equal("1", result.Source);
            // No Eve is stored, so the whole update document is inserted.
            Assert.StartsWith("MatchedCount = 0;", write.UpSert_Compare(new Person { Name = "Eve" }, P("Eve", 20, "Rome")).Message);
            Assert.Equal(new[] { "Ann/30/Oslo", "Cid/55/Paris", "Eve/20/Rome" }, Rows());
            // A filter field stored under another name (BsonElement) is filtered on by its own name.
            Assert.StartsWith("MatchedCount = 0;", new Write<Item>().UpSert_Compare(new Item { Name = "a" }, new Item { Name = "a", Count = 1 }).Message);
        }

        [Fact]
        public void AllFiltered_MatchesEveryFilledInField_AndListsAllForAnEmptyFilter()
        {
            Seed(P("Ann", 30, "Oslo"), P("Cid", 50, "Paris"), P("Dan", 60, "Oslo"));
            var dan = Read<Person>.AllFiltered(new Person { Name = "Dan" });
            Assert.Equal("Dan", dan.Single()["Name"].AsString);
            Assert.False(dan.Single().Contains("_id"));
            Assert.Equal(2, Read<Person>.AllFiltered(new Person { City = "Oslo" }).Count);
            Assert.Equal(3, Read<Person>.AllFiltered(new Person()).Count);
        }

        [Fact]
        public void Check_FindsTheFilledInFields_AndNullWhenNoneIsFilled()
        {
            Seed(P("Ann", 30, "Oslo"), P("Bob", 40, "Lima"));
            Assert.Equal(new[] { "Bob" }, Read<Person>.Check(new Person { City = "Lima" }).Select(p => p.Name));
            // Filled-in fields are combined: no row has both Name Ann and City Lima, so the list
            // is empty.
            Assert.Empty(Read<Person>.Check(new Person { Name = "Ann", City = "Lima" }));
            // false counts as not filled in, like 0.
            ExternalServicesU<Person>.DB.GetCollection<Member>(Coll).InsertOne(new Member { Name = "Cy", Active = true });
            Assert.Single(Read<Member>.Check(new Member { Name = "Cy" }));
            // With no field filled in, Check answers null, not an empty list.
            Assert.Null(Read<Person>.Check(new Person()));
        }

        [Fact]
        public void FilterAndRemove_DeletesTheMatches_OrAnswersNull()
        {
            Seed(P("Ann", 30, "Oslo"), P("Bob", 40, "Oslo"), P("Cid", 50, "Lima"));
            var result = Remove<Person>.FilterAndRemove(new Person { City = "Oslo" });
            Assert.Equal("DeletedCount = 2", result.Message);
            Assert.Equal("2", result.HelpLink);
            Assert.Equal(new[] { "Cid/50/Lima" }, Rows());
            // When nothing matches, the message reads null rather than 0, and the remaining row
            // stays.
            Assert.Equal("DeletedCount = null", Remove<Person>.FilterAndRemove(new Person { City = "Rome" }).Message);
            Assert.Single(Rows());
        }

        [Fact]
        public void CompareAndRemove_DeletesTheDocumentsWithinDiffOfTheElement()
        {
            Seed(P("Ann", 30, "Oslo"), P("Ann", 31, "Oslo"), P("Ann", 31, "Rome"), P("Bob", 60, "Lima"));
            var names = new List<string> { "Name", "Age", "City" };
            // With diff 1, all three Ann rows are deleted, while Bob/60/Lima, which differs from
            // Ann/31/Oslo in every field, is kept. Message and HelpLink report 3.
            var result = Remove<Person>.CompareAndRemove(names, 1, P("Ann", 31, "Oslo"));
            Assert.Equal("DeletedCount = 3", result.Message);
            Assert.Equal("3", result.HelpLink);
            Assert.Equal(new[] { "Bob/60/Lima" }, Rows());
            // With diff 0 and a null City, Bob/60/Lima is not deleted, and the count reads null.
            Assert.Equal("DeletedCount = null", Remove<Person>.CompareAndRemove(names, 0, P("Bob", 60, null)).Message);
            Assert.Single(Rows());
        }
    }
}
