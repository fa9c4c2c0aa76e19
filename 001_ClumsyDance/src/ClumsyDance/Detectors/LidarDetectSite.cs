/*
 * Finds an edge in a single lidar scan near a global approach point and returns a global segment
 * that ends at a point placed from that edge. Scan points are tried in order of distance from the
 * approach point, and Blob grows a cluster around each one by scan index. The first cluster with
 * at least 10 points is fitted with CalcLine over growing windows ordered by angle. The fitted
 * direction and normal place the end point, and the search gives up once candidates are more than
 * 1000 from the approach point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;

namespace ClumsyDance.ClumsyDance.Detectors
{
    public class LidarDetectSite
    {
        public string lidarName = "stackerlidar";

        /// <summary>
        /// Half of this value (100) is how far the end point is moved along the fitted line's
        /// normal. Blob's join distance of 200 is a separate literal.
        /// </summary>
        private double width = 200.0;
        /// <summary>
        /// Returns the second-smallest distance from pt to ls, or the only distance when ls has one
        /// point; an empty ls makes dists[0] throw. For a two-point blob at distances 150 and 250
        /// from the candidate, this returns 250, so a candidate must be close to two members.
        /// </summary>
        public static double minD(List<LidarPoint2D> ls, LidarPoint2D pt)
        {
            var dists = ls
                .Select((checking) => LessMath.dist(pt.x, pt.y, checking.x, checking.y))
                .OrderBy((p => p))
                .ToArray();

            // select second nearest 
            if (dists.Length >= 2)
            {
                return dists[1];
            }

            return dists[0];
        }
        /// <summary>
        /// st and end are exclusive bounds on the scan indices Blob examined, including up to three
        /// rejected points at each end.
        /// </summary>
        public class cBlob
        {
            public LidarPoint2D[] ls;
            public int st;
            public int end;
        }
        /// <summary>
        /// Walks upward from pivot and then downward, adding each point whose minD to the blob is
        /// below 200. Each walk stops at the array end or after 3 misses in a row, and the downward
        /// walk also tests against points the upward walk added. A blob with fewer than 10 points
        /// gives null.
        /// </summary>
        public static cBlob Blob(LidarPoint2D[] ls, int pivot)
        {
            var blob = new List<LidarPoint2D>();

            var pt = ls[pivot];
            blob.Add(pt);

            // ascending
            int i;
            var inside = 0;
            for (i = pivot + 1; i < ls.Length && inside < 3; i++)
            {
                var dst = minD(blob, ls[i]);
                if (dst < 200.0)
                {
                    // consecutive point is near enough
                    pt = ls[i];
                    blob.Add(pt);
                    inside = 0;
                }
                else
                {
                    inside++;
                }
            }

            // descending
            pt = ls[pivot];
            int j;
            var insideDesc = 0;
            for (j = pivot - 1; j >= 0 && insideDesc < 3; j--)
            {
                var dst = minD(blob, ls[j]);
                if (dst < 200.0)
                {
                    // consecutive point is near enough
                    pt = ls[j];
                    blob.Add(pt);
                    insideDesc = 0;
                }
                else
                {
                    insideDesc++;
                }
            }

            var c = blob.Count();
            if (c < 10)
            {
                return null;
            }

            return new cBlob()
            {
                ls = blob.ToArray(),
                end = i,
                st = j
            };
        }
        // A * x + B * y + C = 0
        // note it is orthogornal regression
        private LessMath.LineEqu CalcLine(IEnumerable<LidarPoint2D> tls)
        {
            var ls = tls as LidarPoint2D[] ?? tls.ToArray();
            var EX = ls.Average((f) => f.x);
            var EY = ls.Average((f) => f.y);
            var EX2 = ls.Average((f) => f.x * f.x);
            var EXY = ls.Average((f) => f.x * f.y);
            var EY2 = ls.Average((f) => f.y * f.y);
            var Vx = EX2 - EX * EX;
            var Vxy = EXY - EX * EY;
            var Vy = EY2 - EY * EY;

            // lambda is twice the larger eigenvalue of the covariance matrix, so (A,B) is its
            // eigenvector, the direction the points spread along. The branch picks whichever of
            // two equivalent formulas has the larger term.
            var tmp = Math.Sqrt((Vx - Vy) * (Vx - Vy) + 4.0f * Vxy * Vxy);
            var lambda = Vx + Vy + tmp;

            double A, B;
            if (Math.Abs(Vx - lambda / 2.0) > System.Math.Abs(Vy - lambda / 2.0))
            {
                B = lambda / 2.0 - Vx;
                A = Vxy;
            }
            else
            {
                A = lambda / 2.0 - Vy;
                B = Vxy;
            }

            tmp = Math.Sqrt(A * A + B * B);

            A /= tmp;
            B /= tmp;
            // (xA, yB) is the unit normal, and C puts the line through the mean. For points
            // (0,0),(1,0),(2,0): lambda=4/3, the else branch gives A=1, B=0, and the line is -y=0
            // with ln 0.
            var xA = B;
            var yB = -A;
            var C = A * EY - B * EX;


            // ln is the mean absolute perpendicular distance from the points to the line, a
            // residual and not a length; dAB is 1 after the normalisation.
            var dAB = Math.Sqrt(xA * xA + yB * yB);
            return new LessMath.LineEqu()
            {
                A = xA,
                B = yB,
                C = C,
                ln = ls
                .Average((p) => Math.Abs(p.x * xA + p.y * yB + C) / dAB),
                midX = EX,
                midY = EY,
            };
        }

        /// <param name="approxX">global coordinate</param>
        /// <param name="approxY">global coordinate</param>
        /// <param name="dirX">global coordinate</param>
        /// <param name="dirY">global coordinate</param>
        public LineSegment DetectDoubleEdge(double approxX, double approxY, double dirX, double dirY)
        {
            var lidar = ClumsyCore.Configuration.conf.layout.FindByName<Lidar2D>(this.lidarName);
            if (lidar == null)
            {
                throw new Exception($"No lidar {this.lidarName}");
            }

            // The approach point is searched for in the lidar's frame, and the result is given back
            // in global coordinates.
            var lidarLoc = DetourInterface.lastLocation;
            var lidarPos = LessMath.Transform2D(Tuple.Create(lidarLoc.x, lidarLoc.y, lidarLoc.th),
                Tuple.Create(lidar.x + 0.0, lidar.y + 0.0, lidar.th + 0.0));
            var local = LessMath.SolveTransform2D(lidarPos, Tuple.Create(approxX, approxY, 0.0));
            approxX = local.Item1;
            approxY = local.Item2;

            // sorted by closeness to given initial search
            var lidarptsRaw = ((Lidar2DStat)lidar.getStatus()).lastFrame;
            var used = new bool[lidarptsRaw.Length];
            var lidarpts = lidarptsRaw
                .Select((p, i) =>
                {
                    return new { p, i };
                })
                .OrderBy(pck => LessMath.dist(pck.p.x, pck.p.y, approxX, approxY))
                .ToArray();
            int inside = 0;

            var shelflines = new List<cBlob>();
            LidarPoint2D lastestPt = new LidarPoint2D();
            while (inside < lidarptsRaw.Length)
            {
                var one = Blob(lidarptsRaw, lidarpts[inside].i);

                if (one != null)
                {
                    for (var i = one.st + 1; i < one.end; i++)
                    {
                        used[i] = true;
                    }

                    shelflines.Add(one);
                    // one is line


                    var sortByAngle = one.ls.OrderBy((pt) => pt.th).ToArray();

                    int curIndex;
                    int incValue;
                    // The sign of the approach point's lidar-frame y decides which end of the
                    // angle order the fit windows start from.
                    if (approxY > 0)
                    {
                        curIndex = 0;
                        incValue = 1;
                    }
                    else
                    {
                        curIndex = sortByAngle.Length - 1;
                        incValue = -1;
                    }

                    var headIndex = curIndex;
                    for (var i = 0; i < 7; i++)
                    {
                        headIndex += incValue;
                    }

                    LessMath.LineEqu longest = null;

                    // Windows start at 7 points and grow by one per step; with 12 points and
                    // approxY > 0 they are the first 7, 8 and 9 points by angle. A later fit
                    // replaces the kept one unless its residual is 3 or more above the kept one's.
                    for (var i = 0; i <= one.ls.Length - 10; i++)
                    {
                        var samples = sortByAngle
                            .Skip(Math.Min(headIndex, curIndex))
                            .Take(7 + i)
                            .ToArray();

                        LessMath.LineEqu line = CalcLine(samples);
                        if (longest == null || longest.ln + 3.0 > line.ln)
                        {
                            longest = line;
                        }

                        headIndex += incValue;
                        Console.WriteLine(line.ln);
                    }



                    // Va orients the normal by the side of the approach point, and (Ay, Ax) then
                    // runs along the fitted line. If approxY or A is zero, Va is 0 and dividing by
                    // mag2 gives NaN.
                    var Va = -Math.Sign(approxY * longest.A);

                    var Ax = longest.A * Va;
                    var Ay = -longest.B * Va;

                    var mag2 = Math.Sqrt(Ax * Ax + Ay * Ay);
                    Ax /= mag2;
                    Ay /= mag2;

                    // line along dir
                    var candidate = one.ls.Select((pt) => { return new { pt = pt, proj = pt.x * Ay + pt.y * Ax }; }).OrderByDescending((pck) => pck.proj).First();

                    {
                        var from = candidate.pt;
                        var eq = longest;
                        var fa = Ax;
                        var fb = Ay;

                        // Since A²+B² is 1, the denominator is -Va, so the updates move candidate
                        // by its signed distance times -(A,B). This lands on the foot of the
                        // perpendicular on the fitted line.
                        var val = (-eq.C - eq.A * from.x - eq.B * from.y) / (-eq.A * fa + eq.B * fb);

                        from.x = (float)(from.x - val * fa);
                        from.y = (float)(from.y + val * fb);
                        // The point then moves width/2 along the normal, toward decreasing
                        // lidar-frame x.
                        Va = Math.Sign(-1 * fa);

                        from.x = (float)(from.x + this.width / 2.0 * fa * Va);
                        from.y = (float)(from.y + this.width / 2.0 * -fb * Va);
                        lastestPt = from;
                    }

                    // src lies 1000 further along (Ay, Ax) than the end point, and dst is the end
                    // point; both are mapped to global coordinates through lidarPos.
                    var src = LessMath.Transform2D(lidarPos, Tuple.Create(lastestPt.x + Ay * 1000.0, lastestPt.y + Ax * 1000.0, 0.0));
                    var dst = LessMath.Transform2D(lidarPos, Tuple.Create(lastestPt.x + 0.0, lastestPt.y + 0.0, 0.0));
                    return new LineSegment(src.Item1, src.Item2, dst.Item1, dst.Item2);
                }

                do
                {
                    inside++;
                }
                while (inside < lidarptsRaw.Length && used[lidarpts[inside].i]);

                if (inside >= lidarptsRaw.Length)
                {
                    break;
                }

                if (LessMath.dist(lidarpts[inside].p.x, lidarpts[inside].p.y, approxX, approxY) > 1000)
                {
                    break;
                }
            }

            return null;
        }
    }
}
