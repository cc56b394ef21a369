using System.Data.Common;

namespace RepGestionSQL
{
    /// <summary>
    /// What a SQLDirectReader hands to its handlers: the open reader of its query.
    /// </summary>
    public class SQLReaderResult
    {
        public DbDataReader DataReader;
    }
}
