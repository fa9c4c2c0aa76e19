/*
 * Finds a target in a 2D lidar scan from a cluster of points near an approximate location plus two
 * matched clusters on either side, and returns a line from a far point to the cluster's front-edge
 * point. FrontTry takes the scan from the named lidar or from the caller, drops points rejected by
 * filters, and rotates the array so the point nearest the approximate location sits near the
 * middle. It then tries clusters in order of distance from that location. Blob grows each cluster
 * over neighbouring indices, and blobSearcher fits its front face, pairs side candidates and
 * derives the line. FrontTry sets the shared painter that blobSearcher draws on, so blobSearcher
 * relies on FrontTry running first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using FundamentalLib;

namespace ClumsyDance.Legacy
{
    /// <summary>
    /// Public fields are tuning values read on every call; static ones are shared by all instances
    /// and by the static Blob.
    /// </summary>
    public class LidarDetectTray
    {
        /// <summary>
        /// A cluster of scan points grown from one pivot index by Blob.
        /// </summary>
        public class cBlob
        {
            /// <summary>
            /// Holds the pivot first, then the accepted points after it in forward order, then
            /// those before it in backward order, so it is not in scan order.
            /// </summary>
            public LidarPoint2D[] ls;
            /// <summary>
            /// st is one index before the first accepted point and end is one index after the last,
            /// so st + 1 through end - 1 spans the cluster.
            /// </summary>
            public int st, end;
        }

        public string lidarName = "stackerlidar";
        public float tray_sz = 1000.0f;
        /// <summary>
        /// Thickness of the slab, in scan units, kept behind a reference projection when choosing
        /// front-face and side points.
        /// </summary>
        public float legBleeding = 35;
        /// <summary>
        /// Minimum number of points a side candidate needs before it counts.
        /// </summary>
        public int legMinCnt = 3;
        /// <summary>
        /// Two side distances may differ by at most this fraction of the smaller one.
        /// </summary>
        public float unbalanceFac = 0.2f;
        /// <summary>
        /// Added to -1 as the largest allowed cosine between the two side vectors, so 0.03 allows
        /// up to about 166 degrees short of straight.
        /// </summary>
        public float unstraightFac = 0.03f;
        /// <summary>
        /// When true, FrontTry orders the scan by LessMath.thDiff against the bearing of the
        /// approximate location.
        /// </summary>
        public bool sort = true;

        /// <summary>
        /// Largest gap between consecutive accepted points in a cluster.
        /// </summary>
        public static float blobDist = 50.0f;
        /// <summary>
        /// Largest distance of any cluster point from its pivot.
        /// </summary>
        public static float blobSz = 200.0f;
        /// <summary>
        /// Number of consecutive rejected indices after which a scan in one direction stops.
        /// </summary>
        public static int padding = 4;
        public static int BlobPtCount = 3;
        /// <summary>
        /// Floor on how many front-face points blobSearcher uses for its line fit.
        /// </summary>
        public static int PivotMinPointsN = 7;

        /// <summary>
        /// Set by FrontTry and drawn on by blobSearcher.
        /// </summary>
        public Painter painter;

        /// <summary>
        /// Grows a cluster in both index directions from pivot and returns null if it has fewer
        /// than BlobPtCount points or if any accepted point has a smaller d than the pivot, so the
        /// pivot must be the cluster's smallest-d point. With fixCenter false, each step is
        /// measured from the last accepted point, so the cluster can follow a chain. With fixCenter
        /// true, every step is measured from the pivot.
        /// </summary>
        public static cBlob Blob(LidarPoint2D[] ls, int pivot, bool fixCenter = false)
        {
            UI.GetPainter($"{MethodBase.GetCurrentMethod()}", true);

            var lds = new List<LidarPoint2D>();

            var cpt = ls[pivot];
            lds.Add(cpt);
            var cc = pivot + 1;
            var ended = pivot;
            var started = pivot;
            // f2 counts consecutive misses and is reset on each accept, so up to padding - 1 stray
            // points can be skipped without ending the cluster.
            for (var f2 = 0; cc != ls.Length && f2 < padding; cc++)
            {
                var distFromCPt = LessMath.dist(ls[cc].x, ls[cc].y, cpt.x, cpt.y);
                var distFromSrc = LessMath.dist(ls[cc].x, ls[cc].y, ls[pivot].x, ls[pivot].y);

                if (distFromCPt < blobDist && distFromSrc < blobSz)
                {
                    if (!fixCenter)
                        cpt = ls[cc];
                    if (distFromSrc < blobSz)
                    {
                        if (ls[cc].d < ls[pivot].d) return null;
                        lds.Add(ls[cc]);
                        ended = cc;
                    }

                    f2 = 0;
                }
                else f2++;
            }

            // The backward scan restarts from the pivot, not from where the forward chain ended.
            cpt = ls[pivot];
            for (int c = pivot - 1, f2 = 0; (c >= 0) && (f2 < padding); c--)
            {
                var distFromCpt = LessMath.dist(ls[c].x, ls[c].y, cpt.x, cpt.y);
                var distFromSrc = LessMath.dist(ls[c].x, ls[c].y, ls[pivot].x, ls[pivot].y);
                if (distFromCpt < blobDist && distFromSrc < blobSz)
                {
                    if (!fixCenter)
                        cpt = ls[c];
                    if (distFromSrc < blobSz)
                    {
                        if (ls[c].d < ls[pivot].d) return null;
                        lds.Add(ls[c]);
                        started = c;
                    }

                    f2 = 0;
                }
                else
                    f2++;
            }

            // With BlobPtCount = 3, the pivot plus two neighbours is the smallest accepted
            // cluster.
            if (lds.Count() < BlobPtCount) return null;

            return new cBlob()
            {
                ls = lds.ToArray(),
                end = ended + 1,
                st = started - 1
            };
        }

        /// <summary>
        /// Fits a line to the cluster's front face, takes a reference point P on it, and gathers
        /// side candidates from later clusters (right) and earlier clusters (left). It then picks
        /// the best balanced, nearly opposite right/left pair. It returns a Position from a far
        /// point to P with the pair spacing as width, or null if no pair fits or the result points
        /// the wrong way. It reads this.painter and the instance tuning fields.
        /// </summary>
        Position blobSearcher(cBlob pb, float dirX, float dirY,
            LidarPoint2D[] ls, double thres = 0.7)
        {
            double dxl, dyl;
            var pts = pb.ls;

            // dir is normalised in place, so every later projection and the alignment test use a
            // unit vector.
            var dirLength = Math.Sqrt(dirX * dirX + dirY * dirY);
            dirX /= (float)dirLength;
            dirY /= (float)dirLength;

            var ptOrderedByDir = pts.Select(p =>
                    {
                        var proj = p.x * dirX + p.y * dirY;
                        return new
                        {
                            p,
                            proj
                        };
                    })
                .OrderByDescending(pck => pck.proj).ToArray();

            // The reference is the third-largest projection, or the last one for smaller clusters.
            // Every point within legBleeding behind it counts as front face, so a single far
            // outlier does not set the threshold alone.
            var thresPB = ptOrderedByDir[Math.Min(2, ptOrderedByDir.Length - 1)].proj - legBleeding;


            var act = ptOrderedByDir.Where(p => p.proj > thresPB)
                .Select(pck => pck.p);

            // Keeps the first 70% by default, but never fewer than PivotMinPointsN. Take stops at
            // the end of the sequence, so a short list is taken whole.
            pts = act
                .Take((int)Math.Max(act.Count() * thres, PivotMinPointsN))
                .ToArray();

            // These are the first and second moments of the front points. h, i and l below are the
            // covariance entries var x, cov xy and var y.
            var fx = pts.Average(f => f.x);
            var fy = pts.Average(f => f.y);
            var a = pts.Average(f => f.x * f.x);
            var g = pts.Average(f => f.x * f.y);
            var adg = pts.Average(f => f.y * f.y);

            var h = a - fx * fx;
            var i = g - fx * fy;
            var l = adg - fy * fy;
            // n is h + l + m, which is twice the larger eigenvalue of the covariance. The
            // eigenvector forms below compare against n / 2.
            var m = Math.Sqrt((h - l) * (h - l) + 4 * i * i);
            var n = (h + l + m);

            // Picks whichever of the two eigenvector forms has the larger component, so the
            // division by dirNorm below does not lose precision when the direction is close to an
            // axis. The result (dxl, dyl) is the unit direction of largest variance, taken as
            // running along the tray's front edge.
            if (Math.Abs(h - n / 2.0) > Math.Abs(l - n / 2.0))
            {
                dyl = (n / 2.0 - h);
                dxl = i;
            }
            else
            {
                dxl = (n / 2.0 - l);
                dyl = i;
            }

            var dirNorm = Math.Sqrt(dxl * dxl + dyl * dyl);
            dxl /= dirNorm;
            dyl /= dirNorm;

            // A, B and C describe the fitted line through the centroid (fx, fy), so A*fx + B*fy +
            // C = 0 and diff below is each point's perpendicular distance to it.
            var A = dyl;
            var B = -dxl;
            var C = dxl * fy - dyl * fx;
            var dAB = Math.Sqrt(A * A + B * B);


            // This uses all of act, not the trimmed pts. It drops points more than 50 along the
            // line past the centroid and sorts the rest by how close they lie to the line.
            var r = act
                .Select(p =>
                new
                {
                    p,
                    xdir = (p.x - fx) * dxl + (p.y - fy) * dyl,
                    diff = Math.Abs((A * p.x + B * p.y + C) / dAB)
                })
                .Where(p => p.xdir < 50)
                .OrderBy(p => p.diff)
                .ToArray();


            // s is the fourth-closest point to the line and t the fourth-farthest. If r has fewer
            // than four entries, Skip with a negative count skips nothing and t becomes the first
            // entry. P is their midpoint.
            var s = r.Skip(Math.Min(3, r.Length - 1)).First();
            var t = r.Skip(r.Length - 4).First();

            var pX = (s.p.x + t.p.x) / 2.0f;
            var pY = (s.p.y + t.p.y) / 2.0f;



            painter.DrawDot(Color.Red, pX, pY, 5);

            var veryClosedPoints = new List<Tuple<float, float>>();
            // Walks clusters that lie after the front cluster in index order, skipping indices
            // where Blob fails. It stops once the index reaches the last element.
            for (int c = pb.end; c < ls.Length;)
            {
                var blob = Blob(ls, c, false);
                while (blob == null && c < ls.Length - 1) blob = Blob(ls, ++c, false);
                if (c >= ls.Length - 1) break;

                var bpts = blob.ls;

                // Projects onto dir rotated by -90 degrees, so the largest values lie furthest to
                // that side.
                var ptUDP = bpts.Select(p =>
                {
                    var proj = p.x * dirY + p.y * -dirX;
                    return new
                    {
                        p,
                        proj
                    };
                })
                    .ToArray();

                // The cut sits at the 20% mark of the side-sorted points minus legBleeding. For 10
                // points it is element 2's projection less 35.
                var thresKnee = ptUDP.OrderByDescending(pck => pck.proj).ToArray()[(int)(ptUDP.Length * 0.2f)].proj - legBleeding;

                var ptsK = ptUDP.Where(p => p.proj > thresKnee)
                    .Select(p => p.p)
                    .Select(p => new
                    {
                        p,
                        proj = p.x * dirX + p.y * dirY
                    })
                    .OrderByDescending(pck => pck.proj)
                    .Select(pck => pck.p)
                    .ToArray();

                // The selected points are reordered by projection along dir, and the first 70% (at
                // least legMinCnt) are kept. knee[1], the second-furthest along dir, is used as
                // the candidate location.
                var knee = ptsK
                   .Take((int)Math.Max(ptsK.Length * thres, legMinCnt))
                   .ToArray();

                if (knee.Length >= legMinCnt)
                {
                    var avgKneeX = knee[1].x;
                    var avgKneeY = knee[1].y;

                    var dst = LessMath.dist(avgKneeX, avgKneeY, pX, pY);
                    // With tray_sz = 1000, a candidate is kept only if it lies between 250 and 750
                    // from P.
                    if (dst > tray_sz * 0.25 && dst < tray_sz * 0.75)
                    {
                        veryClosedPoints.Add(Tuple.Create(avgKneeX, avgKneeY));
                    }
                }
                // blob.end is already one past the cluster, so the next search starts two past its
                // last point.
                c = blob.end + 1;
            }

            var veryClosedPointsL = new List<Tuple<float, float>>();
            // Mirrors the forward walk toward index 0 and uses the opposite perpendicular (dir
            // rotated by +90 degrees).
            for (int c = pb.st; c >= 0;)
            {
                var blob = Blob(ls, c, false);
                while (blob == null && c > 0) blob = Blob(ls, --c, false);
                if (c <= 0) break;

                var bpts = blob.ls;

                var ptUDP = bpts.Select(p =>
                {
                    var proj = p.x * -dirY + p.y * dirX;
                    return new
                    {
                        p,
                        proj
                    };
                })
                    .ToArray();

                var thresKnee = ptUDP.OrderByDescending(pck => pck.proj).ToArray()[(int)(ptUDP.Length * 0.2f)].proj - legBleeding;

                var ptsK = ptUDP.Where(p => p.proj > thresKnee)
                    .Select(p => p.p)
                    .Select(p => new
                    {
                        p,
                        proj = p.x * dirX + p.y * dirY
                    })
                    .OrderByDescending(pck => pck.proj)
                    .Select(pck => pck.p)
                    .ToArray();

                var knee = ptsK
                   .Take((int)Math.Max(ptsK.Length * thres, legMinCnt))
                   .ToArray();

                if (knee.Length >= legMinCnt)
                {
                    var avgKneeX = knee[1].x;
                    var avgKneeY = knee[1].y;

                    var dst = LessMath.dist(avgKneeX, avgKneeY, pX, pY);
                    if (dst > tray_sz * 0.25 && dst < tray_sz * 0.75)
                    {
                        veryClosedPointsL.Add(Tuple.Create(avgKneeX, avgKneeY));
                    }
                }
                // blob.st is one before the cluster, so the next search starts two before its
                // first point.
                c = blob.st - 1;
            }

            // Every right candidate is tried against every left candidate.
            var pairs = new List<Tuple<Tuple<float, float>, Tuple<float, float>>>();
            foreach (var q in veryClosedPoints)
                foreach (var q2 in veryClosedPointsL)
                {
                    var dstr = LessMath.dist(q.Item1, q.Item2, pX, pY);
                    var dstl = LessMath.dist(q2.Item1, q2.Item2, pX, pY);
                    // Both tests must pass. Distances of 400 and 450 pass the balance test because
                    // 50 < 0.2 * 400. The normalised dot product is the cosine of the angle at P
                    // and must be below -0.97.
                    if (Math.Abs(dstr - dstl) < Math.Min(dstr, dstl) * unbalanceFac &&
                        ((pX - q.Item1) * (pX - q2.Item1) + (pY - q.Item2) * (pY - q2.Item2)) / dstr / dstl < -1.0f + unstraightFac)
                    {
                        pairs.Add(Tuple.Create(q, q2));
                    }
                }

            // With no pair, the candidates and their distances are drawn for inspection and no
            // position is returned.
            if (!pairs.Any())
            {
                foreach (var p in pts)
                {
                    painter.DrawDot(Color.DarkGray, p.x, p.y, 3);
                }
                painter.DrawDot(Color.Red, pX, pY, 3);

                foreach (var p in veryClosedPoints)
                {
                    var dstr = LessMath.dist(p.Item1, p.Item2, pX, pY);
                    painter.DrawLine(Color.Green, p.Item1, p.Item2, pX, pY);
                    painter.DrawDot(Color.Green, p.Item1, p.Item2, 1);
                    painter.DrawText(Color.Green, $"{dstr:0.0}", (p.Item1 + pX) * 0.5f, (p.Item2 + pY) * 0.5f);
                }

                foreach (var p in veryClosedPointsL)
                {
                    var dstr = LessMath.dist(p.Item1, p.Item2, pX, pY);
                    painter.DrawLine(Color.Yellow, p.Item1, p.Item2, pX, pY);
                    painter.DrawDot(Color.Yellow, p.Item1, p.Item2, 1);
                    painter.DrawText(Color.Yellow, $"{dstr:0.0}", (p.Item1 + pX) * 0.5f, (p.Item2 + pY) * 0.5f);
                }

                return null;
            }
            // Prefers the pair whose product of distances from P is smallest.
            var bst = pairs.OrderBy(p => LessMath.dist(pX, pY, p.Item2.Item1, p.Item2.Item2) * LessMath.dist(p.Item1.Item1, p.Item1.Item2, pX, pY)).First();
            // (rr, ll) runs from the left candidate to the right one, and its length ux becomes
            // the returned width.
            var rr = (bst.Item1.Item1 - bst.Item2.Item1);
            var ll = (bst.Item1.Item2 - bst.Item2.Item2);

            var ux = Math.Sqrt(rr * rr + ll * ll);

            // (ul, ur) is perpendicular to the pair line. Since its length is also ux, cd = (P·u)
            // / ux², and (cX, cY) is the projection of P onto that perpendicular.
            var ul = -ll;
            var ur = rr;
            var cd = (pX * ul + pY * ur) / Math.Sqrt(ul * ul + ur * ur) / ux;
            var cX = ul * cd;
            var cY = ur * cd;
            var cx = Math.Sqrt(cX * cX + cY * cY);

            // fX is 1 because dir was normalised above. The test then needs the negated unit
            // normal within about 37 degrees of dir (cosine at least 0.8).
            var fX = Math.Sqrt(dirX * dirX + dirY * dirY);

            var dotted = -(cX / cx * dirX / fX + cY / cx * dirY / fX);
            if (dotted < 0.8) return null;

            // src is placed 10000 units from P along the negated normal, so the segment src to P
            // runs far along the approach line.
            cX = (cX / cx) * 10000;
            cY = (cY / cx) * 10000;

            foreach (var p in pts)
            {
                painter.DrawDot(Color.DarkGray, p.x, p.y, 3);
            }
            painter.DrawDot(Color.Red, pX, pY, 3);

            foreach (var p in veryClosedPoints)
            {
                painter.DrawLine(Color.Green, p.Item1, p.Item2, pX, pY);
                painter.DrawDot(Color.Green, p.Item1, p.Item2, 1);
            }

            foreach (var p in veryClosedPointsL)
            {
                painter.DrawLine(Color.Yellow, p.Item1, p.Item2, pX, pY);
                painter.DrawDot(Color.Yellow, p.Item1, p.Item2, 1);
            }

            painter.DrawLine(Color.GreenYellow, (float)(pX - cX), (float)(pY - cY), pX, pY);
            painter.DrawDot(Color.Cyan, (float)(pX - cX), (float)(pY - cY), 1);

            painter.Clear(3000);

            return new Position()
            {
                srcX = (float)(pX - cX),
                srcY = (float)(pY - cY),
                dstX = pX,
                dstY = pY,
                width = ux
            };
        }

        /// <summary>
        /// Locates the target near (approxX, approxY) and refines the result along (dirX, dirY). It
        /// returns null when nothing matches, and it also returns null on any exception after
        /// logging it. Filters are applied only when the scan is read from the lidar. A passed-in
        /// ls is used as given, drawn relative to givenPos.
        /// </summary>
        public Position FrontTry(double approxX, double approxY, // location
            double dirX, double dirY, // direction
            LidarPoint2D[] ls = null,
            Tuple<double, double, double> givenPos = null,
            List<DetectFilter> filters = null)
        {
            try
            {
                var discarded = new bool[]{ };
                if (ls == null)
                {
                    // A missing lidar throws, which the catch below turns into a logged null
                    // result.
                    var lidar = Configuration.conf.layout.FindByName<Lidar2D>(lidarName);
                    if (lidar == null)
                        throw new Exception($"No lidar {lidarName}");

                    ls = ((Lidar2DStat)lidar.getStatus()).lastFrame;
                    var lidarPos = Tuple.Create(lidar.x + 0.0, lidar.y + 0.0, lidar.th + 0.0);
                    painter = UI.GetPainter("tray-detector", false, lidarPos);

                    // The target bearing is in degrees, to match the point angles passed to
                    // LessMath.thDiff.
                    var thTRG = (float)(Math.Atan2(approxY, approxX) / Math.PI * 180.0);
                    if (sort)
                        ls = ls.OrderBy(p => -LessMath.thDiff(p.th, thTRG)).ToArray();

                    discarded = new bool[ls.Length];
                    
                    if (filters != null)
                    {
                        var loc = DetourInterface.lastLocation;
                        var locPack = Tuple.Create(loc.x, loc.y, loc.th);
                        for (var c = 0; c < ls.Length; c++)
                        {
                            var pt = ls[c];
                            // localPt is the point moved by the lidar pose, and localOther is that
                            // result moved again by the last known location. LocalFromRobot
                            // filters receive the raw scan coordinates instead.
                            var localPt = LessMath.Transform2D(lidarPos, Tuple.Create(pt.x + 0.0, pt.y + 0.0, 0.0));
                            var localOther = LessMath.Transform2D(locPack, localPt);
                            // A point is discarded as soon as one filter with a recognised
                            // coordinate system returns false or has no test function. Accepting
                            // filters move on to the next, and filters with any other coordinate
                            // system are skipped.
                            foreach (var f in filters)
                            {
                                if (f.coordinateSystem == CoordinateSystem.World)
                                {
                                    if (f.testFunction?.Invoke(new System.Numerics.Vector2((float)localOther.Item1,
                                            (float)localOther.Item2)) == true)
                                    {
                                        continue;
                                    }

                                    discarded[c] = true;
                                    break;
                                }
                                else if (f.coordinateSystem == CoordinateSystem.Local)
                                {
                                    if (f.testFunction?.Invoke(new System.Numerics.Vector2((float)localPt.Item1,
                                            (float)localPt.Item2)) == true)
                                    {
                                        continue;
                                    }

                                    discarded[c] = true;
                                    break;
                                }
                                else if (f.coordinateSystem == CoordinateSystem.LocalFromRobot)
                                {
                                    if (f.testFunction?.Invoke(new System.Numerics.Vector2(pt.x, pt.y)) == true)
                                    {
                                        continue;
                                    }

                                    discarded[c] = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    discarded = new bool[ls.Length];
                    painter = UI.GetPainter("tray-detector", false, givenPos);
                    var thTRG = (float)(Math.Atan2(approxY, approxX) / Math.PI * 180.0);
                    if (sort)
                        ls = ls.OrderBy(p => -LessMath.thDiff(p.th, thTRG)).ToArray();
                }
                painter.Clear();


                // Colours run along the scan order so the ordering can be checked visually, and
                // discarded points are drawn grey before being removed.
                for (var c = 0; c < ls.Length; c++)
                {
                    var clr = Color.FromArgb(255, (int)((c / (float)ls.Length) * 250), 128);
                    if (discarded[c])
                        clr = Color.DimGray;

                    painter.DrawDot(clr, ls[c].x, ls[c].y, 1);
                }
                ls = ls.Where((_, i) => !discarded[i]).ToArray();


                var minDst = 99999.0;
                var minIndex = 0;
                // The scan starts at index 1, so index 0 is only the fallback when no point lies
                // within 99999.
                for (var c = 1; c < ls.Length; c++)
                {
                    var dst = LessMath.dist(ls[c].x, ls[c].y, approxX, approxY);

                    if (dst < minDst)
                    {
                        minIndex = c;
                        minDst = dst;
                    }
                }

                // Rotates the array so the nearest point lands near the middle, giving the
                // bidirectional scans room on both sides. With 100 points and minIndex 80, it
                // skips 30 and the old index 80 becomes 50. If minIndex is below half the length,
                // the count is negative and the array stays unchanged.
                ls = ls.Skip(minIndex - ls.Length / 2).Concat(ls.Take(minIndex - ls.Length / 2)).ToArray();
                
                // Marks indices already covered by a tried cluster so they are not used as
                // starting points again.
                var used = new bool[ls.Length];
                
                // idxbs keeps each point's index after rotation, ordered by distance from the
                // approximate location.
                var idxbs = ls.Select((p, i) => new {p, i})
                    .OrderBy(pck => LessMath.dist(pck.p.x, pck.p.y, approxX, approxY))
                    .ToArray();

                for (var c = 0; c < ls.Length;)
                {
                    cBlob blob = null;
                    while (blob == null)
                    {
                        // Skips candidates already covered. Running out of candidates ends the
                        // search with null.
                        if (used[idxbs[c].i])
                        {
                            if (++c >= ls.Length) return null;
                            continue;
                        }

                        // Because idxbs is sorted, the first candidate beyond tray_sz means all
                        // the rest are too, so the search gives up.
                        if (LessMath.dist(approxX, approxY, idxbs[c].p.x, idxbs[c].p.y) > tray_sz) return null;

                        var cc = idxbs[c].i;

                        var p1 = cc;
                        var ori = ls[cc];
                        // Walks forward through neighbours within blobDist whose d is not larger,
                        // ending at a local smallest-d point. Starting Blob from that point helps
                        // it pass the check that no point is closer than the pivot.
                        for (int d = cc, d2 = 0;
                            d < ls.Length && d2 < padding;
                            d++)
                        {
                            if (LessMath.dist(ori.x, ori.y, ls[d].x, ls[d].y) < blobDist &&
                                ls[d].d <= ori.d)
                            {
                                ori = ls[d];
                                p1 = d;
                            }
                            else d2++;
                        }
                        var p2 = cc;
                        ori = ls[cc];
                        // The backward walk stops before index 0.
                        for (int d = cc, d2 = 0;
                            d > 0 && d2 < padding;
                            d--)
                        {
                            if (LessMath.dist(ori.x, ori.y, ls[d].x, ls[d].y) < blobDist &&
                                ls[d].d <= ori.d)
                            {
                                ori = ls[d];
                                p2 = d;
                            }
                            else d2++;
                        }

                        // Ties go to the backward result.
                        if (ls[p1].d < ls[p2].d)
                            cc = p1;
                        else
                            cc = p2;

                        blob = Blob(ls, cc);
                        // c advances after every attempt, whether or not Blob succeeded.
                        c++;
                    }

                    // Marks the pivot's contiguous index span, st + 1 through end - 1, as used.
                    for (int c2 = blob.st + 1; c2 < blob.end; c2++)
                    {
                        used[c2] = true;
                    }

                    var ps = blobSearcher(blob, (float)dirX, (float)dirY, ls);
                    // The second pass uses the direction from the first result's end point toward
                    // its far point, so the face fit and side search run along the refined
                    // direction. That second result is returned even if it is null.
                    if (ps != null)
                        return blobSearcher(blob,
                            (float)(ps.srcX - ps.dstX),
                            (float)(ps.srcY - ps.dstY),
                            ls);
                }

                return null;
            }
            catch (Exception ex)
            {
                // The log entry names the declaring type so the failure can be traced to this
                // detector.
                DLog.Log(ExceptionFormatter.FormatEx(ex) + $"from {MethodBase.GetCurrentMethod().DeclaringType.FullName}");
                return null;
            }
        }
    }
}
