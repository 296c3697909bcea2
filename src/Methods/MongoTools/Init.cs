using UsefullStuff.Common.Methods.MongoTools.Constants;

namespace UsefullStuff.Common.Methods.MongoTools
{
    public static class Init
    {
        /// <summary>
        /// Configures the constants for MongoDb usage
        /// </summary>
        /// <param name="ConnString">Connection string of the database server</param>
        /// <param name="CollectionName">Name of the collection</param>
        /// <param name="DBName">Name of the database</param>
        /// <returns>boolean value to indicate success</returns>
        public static bool MongoConst(string ConnString, string CollectionName, string DBName)
        {
            if (string.IsNullOrEmpty(ConnString) || string.IsNullOrEmpty(CollectionName) || string.IsNullOrEmpty(DBName))
                return false;

            Consts.MongoDBName = DBName;
            Consts.MongoCollectionName = CollectionName;
            Consts.MongoConnString = ConnString;
            return true;
        }
    }
}
