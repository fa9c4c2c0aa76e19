/*
 * Records the cart's recent poses as a trail and draws it on the "cart-location" painter. The
 * static constructor starts a background thread that wakes every 50 ms. While Enabled is true, it
 * reads DetourInterface.lastOriginalLocation, appends a sample once the cart has moved or turned
 * far enough, drops the oldest samples to keep the trail near TraceLengthMm, and redraws the whole
 * trail. The trail list is shared by that thread and the Enabled setter and is only touched under
 * sync. Turning Enabled off empties the list and clears the painter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;

namespace ClumsyCore.DTools
{
    public static class CartTrail
    {
        public const string PainterName = "cart-location";

        // 轨迹长度(mm)
        public static double TraceLengthMm = 10000;

        // 采样间隔，必须有一次平移或者旋转被采样才会算作新点
        public static double SampleIntervalMm = 150;
        public static double SampleIntervalDeg = 10;

        private static bool enabled;
        /// <summary>
        /// Samples are kept oldest first; the dist of sample 0 is never counted toward the trail
        /// length.
        /// </summary>
        private static readonly List<Sample> trail = new List<Sample>();
        private static readonly object sync = new object();

        private class Sample
        {
            public double x, y, th;
            public double dist; // 此采样到上一采样的距离
        }

        public static bool Enabled
        {
            get => enabled;
            set
            {
                // Setting the current value again does nothing; switching on needs no work here
                // because the loop starts sampling on its next tick.
                if (enabled == value)
                    return;
                enabled = value;
                if (!value)
                {
                    lock (sync)
                    {
                        trail.Clear();
                        // The painter is cleared inside the same lock, so the loop cannot redraw
                        // the old trail between the clear of the list and the clear of the
                        // painter.
                        UI.GetPainter(PainterName, true).Clear();
                    }
                }
            }
        }

        static CartTrail()
        {
            // A static constructor runs once, on first use of the class, so exactly one sampling
            // thread exists; being a background thread, it does not keep the process alive.
            var th = new Thread(Loop) { Name = "CartTrailTrace", IsBackground = true };
            th.Start();
        }

        private static void Loop()
        {
            while (true)
            {
                // Polling paces the loop; a sample only appears after a pose change is seen on one
                // of these 50 ms ticks.
                Thread.Sleep(50);
                try
                {
                    if (!enabled)
                        continue;

                    var loc = DetourInterface.lastOriginalLocation;
                    // A missing pose, or one carrying a non-empty error, is skipped without
                    // touching the trail.
                    if (loc == null || !string.IsNullOrEmpty(loc.error))
                        continue;

                    bool changed = false;
                    lock (sync)
                    {
                        // Checked again under the lock that Enabled's clear takes.
                        if (!enabled)
                            continue;
                        if (trail.Count == 0)
                        {
                            // The first sample has no predecessor, so its dist is 0 and it is
                            // drawn right away.
                            trail.Add(new Sample { x = loc.x, y = loc.y, th = loc.th, dist = 0 });
                            changed = true;
                        }
                        else
                        {
                            var last = trail[trail.Count - 1];
                            var d = LessMath.dist(last.x, last.y, loc.x, loc.y);
                            var dth = loc.th - last.th;
                            // Wraps the heading difference into about -180..180 degrees; for
                            // example last.th = 350 and loc.th = 5 give -345, Math.Round(-345/360)
                            // = -1, so dth becomes 15.
                            dth -= Math.Round(dth / 360) * 360;
                            // A new sample needs 150 mm of travel, or a 10 degree turn combined
                            // with more than 10 mm of travel, so turning on the spot adds nothing.
                            if (d >= SampleIntervalMm || (Math.Abs(dth) >= SampleIntervalDeg && d > 10))
                            {
                                trail.Add(new Sample { x = loc.x, y = loc.y, th = loc.th, dist = d });
                                // 丢弃过旧的点，保持总长度 <= TraceLengthMm
                                double len = 0;
                                // Length is the sum of dist from index 1 up, since each dist is
                                // the step from the previous sample.
                                for (int i = trail.Count - 1; i > 0; i--) len += trail[i].dist;
                                while (len > TraceLengthMm && trail.Count > 2)
                                {
                                    // After sample 0 is removed, sample 1 becomes the first and
                                    // its dist points at a removed sample, so that dist is taken
                                    // out of the length.
                                    len -= trail[1].dist;
                                    trail.RemoveAt(0);
                                }
                                changed = true;
                            }
                        }
                        // Redraw takes sync again; C# lock is reentrant on the same thread, so
                        // this nested call does not block.
                        if (changed)
                            Redraw();
                    }
                }
                catch { }
            }
        }

        private static void Redraw()
        {
            var painter = UI.GetPainter(PainterName, true);
            painter.Clear();
            Sample[] arr;
            // Works on a snapshot so drawing does not depend on later changes to the list.
            lock (sync) arr = trail.ToArray();
            if (arr.Length == 0)
                return;

            // 由浅到深：越久远越浅
            var contourMm = Configuration.conf.layout?.chassis?.contour;
            for (int i = 0; i < arr.Length; i++)
            {
                // Alpha grows with age order, so older samples are fainter; with 4 samples, i = 0
                // gives 40 + 37 = 77 and i = 3 gives 40 + 150 = 190.
                var a = 40 + (int)(150.0 * (i + 1) / arr.Length);
                var col = System.Drawing.Color.FromArgb(a, 255, 165, 0);
                DrawContourAt(painter, contourMm, arr[i], col);
            }
        }

        private static void DrawContourAt(Painter painter, float[] contourMm, Sample s, System.Drawing.Color color)
        {
            var thisl = Tuple.Create(s.x, s.y, s.th);
            // The contour is a flat x,y array in mm; at least two points are needed to draw it,
            // otherwise only a dot marks the position.
            if (contourMm != null && contourMm.Length >= 4)
            {
                // Integer division ignores a trailing unpaired value in an odd-length array.
                int cnt = contourMm.Length / 2;
                double fx = 0, fy = 0, lx = 0, ly = 0;
                for (int i = 0; i < cnt; i++)
                {
                    // Each contour point is passed with the sample's pose through
                    // LessMath.Transform2D and joined to the previous point.
                    var p = LessMath.Transform2D(thisl, Tuple.Create((double)contourMm[i * 2], (double)contourMm[i * 2 + 1], 0.0));
                    if (i == 0)
                    {
                        fx = p.Item1; fy = p.Item2;
                    }
                    else
                    {
                        painter.DrawLine(color, lx, ly, p.Item1, p.Item2, false, false, 1);
                    }
                    lx = p.Item1; ly = p.Item2;
                }
                // The closing edge back to the first point is drawn only for three or more points;
                // two points give one segment.
                if (cnt >= 3)
                    painter.DrawLine(color, lx, ly, fx, fy, false, false, 1);
            }
            else
            {
                painter.DrawDot(color, s.x, s.y, 2);
            }
            // 车头
            var tip = LessMath.Transform2D(thisl, Tuple.Create(200.0, 0.0, 0.0));
            // Heading marker from the sample position to the point (200, 0) mapped by the sample
            // pose, drawn with the second flag set.
            painter.DrawLine(color, s.x, s.y, tip.Item1, tip.Item2, false, true, 1);
        }
    }
}
