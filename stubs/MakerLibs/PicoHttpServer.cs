// Stand-in for FundamentalLib's PicoHttpServer (the maker's small HTTP server), over HttpListener.
// GET handlers take the query parsed into the property names and types of a template object;
// POST text handlers also take the request body. Embedded resources and a folder can be served.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace FundamentalLib
{
    public static class PicoHttpServer
    {
        public class BytesWithContentType
        {
            public byte[] bytes;
            public string contentType;
        }

        static readonly Dictionary<string, Func<HttpListenerRequest, string, object>> handlers = new();
        static readonly List<(string prefix, Func<string, byte[]> get)> servings = new();

        public static void AddGetHandler<TR>(string route, Func<TR> handler) =>
            Add("GET " + route, (_, _) => handler());

        public static void AddGetHandler<T, TR>(string route, T template, Func<T, TR> handler) =>
            Add("GET " + route, (req, _) => handler(Parse(template, req)));

        public static void AddPostTextHandler<TR>(string route, Func<string, TR> handler) =>
            Add("POST " + route, (_, body) => handler(body));

        public static void AddPostTextHandler<T>(string route, T template, Func<T, string, string> handler) =>
            Add("POST " + route, (req, body) => handler(Parse(template, req), body));

        static void Add(string key, Func<HttpListenerRequest, string, object> handler)
        {
            lock (handlers) handlers[key] = handler;
        }

        /// <summary>
        /// Serves the calling assembly's embedded resources under resourcePath at prefix.
        /// </summary>
        public static void AddServingResources(string prefix, string resourcePath)
        {
            var asm = Assembly.GetCallingAssembly();
            var root = "." + resourcePath.Replace('/', '.').Trim('.') + ".";
            lock (handlers)
                servings.Add((prefix, path =>
                {
                    var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(root + path.Replace('/', '.')));
                    if (name == null) return null;
                    using var s = asm.GetManifestResourceStream(name);
                    using var ms = new MemoryStream();
                    s.CopyTo(ms);
                    return ms.ToArray();
                }));
        }

        /// <summary>
        /// Serves the files of folder (relative to the working directory) at prefix.
        /// </summary>
        public static void AddServingFiles(string prefix, string folder)
        {
            lock (handlers)
                servings.Add((prefix, path =>
                {
                    var dir = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
                    var full = Path.GetFullPath(Path.Combine(dir, path));
                    return full.StartsWith(dir) && File.Exists(full) ? File.ReadAllBytes(full) : null;
                }));
        }

        static T Parse<T>(T template, HttpListenerRequest req)
        {
            var ctor = typeof(T).GetConstructors().First();
            var args = ctor.GetParameters().Select(p =>
            {
                var raw = req.QueryString[p.Name];
                var dflt = typeof(T).GetProperty(p.Name).GetValue(template);
                if (raw == null) return dflt;
                var t = p.ParameterType;
                if (t == typeof(string)) return raw;
                if (t == typeof(bool)) return raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase);
                return Convert.ChangeType(raw, t, CultureInfo.InvariantCulture);
            }).ToArray();
            return (T)ctor.Invoke(args);
        }

        static readonly Dictionary<string, string> types = new()
        {
            [".html"] = "text/html; charset=utf-8", [".htm"] = "text/html; charset=utf-8", [".js"] = "text/javascript",
            [".css"] = "text/css", [".json"] = "application/json", [".png"] = "image/png", [".jpg"] = "image/jpeg",
            [".svg"] = "image/svg+xml", [".ico"] = "image/x-icon"
        };

        /// <summary>
        /// Listens on prefix (e.g. http://*:8008/) and serves requests; blocks for ever.
        /// </summary>
        public static void Listener(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("PicoHttpServer listening on " + prefix);
            while (true)
            {
                var ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        static void Serve(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            byte[] bytes;
            string type = "text/plain; charset=utf-8";
            try
            {
                var path = req.Url.AbsolutePath;
                string body = req.HasEntityBody ? new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd() : "";
                Func<HttpListenerRequest, string, object> h;
                lock (handlers) handlers.TryGetValue(req.HttpMethod + " " + path, out h);
                if (h != null)
                {
                    var result = h(req, body);
                    if (result is BytesWithContentType bc) { bytes = bc.bytes; type = bc.contentType; }
                    else if (result is byte[] b) { bytes = b; type = "application/octet-stream"; }
                    else
                    {
                        var s = result?.ToString() ?? "";
                        if (s.StartsWith("{") || s.StartsWith("[")) type = "application/json; charset=utf-8";
                        bytes = Encoding.UTF8.GetBytes(s);
                    }
                }
                else
                {
                    bytes = null;
                    (string, Func<string, byte[]>)[] list;
                    lock (handlers) list = servings.ToArray();
                    var file = path.EndsWith("/") ? path + "index.html" : path;
                    foreach (var (prefix, get) in list)
                        if (file.StartsWith(prefix) && (bytes = get(file.Substring(prefix.Length))) != null)
                        {
                            type = types.GetValueOrDefault(Path.GetExtension(file).ToLowerInvariant(), "application/octet-stream");
                            break;
                        }
                    if (bytes == null)
                    {
                        res.StatusCode = 404;
                        bytes = Encoding.UTF8.GetBytes("not found: " + path);
                    }
                }
            }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                res.StatusCode = 500;
                bytes = Encoding.UTF8.GetBytes(e.GetType().Name + ": " + e.Message);
            }
            try
            {
                res.ContentType = type;
                res.ContentLength64 = bytes.Length;
                res.OutputStream.Write(bytes, 0, bytes.Length);
                res.Close();
            }
            catch (Exception) { }
        }
    }
}
