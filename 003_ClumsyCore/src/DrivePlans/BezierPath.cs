/*
 * Turns a list of planar points into a chain of cubic Bézier segments and answers arc-length and
 * nearest-point queries on it. BuildPath derives a heading in degrees for each point, stores the
 * points as waypoints and calls Build. Build places each segment's inner control points along the
 * two end headings and caches a chord-sum estimate of its arc length. Distance queries walk those
 * cached lengths and turn a length into the curve parameter by Newton steps; nearest-point queries
 * sample every segment coarsely, then refine on the best one. The extended queries continue the
 * path as straight rays along the start and end tangents, and all queries read segments, so Build
 * must run again after waypoints or handleFactor change.
 */
using System;
using System.Collections.Generic;

namespace ClumsyCore.DrivePlans
{
    /// <summary>
    /// 三次贝塞尔曲线
    /// 控制点：相邻航点方向的 handleFactor 倍
    /// </summary>
    public class BezierPath
    {
        #region 航点与分段
        /// <summary>
        /// A waypoint: position plus heading th in degrees, measured the way Math.Atan2(dy, dx)
        /// measures it, since Build turns it back into cos/sin.
        /// </summary>
        public struct Pose
        {
            public double x, y, th;
        }
        /// <summary>
        /// One cubic segment: P0 and P3 are the waypoints, P1 and P2 the inner control points, and
        /// arcLength the cached chord-sum estimate that TotalLength and the distance queries walk.
        /// </summary>
        public struct BezierSegment
        {
            public double p0x, p0y;
            public double p1x, p1y;
            public double p2x, p2y;
            public double p3x, p3y;
            public double arcLength;
        }
        #endregion

        #region 公有接口
        /// <summary>
        /// Build pairs adjacent entries, so n waypoints give n−1 segments and fewer than two give
        /// none.
        /// </summary>
        public List<Pose> waypoints = new List<Pose>();
        public List<BezierSegment> segments = new List<BezierSegment>();
        /// <summary>
        /// Arm length factor: each inner control point sits this fraction of the chord between the
        /// two waypoints away from its waypoint; it takes effect only on the next Build.
        /// </summary>
        public double handleFactor = 0.33;

        /// <summary> 添加航点 </summary>
        public void AddWaypoint(double x, double y, double th)
        {
            waypoints.Add(new Pose { x = x, y = y, th = th });
        }

        /// <summary>
        /// 构建路径：一行代码完事
        /// </summary>
        public static BezierPath BuildPath(double[] pointsXY, double handleFactor = 0.33)
        {
            // Needs an even count with at least two (x, y) pairs; the first-point branch below
            // reads indices 2 and 3.
            if (pointsXY == null || pointsXY.Length < 4 || pointsXY.Length % 2 != 0)
                throw new ArgumentException("pointsXY must contain at least 2 XY points");

            int count = pointsXY.Length / 2;
            var path = new BezierPath { handleFactor = handleFactor };

            double lastValidTh = 0.0;
            for (int i = 0; i < count; i++)
            {
                double x = pointsXY[i * 2];
                double y = pointsXY[i * 2 + 1];

                double dx, dy;
                // Forward difference at the first point, backward at the last, central difference
                // next − previous in between; e.g. points (0,0),(1,0),(2,1) give the middle point
                // direction (2,1), about 26.6°.
                if (i == 0)
                {
                    dx = pointsXY[2] - x;
                    dy = pointsXY[3] - y;
                }
                else if (i == count - 1)
                {
                    dx = x - pointsXY[(i - 1) * 2];
                    dy = y - pointsXY[(i - 1) * 2 + 1];
                }
                else
                {
                    dx = pointsXY[(i + 1) * 2] - pointsXY[(i - 1) * 2];
                    dy = pointsXY[(i + 1) * 2 + 1] - pointsXY[(i - 1) * 2 + 1];
                }

                // A near-zero difference (repeated or back-and-forth points) reuses the previous
                // heading, which is 0 for the first point.
                double th = (Math.Abs(dx) + Math.Abs(dy) < 1e-6) ? lastValidTh : 
                    Math.Atan2(dy, dx) * 180.0 / Math.PI;

                lastValidTh = th;
                path.AddWaypoint(x, y, th);
            }

            path.Build();
            return path;
        }

        public void Build()
        {
            // Clearing first keeps segments in step with waypoints, so Build can be re-run after
            // edits.
            segments.Clear();
            for (int i = 0; i < waypoints.Count - 1; i++)
            {
                var wA = waypoints[i];
                var wB = waypoints[i + 1];

                // Arm length = chord × handleFactor; e.g. (0,0,0°) to (10,0,0°) with 0.33 gives
                // 3.3, so P1 = (3.3,0) and P2 = (6.7,0), a straight segment.
                double len = Math.Sqrt((wB.x - wA.x) * (wB.x - wA.x) +
                                       (wB.y - wA.y) * (wB.y - wA.y)) * handleFactor;

                double th0 = wA.th * Math.PI / 180.0;
                double th1 = wB.th * Math.PI / 180.0;

                var seg = new BezierSegment
                {
                    p0x = wA.x, p0y = wA.y,
                    p1x = wA.x + Math.Cos(th0) * len,
                    p1y = wA.y + Math.Sin(th0) * len,
                    p2x = wB.x - Math.Cos(th1) * len,
                    p2y = wB.y - Math.Sin(th1) * len,
                    p3x = wB.x, p3y = wB.y
                };
                seg.arcLength = EstimateArcLength(ref seg, 64);
                segments.Add(seg);
            }
        }

        /// <summary>
        /// Sums the cached lengths, so it reflects the last Build; 0 when there are no segments.
        /// </summary>
        public double TotalLength
        {
            get
            {
                double total = 0;
                for (int i = 0; i < segments.Count; i++) total += segments[i].arcLength;
                return total;
            }
        }
        #endregion

        #region 核心曲线数学：独立、静态、可缓存、无状态
        /// <summary>
        /// Bernstein form (1−t)³P0 + 3(1−t)²tP1 + 3(1−t)t²P2 + t³P3; t = 0 gives P0 and t = 1 gives
        /// P3.
        /// </summary>
        public static void Evaluate(ref BezierSegment seg, double t, out double x, out double y)
        {
            double a = 1 - t;
            double aa = a * a;
            double aaa = aa * a;
            double tt = t * t;
            double ttt = tt * t;

            x = aaa * seg.p0x + 3 * aa * t * seg.p1x + 3 * a * tt * seg.p2x + ttt * seg.p3x;
            y = aaa * seg.p0y + 3 * aa * t * seg.p1y + 3 * a * tt * seg.p2y + ttt * seg.p3y;
        }

        /// <summary>
        /// First derivative 3(1−t)²(P1−P0) + 6(1−t)t(P2−P1) + 3t²(P3−P2); at t = 0 it points along
        /// P1−P0, which is the start waypoint's heading.
        /// </summary>
        public static void EvaluateTangent(ref BezierSegment seg, double t, out double dx, out double dy)
        {
            double a = 1 - t;
            dx = 3 * a * a * (seg.p1x - seg.p0x) + 6 * a * t * (seg.p2x - seg.p1x) + 3 * t * t * (seg.p3x - seg.p2x);
            dy = 3 * a * a * (seg.p1y - seg.p0y) + 6 * a * t * (seg.p2y - seg.p1y) + 3 * t * t * (seg.p3y - seg.p2y);
        }

        public static double EvaluateHeading(ref BezierSegment seg, double t)
        {
            EvaluateTangent(ref seg, t, out double dx, out double dy);
            return Math.Atan2(dy, dx) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Signed curvature (x′y″ − y′x″)/|B′|³, positive where the heading angle increases;
        /// returns 0 when the speed is near zero instead of dividing by it.
        /// </summary>
        public static double EvaluateCurvature(ref BezierSegment seg, double t)
        {
            EvaluateTangent(ref seg, t, out double dx, out double dy);
            double a = 1 - t;

            double ddx = 6 * a * (seg.p2x - 2 * seg.p1x + seg.p0x) + 6 * t * (seg.p3x - 2 * seg.p2x + seg.p1x);
            double ddy = 6 * a * (seg.p2y - 2 * seg.p1y + seg.p0y) + 6 * t * (seg.p3y - 2 * seg.p2y + seg.p1y);

            double denom = Math.Pow(dx * dx + dy * dy, 1.5);
            if (denom < 1e-12) return 0;
            return (dx * ddy - dy * ddx) / denom;
        }

        /// <summary>
        /// Sums straight chords between evenly spaced t values; chords never exceed the arc, so the
        /// result is at or slightly below the true length.
        /// </summary>
        private static double EstimateArcLength(ref BezierSegment seg, int steps)
        {
            double len = 0;
            Evaluate(ref seg, 0, out double lastX, out double lastY);
            for (int i = 1; i <= steps; i++)
            {
                double t = i / (double)steps;
                Evaluate(ref seg, t, out double x, out double y);

                double dx = x - lastX;
                double dy = y - lastY;
                len += Math.Sqrt(dx * dx + dy * dy);
                lastX = x; lastY = y;
            }
            return len;
        }
        #endregion

        #region 全局弧长投影 / 前瞻接口
        /// <summary>
        /// Picks the first segment whose cumulative end reaches s, or the last one for any s beyond
        /// the total; e.g. lengths 5 and 8 with s = 7 give segment 1 and remain 2. Negative s
        /// clamps to the start of segment 0 and an overshoot clamps to t = 1 in ArcLengthToT.
        /// </summary>
        public void EvaluateAtDistance(double s, out int segIdx, out double localT,
            out double x, out double y, out double heading)
        {
            double accum = 0;
            for (int i = 0; i < segments.Count; i++)
            {
                if (accum + segments[i].arcLength >= s || i == segments.Count - 1)
                {
                    double remain = Math.Max(0, s - accum);
                    localT = ArcLengthToT(i, remain);
                    segIdx = i;
                    var seg = segments[i];
                    Evaluate(ref seg, localT, out x, out y);
                    heading = EvaluateHeading(ref seg, localT);
                    return;
                }
                accum += segments[i].arcLength;
            }
            // 兜底
            segIdx = segments.Count - 1; localT = 1;
            var last = segments[segIdx];
            Evaluate(ref last, 1, out x, out y);
            heading = EvaluateHeading(ref last, 1);
        }

        /// <summary>
        /// Newton's method on f(t) = length(0..t) − target with f′(t) = |B′(t)|, starting from the
        /// proportional guess target/arcLength, for 8 steps with t clamped to [0,1]; a zero-length
        /// segment returns 0.
        /// </summary>
        private double ArcLengthToT(int segIdx, double targetLen)
        {
            var seg = segments[segIdx];
            if (seg.arcLength < 1e-9) return 0;

            double t = targetLen / seg.arcLength;
            t = Math.Max(0, Math.Min(1, t));

            for (int iter = 0; iter < 8; iter++)
            {
                // About 64·t + 2 chords keep the partial length near the sampling density of the
                // cached 64-chord length.
                double cur = EstimateArcLength(ref seg, (int)(64 * t + 2), t) - targetLen;
                EvaluateTangent(ref seg, t, out double tx, out double ty);
                double speed = Math.Sqrt(tx * tx + ty * ty);
                if (speed < 1e-12) break;

                t -= cur / speed;
                t = Math.Max(0, Math.Min(1, t));
            }
            return t;
        }

        /// <summary>
        /// 最适合OBSD/HOBSD的最近点查询：返回最近点附近的切线与校正量
        /// bias = 车辆位置到路径的横向偏差（左正右负，单位与坐标系一致）
        /// remainDist = 从最近点到路径终点的弧长
        /// </summary>
        public void NearestPoint(double qx, double qy,
            out int bestSeg, out double bestT, out double px, out double py,
            out double bias, out double remainDist)
        {
            // Coarse sampling fixes the segment and a start t; refinement moves t only within that
            // segment, and bias and remaining distance are measured at the refined point.
            EstimateNearestCoarse(qx, qy, out bestSeg, out bestT, out px, out py);
            RefineNearestT(qx, qy, bestSeg, ref bestT, out px, out py);
            ComputeBias(qx, qy, bestSeg, bestT, px, py, out bias);
            ComputeRemainDist(bestSeg, bestT, out remainDist);
        }

        /// <summary>
        /// 扩展直线上的任意弧长位置：s<=0 沿第一段头部方向向外延伸；
        /// s>TotalLength 沿末段尾部方向向外延伸；区间内返回贝塞尔精确位置
        /// x,y 始终返回扩展直线上的物理坐标
        /// </summary>
        public void EvaluateAtExtendedDistance(double s, out double x, out double y, out double heading)
        {
            double total = TotalLength;
            if (s <= 0)
            {
                var seg0 = segments[0];
                Evaluate(ref seg0, 0, out double px, out double py);
                EvaluateTangent(ref seg0, 0, out double tx, out double ty);
                double mag = Math.Sqrt(tx * tx + ty * ty);
                // s is negative here, so the point lies behind P0 on the start tangent; e.g. start
                // (0,0) heading 0° and s = −2 give (−2,0). A zero tangent leaves it at P0.
                if (mag > 1e-12) { x = px + s * tx / mag; y = py + s * ty / mag; }
                else { x = px; y = py; }
                heading = EvaluateHeading(ref seg0, 0);
                return;
            }
            if (s >= total)
            {
                var segN = segments[segments.Count - 1];
                Evaluate(ref segN, 1, out double px, out double py);
                EvaluateTangent(ref segN, 1, out double tx, out double ty);
                double mag = Math.Sqrt(tx * tx + ty * ty);
                double extra = s - total;
                // extra = s − total is never negative here, so the point lies ahead of P3 along
                // the end tangent, or at P3 if that tangent is zero.
                if (mag > 1e-12) { x = px + extra * tx / mag; y = py + extra * ty / mag; }
                else { x = px; y = py; }
                heading = EvaluateHeading(ref segN, 1);
                return;
            }
            EvaluateAtDistance(s, out _, out _, out x, out y, out heading);
        }

        /// <summary>
        /// 计算任意位置到扩展路径的最近投影：
        /// 返回扩展弧长 s（s<0表示位于起点后方、s>Total表示位于终点前方）、横向偏差、剩余距离
        /// </summary>
        private void GetClosestExtendedArcLength(double qx, double qy,
            out double projS, out double bias, out double remainDist)
        {
            // The interior candidate gives s = total − remaining distance; the rays behind the
            // start and past the end replace it only when their foot point is strictly closer.
            NearestPoint(qx, qy, out int bestSeg, out double bestT,
                out double px, out double py, out double interiorBias, out double interiorRemain);
            double total = TotalLength;
            double bestD2 = (qx - px) * (qx - px) + (qy - py) * (qy - py);
            projS = total - interiorRemain;
            bias = interiorBias;

            // 起点左侧扩展：沿第一段B(0)处的头部方向
            var seg0 = segments[0];
            Evaluate(ref seg0, 0, out double sx0, out double sy0);
            EvaluateTangent(ref seg0, 0, out double tx0, out double ty0);
            double mag0 = Math.Sqrt(tx0 * tx0 + ty0 * ty0);
            if (mag0 > 1e-12)
            {
                double ux = tx0 / mag0, uy = ty0 / mag0;
                // Signed distance of the query along the start tangent; only a negative value puts
                // its foot on the backward ray.
                double toPosProj = (qx - sx0) * ux + (qy - sy0) * uy;
                if (toPosProj < 0)
                {
                    double tcx = sx0 + toPosProj * ux;
                    double tcy = sy0 + toPosProj * uy;
                    double tdist = (qx - tcx) * (qx - tcx) + (qy - tcy) * (qy - tcy);
                    if (tdist < bestD2)
                    {
                        bestD2 = tdist;
                        projS = toPosProj;
                        // Same sign rule as ComputeBias. Example: straight path (0,0)→(10,0),
                        // query (−3,1): interior foot (0,0) at squared distance 10, ray foot
                        // (−3,0) at 1, so projS = −3 and bias = 1.
                        bias = -((qx - tcx) * uy - (qy - tcy) * ux);
                    }
                }
            }

            // 终点右侧扩展：沿末段B(1)处的尾部方向
            var segN = segments[segments.Count - 1];
            Evaluate(ref segN, 1, out double ex, out double ey);
            EvaluateTangent(ref segN, 1, out double txN, out double tyN);
            double magN = Math.Sqrt(txN * txN + tyN * tyN);
            if (magN > 1e-12)
            {
                double ux = txN / magN, uy = tyN / magN;
                double toPosProj = (qx - ex) * ux + (qy - ey) * uy;
                if (toPosProj > 0)
                {
                    double tcx = ex + toPosProj * ux;
                    double tcy = ey + toPosProj * uy;
                    double tdist = (qx - tcx) * (qx - tcx) + (qy - tcy) * (qy - tcy);
                    if (tdist < bestD2)
                    {
                        bestD2 = tdist;
                        projS = total + toPosProj;
                        bias = -((qx - tcx) * uy - (qy - tcy) * ux);
                    }
                }
            }
            // Negative once the projection is past the end, larger than total behind the start; in
            // the example above it is 13.
            remainDist = total - projS;
        }

        public double RemainDistance(double qx, double qy)
        {
            GetClosestExtendedArcLength(qx, qy, out double s, out _, out double r);
            return r;
        }

        /// <summary>
        /// 从任意连续位置投影到扩展路径，返回弧长投影点、切线朝向、横向偏差、剩余距离
        /// </summary>
        public void ProjectToExtendedPath(double qx, double qy,
            out double projS, out double px, out double py, out double heading,
            out double bias, out double remainDist)
        {
            GetClosestExtendedArcLength(qx, qy, out projS, out bias, out remainDist);
            // px/py come from projS, so they lie on a ray outside [0, total] and on the curve
            // inside.
            EvaluateAtExtendedDistance(projS, out px, out py, out heading);
        }

        /// <summary>
        /// 从任意位置投影到扩展路径，沿弧长前瞻lookahead(>=0)，返回前瞻点及当前投影偏差
        /// </summary>
        public void GetLookaheadPoint(double qx, double qy, double lookahead,
            out double lkx, out double lky, out double lkHeading, out double bias, out double remainDist)
        {
            GetClosestExtendedArcLength(qx, qy, out double s, out bias, out remainDist);
            // The lookahead runs along the extended path, so it keeps going straight past the end;
            // bias and remainDist describe the current projection, not the lookahead point.
            EvaluateAtExtendedDistance(s + lookahead, out lkx, out lky, out lkHeading);
        }

        public void SamplePath(int count, out double[] xs, out double[] ys)
        {
            xs = new double[count];
            ys = new double[count];
            double total = TotalLength;
            for (int i = 0; i < count; i++)
            {
                // Equal arc-length spacing with both ends included when count ≥ 2; e.g. total 12
                // and count 4 give s = 0, 4, 8, 12.
                double s = total * i / (count - 1);
                EvaluateAtDistance(s, out _, out _, out xs[i], out ys[i], out _);
            }
        }
        #endregion

        #region 内部私有工具
        /// <summary>
        /// 33 samples per segment; the strict comparison keeps the earlier of equal distances, so a
        /// shared segment boundary resolves to the earlier segment at t = 1.
        /// </summary>
        private void EstimateNearestCoarse(double qx, double qy,
            out int bestSeg, out double bestT, out double px, out double py)
        {
            bestSeg = 0; bestT = 0; double best = double.MaxValue;
            px = py = 0;
            const int SEED = 32;
            for (int i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                for (int j = 0; j <= SEED; j++)
                {
                    double t = j / (double)SEED;
                    Evaluate(ref seg, t, out double x, out double y);
                    double d2 = (x - qx) * (x - qx) + (y - qy) * (y - qy);
                    if (d2 < best) { best = d2; bestSeg = i; bestT = t; px = x; py = y; }
                }
            }
        }

        /// <summary>
        /// Each step adds ((Q − B)·B′)/|B′|², which vanishes when Q − B is perpendicular to the
        /// tangent; up to 8 steps, stopping on a step below 1e-8 or a vanishing tangent. Clamping
        /// to [0,1] lets the result settle at a segment end.
        /// </summary>
        private void RefineNearestT(double qx, double qy, int segIdx, ref double t, out double px, out double py)
        {
            var seg = segments[segIdx];
            for (int iter = 0; iter < 8; iter++)
            {
                Evaluate(ref seg, t, out px, out py);
                EvaluateTangent(ref seg, t, out double tx, out double ty);
                double diffX = qx - px, diffY = qy - py;
                double dot = diffX * tx + diffY * ty;
                double speed2 = tx * tx + ty * ty;
                if (speed2 < 1e-18) break;
                double deltaT = dot / speed2;
                t += deltaT;
                t = Math.Max(0, Math.Min(1, t));
                if (Math.Abs(deltaT) < 1e-8) break;
            }
            // Re-evaluated so px/py match the final clamped t.
            Evaluate(ref seg, t, out px, out py);
        }

        private void ComputeBias(double qx, double qy, int segIdx, double t, double px, double py, out double bias)
        {
            var seg = segments[segIdx];
            EvaluateTangent(ref seg, t, out double tx, out double ty);
            // Cross product divided by tangent length gives the signed perpendicular offset; e.g.
            // tangent (1,0) and Q − P = (0,2) give cross = −2 and bias = 2, positive to the left.
            double cross = (qx - px) * ty - (qy - py) * tx;
            double mag = Math.Sqrt(tx * tx + ty * ty);
            bias = mag > 1e-12 ? -cross / mag : 0;
        }

        private void ComputeRemainDist(int segIdx, double t, out double remain)
        {
            var seg = segments[segIdx];
            // Rest of the current segment = its 32-chord full length minus its 32-chord length up
            // to t; later segments add their cached 64-chord lengths.
            double sum = EstimateArcLength(ref seg, 32) - EstimateArcLength(ref seg, 32, t);
            for (int i = segIdx + 1; i < segments.Count; i++) sum += segments[i].arcLength;
            remain = sum;
        }

        /// <summary>
        /// Chord sum over [0, tEnd]; with tEnd = 1 it matches the two-argument overload.
        /// </summary>
        private static double EstimateArcLength(ref BezierSegment seg, int steps, double tEnd)
        {
            double len = 0;
            Evaluate(ref seg, 0, out double lx, out double ly);
            for (int i = 1; i <= steps; i++)
            {
                double t = tEnd * i / steps;
                Evaluate(ref seg, t, out double x, out double y);
                double dx = x - lx, dy = y - ly;
                len += Math.Sqrt(dx * dx + dy * dy);
                lx = x; ly = y;
            }
            return len;
        }
        #endregion
    }
}
