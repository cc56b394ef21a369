// The README's example: a caller sends one web push to the stored subscriptions of an app, then
// reads the operations-queue figures.
using Npgsql;
using norroZo.Core;
using RepCommon;
using RepGestionBase;
using Stubs;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TemplateObjet;

var push = new PushService();
// IsTLR is set because the tests show a non-TLR context gets no VAPID keys and sends nothing.
var daemon = new ReplicationDaemon() { IsTLR = true, Env = new RepEnv() { Domain = "localhost", SecuredPort = 8443 } };
var ctx = new ContexteReplicateur(daemon);
// Runs a statement and ignores its rows, blocking until done; args fill {0}, {1}… as parameters.
void Sql(string sql, params object[] args) => ctx.SqlForEachAsync(sql, row => Task.CompletedTask, new List<object>(args)).Wait();

// apps_id is a comma list, so alice and bob ("caisse,stock") both match "stock" and carol does
// not: two ids and two pushes are expected.
foreach (var (name, apps) in new[] { ("alice", "stock"), ("bob", "caisse,stock"), ("carol", "caisse") })
    Sql("INSERT INTO app_access (guid, no_profil, push_subscription, apps_id) VALUES ({0}, 1, {1}, {2})", name, push.Subscribe(name), apps);

List<ulong> sent = new WebPushNotification("stock", "Stock bas : {0}", new object[] { "REF-42" })
    .WithTitle("Alerte stock").WithAction("Voir", "/stock/REF-42").Send(ctx);
Console.WriteLine("Send returned no_app_access " + string.Join(", ", sent) + "; the push service received " + push.Received.Count + " pushes");

// Flags 0, 2 and 1|2 = 3 give three rows, one of them with the error bit, so Nb 3 and NbErr 1 are
// expected.
Sql("INSERT INTO operations (flag) VALUES (0), (2), ({0})", (int)OperationFlag.OPFLAG_WITHERROR | 2);
using var connection = new NpgsqlConnection(daemon.ConnectionString);
connection.Open();
// RefreshQueueStats takes this already open connection rather than the context's per-call ones.
CacheOperationStats stats = CacheOperationStats.RefreshQueueStats(daemon, new ProgressTraitment(), connection);
Console.WriteLine("Operations queue: Nb = " + stats.Nb + ", NbErr = " + stats.NbErr + ", Size = " + stats.Size + " bytes");
