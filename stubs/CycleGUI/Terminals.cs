// Stand-in for CycleGUI.Terminals (see GUI.cs): the local terminal reads commands from standard
// input; the web terminal answers HTTP on 127.0.0.1:port, one terminal per client, and forwards
// what it does not serve to the fallback proxy's port.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace CycleGUI.Terminals
{
    public static class LocalTerminal
    {
        static readonly Panel tray = new Panel(new Terminal("tray"));
        static readonly System.Collections.Generic.List<(string, Action)> menu = new();
        static string title = "";

        public static bool Headless => false;

        public static void SetIcon(byte[] icon, string tip) { }
        public static void SetTitle(string text) => title = text;
        public static void AddMenuItem(string label, Action action) => menu.Add((label, action));
        public static void Terminate() => Environment.Exit(0);

        /// <summary>
        /// Starts reading commands from standard input.
        /// </summary>
        public static void Start(bool minimizeToTray)
        {
            tray.SwitchTerminal(GUI.localTerminal);
            tray.ShowTitle("Tray");
            tray.Define(pb =>
            {
                pb.Label(title);
                foreach (var (label, action) in menu)
                    if (pb.Button(label)) action();
            });
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                    GUI.localTerminal.Line(line, () => { });
            }) { Name = "LocalTerminal", IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// GET or POST /terminal with cmd=<line> (or the line as the POST body) types a line to the
    /// client's terminal and answers with what it printed. The client is named by the query's
    /// client= or by a cookie that the first answer sets.
    /// </summary>
    public static class WebTerminal
    {
        internal static Func<Terminal, PanelBuilder.CycleGUIHandler> welcome;
        static readonly ConcurrentDictionary<string, Client> clients = new();
        static readonly HttpClient proxy = new();

        class Client
        {
            public Terminal terminal;
            public readonly StringBuilder buffer = new();
            public readonly AutoResetEvent activity = new(false);
            public volatile bool asked;
        }

        public static void Use(int port, byte[] iconBytes = null)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"WebTerminal on http://127.0.0.1:{port}/terminal");
            new Thread(() =>
            {
                while (true)
                {
                    var ctx = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
                }
            }) { Name = "WebTerminal", IsBackground = true }.Start();
        }

        static Client NewClient(string id)
        {
            var c = new Client { terminal = new Terminal("web-" + id) };
            c.terminal.output = s => { lock (c.buffer) c.buffer.AppendLine(s); };
            c.terminal.prompted = () =>
            {
                c.asked = true;
                c.activity.Set();
            };
            if (welcome != null)
            {
                var panel = new Panel(c.terminal);
                panel.Define(welcome(c.terminal));
            }
            return c;
        }

        static void Serve(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            try
            {
                if (req.Url.AbsolutePath != "/terminal")
                    Forward(ctx);
                else
                    Type(ctx);
            }
            catch (Exception e)
            {
                res.StatusCode = 500;
                var bytes = Encoding.UTF8.GetBytes(e.Message);
                res.OutputStream.Write(bytes, 0, bytes.Length);
            }
            res.Close();
        }

        static void Type(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            var id = req.QueryString["client"] ?? req.Cookies["terminal"]?.Value ?? Guid.NewGuid().ToString("N").Substring(0, 8);
            res.SetCookie(new Cookie("terminal", id));
            var client = clients.GetOrAdd(id, NewClient);
            var line = req.QueryString["cmd"] ?? new StreamReader(req.InputStream).ReadToEnd();
            string text;
            lock (client)
            {
                client.asked = false;
                client.terminal.Line(line, () => client.activity.Set());
                // What the line started may go on: wait until it is done or asks again. What was
                // printed since the last request is answered.
                var until = DateTime.Now.AddSeconds(30);
                while (DateTime.Now < until && !client.asked)
                {
                    client.activity.WaitOne(200);
                    if (client.terminal.runningCommands == 0) break;
                }
                lock (client.buffer)
                {
                    text = client.buffer.ToString();
                    client.buffer.Clear();
                }
            }
            var bytes = Encoding.UTF8.GetBytes(text);
            res.ContentType = "text/plain; charset=utf-8";
            res.OutputStream.Write(bytes, 0, bytes.Length);
        }

        static void Forward(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            if (LeastServer.fallbackPort == 0)
            {
                res.StatusCode = 404;
                return;
            }
            var msg = new HttpRequestMessage(new HttpMethod(req.HttpMethod), $"http://127.0.0.1:{LeastServer.fallbackPort}{req.Url.PathAndQuery}");
            if (req.HasEntityBody)
            {
                var ms = new MemoryStream();
                req.InputStream.CopyTo(ms);
                msg.Content = new ByteArrayContent(ms.ToArray());
            }
            var answer = proxy.Send(msg);
            res.StatusCode = (int)answer.StatusCode;
            res.ContentType = answer.Content.Headers.ContentType?.ToString();
            answer.Content.ReadAsStream().CopyTo(res.OutputStream);
        }
    }

    public static class LeastServer
    {
        internal static int fallbackPort;

        /// <summary>
        /// Requests the web terminal does not serve go to 127.0.0.1:port.
        /// </summary>
        public static void SetFallbackProxy(int port) => fallbackPort = port;
    }
}
