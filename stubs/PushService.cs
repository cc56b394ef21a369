// Stand-in for a browser's push service, which can't be had here: an HTTP server on 127.0.0.1
// that takes Web Push posts as a push service does, answering 201 Created, and records and prints
// which subscription each push reached and its size. Subscribe makes a subscription pointing at
// it, with fresh P-256 and auth keys, as a browser would. Used by the tests and the example.
using Newtonsoft.Json;
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Stubs
{
    public class PushService
    {
        readonly HttpListener Listener = new HttpListener();
        readonly int Port;

        /// <summary>
        /// The subscription name and the size in bytes of each push received, in order.
        /// </summary>
        public readonly ConcurrentQueue<(string Subscription, long Size)> Received = new ConcurrentQueue<(string, long)>();

        public PushService()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            Listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context = await Listener.GetContextAsync();
                var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                string name = context.Request.Url.AbsolutePath.Substring("/push/".Length);
                Received.Enqueue((name, body.Length));
                Console.WriteLine("push service: push for " + name + ", " + body.Length + " bytes");
                context.Response.StatusCode = 201;
                context.Response.Close();
            }
        }

        /// <summary>
        /// A subscription as stored in app_access.push_subscription.
        /// </summary>
        public string Subscribe(string name)
        {
            using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            ECParameters point = key.ExportParameters(false);
            return JsonConvert.SerializeObject(new
            {
                endpoint = "http://127.0.0.1:" + Port + "/push/" + name,
                p256dh = Base64Url.EncodeToString([0x04, .. point.Q.X, .. point.Q.Y]),
                auth = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16))
            });
        }
    }
}
