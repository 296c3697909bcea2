/*
 * Shared, settable MongoDB names and connection string; Write falls back to the database and
 * collection names.
 */
namespace UsefullStuff.Common.Methods.MongoTools.Constants
{
    public static class Consts
    {
        public static string MongoDBName { get; set; }
        public static string MongoCollectionName { get; set; }
        public static string MongoConnString { get; set; }
    }
}
