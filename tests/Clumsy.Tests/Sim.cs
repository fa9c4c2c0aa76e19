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
            foreach (var (x, y) in points)
            {
                bw.Write(MathF.Sqrt(x * x + y * y));
                bw.Write(MathF.Atan2(y, x) / MathF.PI * 180);
            }
            new DObject(lidar, Lidar2D.ChannelSize).Post(ms.ToArray(), false);
            var l = Configuration.conf.layout.FindByName<Lidar2D>(lidar);
            Until(() => ((Lidar2DStat)l.getStatus()).lidar_tick == tick);
        }

        public static (float, float)[] Wall(float x0, float y0, float x1, float y1, int n) =>
            Enumerable.Range(0, n).Select(i => (x0 + (x1 - x0) * i / (n - 1), y0 + (y1 - y0) * i / (n - 1))).ToArray();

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
