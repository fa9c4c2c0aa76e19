/*
 * Starts the core web API inside the test process once and gives tests a GET helper. An assembly
 * attribute turns off parallel test runs, so tests sharing static state run one at a time. Url
 * binds a TcpListener to port 0 to get a free loopback port and releases it. It sets WebAPI.port
 * and listenHost, calls ClumsyLib.StartAll, and caches the address; the lock on Http starts the
 * server only once if first reads race. Get retries a failed request up to 50 times, 100 ms apart,
 * while the server comes up; the next failure is thrown to the test.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using ClumsyCore;
using ClumsyCore.Interfaces;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Clumsy.Tests
{
    /// <summary>
    /// Starts the core web API once, on a free loopback port, as ClumsyLib.StartAll does.
    /// </summary>
    static class CoreServer
    {
        public static readonly HttpClient Http = new HttpClient();
        static string url;

        public static string Url
        {
            get
            {
                lock (Http)
                {
                    if (url != null) return url;
                    // Port 0 has the OS pick a free port, which is read back from the listener's
                    // endpoint.
                    var l = new TcpListener(IPAddress.Loopback, 0);
                    l.Start();
                    WebAPI.port = ((IPEndPoint)l.LocalEndpoint).Port;
                    l.Stop();
                    WebAPI.listenHost = "127.0.0.1";
                    ClumsyLib.StartAll();
                    return url = $"http://127.0.0.1:{WebAPI.port}";
                }
            }
        }

        public static string Get(string path)
        {
            for (int i = 0; ; i++)
            {
                try { return Http.GetStringAsync(Url + path).Result; }
                catch (System.AggregateException) when (i < 50) { System.Threading.Thread.Sleep(100); }
            }
        }
    }
}
