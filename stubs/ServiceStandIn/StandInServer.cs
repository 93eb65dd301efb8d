// Stands in for every server the app calls (Firebase Auth and secure-token, Google OAuth, Firestore REST, the app's
// cloud functions): one HttpListener on 127.0.0.1, routes told apart by path. Start it from the command line
// (Program.cs) or in-process from the tests.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    public class StandInServer : IDisposable
    {
        private HttpListener _listener;

        public Store Store { get; } = new Store();
        public int Port { get; private set; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";

        /// <summary>Starts listening on 127.0.0.1:port (0 picks a free port). seed is JSON text or a JSON file's path.</summary>
        public void Start(int port, string seed = null)
        {
            if (!string.IsNullOrWhiteSpace(seed))
            {
                Store.LoadSeed(Http.ParseJson(seed.TrimStart().StartsWith("{") ? seed : File.ReadAllText(seed)));
            }
            Port = port != 0 ? port : FreePort();
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            var listener = _listener;
            _ = Task.Run(() => AcceptLoopAsync(listener));
        }

        /// <summary>An id token for a stored user with the given lifetime; a negative one gives an expired token.</summary>
        public string MintIdToken(string uid, int lifetimeSeconds) => Store.IssueIdToken(Store.FindAccountByUid(uid), lifetimeSeconds);

        public void Stop()
        {
            if (_listener == null) return;
            _listener.Close();
            _listener = null;
        }

        public void Dispose() => Stop();

        private async Task AcceptLoopAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath;
            try
            {
                if (!AuthRoutes.TryHandle(this, ctx, path) && !FirestoreRoutes.TryHandle(this, ctx, path) && !FunctionRoutes.TryHandle(this, ctx, path))
                {
                    Http.Json(ctx, 404, Http.Error(404, "Not found: " + path, "NOT_FOUND"));
                }
            }
            catch (HttpError error)
            {
                if (error.Body is JToken json) Http.Json(ctx, error.Status, json);
                else Http.Send(ctx, error.Status, (string)error.Body);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{ctx.Request.HttpMethod} {path} failed: {ex}");
                try { Http.Json(ctx, 500, Http.Error(500, ex.Message, "INTERNAL")); } catch (Exception) { }
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    /// <summary>An error answer: Body is JSON (a JToken) or plain text (a string).</summary>
    internal class HttpError(int status, object body) : Exception(body.ToString())
    {
        public int Status { get; } = status;
        public object Body { get; } = body;
    }

    internal static class Http
    {
        /// <summary>The body as a JSON object, from JSON or from a form.</summary>
        public static JObject ReadBody(HttpListenerContext ctx)
        {
            var text = Encoding.UTF8.GetString(ReadBytes(ctx));
            if (string.IsNullOrWhiteSpace(text)) return new JObject();
            return (ctx.Request.ContentType ?? "").Contains("json") || text.TrimStart().StartsWith("{") ? ParseJson(text) : ParseForm(text);
        }

        /// <summary>Parses JSON keeping date-like strings (timestampValue, createdAt) as they were written.</summary>
        public static JObject ParseJson(string text) =>
            JObject.Load(new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None });

        public static JObject ParseForm(string text)
        {
            var form = new JObject();
            foreach (var pair in (text ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                form[Unescape(kv[0])] = kv.Length > 1 ? Unescape(kv[1]) : "";
            }
            return form;
        }

        public static byte[] ReadBytes(HttpListenerContext ctx)
        {
            using var ms = new MemoryStream();
            ctx.Request.InputStream.CopyTo(ms);
            return ms.ToArray();
        }

        public static string Bearer(HttpListenerContext ctx)
        {
            var header = ctx.Request.Headers["Authorization"];
            return header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
        }

        public static JObject Error(int code, string message, string status) =>
            new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message, ["status"] = status } };

        public static void Json(HttpListenerContext ctx, int status, JToken body) =>
            Send(ctx, status, body.ToString(Formatting.None), "application/json; charset=utf-8");

        public static void Send(HttpListenerContext ctx, int status, string text, string contentType = "text/plain; charset=utf-8")
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        public static string IsoTime(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'");

        private static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    }
}
