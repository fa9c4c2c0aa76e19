using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using ClumsyCore.LayoutDefinition;
using FundamentalLib;

namespace ClumsyCore.Sensors.Lidar
{
    /// <summary>
    /// One return of a 2D scan in the lidar's frame: x, y in mm from range d and bearing th (deg).
    /// </summary>
    public struct LidarPoint2D
    {
        public float x, y, d, th;
    }

    public class Lidar2DStat
    {
        public class Frame
        {
            public LidarPoint2D[] original;
            public float2[] corrected;
            public float2[] reflexLs = new float2[0];
        }

        [SensorStatusMember(name = "帧号")]
        public long lidar_tick;
        public LidarPoint2D[] lastFrame = new LidarPoint2D[0];
        public Frame lastCapture, lastComputed;
    }

    /// <summary>
    /// A 2D lidar of the layout. Its scans arrive through shared memory named after the component:
    /// Int32 tick, Int32 count, then count x (float d, float th). Reading starts once the component
    /// is loaded from the layout.
    /// </summary>
    [ComponentType(Name = "2D激光雷达")]
    public class Lidar2D : Component
    {
        /// <summary>
        /// An 8-byte header (tick, count) plus 8192 points of 8 bytes each: 8 + 65536 = 65544.
        /// </summary>
        public static int ChannelSize => 8 + 8 * 8192;

        [FieldMember(desc = "忽略距离(mm)")]
        public float ignoreDist = 50;
        [FieldMember(desc = "最大距离(mm)")]
        public float maxDist = 30000;

        protected Lidar2DStat stat = new Lidar2DStat();
        protected DObject so;
        protected DObject.ReadDelegate read;
        bool reading;

        public class LidarOutput
        {
            public RawLidar[] points;
            public int tick;
        }

        public struct RawLidar
        {
            public float d, th;
        }

        public override object getStatus() => stat;

        public virtual void InitReadLidar()
        {
            so = new DObject(name, ChannelSize);
            read = so.Reader(0, ChannelSize);
        }

        public virtual LidarOutput ReadLidar()
        {
            so.Wait();
            var br = new BinaryReader(new MemoryStream(read()));
            var output = new LidarOutput { tick = br.ReadInt32() };
            // The count is capped at 8192 so reading stays inside the channel. A negative count
            // throws, and ReadLoop logs it and retries.
            output.points = new RawLidar[Math.Min(br.ReadInt32(), 8192)];
            for (int i = 0; i < output.points.Length; i++)
                output.points[i] = new RawLidar { d = br.ReadSingle(), th = br.ReadSingle() };
            return output;
        }

        /// <summary>
        /// Runs when the component is deserialized from the layout. The reading flag keeps a second
        /// call on the same object from starting another thread.
        /// </summary>
        [OnDeserialized]
        void StartReading(StreamingContext context)
        {
            if (reading) return;
            reading = true;
            // A background thread, so it does not keep the process alive.
            new Thread(ReadLoop) { Name = "Lidar2D-" + name, IsBackground = true }.Start();
        }

        void ReadLoop()
        {
            bool ready = false;
            string lastError = null;
            while (true)
            {
                try
                {
                    // Setup is retried after each failure until it succeeds. Once it has
                    // succeeded, later read errors do not redo it.
                    if (!ready)
                    {
                        InitReadLidar();
                        ready = true;
                    }
                    var output = ReadLidar();
                    // Keeps returns strictly between ignoreDist and maxDist. th is converted from
                    // degrees.
                    var points = output.points.Where(p => p.d > ignoreDist && p.d < maxDist).Select(p => new LidarPoint2D
                    {
                        d = p.d,
                        th = p.th,
                        x = (float)(p.d * Math.Cos(p.th / 180 * Math.PI)),
                        y = (float)(p.d * Math.Sin(p.th / 180 * Math.PI))
                    }).ToArray();
                    // corrected holds the same coordinates as original. No correction is applied
                    // here.
                    var frame = new Lidar2DStat.Frame { original = points, corrected = points.Select(p => new float2 { x = p.x, y = p.y }).ToArray() };
                    // getStatus must return a Lidar2DStat; any other type throws on every frame.
                    var s = (Lidar2DStat)getStatus();
                    s.lastFrame = points;
                    s.lastCapture = s.lastComputed = frame;
                    s.lidar_tick = output.tick;
                }
                catch (Exception e)
                {
                    // A message is logged once until a different error occurs. The one-second
                    // sleep keeps a failing reader from spinning.
                    if (e.Message != lastError) DLog.Log($"Lidar2D {name}: {e.Message}");
                    lastError = e.Message;
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
