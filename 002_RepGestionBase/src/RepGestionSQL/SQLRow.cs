using System;
using System.Data.Common;

namespace RepGestionSQL
{
    /// <summary>
    /// The current row of a reader, read by column name.
    /// </summary>
    public class SQLRow
    {
        readonly DbDataReader Reader;

        public SQLRow(DbDataReader reader)
        {
            Reader = reader;
        }

        public long GetInt64(string column) => Convert.ToInt64(Reader[column]);

        public ulong GetUInt64(string column) => Convert.ToUInt64(Reader[column]);

        public string GetString(string column) => Reader[column] as string;
    }
}
