/*
 * Gathers three figures about the operations table: its row count, how many rows carry the error
 * flag bit, and its total size. Two queries run one after the other on the same connection, and
 * each writes into a fresh stats object through its row callback. Any exception is swallowed, so
 * fields not yet reached keep their zero defaults.
 */
namespace RepGestionBase
{
    public class CacheOperationStats
    {
        public double Size;
        public int Nb;
        public int NbErr;

        public static CacheOperationStats RefreshQueueStats(ReplicationDaemon ParentDaemon, TemplateObjet.ProgressTraitment InterrogationTraitment, System.Data.Common.DbConnection SqlConnection)
        {
            CacheOperationStats newCache = new CacheOperationStats();

            using (InterrogationTraitment.Logs.Do("Collection statistiques sur la queue des travaux..."))
                try
                {

                    // COALESCE turns the NULL that SUM returns on an empty table into 0, so
                    // GetInt32(1) still gets a number.
                    RepGestionSQL.SQLDirectReader reader = new RepGestionSQL.SQLDirectReader(SqlConnection, "SELECT COUNT(*), COALESCE(SUM(CASE WHEN (flag&" + ((int)RepCommon.OperationFlag.OPFLAG_WITHERROR).ToString() + ") <> 0 THEN 1 ELSE 0 END), 0) FROM operations");
                    reader.DatasTraitment += delegate (RepGestionSQL.SQLDirectReader Reader, RepGestionSQL.SQLReaderResult SqlDataResult)
                    {
                        while (SqlDataResult.DataReader.Read())
                        {
                            newCache.Nb = SqlDataResult.DataReader.GetInt32(0);
                            newCache.NbErr = SqlDataResult.DataReader.GetInt32(1);
                        }
                    };
                    reader.ContextReturnData = null;
                    reader.Execute(InterrogationTraitment);

                    reader = new RepGestionSQL.SQLDirectReader(SqlConnection, "SELECT pg_total_relation_size('operations')");
                    reader.DatasTraitment += delegate (RepGestionSQL.SQLDirectReader Reader, RepGestionSQL.SQLReaderResult SqlDataResult)
                    {
                        while (SqlDataResult.DataReader.Read())
                        {
                            // pg_total_relation_size counts the table, its indexes and TOAST in
                            // bytes, and the long widens to double here.
                            newCache.Size = SqlDataResult.DataReader.GetInt64(0);
                        }
                    };
                    reader.Execute(InterrogationTraitment);
                }
                catch { }

            return newCache;
        }
    }
}
