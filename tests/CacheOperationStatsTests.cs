/*
 * These tests check CacheOperationStats.RefreshQueueStats against a live PostgreSQL database. One
 * test fills operations with known flags and compares the row count, the count of rows with the
 * error bit, and the table's total relation size. The other test connects to a database where the
 * queries are expected to fail, and expects zeros rather than an exception.
 */
using Npgsql;
using RepCommon;
using RepGestionBase;
using TemplateObjet;
using Xunit;

namespace Backend.Tests
{
    public class CacheOperationStatsTests
    {
        static readonly string ConnectionString = new ReplicationDaemon().ConnectionString;

        [Fact]
        public void CountsOperationsErrorsAndTableSize()
        {
            using var connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            int error = (int)OperationFlag.OPFLAG_WITHERROR;
            // TRUNCATE makes the counts cover just these rows, and unnest turns the int array into
            // one row per flag.
            using (var command = new NpgsqlCommand("TRUNCATE operations; INSERT INTO operations (flag) SELECT unnest(@flags)", connection))
            {
                // The flags are 0, 1, 3, 4, 25 and 10, so six rows. Only 1, 3 and 25 have bit 1
                // set, which gives NbErr 3; 4 and 10 carry other bits only.
                command.Parameters.AddWithValue("flags", new[] { 0, error, error | 2, 4, error | 8 | 16, 2 | 8 });
                command.ExecuteNonQuery();
            }
            // The size is read after the inserts on the same connection, so it is the figure
            // RefreshQueueStats should see.
            long size = (long)new NpgsqlCommand("SELECT pg_total_relation_size('operations')", connection).ExecuteScalar();

            CacheOperationStats stats = CacheOperationStats.RefreshQueueStats(new ReplicationDaemon(), new ProgressTraitment(), connection);

            Assert.Equal(6, stats.Nb);
            Assert.Equal(3, stats.NbErr);
            Assert.True(size > 0);
            Assert.Equal(size, stats.Size);
        }

        [Fact]
        public void GivesZerosWhenTheQueriesFail()
        {
            // Same server and credentials, but the postgres database, where the operations queries
            // are expected to fail.
            var builder = new NpgsqlConnectionStringBuilder(ConnectionString) { Database = "postgres" };
            using var connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();

            CacheOperationStats stats = CacheOperationStats.RefreshQueueStats(new ReplicationDaemon(), new ProgressTraitment(), connection);

            Assert.Equal(0, stats.Nb);
            Assert.Equal(0, stats.NbErr);
            Assert.Equal(0, stats.Size);
        }
    }
}
