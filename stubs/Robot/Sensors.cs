// Part of the stand-in robot (see Program.cs): each sensor of the layout casts its rays into the
// scene from its mount on the robot and posts the result to its channel, the shared memory named
// after it, in the format that ClumsyCore's Lidar2D, ClumsyDance's Lidar3D and Camera3D read.
using System.Numerics;
using FundamentalLib;
using Newtonsoft.Json.Linq;

namespace Robot
{
    static class Sensors
    {
        const float MaxRange = 30000;

        static float F(JObject o, string name) => (float?)o[name] ?? 0;

        /// <summary>
        /// The sensor's place in the world: the robot pose with the mount (x, y, z, th, pitch, roll).
        /// </summary>
        static (Vector3 at, Quaternion turn) Mount(JObject o, (double x, double y, double th) pose)
        {
            var rad = (float)(pose.th / 180 * Math.PI);
            var offset = new Vector2(F(o, "x"), F(o, "y"));
            var at = new Vector2((float)pose.x, (float)pose.y) + Vector2.Transform(offset, Matrix3x2.CreateRotation(rad));
            var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, rad + ((float?)(o["yaw"] ?? o["th"]) ?? 0) / 180 * MathF.PI) *
                       Quaternion.CreateFromAxisAngle(Vector3.UnitY, ((float?)(o["pitch"] ?? o["alt"]) ?? 0) / 180 * MathF.PI) *
                       Quaternion.CreateFromAxisAngle(Vector3.UnitX, F(o, "roll") / 180 * MathF.PI);
            return (new Vector3(at, F(o, "z")), turn);
        }

        /// <summary>
        /// 720 rays, one each half degree: Int32 tick, Int32 count, count x (float d, float th);
        /// d is 0 where nothing is hit, and has a range noise of +-3 mm as a lidar's has.
        /// </summary>
        public static Action<long, (double, double, double)> Lidar2D(JObject o, Scene scene)
        {
            var so = new DObject((string)o["name"], 8 + 8 * 8192);
            var noise = new Random(1);
            return (tick, pose) =>
            {
                var (at, turn) = Mount(o, pose);
                var ms = new MemoryStream();
                var bw = new BinaryWriter(ms);
                bw.Write((int)tick);
                bw.Write(720);
                for (int i = 0; i < 720; i++)
                {
                    var a = i * 0.5f - 180;
                    var d3 = Vector3.Transform(new Vector3(MathF.Cos(a / 180 * MathF.PI), MathF.Sin(a / 180 * MathF.PI), 0), turn);
                    var dir = Vector2.Normalize(new Vector2(d3.X, d3.Y));
                    var d = scene.Cast(new Vector2(at.X, at.Y), dir, MaxRange);
                    bw.Write(d < MaxRange ? d + (float)(noise.NextDouble() * 6 - 3) : 0);
                    bw.Write(a);
                }
                so.Post(ms.ToArray(), false);
            };
        }

        /// <summary>
        /// 16 rings (altitude -15 to 15 deg) of 360 rays: Int32 tick, Int32 count, count x (float d,
        /// azimuth, altitude, intensity); d is 0 where nothing is hit.
        /// </summary>
        public static Action<long, (double, double, double)> Lidar3D(JObject o, Scene scene)
        {
            var so = new DObject((string)o["name"], 8 + 16 * 65536);
            return (tick, pose) =>
            {
                var (at, turn) = Mount(o, pose);
                var ms = new MemoryStream();
                var bw = new BinaryWriter(ms);
                bw.Write((int)tick);
                bw.Write(16 * 360);
                for (int ring = 0; ring < 16; ring++)
                    for (int az = -180; az < 180; az++)
                    {
                        float alt = -15 + ring * 2, ar = az / 180f * MathF.PI, lr = alt / 180 * MathF.PI;
                        var dir = Vector3.Transform(new Vector3(MathF.Cos(lr) * MathF.Cos(ar), MathF.Cos(lr) * MathF.Sin(ar), MathF.Sin(lr)), turn);
                        var d = scene.Cast3D(at, dir, MaxRange);
                        bw.Write(d < MaxRange ? d : 0);
                        bw.Write((float)az);
                        bw.Write(alt);
                        bw.Write(d < MaxRange ? 100f : 0);
                    }
                so.Post(ms.ToArray(), false);
            };
        }

        /// <summary>
        /// A 64 x 48 depth image, 70 x 50 deg, looking along the camera's x: Int32 width, height,
        /// tick, then each pixel (float X, Y, Z in the camera's frame, byte intensity, r, g, b, float
        /// depth along x), row by row from the top; all zero where nothing is seen.
        /// </summary>
        public static Action<long, (double, double, double)> Camera3D(JObject o, Scene scene)
        {
            const int w = 64, h = 48;
            var so = new DObject((string)o["name"], 1024 * 1024 * 10);
            return (tick, pose) =>
            {
                var (at, turn) = Mount(o, pose);
                var ms = new MemoryStream();
                var bw = new BinaryWriter(ms);
                bw.Write(w);
                bw.Write(h);
                bw.Write((int)tick);
                for (int v = 0; v < h; v++)
                    for (int u = 0; u < w; u++)
                    {
                        float az = (0.5f - (u + 0.5f) / w) * 70 / 180 * MathF.PI, el = (0.5f - (v + 0.5f) / h) * 50 / 180 * MathF.PI;
                        var local = new Vector3(MathF.Cos(el) * MathF.Cos(az), MathF.Cos(el) * MathF.Sin(az), MathF.Sin(el));
                        var d = scene.Cast3D(at, Vector3.Transform(local, turn), MaxRange);
                        var p = d < MaxRange ? local * d : Vector3.Zero;
                        var grey = (byte)(d < MaxRange ? Math.Clamp(255 - d / 40, 40, 255) : 0);
                        bw.Write(p.X);
                        bw.Write(p.Y);
                        bw.Write(p.Z);
                        bw.Write(grey);
                        bw.Write(grey);
                        bw.Write(grey);
                        bw.Write(grey);
                        bw.Write(p.X);
                    }
                so.Post(ms.ToArray(), false);
            };
        }
    }
}
