using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.Serialization;
using System.Threading;
using ClumsyCore;
using ClumsyCore.LayoutDefinition;
using FundamentalLib;

namespace ClumsyDance.Sensors
{
    /// <summary>
    /// A 3D lidar of the layout. Its frames arrive through shared memory named after the
    /// component: Int32 tick, Int32 count, then count x (float d, azimuth, altitude (deg),
    /// intensity). Reading starts once the component is loaded from the layout.
    /// </summary>
    [ComponentType(Name = "3D激光雷达")]
    public class Lidar3D : Component
    {
        public static int MaxPoints => 65536;

        public struct AZD
        {
            public float d, azimuth, altitude, intensity;
        }

        public class Lidar3DFrame
        {
            public long counter;
            /// <summary>In the lidar's frame.</summary>
            public Vector3[] rawXYZ;
            /// <summary>In the robot's frame: moved by the mount pose (x, y, z, th, pitch, roll).</summary>
            public Vector3[] rawXYZ2Cart;
            public AZD[] rawAZD;
        }

        public class Lidar3DStat
        {
            [SensorStatusMember(name = "帧号")]
            public long lidar_tick;
            public Lidar3DFrame lastCapture, lastComputed;
            /// <summary>Pulsed on every new frame.</summary>
            public object notify = new object();
        }

        protected Lidar3DStat stat = new Lidar3DStat();
        bool reading;

        public override object getStatus() => stat;

        /// <summary>
        /// Turns p by the mount's roll, then pitch, then yaw (degrees) and moves it by offset.
        /// </summary>
        public static Vector3 Mount(Vector3 p, float yaw, float pitch, float roll, Vector3 offset)
        {
            var q = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, yaw / 180 * MathF.PI) *
                    Quaternion.CreateFromAxisAngle(Vector3.UnitY, pitch / 180 * MathF.PI) *
                    Quaternion.CreateFromAxisAngle(Vector3.UnitX, roll / 180 * MathF.PI);
            return Vector3.Transform(p, q) + offset;
        }

        [OnDeserialized]
        void StartReading(StreamingContext context)
        {
            if (reading) return;
            reading = true;
            new Thread(() =>
            {
                var so = new DObject(name, 8 + 16 * MaxPoints);
                var read = so.Reader(0, 8 + 16 * MaxPoints);
                while (true)
                {
                    so.Wait();
                    var br = new BinaryReader(new MemoryStream(read()));
                    int tick = br.ReadInt32(), n = Math.Min(br.ReadInt32(), MaxPoints);
                    var azd = new AZD[n];
                    for (int i = 0; i < n; i++)
                        azd[i] = new AZD { d = br.ReadSingle(), azimuth = br.ReadSingle(), altitude = br.ReadSingle(), intensity = br.ReadSingle() };
                    var xyz = azd.Select(p =>
                    {
                        float az = p.azimuth / 180 * MathF.PI, alt = p.altitude / 180 * MathF.PI;
                        return new Vector3(p.d * MathF.Cos(alt) * MathF.Cos(az), p.d * MathF.Cos(alt) * MathF.Sin(az), p.d * MathF.Sin(alt));
                    }).ToArray();
                    var frame = new Lidar3DFrame
                    {
                        counter = tick,
                        rawAZD = azd,
                        rawXYZ = xyz,
                        rawXYZ2Cart = xyz.Select(p => Mount(p, th, pitch, roll, new Vector3(x, y, z))).ToArray()
                    };
                    stat.lastCapture = stat.lastComputed = frame;
                    stat.lidar_tick = tick;
                    lock (stat.notify)
                        Monitor.PulseAll(stat.notify);
                }
            }) { Name = "Lidar3D-" + name, IsBackground = true }.Start();
        }
    }
}
