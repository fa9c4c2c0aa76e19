// Part of the stand-in robot (see Program.cs): the Detour side of TelvoDor, its ground-texture
// keyframe maps. While a map is being made (switchSLAMMode update=true), a keyframe is taken each
// 200 mm or 20 degrees the robot moves; keyframe images are 320 x 320 views, 150 mm across, of a
// ground texture made up from the world position.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Robot
{
    static class Telvodor
    {
        public class Keyframe
        {
            public int id;
            public double x, y, th;
            public long tick;
        }

        const int Size = 320;
        const double ViewField = 150;
        static readonly Dictionary<string, List<Keyframe>> maps = new();
        static string mapping;
        static int next = 1;

        static List<Keyframe> Map(string name)
        {
            lock (maps)
            {
                if (!maps.TryGetValue(name ?? "", out var list)) maps[name ?? ""] = list = new List<Keyframe>();
                return list;
            }
        }

        /// <summary>
        /// Called each tick with the robot's pose: takes a keyframe while mapping.
        /// </summary>
        public static void Moved(double x, double y, double th)
        {
            if (mapping == null) return;
            var map = Map(mapping);
            lock (map)
            {
                var last = map.LastOrDefault();
                var turn = last == null ? 0 : Math.Abs((th - last.th + 540) % 360 - 180);
                if (last == null || Math.Sqrt((x - last.x) * (x - last.x) + (y - last.y) * (y - last.y)) >= 200 || turn >= 20)
                    map.Add(new Keyframe { id = next++, x = x, y = y, th = th, tick = DateTime.Now.Ticks });
            }
        }

        public static object Answer(string path, System.Collections.Specialized.NameValueCollection q, (double x, double y, double th) pose)
        {
            var name = q["name"];
            switch (path)
            {
                case "/switchSLAMMode":
                    mapping = q["update"] == "true" ? name : null;
                    Console.WriteLine($"Robot: TelvoDor map {name} {(mapping != null ? "mapping" : "localising")}");
                    return new { success = true };
                case "/saveMap":
                    lock (Map(name)) File.WriteAllText(q["fn"], JsonConvert.SerializeObject(Map(name)));
                    return new { success = true, fn = q["fn"], keyframes = Map(name).Count };
                case "/loadMap":
                    if (!File.Exists(q["fn"])) return new { error = "no TelvoDor map file " + q["fn"] };
                    var loaded = JsonConvert.DeserializeObject<List<Keyframe>>(File.ReadAllText(q["fn"]));
                    lock (maps) maps[name] = loaded;
                    next = Math.Max(next, loaded.Select(k => k.id + 1).DefaultIfEmpty(1).Max());
                    return new { success = true, keyframes = loaded.Count };
                case "/set":
                    Console.WriteLine($"Robot: set {q["path"]} = {q["val"]}");
                    return new { success = true };
                case "/api/agent/telvodor/state":
                    Keyframe[] near;
                    var map = Map(name);
                    lock (map) near = map.OrderBy(k => Dist(k, pose)).Take(int.Parse(q["local"] ?? "24")).ToArray();
                    var usingKf = near.FirstOrDefault(k => Dist(k, pose) < 100);
                    var state = JObject.FromObject(new
                    {
                        cart = new { pose.x, pose.y, pose.th },
                        map = new { name, viewField = ViewField },
                        mapping = mapping == name,
                        odometry = "odometry",
                        localKfs = near
                    });
                    // Left out, as the other keyframe entries are, when no keyframe is near.
                    if (usingKf != null) state["usingKeyframe"] = JObject.FromObject(usingKf);
                    return state;
                case "/api/agent/telvodor/kf.raw":
                    var kf = Map(name).FirstOrDefault(k => k.id == int.Parse(q["id"]));
                    return kf == null ? null : Image(kf);
                case "/api/agent/gtexmap.png":
                    return MapPng(Map(name), double.Parse(q["centerX"] ?? "0"), double.Parse(q["centerY"] ?? "0"),
                        double.Parse(q["scale"] ?? "0.16"), int.Parse(q["width"] ?? "480"), int.Parse(q["height"] ?? "300"));
            }
            return null;
        }

        static double Dist(Keyframe k, (double x, double y, double th) p) => Math.Sqrt((k.x - p.x) * (k.x - p.x) + (k.y - p.y) * (k.y - p.y));

        /// <summary>
        /// The ground under the keyframe, image x along the robot's heading, y to its left.
        /// </summary>
        static byte[] Image(Keyframe kf)
        {
            var image = new byte[Size * Size];
            double c = Math.Cos(kf.th / 180 * Math.PI), s = Math.Sin(kf.th / 180 * Math.PI), mm = ViewField / Size;
            for (int v = 0; v < Size; v++)
                for (int u = 0; u < Size; u++)
                {
                    double lx = (u - Size / 2) * mm, ly = (v - Size / 2) * mm;
                    image[v * Size + u] = Ground(kf.x + c * lx - s * ly, kf.y + s * lx + c * ly);
                }
            return image;
        }

        /// <summary>
        /// Value noise in 2 mm cells, smoothly interpolated.
        /// </summary>
        static byte Ground(double x, double y)
        {
            double fx = x / 2, fy = y / 2;
            int ix = (int)Math.Floor(fx), iy = (int)Math.Floor(fy);
            double tx = fx - ix, ty = fy - iy;
            double Cell(int a, int b)
            {
                uint h = (uint)(a * 73856093 ^ b * 19349663);
                h ^= h >> 13;
                h *= 0x5bd1e995;
                return (h ^ (h >> 15)) & 255;
            }
            var top = Cell(ix, iy) * (1 - tx) + Cell(ix + 1, iy) * tx;
            var bottom = Cell(ix, iy + 1) * (1 - tx) + Cell(ix + 1, iy + 1) * tx;
            return (byte)(top * (1 - ty) + bottom * ty);
        }

        static byte[] MapPng(List<Keyframe> map, double cx, double cy, double scale, int width, int height)
        {
            using var img = new Image<L8>(width, height);
            lock (map)
                foreach (var k in map)
                {
                    int u = (int)(width / 2 + (k.x - cx) * scale), v = (int)(height / 2 - (k.y - cy) * scale);
                    for (int j = -1; j <= 1; j++)
                        for (int i = -1; i <= 1; i++)
                            if (u + i >= 0 && u + i < width && v + j >= 0 && v + j < height) img[u + i, v + j] = new L8(255);
                }
            using var ms = new MemoryStream();
            img.SaveAsPng(ms);
            return ms.ToArray();
        }
    }
}
