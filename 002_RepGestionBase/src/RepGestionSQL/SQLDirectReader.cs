using System;
using System.Data.Common;

namespace RepGestionSQL
{
    /// <summary>
    /// Runs one query on an open connection and hands its open reader to the DatasTraitment
    /// handlers. Errors reach the caller.
    /// </summary>
    public class SQLDirectReader
    {
        public DbConnection Connection;
        public string Sql;
        public object ContextReturnData;

        public event Action<SQLDirectReader, SQLReaderResult> DatasTraitment;

        public SQLDirectReader(DbConnection connection, string sql)
        {
            Connection = connection;
            Sql = sql;
        }

        public void Execute(TemplateObjet.ProgressTraitment traitment)
        {
            using (DbCommand command = Connection.CreateCommand())
            {
                command.CommandText = Sql;
                using (DbDataReader reader = command.ExecuteReader())
                    DatasTraitment?.Invoke(this, new SQLReaderResult() { DataReader = reader });
            }
        }
    }
}
