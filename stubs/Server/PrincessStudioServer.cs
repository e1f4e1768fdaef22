// Stand-in for the PrincessStudio server (the game's server): plain, in memory, over HTTP on
// localhost. It holds the session of the game client that logged in, that client's Config and
// OpponentConfig (as the JSON the plug-in sends), and the send-all flag.
//   GET  /session          {"SessionId": id, or null until a client has logged in}
//   GET  /config, PUT /config, GET /config/opponent, PUT /config/opponent
//   POST /send-all         the next sync sends everything
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PrincessStudioServer
{
    public sealed class PrincessStudioServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly object _lock = new();

        public PrincessStudioServer()
        {
            // A free port on this machine.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://localhost:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }
        public string SessionId { get; private set; }
        public JsonNode Config { get; private set; }
        public JsonNode OpponentConfig { get; private set; }
        public bool SendAll { get; private set; }
        public List<string> Requests { get; } = new();

        /// <summary>The game client logs in with its session's configs: {"Config": {...}, "OpponentConfig": {...}}.</summary>
        public void LogIn(string sessionJson)
        {
            var session = JsonNode.Parse(sessionJson);
            lock (_lock)
            {
                Config = session["Config"];
                OpponentConfig = session["OpponentConfig"];
                SessionId = Guid.NewGuid().ToString("N");
            }
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                try { Handle(context); }
                catch (Exception e)
                {
                    context.Response.StatusCode = 400;
                    Write(context, JsonSerializer.Serialize(new { error = e.Message }));
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string route = $"{request.HttpMethod} {request.Url.AbsolutePath}";
            lock (_lock)
            {
                Requests.Add(route);
                if (route != "GET /session" && SessionId == null)
                {
                    context.Response.StatusCode = 401;
                    Write(context, "{}");
                    return;
                }
                switch (route)
                {
                    case "GET /session": Write(context, JsonSerializer.Serialize(new { SessionId })); break;
                    case "GET /config": Write(context, Config.ToJsonString()); break;
                    case "PUT /config": Config = JsonNode.Parse(body); Write(context, "{}"); break;
                    case "GET /config/opponent": Write(context, OpponentConfig.ToJsonString()); break;
                    case "PUT /config/opponent": OpponentConfig = JsonNode.Parse(body); Write(context, "{}"); break;
                    case "POST /send-all": SendAll = JsonSerializer.Deserialize<bool>(body); Write(context, "{}"); break;
                    default: context.Response.StatusCode = 404; Write(context, "{}"); break;
                }
            }
        }

        private static void Write(HttpListenerContext context, string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
