using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace ClumsyCore.DTools
{
    /// <summary>
    /// Draws every painter's graphs and the robot into a JPEG, scaled to fit the picture.
    /// </summary>
    public static class WorkspaceRenderer
    {
        public static byte[] RenderJpg(int w, int h)
        {
            // Sizes of zero or less fall back to 640x480.
            if (w <= 0) w = 640;
            if (h <= 0) h = 480;
            var loc = DetourInterface.lastOriginalLocation;
            var robot = Tuple.Create(loc.x, loc.y, loc.th);
            var items = new List<(System.Drawing.Color color, (double x, double y)[] pts, float size)>();
            foreach (var p in UI.GetAllPainters())
            {
                // CustomTransform wins over global. A non-global painter without rtpos is placed
                // at the robot pose, and with rtpos it is placed at rtpos composed onto that pose.
                var pose = p.CustomTransform ?? (p.global ? null : p.rtpos == null ? robot : LessMath.Transform2D(robot, p.rtpos));
                (double, double) Map(double x, double y)
                {
                    if (pose == null) return (x, y);
                    var m = LessMath.Transform2D(pose, Tuple.Create(x, y, 0.0));
                    return (m.Item1, m.Item2);
                }
                Painter.Graph[] graphs;
                // Drawing works on a copy, so painters can keep adding graphs meanwhile.
                lock (p.graphs) graphs = p.graphs.ToArray();
                foreach (var g in graphs)
                {
                    if (g is Painter.Dot d) items.Add((d.color, new[] { Map(d.x, d.y) }, d.size));
                    else if (g is Painter.Line l) items.Add((l.color, l.xy.Select(v => Map(v.x, v.y)).ToArray(), l.width));
                    else if (g is Painter.Text t) items.Add((t.color, new[] { Map(t.x, t.y) }, 2));
                }
            }
            // A heading bar 500 mm long; th is in degrees.
            var heading = (loc.x + 500 * Math.Cos(loc.th / 180 * Math.PI), loc.y + 500 * Math.Sin(loc.th / 180 * Math.PI));
            items.Add((System.Drawing.Color.Red, new[] { (loc.x, loc.y), heading }, 3));

            // Never empty, because the robot bar is always added, so Min and Max cannot throw.
            var all = items.SelectMany(i => i.pts).ToArray();
            double minX = all.Min(p => p.x), maxX = all.Max(p => p.x), minY = all.Min(p => p.y), maxY = all.Max(p => p.y);
            // Each span counts as at least 1000 mm and fills 90% of the picture. With w=640 and a
            // 4000 mm span, scale is 576/4000 = 0.144 px/mm.
            var scale = Math.Min(w * 0.9 / Math.Max(maxX - minX, 1000), h * 0.9 / Math.Max(maxY - minY, 1000));
            double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
            (int, int) ToPixel((double x, double y) p) => ((int)(w / 2 + (p.x - cx) * scale), (int)(h / 2 - (p.y - cy) * scale));

            using var image = new Image<Rgb24>(w, h);
            void Plot(int x, int y, Rgb24 c, int r)
            {
                for (int i = -r; i <= r; i++)
                    for (int j = -r; j <= r; j++)
                        if (x + i >= 0 && x + i < w && y + j >= 0 && y + j < h)
                            image[x + i, y + j] = c;
            }
            foreach (var (color, pts, size) in items)
            {
                var c = new Rgb24(color.R, color.G, color.B);
                // A width of 1 gives radius 0, a single pixel. Single points get radius at least
                // 1, a 3x3 square.
                var r = Math.Max(0, (int)size / 2);
                if (pts.Length == 1)
                {
                    var (x, y) = ToPixel(pts[0]);
                    Plot(x, y, c, Math.Max(1, r));
                }
                for (int k = 0; k + 1 < pts.Length; k++)
                {
                    var (x0, y0) = ToPixel(pts[k]);
                    var (x1, y1) = ToPixel(pts[k + 1]);
                    // At most 4(w+h) steps, so a line running far off the picture is not walked
                    // pixel by pixel. Steps that land outside the image are skipped by Plot.
                    int n = Math.Min(4 * (w + h), Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0)));
                    for (int s = 0; s <= n; s++)
                        Plot(x0 + (x1 - x0) * s / Math.Max(n, 1), y0 + (y1 - y0) * s / Math.Max(n, 1), c, r);
                }
            }
            using var ms = new MemoryStream();
            image.SaveAsJpeg(ms);
            return ms.ToArray();
        }
    }
}
