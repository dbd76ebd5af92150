// Stand-in for the Firebase Realtime Database REST service that the mod's
// backend (src/ManitoBackend.cs) talks to. Plain and small: one JSON tree held
// in memory, addressed by paths like /parcels/ID.json, with GET, PUT and DELETE.
// No auth, no query strings, no persistence; the tree starts empty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ManitoStubs
{
    public class DatabaseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        // The database root sits under the key "root", so it is handled like any other node.
        private readonly JsonObject _tree = new JsonObject();
        private readonly object _lock = new object();

        public string Url { get; private set; }

        public static DatabaseServer Start(int port = 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, port);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new DatabaseServer { Url = $"http://127.0.0.1:{port}" };
            server._listener.Prefixes.Add(server.Url + "/");
            server._listener.Start();
            Task.Run(server.Loop);
            return server;
        }

        public static void Main(string[] args)
        {
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (var server = Start(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine($"Parcel server stand-in listening at {server.Url}");
                stop.WaitOne();
            }
        }

        public void Dispose() => _listener.Close();

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx = null;
                try
                {
                    ctx = await _listener.GetContextAsync().ConfigureAwait(false);
                    string body = Handle(ctx.Request, out int status);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    ctx.Response.Close(Encoding.UTF8.GetBytes(body), false);
                }
                catch (Exception)
                {
                    ctx?.Response.Abort(); // listener stopped or client went away
                }
            }
        }

        private string Handle(HttpListenerRequest request, out int status)
        {
            string path = request.Url.AbsolutePath;
            path = path.EndsWith(".json") ? path.Substring(0, path.Length - 5) : path;
            string[] keys = path.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).Prepend("root").ToArray();
            status = 200;
            JsonNode value = null;
            if (request.HttpMethod == "GET")
            {
                lock (_lock)
                {
                    JsonNode node = _tree;
                    foreach (string key in keys)
                        node = (node as JsonObject)?[key];
                    return node?.ToJsonString() ?? "null";
                }
            }
            if (request.HttpMethod == "PUT")
            {
                try
                {
                    value = JsonNode.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                }
                catch (JsonException ex)
                {
                    status = 400;
                    return Error("Invalid JSON: " + ex.Message);
                }
            }
            else if (request.HttpMethod != "DELETE")
            {
                status = 405;
                return Error("Method not allowed");
            }
            lock (_lock)
            {
                // DELETE, and PUT of null, only remove; any other PUT replaces the node.
                Remove(keys);
                // A PUT of {}, or of an object holding null children, is stored as sent here. The
                // real service keeps no empty objects or null values, so there such a PUT removes
                // the node.
                if (value != null)
                    Store(keys, value);
                return value?.ToJsonString() ?? "null";
            }
        }

        private void Store(string[] keys, JsonNode value)
        {
            JsonObject parent = _tree;
            foreach (string key in keys.Take(keys.Length - 1))
            {
                if (!(parent[key] is JsonObject next))
                    parent[key] = next = new JsonObject();
                parent = next;
            }
            parent[keys[^1]] = value;
        }

        private void Remove(string[] keys)
        {
            var chain = new List<JsonObject> { _tree };
            for (int i = 0; i < keys.Length - 1; i++)
            {
                if (!(chain[i][keys[i]] is JsonObject next))
                    return;
                chain.Add(next);
            }
            chain[^1].Remove(keys[^1]);
            // Drop parents left empty; chain[0] is the holder, so "root" itself may go (GET / is then null).
            for (int i = chain.Count - 1; i > 0 && chain[i].Count == 0; i--)
                chain[i - 1].Remove(keys[i - 1]);
        }

        private static string Error(string message) => new JsonObject { ["error"] = message }.ToJsonString();
    }
}
