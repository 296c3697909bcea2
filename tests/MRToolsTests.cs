using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;
using UsefullStuff.Common.Interfaces;
using UsefullStuff.Common.Methods;
using Xunit;

namespace UsefullStuff.Common.Tests
{
    public class Item
    {
        [BsonElement("n")]
        public string Name { get; set; }
        public int Count { get; set; }
        [BsonIgnore]
        public string Note { get; set; }
    }

    public class Named : ValueByName
    {
        public string Name { get; set; } = "x";
        public int Count = 3;
    }

    public class MRToolsTests
    {
        [Fact]
        public void MRTools_ReadsAndSetsMembersByName_AndListsTheirNames()
        {
            var item = new Item { Name = "a", Count = 2 };
            Assert.Equal("a", MRTools.GetVal("NAME", item));
            Assert.Equal(5, MRTools.SetVal("Count", 5, item));
            Assert.Equal(5, item.Count);
            Assert.Equal(new[] { "Name", "Count", "Note" }, MRTools.GetFields(item));
            Assert.Equal(new[] { "n", "Count" }, MRTools.GetFields_MongoMod(item));
        }

        [Fact]
        public void ValueByName_ReadsMembersThroughTheInterface()
        {
            ValueByName named = new Named();
            Assert.Equal("x", named.GetVal("Name"));
            Assert.Equal(3, named.GetVal("Count"));
            Assert.Null(named.GetVal("name"));
            Assert.Equal(new List<string> { "Name" }, named.GetFields());
        }
    }
}
