/*
 * Finds a right-angle corner in the current 2D lidar frame and returns a short segment placed
 * relative to it. DetectCorner slides a window over the points inside an angle range, fits a line
 * to each side with CalcLine, and keeps the intersection when both fits are tight and nearly
 * perpendicular. Of these corners it picks the one nearest the origin with an arm pointing roughly
 * along approxTh, then chooses one arm by the caller's direction and offsets from it using the
 * tray fields. Dist supplies the distance used to reject points far from the window center.
 */
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using static OpenCvSharp.LineIterator;

namespace ClumsyDance.ClumsyDance.Detectors
{
    internal class LidarDetectCorner
    {
        /// <summary>
        /// Name of the Lidar2D looked up in the layout; DetectCorner throws if it is missing.
        /// </summary>
        public string lidarName = "stackerlidar";

        /// <summary>
        /// Points are used only when stTh &lt; th &lt; endTh, both bounds excluded.
        /// </summary>
        public int stTh = 0;
        public int endTh = 180;
        /// <summary>
        /// Number of points taken on each side of the window center.
        /// </summary>
        public int scope = 200;
        /// <summary>
        /// thresDist is the largest distance from the window center for a point to join a side,
        /// thres the largest mean residual of a fitted line, and pThres the largest |cos| between
        /// the two normals; 0.06 allows about 86.6° to 93.4° between the lines.
        /// </summary>
        public double thresDist = 1000;
        public double thres = 150;
        public double pThres = 0.06;
        /// <summary>
        /// tray_sz, approxTh and tray_st shape the final selection and output at the end of
        /// DetectCorner.
        /// </summary>
        public float tray_sz = 1000;
        public float approxTh = 90;
        public double tray_st = -1000;

        /// <summary>
        /// Rejected points tolerated in a row before a side's walk stops.
        /// </summary>
        public int seqMax = 20; //数据不连续判定


        /// <summary>
        /// Candidate corner: (x, y) is where the two fitted lines meet, (dx1, dy1) is a unit vector
        /// along the rear-side line and (dx2, dy2) along the front-side line, each pointing from
        /// the corner toward that side's points; ln is the larger of the two fit residuals.
        /// </summary>
        private class pCorner
        {
            public double dx1;
            public double dx2;
            public double dy1;
            public double dy2;

            public double x;
            public double y;
            public double ln;
        }

        public LineSegment DetectCorner(double dirX, double dirY)
        {
            var lidSens = Configuration.conf.layout.FindByName<Lidar2D>(lidarName);
            if (lidSens == null)
            {
                throw new Exception(string.Format("No lidar {0}", lidarName));
            }
            //可用范围
            var data = ((Lidar2DStat)lidSens.getStatus()).lastFrame.Where(p => {return  p.th> stTh && p.th<endTh; }).ToArray();
            List<pCorner> plsCor = new List<pCorner>();
            //滑窗找角点
            for (int i = scope; i < data.Length - scope; ++i)
            {
                var cur = data[i];

                // frontSeg holds the scope points before i, reversed so it runs outward from the
                // center; rearSeg starts at the center point itself. Points with d ≤ 100 are
                // dropped from both.
                var frontSeg = data.Skip(i-scope).Take(scope).Where(p => p.d > 100).Reverse().ToArray();
                var rearSeg = data.Skip(i).Take(scope).Where(p => p.d > 100).ToArray();
                int cnt = 0;
                // At least 20 points per side guarantees frontSeg[10] and rearSeg[10] exist.
                if (frontSeg.Length >= 20 && rearSeg.Length >= 20)
                {
                    var ffs = new List<LidarPoint2D>();
                    // The 10 points nearest the center are kept without checks; later points are
                    // kept only if their range is within 300 of the last kept point and they lie
                    // within thresDist of the center.
                    ffs.AddRange(frontSeg.Take(10));
                    float last = frontSeg[10].d;
                    for (int j = 10; j < frontSeg.Count(); ++j)
                    {
                        // A rejected point does not update last, so the next point is compared
                        // with the last accepted one; more than seqMax rejections in a row end the
                        // side.
                        if (Math.Abs(frontSeg[j].d - last) > 300 || Dist(cur.x, cur.y, frontSeg[j].x, frontSeg[j].y) > thresDist)
                        {
                            cnt++;
                            if (cnt > seqMax)
                                break;
                            continue;
                        }
                        cnt=0;
                        last = frontSeg[j].d;
                        ffs.Add(frontSeg[j]);
                    }
                    var ffc = new List<LidarPoint2D>();
                    cnt = 0;
                    ffc.AddRange(rearSeg.Take(10));
                    last = rearSeg[10].d;
                    for (int j = 10; j < rearSeg.Count(); ++j)
                    {
                        if (Math.Abs(rearSeg[j].d - last) > 300 || Dist(cur.x, cur.y, rearSeg[j].x, rearSeg[j].y) > thresDist)
                        {
                            cnt++;
                            if (cnt > seqMax)
                                break;
                            continue;
                        }
                        cnt=0;
                        last = rearSeg[j].d;
                        ffc.Add(rearSeg[j]);
                    }

                    // Each side needs at least 15 kept points before a line is fitted.
                    if (ffs.Count >= 15 && ffc.Count >= 15)
                    {
                        var LS1 = CalcLine(ffs);
                       var LS2 = CalcLine(ffc);

                        // A and B form unit normals from CalcLine, so their dot product is the
                        // cosine of the angle between the lines; near 0 means near perpendicular.
                        if (LS1.ln <= thres && LS2.ln < thres &&
                            Math.Abs((LS2.A * LS1.A) + (LS2.B * LS1.B)) < pThres)
                        {
                            // Intersection of A1x+B1y+C1=0 and A2x+B2y+C2=0 by Cramer's rule; the
                            // two denominators are the same determinant with opposite sign.
                            double ssx = (LS2.C * LS1.B - LS1.C * LS2.B) / (LS1.A * LS2.B - LS2.A * LS1.B);
                            double ssy = (LS1.A * LS2.C - LS2.A * LS1.C) / (LS1.B * LS2.A - LS1.A * LS2.B);

                            // (-B, A) is the line's direction; the sign test divides by its larger
                            // component to avoid near-zero division and flips the vector so it
                            // points from the corner toward the line's centroid.
                            bool FintoB = Math.Abs(LS2.B) > Math.Abs(LS2.A) ? ((LS2.midX - ssx) / (-LS2.B)) > 0 : (LS2.midY - ssy) / LS2.A > 0;
                            double sx1 = FintoB ? -LS2.B : LS2.B;
                            double sy1 = FintoB ? LS2.A : -LS2.A;

                            bool FintoB2 = Math.Abs(LS1.B) > Math.Abs(LS1.A) ? ((LS1.midX - ssx) / (-LS1.B)) > 0 : (LS1.midY - ssy) / LS1.A > 0;
                            double sx2 = FintoB2 ? -LS1.B : LS1.B;
                            double sy2 = FintoB2 ? LS1.A : -LS1.A;

                            plsCor.Add(new pCorner
                            {
                                dx1 = sx1,
                                dx2 = sx2,
                                dy1 = sy1,
                                dy2 = sy2,
                                x = ssx,
                                y = ssy,
                                ln = Math.Max(LS2.ln, LS1.ln)

                            });
                        }
                    }

                }
            }

            // Null is returned when no window produced a corner, and also below when every corner
            // fails the direction test.
            if (plsCor.Count == 0)
            {
                Console.WriteLine("nop");
                return null;
            }
            double step = double.MaxValue;
            int idx = -1;
            // (M11, M12) is the unit vector at approxTh degrees; 90 gives about (0, 1).
            var M11 = Math.Cos(approxTh / 180f * Math.PI);
            var M12 = Math.Sin(approxTh / 180f * Math.PI);
            for (int i = 0; i < plsCor.Count; ++i)
            {
                var p = plsCor[i];
                var now = Math.Sqrt(p.x * p.x + p.y * p.y);
                // A corner is skipped unless at least one arm lies within 60° of that direction
                // (projection ≥ 0.5); arms (1, 0) and (0.6, 0.8) give 0 and 0.8, so it is kept. Of
                // the rest, the corner closest to (0, 0) wins.
                if (Math.Max(p.dx1 * M11 + p.dy1 * M12, p.dx2 * M11 + p.dy2 * M12) < 0.5)
                    continue;
                if (now < step)
                {
                    step = now;
                    idx = i;
                }
            }
            Console.WriteLine("{0}",idx);
            if (idx < 0)
                return null;
            var sel = plsCor[idx];
            float spx, spy,cpx,cpy;
            // The arm less aligned with (dirX, dirY) is the one used.
            if (Math.Abs(sel.dx1 * dirX + sel.dy1 * dirY) > Math.Abs(sel.dx2 * dirX + sel.dy2 * dirY))
            {
                // cp lies tray_sz/2 along the arm from the corner; sp is cp moved tray_st along
                // the arm turned by −90°. Corner (0, 2000), arm (1, 0), tray_sz 1000 and tray_st
                // −1000 give cp (500, 2000) and sp (500, 3000).
                spx = (float)(sel.x + sel.dx2 * 0.5 * tray_sz + sel.dy2 * tray_st);
                spy = (float)(sel.y + sel.dy2 * 0.5 * tray_sz - sel.dx2 * tray_st);
                cpx = (float)(sel.x + sel.dx2 * 0.5 * tray_sz);
                cpy = (float)(sel.y + sel.dy2 * 0.5 * tray_sz);
            }
            else
            {
                spx = (float)(sel.x + sel.dx1 * 0.5 * tray_sz + sel.dy1 * tray_st);
                spy = (float)(sel.y + sel.dy1 * 0.5 * tray_sz - sel.dx1 * tray_st);
                cpx = (float)(sel.x + sel.dx1 * 0.5 * tray_sz);
                cpy = (float)(sel.y + sel.dy1 * 0.5 * tray_sz);
            }
            return new LineSegment(new Vector2(spx, spy), new Vector2(cpx, cpy));
        }


        private double Dist(double x1, double y1, double x2, double y2)
        {
            return Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
        }

        /// <summary>
        /// Total least-squares fit: returns a unit normal (A, B), a C that puts the centroid on the
        /// line, the centroid itself, and ln, the mean absolute distance of the points from the
        /// line.
        /// </summary>
        private LessMath.LineEqu CalcLine(IEnumerable<LidarPoint2D> tls)
        {
            var vv = tls as LidarPoint2D[] ?? tls.ToArray();

            //中心点
            var midX = vv.Average(f => f.x);
            var midY = vv.Average(f => f.y);

            var exx = vv.Average(f => f.x * f.x);
            var exy = vv.Average(f => f.x * f.y);
            var eyy = vv.Average(f => f.y * f.y);


            // Population variances and covariance of the points.
            var dxx = exx - midX * midX;
            var dxy = exy - midX * midY;
            var dyy = eyy - midY * midY;


            // l1/2 is the larger eigenvalue of the covariance matrix; its eigenvector is the
            // direction of greatest spread, which is the line direction.
            var root = Math.Sqrt((dxx - dyy) * (dxx - dyy) + 4 * dxy * dxy);
            var l1 = (dxx + dyy + root);
            double dx, dy;
            // The eigenvector is taken from the covariance row whose diagonal differs more from
            // the eigenvalue, which keeps it from collapsing to zero. Points (0,0) and (2,0) give
            // dxx 1, dyy 0, dxy 0, eigenvalue 1, direction (1, 0), and A 0, B −1, C 0.
            if (Math.Abs(dxx - l1 / 2) > Math.Abs(dyy - l1 / 2))
            {
                dy = l1 / 2 - dxx;
                dx = dxy;
            }
            else
            {
                dx = l1 / 2 - dyy;
                dy = dxy;
            }

            var lnn = Math.Sqrt(dx * dx + dy * dy);

            dx /= lnn;
            dy /= lnn;

            var A = dy;
            var B = -dx;
            var C = dx * midY - dy * midX;
            // dAB is 1 after normalisation, so ln is the plain mean perpendicular distance.
            var dAB = Math.Sqrt(A * A + B * B);

            return new LessMath.LineEqu
            {
                A = A,
                B =B,
                C=C,
                ln = vv.Average(p => Math.Abs(p.x * A + p.y * B + C) / (dAB)),
                midX = midX,
                midY = midY
            };
        }
    }
}
