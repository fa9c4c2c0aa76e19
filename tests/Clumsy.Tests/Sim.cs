using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors.Lidar;
using FundamentalLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Clumsy.Tests
{
    /// <summary>
    /// Feeds the core what the robot's processes would: the pose and lidar scans through shared
    /// memory (kept in a folder of the test run's own), and a layout loaded as clumsy.json is.
    /// </summary>
    static class Sim
    {
        [ModuleInitializer]
        internal static void OwnSharedMemory()
        {
            DObject.Folder = Directory.CreateTempSubdirectory("clumsy-test-").FullName;
        }

        static readonly DObject detourPos = new DObject("DetourPos", 1024);

        /// <summary>
        /// Stands the simulated robot at a pose, once DetourInterface has taken it.
        /// </summary>
        public static void Pose(double x, double y, double th) => SimPilot.Place(x, y, th);

        public static long Post(double x, double y, double th)
        {
            var tick = DateTime.Now.Ticks;
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(x); bw.Write(y); bw.Write(th); bw.Write(tick); bw.Write(0); bw.Write(-1);
            lock (detourPos) detourPos.Post(ms.ToArray(), false);
            return tick;
        }

        public static void Layout(string componentsJson)
        {
            Configuration.conf = JsonConvert.DeserializeObject<Configuration>(
                "{\"layout\":{\"chassis\":{\"contour\":[-300,-200,300,-200,300,200,-300,200]},\"components\":[" + componentsJson + "]}}");
        }

        /// <summary>
        /// Posts a scan of (x, y) points (mm, in the lidar's frame) to the Lidar2D and waits until
        /// it has read it.
        /// </summary>
        public static void Scan(string lidar, params (float x, float y)[] points)
        {
            var tick = Environment.TickCount;
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(tick);
            bw.Write(points.Length);
            // In scan order, as a lidar reads them, with a range noise of +-3 mm.
            var noise = new Random(1);
            foreach (var (x, y) in points.OrderBy(p => MathF.Atan2(p.y, p.x)))
            {
                bw.Write(MathF.Sqrt(x * x + y * y) + (float)(noise.NextDouble() * 6 - 3));
                bw.Write(MathF.Atan2(y, x) / MathF.PI * 180);
            }
            var so = new DObject(lidar, Lidar2D.ChannelSize);
            var l = Configuration.conf.layout.FindByName<Lidar2D>(lidar);
            // Posted again until read, as a lidar that has just been loaded waits for the next scan.
            Until(() =>
            {
                so.Post(ms.ToArray(), false);
                return ((Lidar2DStat)l.getStatus()).lidar_tick == tick;
            });
        }

        /// <summary>
        /// Casts a sensor's frames (the stand-in robot's own sensor code) from a scene of walls and
        /// pillars, as in examples/scene.json, at the pose: once now, as the robot started first does,
        /// then every 40 ms until disposed.
        /// </summary>
        public static Timer Cast(Func<JObject, Robot.Scene, Action<long, (double, double, double)>> sensor, JObject options, string sceneJson)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, sceneJson);
            var cast = sensor(options, new Robot.Scene(file));
            var tick = 0;
            void Post()
            {
                var p = DetourInterface.lastLocation;
                lock (cast) cast(++tick, (p.x, p.y, p.th));
            }
            Post();
            return new Timer(_ => Post(), null, 40, 40);
        }

        /// <summary>
        /// Casts the lidar's scans from a scene at the pose until disposed, once it has read one.
        /// </summary>
        public static Timer Feed(string lidar, string sceneJson)
        {
            var l = Configuration.conf.layout.FindByName<Lidar2D>(lidar);
            var timer = Cast(Robot.Sensors.Lidar2D, new JObject { ["name"] = lidar, ["x"] = l.x, ["y"] = l.y, ["th"] = l.th }, sceneJson);
            Until(() => ((Lidar2DStat)l.getStatus()).lidar_tick > 0);
            return timer;
        }

        public static (float, float)[] Wall(float x0, float y0, float x1, float y1, int n) =>
            Enumerable.Range(0, n).Select(i => (x0 + (x1 - x0) * i / (n - 1), y0 + (y1 - y0) * i / (n - 1))).ToArray();

        /// <summary>
        /// n points on the side of a round post (radius r at x, y) that faces the lidar.
        /// </summary>
        public static (float, float)[] Post(float x, float y, float r, int n)
        {
            var facing = MathF.Atan2(-y, -x);
            return Enumerable.Range(0, n).Select(i => facing + (i - (n - 1) / 2f) * 1.2f / n)
                .Select(a => (x + r * MathF.Cos(a), y + r * MathF.Sin(a))).ToArray();
        }

        public static void Until(Func<bool> condition, int ms = 5000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (!condition())
            {
                if (DateTime.Now > until) throw new TimeoutException();
                Thread.Sleep(10);
            }
        }
    }
}
