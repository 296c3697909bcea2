// Example: stores, reads, updates, removes and converts documents with UsefullStuff.Common.
// Usage: dotnet run --project example [connection string, mongodb://127.0.0.1:27017 by default]
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using UsefullStuff.Common.Methods.MongoTools;
using UsefullStuff.Common.Methods.MongoTools.Methods;

// Points the library at collection people in database example on the given server, then makes one
// pass of inserts, reads, an update, a removal and a conversion, printing each result. Every later
// call depends on this configuration.
string connString = args.Length > 0 ? args[0] : "mongodb://127.0.0.1:27017";
Console.WriteLine($"MongoConst: {Init.MongoConst(connString, "people", "example")}");

var write = new Write<Person>();
// InSert and ButchInSert answer null when they succeed, so the null-conditional prints null
// instead of throwing.
Console.WriteLine($"InSert: {write.InSert(new Person { Name = "Ann", Age = 30, City = "Oslo" })?.Message ?? "null"}");
Console.WriteLine($"ButchInSert: {write.ButchInSert(new List<Person> { new Person { Name = "Bob", Age = 40, City = "Lima" }, new Person { Name = "Cid", Age = 50, City = "Paris" } })?.Message ?? "null"}");
Show("stored", Read<Person>.AllFiltered(new Person()));

Console.WriteLine($"Check City = Lima: {string.Join(", ", Read<Person>.Check(new Person { City = "Lima" }).Select(p => p.Name))}");
Show("AllFiltered Name = Cid", Read<Person>.AllFiltered(new Person { Name = "Cid" }));

// Cid is matched by Name and given Age 55. The update leaves City null, so the stored Paris is
// kept.
Console.WriteLine($"UpSert_Compare Cid, Age = 55: {write.UpSert_Compare(new Person { Name = "Cid" }, new Person { Name = "Cid", Age = 55 }).Message}");
Console.WriteLine($"FilterAndRemove City = Lima: {Remove<Person>.FilterAndRemove(new Person { City = "Lima" }).Message}");
Show("stored", Read<Person>.AllFiltered(new Person()));

// Names are matched ignoring case, so Name and City reach name and city, while Age has no target.
var view = UsefullStuff.Common.Methods.Converter<PersonView, Person>.Convert(new PersonView(), new Person { Name = "Ann", Age = 30, City = "Oslo" });
Console.WriteLine($"Convert: name = {view.name}, city = {view.city}");

// Removes _id from each listed document in place before printing it.
static void Show(string what, List<BsonDocument> docs)
{
    Console.WriteLine($"{what}:");
    foreach (var doc in docs)
    {
        doc.Remove("_id");
        Console.WriteLine($"  {doc}");
    }
}

[BsonIgnoreExtraElements]
public class Person
{
    public string Name { get; set; }
    public int? Age { get; set; }
    public string City { get; set; }
}

public class PersonView
{
    public string name { get; set; }
    public string city { get; set; }
}
