// STAND-IN: not part of KINETIC. A small local replacement for the online services KINETIC calls
// (website sign-in page, Supabase auth and REST, licence API, update server), which can't be had
// here. One HttpListener on 127.0.0.1; each group of routes lives in its own ServicesHost.*.cs file.
// Start by hand: mono KineticServices.exe --port 5080 [--releases DIR]; tests start it in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace KineticServices
{
    public sealed partial class ServicesHost : IDisposable
    {
        private sealed class Route
        {
            public string Method;
            public string Path;
            public bool Prefix;
            public Action<HttpListenerContext> Handler;
        }

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16777216 };
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Route> _routes = new List<Route>();
        private readonly object _sync = new object();

        /// <summary>http://127.0.0.1:PORT, no trailing slash.</summary>
        public string BaseUrl { get; private set; }

        /// <summary>Folder of releases the update server reads (may be null).</summary>
        public string ReleasesDir { get; private set; }

        public ServicesHost(int port, string releasesDir = null)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            ReleasesDir = releasesDir;
            _listener.Prefixes.Add(BaseUrl + "/");
            RegisterAuthRoutes();
            RegisterRestRoutes();
            RegisterLicenceRoutes();
            RegisterUpdateRoutes();
        }

        partial void RegisterAuthRoutes();
        partial void RegisterRestRoutes();
        partial void RegisterLicenceRoutes();
        partial void RegisterUpdateRoutes();

        public void Start()
        {
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "KineticServices" }.Start();
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }

        /// <summary>Adds a route; a path ending in '*' matches every path under it.</summary>
        private void Map(string method, string path, Action<HttpListenerContext> handler)
        {
            bool prefix = path.EndsWith("*");
            _routes.Add(new Route { Method = method, Path = prefix ? path.TrimEnd('*') : path, Prefix = prefix, Handler = handler });
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                foreach (var r in _routes)
                {
                    if (!string.Equals(r.Method, ctx.Request.HttpMethod, StringComparison.OrdinalIgnoreCase)) continue;
                    bool hit = r.Prefix ? path.StartsWith(r.Path, StringComparison.Ordinal) : path == r.Path;
                    if (!hit) continue;
                    r.Handler(ctx);
                    return;
                }
                WriteJson(ctx, 404, new Dictionary<string, object> { { "code", "not_found" }, { "error", "No route for " + path } });
            }
            catch (Exception ex)
            {
                try { WriteJson(ctx, 500, new Dictionary<string, object> { { "code", "server_error" }, { "error", ex.Message } }); } catch { }
            }
        }

        // --------- helpers shared by the route files ---------

        private static string ReadBody(HttpListenerContext ctx)
        {
            using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                return sr.ReadToEnd();
        }

        private static Dictionary<string, object> ReadJsonObject(HttpListenerContext ctx)
        {
            string body = ReadBody(ctx);
            if (string.IsNullOrWhiteSpace(body)) return new Dictionary<string, object>();
            return Json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
        }

        private static void WriteJson(HttpListenerContext ctx, int status, object body)
        {
            WriteBytes(ctx, status, "application/json", Encoding.UTF8.GetBytes(Json.Serialize(body)));
        }

        private static void WriteBytes(HttpListenerContext ctx, int status, string contentType, byte[] bytes)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }

        public static void Main(string[] args)
        {
            int port = 5080;
            string releases = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--releases") releases = args[i + 1];
            }
            using (var host = new ServicesHost(port, releases))
            {
                host.Start();
                Console.WriteLine("KINETIC services stand-in on " + host.BaseUrl);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
