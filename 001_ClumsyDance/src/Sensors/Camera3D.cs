using System;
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
    /// A 3D (depth) camera of the layout. Its frames arrive through shared memory named after the
    /// component, in Camera3DDodger's format: Int32 width, height, tick, then width x height points
    /// (float X, Y, Z, byte intensity, r, g, b, float depth), row by row.
    /// </summary>
    [ComponentType(Name = "3D相机")]
    public class Camera3D : Component
    {
        public class Camera3DFrame
        {
            public (int, int, int)[] colors;
            /// <summary>In the camera's frame.</summary>
            public Vector3[] XYZs;
            /// <summary>Turned by the camera's pitch and roll and raised by its z: Z is height.</summary>
            public Vector3[] correctXYZs;
            public float[] depths;
        }

        public class Camera3DStat
        {
            public Camera3DFrame lastCapture;
            [SensorStatusMember(name = "宽")]
            public int width;
            [SensorStatusMember(name = "高")]
            public int height;
        }

        protected Camera3DStat stat = new Camera3DStat();
        bool reading;

        public override object getStatus() => stat;

        [OnDeserialized]
        void StartReading(StreamingContext context)
        {
            if (reading) return;
            reading = true;
            new Thread(() =>
            {
                var so = new DObject(name, 1024 * 1024 * 10);
                var header = so.Reader(0, 12);
                while (true)
                {
                    so.Wait();
                    var h = header();
                    int w = BitConverter.ToInt32(h, 0), hh = BitConverter.ToInt32(h, 4);
                    var o = Camera3DDodger.CameraOutput3D.deserialize(so.Reader(0, 12 + w * hh * 20)());
                    stat.width = o.width;
                    stat.height = o.height;
                    stat.lastCapture = new Camera3DFrame
                    {
                        colors = o.points.Select(p => ((int)p.r, (int)p.g, (int)p.b)).ToArray(),
                        XYZs = o.points.Select(p => new Vector3(p.X, p.Y, p.Z)).ToArray(),
                        correctXYZs = o.points.Select(p => Lidar3D.Mount(new Vector3(p.X, p.Y, p.Z), 0, pitch, roll, new Vector3(0, 0, z))).ToArray(),
                        depths = o.points.Select(p => p.depth).ToArray()
                    };
                }
            }) { Name = "Camera3D-" + name, IsBackground = true }.Start();
        }
    }
}
