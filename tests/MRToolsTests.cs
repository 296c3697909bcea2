/*
 * Unit tests for the reflection helpers. MRTools and the ValueByName interface read, set and list
 * members by name, and Converter copies same-named properties from one class to another, nested
 * classes included.
 */
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;
using UsefullStuff.Common.Interfaces;
using UsefullStuff.Common.Methods;
using Xunit;

namespace UsefullStuff.Common.Tests
{
    public class Item
    {
        /// <summary>
        /// GetFields_MongoMod reports this property as n, its stored element name.
        /// </summary>
        [BsonElement("n")]
        public string Name { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// GetFields_MongoMod leaves this out, but GetFields still lists it.
        /// </summary>
        [BsonIgnore]
        public string Note { get; set; }
    }

    public class Named : ValueByName
    {
        public string Name { get; set; } = "x";
        /// <summary>
        /// This is a public field, not a property: GetVal reads it, yet GetFields leaves it out.
        /// </summary>
        public int Count = 3;
    }

    public class Addr { public string Street { get; set; } public string Zip { get; set; } }
    public class AddrDto { public string street { get; set; } public string zip { get; set; } }
    public class Cust { public string Name { get; set; } public Addr Home { get; set; } }
    public class CustDto { public string name { get; set; } public AddrDto home { get; set; } }
    public class ItemRow { public string N { get; set; } public int Count { get; set; } public string Other { get; set; } }

    public class MRToolsTests
    {
        [Fact]
        public void MRTools_ReadsAndSetsMembersByName_AndListsTheirNames()
        {
            var item = new Item { Name = "a", Count = 2 };
            // NAME finds Name, so MRTools.GetVal matches member names ignoring case.
            Assert.Equal("a", MRTools.GetVal("NAME", item));
            // SetVal answers the value it stored, and the object itself changes.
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
            // Unlike MRTools.GetVal, the interface's GetVal matches case exactly and answers null
            // for this name.
            Assert.Null(named.GetVal("name"));
            Assert.Equal(new List<string> { "Name" }, named.GetFields());
        }
    
        [Fact]
        public void Converter_CopiesPropertiesIgnoringCase_AndNestedClasses()
        {
            // home is supplied as an empty AddrDto, and the test expects its street and zip to be
            // filled from the nested Addr.
            var dto = Converter<CustDto, Cust>.Convert(new CustDto { home = new AddrDto() },
                new Cust { Name = "N", Home = new Addr { Street = "Main 1", Zip = "123" } });
            Assert.Equal("N", dto.name);
            Assert.Equal("Main 1", dto.home.street);
            Assert.Equal("123", dto.home.zip);
            // More names match through BsonElement than by property name: the matching names are still copied.
            Assert.Equal(2, Converter<ItemRow, Item>.Convert(new ItemRow(), new Item { Name = "a", Count = 2 }).Count);
        }
    }
}
