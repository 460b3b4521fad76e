// Stand-in for the app's servers (kidsapi/resources/cdn/images/app/api/www .example): one
// in-process HTTP server on 127.0.0.1 (HttpListener, free port, background thread). HostMap sends
// every "*.example" URL here with the original host in X-Original-Host; the server tells the hosts
// apart by that header (fallback: the Host header). kidsapi.example is answered by KidsApi (state
// kept in memory per server), the other hosts by StaticContent from stubs/data (found beside the
// program as stubdata/ or data/, else above it). Written from how the app calls these hosts; the
// content is made up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dravotix.Stubs
{
    public class ReceivedRequest
    {
        public string Method, Host, Path, Query, Body;

        public override string ToString()
        {
            return Method + " " + Host + Path + (string.IsNullOrEmpty(Query) ? "" : "?" + Query);
        }
    }

    public class StubServer : IDisposable
    {
        private readonly HttpListener _listener;
        private readonly KidsApi _api;
        private readonly StaticContent _content;

        public string BaseUrl { get; }

        /// <summary>Every request, in arrival order. Lock on the list to read it.</summary>
        public List<ReceivedRequest> Received { get; } = new List<ReceivedRequest>();

        private StubServer(HttpListener listener, string baseUrl, string dataRoot)
        {
            _listener = listener;
            BaseUrl = baseUrl;
            _content = new StaticContent(dataRoot);
            _api = new KidsApi(_content);
        }

        public static StubServer Start()
        {
            string dataRoot = FindDataRoot();
            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var server = new StubServer(listener, "http://127.0.0.1:" + port, dataRoot);
            new Thread(server.Serve) { IsBackground = true, Name = "StubServer" }.Start();
            return server;
        }

        public string SmsCodeFor(string phone)
        {
            return _api.SmsCodeFor(phone);
        }

        /// <summary>
        /// Adds a purchase under the app's own key ("subscribe", "studymap_47", "scene_UUID"...):
        /// PayStatus and later logins then list it. Nothing else ever sets one.
        /// </summary>
        public void SetPurchase(string productOrScene)
        {
            _api.SetPurchase(productOrScene);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>stubs/data as copied beside the program (stubdata/ or data/), else found above it.</summary>
        private static string FindDataRoot()
        {
            var candidates = new List<string> { Path.Combine(AppContext.BaseDirectory, "stubdata"), Path.Combine(AppContext.BaseDirectory, "data") };
            foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    candidates.Add(Path.Combine(dir.FullName, "stubs", "data"));
                }
            }
            string found = candidates.Find(c => File.Exists(Path.Combine(c, "kidsapi", "asset_versions.json")));
            return found ?? throw new DirectoryNotFoundException("stub server: stubs/data is neither beside the program nor above it");
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest http = context.Request;
            var request = new StubRequest();
            request.Method = http.HttpMethod.ToUpperInvariant();
            using (var reader = new StreamReader(http.InputStream, Encoding.UTF8))
            {
                request.Body = reader.ReadToEnd();
            }
            string host = http.Headers[HostMap.OriginalHostHeader];
            if (string.IsNullOrEmpty(host))
            {
                host = http.Headers["Host"] ?? "";
            }
            int colon = host.IndexOf(':');
            request.Host = (colon >= 0 ? host.Substring(0, colon) : host).Trim().ToLowerInvariant();

            string raw = http.RawUrl ?? "/";
            if (raw.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                raw = new Uri(raw).PathAndQuery;
            }
            int mark = raw.IndexOf('?');
            request.Path = Uri.UnescapeDataString(mark >= 0 ? raw.Substring(0, mark) : raw);
            request.QueryString = mark >= 0 ? raw.Substring(mark + 1) : "";
            string auth = http.Headers["Authorization"];
            if (auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                request.Token = auth.Substring(7).Trim();
            }

            lock (Received)
            {
                Received.Add(new ReceivedRequest
                {
                    Method = request.Method,
                    Host = request.Host,
                    Path = request.Path,
                    Query = request.QueryString,
                    Body = request.Body,
                });
            }

            StubReply reply;
            try
            {
                reply = Dispatch(request);
            }
            catch (Exception e)
            {
                Console.WriteLine("[stub server] error answering " + request.Method + " " + request.Host + request.Path + ": " + e);
                reply = StubReply.Json(new JObject { ["success"] = false, ["message"] = "server error" }, 500);
            }

            try
            {
                HttpListenerResponse response = context.Response;
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                response.Close();
            }
            catch (Exception)
            {
                // the client went away or the server was disposed
            }
        }

        private StubReply Dispatch(StubRequest request)
        {
            switch (request.Host)
            {
                case "kidsapi.example":
                    return _api.Handle(request);
                case "api.example":
                    return request.Path == "/store/qrcode_login" ? _api.Handle(request) : StubReply.NotFound();
                case "resources.example":
                    return _content.Resource(request.Path);
                case "cdn.example":
                    return _content.CdnImage(request.Path);
                case "images.example":
                    return _content.AppstoreImage(request.Path);
                case "app.example":
                    return _content.LessonPage(request.Path);
                case "www.example":
                    return _content.WwwPage(request.Path);
                case "127.0.0.1": // the server's own address, not mapped: a reachable site for a network check
                    return request.Path == "/" ? StubReply.Html("<html><body>ok</body></html>") : StubReply.NotFound();
                default:
                    return StubReply.NotFound();
            }
        }
    }

    /// <summary>One request as the handlers see it: original host, unescaped path, raw query.</summary>
    internal class StubRequest
    {
        public string Method, Host, Path, QueryString, Body, Token;
        private Dictionary<string, string> _query;
        private JObject _json;
        private bool _jsonRead;

        /// <summary>A query parameter (the app does not escape its values; unescaping is tolerant).</summary>
        public string Query(string name)
        {
            if (_query == null)
            {
                _query = new Dictionary<string, string>();
                foreach (string part in (QueryString ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = part.IndexOf('=');
                    string key = eq >= 0 ? part.Substring(0, eq) : part;
                    string value = eq >= 0 ? part.Substring(eq + 1) : "";
                    try
                    {
                        value = Uri.UnescapeDataString(value.Replace('+', ' '));
                    }
                    catch (Exception)
                    {
                    }
                    _query[key] = value;
                }
            }
            return _query.TryGetValue(name, out string found) ? found : null;
        }

        /// <summary>The JSON body, or null when there is none or it does not parse as an object.</summary>
        public JObject Json()
        {
            if (!_jsonRead)
            {
                _jsonRead = true;
                try
                {
                    _json = string.IsNullOrWhiteSpace(Body) ? null : JObject.Parse(Body);
                }
                catch (JsonException)
                {
                    _json = null;
                }
            }
            return _json;
        }

        /// <summary>A field of the JSON body as text, else the query parameter of that name.</summary>
        public string Arg(string name)
        {
            JToken token = Json()?[name];
            if (token != null && token.Type != JTokenType.Null)
            {
                return token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
            }
            return Query(name);
        }
    }

    internal class StubReply
    {
        private static readonly byte[] TinyPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        public int Status;
        public string ContentType;
        public byte[] Body;

        public static StubReply Json(JToken json, int status = 200)
        {
            return Text(json.ToString(Formatting.None), "application/json; charset=utf-8", status);
        }

        public static StubReply Html(string html, int status = 200)
        {
            return Text(html, "text/html; charset=utf-8", status);
        }

        public static StubReply Text(string text, string contentType, int status = 200)
        {
            return new StubReply { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(text) };
        }

        public static StubReply Png()
        {
            return new StubReply { Status = 200, ContentType = "image/png", Body = TinyPng };
        }

        public static StubReply NotFound()
        {
            return Text("not found", "text/plain; charset=utf-8", 404);
        }
    }
}
