using Npgsql;
using RepGestionSQL;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RepGestionBase
{
    /// <summary>
    /// What a piece of work of the daemon runs with: the daemon, the service's settings, the logs,
    /// and queries on the daemon's database.
    /// </summary>
    public class ContexteReplicateur
    {
        public ReplicationDaemon Daemon;
        public TemplateObjet.Logs Logs = new TemplateObjet.Logs();
        UserParams _UserParams;

        public ContexteReplicateur(ReplicationDaemon daemon)
        {
            Daemon = daemon;
        }

        /// <summary>
        /// Read from the database on first use.
        /// </summary>
        public UserParams UserParams => _UserParams ??= new UserParams(this);

        /// <summary>
        /// Runs sql, where {n} stands for args[n] sent as a parameter; a collection other than a
        /// string stands for the parenthesised list of its items as text. The callback runs for each
        /// row, one after another. Each call has its own connection, so a callback may query too.
        /// </summary>
        public async Task SqlForEachAsync(string sql, Func<SQLRow, Task> callback, List<object> args)
        {
            static bool IsList(object arg) => arg is IEnumerable && !(arg is string);
            string text = Regex.Replace(sql, @"\{(\d+)\}", m =>
            {
                int n = int.Parse(m.Groups[1].Value);
                return IsList(args[n]) ? "(SELECT unnest($" + (n + 1) + "))" : "$" + (n + 1);
            });

            await using var connection = new NpgsqlConnection(Daemon.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            await using var command = new NpgsqlCommand(text, connection);
            foreach (object arg in args)
                command.Parameters.Add(new NpgsqlParameter() { Value = IsList(arg) ? ((IEnumerable)arg).Cast<object>().Select(item => item.ToString()).ToArray() : arg });

            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            var row = new SQLRow(reader);
            while (await reader.ReadAsync().ConfigureAwait(false))
                await callback(row).ConfigureAwait(false);
        }
    }
}
