// Stand-in for the robot's outside processes, which are not here; plain kinematics, nothing more:
// - the Detour localisation: the pose in shared memory "DetourPos" (Location's bytes) every 50 ms,
//   and HTTP on 127.0.0.1:4321 (/setLocation, /getMapParameters, /getMapPng, and TelvoDor's routes,
//   see Telvodor.cs);
// - the lower controller: reads the pilot's commands from "MedullaCartUpperIO"+soTag, moves the
//   robot by them (differential, steering or omni), writes the steering feedback to
//   "MedullaCartLowerIO"+soTag, and prints the commands sent to UDP 127.0.0.1:3680;
// - the sensors: lidar scans and camera frames cast from the scene into each sensor's channel;
// - the traffic scheduler (HTTP 8222: /trylock, /leave), the time server (UDP 9533) and an echo for
//   the remote UI backend (HTTP 9697).
// Start it in the program's working folder (clumsy.json, clumsyconsole.json): Robot <scene.json>
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using FundamentalLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Robot
{
    static class Program
    {
        static Scene scene;
        static readonly object sync = new();
        static double x, y, th, steering;
        static JObject command = new();
        static DateTime commandTime;
        static readonly Dictionary<int, int> locks = new();

        static void Main(string[] args)
        {
            scene = new Scene(args.Length > 0 ? args[0] : "scene.json");
            x = (double?)scene.robot["x"] ?? 0;
            y = (double?)scene.robot["y"] ?? 0;
            th = (double?)scene.robot["th"] ?? 0;
            var soTag = File.Exists("clumsyconsole.json") ? (string)JObject.Parse(File.ReadAllText("clumsyconsole.json"))["soTag"] ?? "" : "";
            var components = File.Exists("clumsy.json") ? JObject.Parse(File.ReadAllText("clumsy.json"))["layout"]?["components"] as JArray ?? new JArray() : new JArray();
            Console.WriteLine($"Robot: {scene.segments.Count} walls, {scene.circles.Count} pillars, pose ({x}, {y}, {th}), soTag \"{soTag}\"");

            Serve();
            new Thread(Udp) { IsBackground = true }.Start();
            foreach (var c in components)
            {
                var type = (string)c["type"];
                var o = (JObject)c["options"];
                Action<long, (double x, double y, double th)> sense = type switch
                {
                    "lidar2d" => Sensors.Lidar2D(o, scene),
                    "lidar3d" => Sensors.Lidar3D(o, scene),
                    "camera3d" or "camera3ddodger" => Sensors.Camera3D(o, scene),
                    _ => null
                };
                if (sense == null) continue;
                Console.WriteLine($"Robot: {type} {o["name"]}");
                new Thread(() =>
                {
                    for (long tick = 1; ; tick++)
                    {
                        (double, double, double) pose;
                        lock (sync) pose = (x, y, th);
                        sense(tick, pose);
                        Thread.Sleep(100);
                    }
                }) { IsBackground = true }.Start();
            }

            var detour = new DObject("DetourPos", 1024);
            var upper = new DObject("MedullaCartUpperIO" + soTag, 10240);
            var readUpper = upper.Reader(0, 10240);
            var lower = new DObject("MedullaCartLowerIO" + soTag, 10240);
            var mode = "stop";
            var last = DateTime.Now;
            while (true)
            {
                Thread.Sleep(50);
                var now = DateTime.Now;
                var dt = (now - last).TotalSeconds;
                last = now;
                if (upper.Wait(0))
                {
                    var bytes = readUpper();
                    var len = BitConverter.ToInt32(bytes, 0);
                    var json = len > 0 && len < 10232 ? Encoding.UTF8.GetString(bytes, 4, len) : null;
                    if (json != null && Checksum(json) == BitConverter.ToInt32(bytes, 4 + len))
                    {
                        command = JObject.Parse(json);
                        commandTime = now;
                    }
                }
                // Commands older than half a second are not followed: the robot stops.
                var c = (now - commandTime).TotalMilliseconds < 500 ? command : new JObject();
                var m = (string)c["mode"] ?? "stop";
                if (m != mode) Console.WriteLine("Robot: drive mode " + (mode = m));
                float F(string name) => (float?)c[name] ?? 0;
                lock (sync) Move(m, F("left"), F("right"), F("steeringAngle"), F("steeringSpeed"), F("speedX"), F("speedY"), F("rotation"), dt);
                Telvodor.Moved(x, y, th);

                Post(lower, JsonConvert.SerializeObject(new { angleFeedback = steering, speedFeedback = m == "steering" ? F("steeringSpeed") : 0 }));
                var ms = new MemoryStream();
                var bw = new BinaryWriter(ms);
                lock (sync) { bw.Write(x); bw.Write(y); bw.Write(th); }
                bw.Write(now.Ticks);
                bw.Write(0);
                bw.Write(-1);
                detour.Post(ms.ToArray(), false);
            }
        }

        /// <summary>
        /// Moves the robot for dt seconds: wheel speeds in mm/s, the steering wheel's angle in
        /// degrees clockwise, omni speeds in mm/s and turn in degrees per second to the left.
        /// </summary>
        static void Move(string mode, float left, float right, float angle, float wheelSpeed, float vx, float vy, float turn, double dt)
        {
            double v = 0, side = 0, w = 0;
            if (mode == "differential")
            {
                v = (left + right) / 2;
                w = (right - left) / ((double?)scene.robot["trackWidth"] ?? 600) / Math.PI * 180;
            }
            else if (mode == "steering")
            {
                // The steering wheel stands wheelbase behind the fixed axle, as on a forklift: turned
                // clockwise, it turns the robot left. It turns at 180 deg/s.
                steering += Math.Clamp(angle - steering, -180 * dt, 180 * dt);
                var delta = steering / 180 * Math.PI;
                v = wheelSpeed * Math.Cos(delta);
                w = wheelSpeed * Math.Sin(delta) / ((double?)scene.robot["wheelbase"] ?? 800) / Math.PI * 180;
            }
            else if (mode == "omni")
            {
                v = vx;
                side = vy;
                w = turn;
            }
            var mid = (th + w * dt / 2) / 180 * Math.PI;
            x += (v * Math.Cos(mid) - side * Math.Sin(mid)) * dt;
            y += (v * Math.Sin(mid) + side * Math.Cos(mid)) * dt;
            th += w * dt;
        }

        /// <summary>
        /// The pilot IO framing: Int32 length, UTF-8 JSON, Int32 checksum of the JSON text.
        /// </summary>
        static void Post(DObject so, string json)
        {
            var j = Encoding.UTF8.GetBytes(json);
            so.Post(BitConverter.GetBytes(j.Length).Concat(j).Concat(BitConverter.GetBytes(Checksum(json))).ToArray(), false);
        }

        static int Checksum(string input)
        {
            int hashCode = 0;
            foreach (char c in input)
            {
                hashCode ^= hashCode * 31 + c;
                hashCode += c * c - c;
            }
            return hashCode;
        }

        static void Serve()
        {
            var listener = new HttpListener();
            foreach (var port in new[] { 4321, 8222, 9697 })
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine("Robot: Detour on 127.0.0.1:4321, traffic scheduler on 8222, remote UI echo on 9697");
            new Thread(() =>
            {
                while (true)
                {
                    var ctx = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Answer(ctx));
                }
            }) { IsBackground = true }.Start();
        }

        static void Answer(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var q = req.QueryString;
            var body = new StreamReader(req.InputStream).ReadToEnd();
            object answer;
            string type = "application/json";
            try
            {
                answer = (req.Url.Port, req.Url.AbsolutePath) switch
                {
                    (4321, "/setLocation") => SetLocation(double.Parse(q["x"]), double.Parse(q["y"]), double.Parse(q["th"])),
                    (4321, "/getMapParameters") => MapParameters(),
                    (4321, "/getMapPng") => scene.MapPng(int.Parse(q["width"] ?? "512"), int.Parse(q["height"] ?? "512")),
                    (8222, "/trylock") => TryLock(JObject.Parse(body)),
                    (8222, "/leave") => Leave(int.Parse(q["carid"]), int.Parse(q["siteid"])),
                    (9697, _) => body,
                    (4321, var path) => Telvodor.Answer(path, q, Pose()),
                    _ => null
                };
                if (answer is byte[] b) type = b.Length == 320 * 320 ? "application/octet-stream" : "image/png";
                if (answer == null) ctx.Response.StatusCode = 404;
            }
            catch (Exception e)
            {
                ctx.Response.StatusCode = 400;
                answer = e.Message;
            }
            var bytes = answer as byte[] ?? Encoding.UTF8.GetBytes(answer as string ?? JsonConvert.SerializeObject(answer));
            ctx.Response.ContentType = type;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static (double, double, double) Pose()
        {
            lock (sync) return (x, y, th);
        }

        static string SetLocation(double nx, double ny, double nth)
        {
            lock (sync) (x, y, th) = (nx, ny, nth);
            Console.WriteLine($"Robot: pose set to ({nx}, {ny}, {nth})");
            return "OK";
        }

        static object MapParameters()
        {
            var (l, r, d, u) = scene.Bounds();
            return new { left = l, right = r, up = u, down = d, pt = scene.MapPoints().Count };
        }

        /// <summary>
        /// A site has one holder at a time; its holder may ask again.
        /// </summary>
        static object TryLock(JObject request)
        {
            int car = (int)request["carid"], site = (int)request["siteid"];
            lock (locks)
            {
                var free = !locks.TryGetValue(site, out var holder) || holder == car;
                if (free) locks[site] = car;
                Console.WriteLine($"Robot: car {car} trylock {site}: {(free ? "granted" : "held by car " + holder)}");
                return new { success = free, error = (string)null };
            }
        }

        static object Leave(int car, int site)
        {
            lock (locks)
            {
                if (!locks.TryGetValue(site, out var holder) || holder != car)
                    return new { success = false, error = $"site {site} is not held by car {car}" };
                locks.Remove(site);
                Console.WriteLine($"Robot: car {car} left {site}");
                return new { success = true, error = (string)null };
            }
        }

        static void Udp()
        {
            var calls = new UdpClient(new IPEndPoint(IPAddress.Loopback, 3680));
            var time = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9533));
            new Thread(() =>
            {
                while (true)
                {
                    IPEndPoint from = null;
                    time.Receive(ref from);
                    time.Send(BitConverter.GetBytes(DateTime.Now.Ticks), 8, from);
                }
            }) { IsBackground = true }.Start();
            while (true)
            {
                IPEndPoint from = null;
                Console.WriteLine("Robot: call " + Encoding.ASCII.GetString(calls.Receive(ref from)));
            }
        }
    }
}
