/*
 * These tests run WebPushNotification against the database and a local receiver that records each
 * push by subscription name. They cover building and JSON round-tripping, VAPID key creation and
 * storage, recipient choice by app and by each filter, and skipping a recipient whose push fails.
 * Each test instance empties the recipient, replica, parameter and right tables and the received
 * queue, so it starts with no recipients. Only the VAPID test empties user_params.
 */
using IOLicence;
using Newtonsoft.Json.Linq;
using norroZo.Core;
using Npgsql;
using RepGestionBase;
using Stubs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Backend.Tests
{
    // The VAPID keys are cached for the whole process and never cleared: GetVAPIDKeys_ runs
    // before the Send_ tests, which fill the cache.
    [TestCaseOrderer("Backend.Tests.ByMethodName", "Backend.Tests")]
    public class WebPushNotificationTests
    {
        /// <summary>
        /// Static, so one receiver on one port serves every test, and subscriptions made earlier
        /// keep pointing at it.
        /// </summary>
        static readonly PushService Push = new PushService();
        static readonly ReplicationDaemon Tlr = new ReplicationDaemon() { IsTLR = true, Env = new RepEnv() { Domain = "localhost", SecuredPort = 8443 } };
        /// <summary>
        /// xUnit makes a new instance per test, so each test's context reads user_params afresh.
        /// </summary>
        readonly ContexteReplicateur Ctx = new ContexteReplicateur(Tlr);

        public WebPushNotificationTests()
        {
            Sql("TRUNCATE app_access, rep_replicateur, profil_parametre, profil_droit");
            Push.Received.Clear();
        }

        /// <summary>
        /// Uses positional $1…$n placeholders directly, unlike ContexteReplicateur's {n}. Null args
        /// become DBNull, and the result is the first column of the first row.
        /// </summary>
        static object Sql(string sql, params object[] args)
        {
            using var connection = new NpgsqlConnection(Tlr.ConnectionString);
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            foreach (object arg in args)
                command.Parameters.Add(new NpgsqlParameter() { Value = arg ?? DBNull.Value });
            return command.ExecuteScalar();
        }

        /// <summary>
        /// Without a subscription, a fresh one is made at the receiver under name, so pushes
        /// reaching it are recorded as name. Passing "" stores an empty subscription instead.
        /// </summary>
        static ulong Store(string name, long profil = 1, string apps = "app1", long? replicateur = null, string subscription = null)
        {
            // ExecuteScalar boxes the bigint as long, which must be unboxed as long before
            // converting to ulong.
            return (ulong)(long)Sql("INSERT INTO app_access (guid, no_profil, push_subscription, apps_id, no_rep_replicateur_use) VALUES ($1, $2, $3, $4, $5) RETURNING no_app_access",
                name, profil, subscription ?? Push.Subscribe(name), apps, replicateur);
        }

        static string[] Reached() => Push.Received.Select(push => push.Subscription).Order().ToArray();

        static void AssertSent(ulong[] expected, List<ulong> sent) => Assert.Equal(expected.Order(), sent.Order());

        /// <summary>
        /// Console.Error is swapped for a buffer and restored even if action throws, so the logged
        /// warnings can be inspected.
        /// </summary>
        static string Errors(Action action)
        {
            TextWriter error = Console.Error;
            var captured = new StringWriter();
            Console.SetError(captured);
            try { action(); }
            finally { Console.SetError(error); }
            return captured.ToString();
        }

        [Fact]
        public void Build_ConstructorsOptionsAndJsonRoundTrip()
        {
            static string DefaultUrl(WebPushNotification n) => (string)JObject.Parse(n.ToJSON())["data"]["onActionClick"]["default"]["url"];
            // One app gives that app's /#/app1/ page, while several apps or none give /home/#.
            Assert.Equal("/#/app1/", DefaultUrl(new WebPushNotification("app1", "m", new object[0])));
            Assert.Equal("/#/app1/", DefaultUrl(new WebPushNotification(new List<string>() { "app1" }, "m", new object[0])));
            Assert.Equal("/home/#", DefaultUrl(new WebPushNotification(new List<string>() { "app1", "app2" }, "m", new object[0])));
            Assert.Equal("/home/#", DefaultUrl(new WebPushNotification("m", new object[0])));

            var n = new WebPushNotification("app1", "m", new object[0]).WithTitle("Titre").WithTag("t").WithIcon("/i.png")
                .WithCustomVibrate(new[] { 5, 6 }).Renotify().Silent().RequireInteraction()
                .WithAction("Voir", "/a").WithAction("Ouvrir", "/b").WithURL("x/y?z");
            JObject json = JObject.Parse(n.ToJSON());
            Assert.Equal("Titre", (string)json["title"]);
            Assert.Equal("t", (string)json["tag"]);
            Assert.Equal("/i.png", (string)json["icon"]);
            Assert.Equal(new[] { 5, 6 }, json["vibrate"].ToObject<int[]>());
            Assert.True((bool)json["renotify"] && (bool)json["silent"] && (bool)json["requireInteraction"]);
            // Actions are numbered from 1 in the order added, so "Ouvrir" is action2.
            Assert.Equal("action2", (string)json["actions"][1]["action"]);
            Assert.Equal("Ouvrir", (string)json["actions"][1]["title"]);
            // An action's "/b" is expected as "/#/b", and WithURL("x/y?z") is expected URL-escaped
            // after /home/#.
            Assert.Equal("/#/b", (string)json["data"]["onActionClick"]["action2"]["url"]);
            Assert.Equal("/home/#x%2Fy%3Fz", (string)json["data"]["onActionClick"]["default"]["url"]);

            var copy = new WebPushNotification();
            copy.FromJSON(n.ToJSON());
            Assert.Equal(n.ToJSON(), copy.ToJSON());
        }

        [Fact]
        public void GetVAPIDKeys_OnlyTheTlrMakesThemThenTheyAreSavedAndReused()
        {
            // With user_params empty, no saved keys exist, so the first TLR request must create
            // them.
            Sql("TRUNCATE user_params");
            Store("a");
            var notTlr = new ContexteReplicateur(new ReplicationDaemon() { Env = Tlr.Env });
            Assert.Null(WebPushNotification.GetVAPIDKeys(notTlr));
            // Without keys, the send is expected to return no ids, log a warning naming VAPID and
            // reach no one.
            string errors = Errors(() => Assert.Empty(new WebPushNotification("app1", "m", new object[0]).SendAsync(notTlr).Result));
            Assert.Contains("VAPID", errors);
            Assert.Empty(Push.Received);

            WebPushNotification.VAPIDKeys keys = WebPushNotification.GetVAPIDKeys(Ctx);
            // A new context rereads user_params, which shows the keys were saved under VapidKeys.
            WebPushNotification.VAPIDKeys saved = WebPushNotification.VAPIDKeys.FromString(new ContexteReplicateur(Tlr).UserParams.GetString("VapidKeys"));
            Assert.False(string.IsNullOrEmpty(keys.Public) || string.IsNullOrEmpty(keys.Private));
            Assert.Equal((keys.Public, keys.Private), (saved.Public, saved.Private));
            // Same instance, not equal values: the keys are expected to be cached for the process.
            Assert.Same(keys, WebPushNotification.GetVAPIDKeys(new ContexteReplicateur(Tlr)));
        }

        [Fact]
        public void Send_ReachesEachSubscriptionOfTheApp()
        {
            ulong[] expected = { Store("exact", apps: "app1"), Store("first", apps: "app1,b"), Store("last", apps: "a,app1"), Store("middle", apps: "a,app1,b") };
            Store("other", apps: "app2");
            // xapp1 and app1x must not match app1, so only whole comma-separated items count.
            Store("suffix", apps: "xapp1,b");
            Store("prefix", apps: "a,app1x");
            // An empty subscription is expected to be skipped rather than pushed to.
            Store("unsubscribed", subscription: "");
            var n = new WebPushNotification("app1", "Bonjour {0}", new object[] { "Marie" }).Renotify();

            AssertSent(expected, n.Send(Ctx));

            Assert.Equal(new[] { "exact", "first", "last", "middle" }, Reached());
            Assert.All(Push.Received, push => Assert.True(push.Size > 0));
            // Though Renotify was set, the JSON after Send is expected to have renotify false.
            Assert.False((bool)JObject.Parse(n.ToJSON())["renotify"]);
        }

        [Fact]
        public void Send_EachFilterKeepsTheRightRecipients()
        {
            // From the assertions below, replicators 10, 11 and 12 belong to mags 100, 101 and
            // 102. So no_mags reaches a recipient through its no_rep_replicateur_use.
            Sql("INSERT INTO rep_replicateur VALUES (10, 100), (11, 101), (12, 102)");
            // Profile 1 has P1 on, and profile 2 has P1 off and P2 on. So P1 keeps a, P2 or P1
            // keeps a and b, and profile 3 matches neither.
            Sql("INSERT INTO profil_parametre VALUES (1, 'P1', TRUE), (2, 'P1', FALSE), (2, 'P2', TRUE)");
            // Asking for right 5 or 6 keeps only b, whose profile 2 has 5; profile 3's right 7
            // matches neither.
            Sql("INSERT INTO profil_droit VALUES (2, 5), (3, 7)");
            ulong a = Store("a", 1, replicateur: 10), b = Store("b", 2, replicateur: 11), c = Store("c", 3, replicateur: 12);
            var n = new WebPushNotification("app1", "m", new object[0]);

            AssertSent([b], n.Send(Ctx, limit_to_no_app_access: [(long)b]));
            AssertSent([a, c], n.Send(Ctx, limit_to_no_app_access: [(long)a, (long)c]));
            AssertSent([a, b], n.Send(Ctx, limit_to_profil: [1, 2]));
            AssertSent([b], n.Send(Ctx, limit_to_no_mags: [101]));
            AssertSent([a, c], n.Send(Ctx, limit_to_no_mags: [100, 102]));
            AssertSent([a], n.Send(Ctx, limit_to_params: ["P1"]));
            AssertSent([a, b], n.Send(Ctx, limit_to_params: ["P2", "P1"]));
            AssertSent([b], n.Send(Ctx, limit_to_rights: [(CSTRights)5, (CSTRights)6]));
        }

        [Fact]
        public void Send_SkipsAndLogsARecipientWhosePushFails()
        {
            ulong a = Store("a");
            JObject broken = JObject.Parse(Push.Subscribe("broken"));
            // Replacing p256dh with a value that is not an encoded P-256 point makes only this
            // recipient's push fail.
            broken["p256dh"] = "AAAA";
            Store("broken", subscription: broken.ToString());
            ulong c = Store("c");
            List<ulong> sent = null;

            // Send is expected to carry on past the failure, return the other two ids and log the
            // failed subscription's name.
            string errors = Errors(() => sent = new WebPushNotification("app1", "m", new object[0]).Send(Ctx));

            AssertSent([a, c], sent);
            Assert.Equal(new[] { "a", "c" }, Reached());
            Assert.Contains("broken", errors);
        }
    }
}
