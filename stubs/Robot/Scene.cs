// Part of the stand-in robot (see Program.cs): the scene it drives in, walls (segments) and
// pillars (circles) standing 2 m high on the floor, and the rays its sensors cast into it.
using System.Numerics;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Robot
{
    class Scene
    {
        public const float Height = 2000;
        public readonly List<(Vector2 a, Vector2 b)> segments = new();
        public readonly List<(Vector2 c, float r)> circles = new();
        public readonly JObject robot;

        public Scene(string file)
        {
            var j = JObject.Parse(File.ReadAllText(file));
            robot = (JObject)j["robot"] ?? new JObject();
            foreach (var s in j["segments"] ?? new JArray())
                segments.Add((new Vector2((float)s[0], (float)s[1]), new Vector2((float)s[2], (float)s[3])));
            foreach (var c in j["circles"] ?? new JArray())
                circles.Add((new Vector2((float)c[0], (float)c[1]), (float)c[2]));
        }

        /// <summary>
        /// Distance along the unit direction d from p to the first wall or pillar, or max.
        /// </summary>
        public float Cast(Vector2 p, Vector2 d, float max)
        {
            var best = max;
            foreach (var (a, b) in segments)
            {
                var e = b - a;
                var den = d.X * e.Y - d.Y * e.X;
                if (Math.Abs(den) < 1e-9) continue;
                var w = a - p;
                var t = (w.X * e.Y - w.Y * e.X) / den;
                var u = (w.X * d.Y - w.Y * d.X) / den;
                if (t > 0 && u >= 0 && u <= 1) best = Math.Min(best, t);
            }
            foreach (var (c, r) in circles)
            {
                var w = p - c;
                var bq = Vector2.Dot(w, d);
                var disc = bq * bq - (w.LengthSquared() - r * r);
                if (disc < 0) continue;
                var t = -bq - MathF.Sqrt(disc);
                if (t > 0) best = Math.Min(best, t);
            }
            return best;
        }

        /// <summary>
        /// Distance along the unit 3D direction d from p to a wall, a pillar or the floor, or max.
        /// </summary>
        public float Cast3D(Vector3 p, Vector3 d, float max)
        {
            var best = max;
            if (d.Z < -1e-6) best = Math.Min(best, -p.Z / d.Z);
            var flat = new Vector2(d.X, d.Y);
            var len = flat.Length();
            if (len > 1e-6)
            {
                var t2 = Cast(new Vector2(p.X, p.Y), flat / len, max * len) / len;
                var z = p.Z + d.Z * t2;
                if (z >= 0 && z <= Height) best = Math.Min(best, t2);
            }
            return best;
        }

        public (float left, float right, float down, float up) Bounds()
        {
            var pts = segments.SelectMany(s => new[] { s.a, s.b })
                .Concat(circles.SelectMany(c => new[] { c.c - new Vector2(c.r), c.c + new Vector2(c.r) })).ToArray();
            return (pts.Min(p => p.X), pts.Max(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.Y));
        }

        /// <summary>
        /// The walls and pillars as points, one each 50 mm, as a map's occupied cells.
        /// </summary>
        public List<Vector2> MapPoints()
        {
            var pts = new List<Vector2>();
            foreach (var (a, b) in segments)
                for (float s = 0, n = Vector2.Distance(a, b); s <= n; s += 50) pts.Add(a + (b - a) * (n == 0 ? 0 : s / n));
            foreach (var (c, r) in circles)
                for (float s = 0; s < 2 * MathF.PI * r; s += 50) pts.Add(c + r * new Vector2(MathF.Cos(s / r), MathF.Sin(s / r)));
            return pts;
        }

        /// <summary>
        /// The map as a PNG: white walls on black, north up, filling width x height.
        /// </summary>
        public byte[] MapPng(int width, int height)
        {
            var (l, r, d, u) = Bounds();
            using var img = new Image<L8>(Math.Max(width, 1), Math.Max(height, 1));
            foreach (var p in MapPoints())
            {
                int x = (int)((p.X - l) / (r - l) * (img.Width - 1)), y = (int)((u - p.Y) / (u - d) * (img.Height - 1));
                img[x, y] = new L8(255);
            }
            using var ms = new MemoryStream();
            img.SaveAsPng(ms);
            return ms.ToArray();
        }
    }
}
