/*
 * Steers a cart around obstacles seen by 2D lidars while it follows the straight segment from src
 * to dst. It does this by adjusting the look-ahead point and the speed. Each call to Dodge builds
 * a fan of one-degree bins around the heading and seeds each bin with the distance to a corridor
 * of ±derailWidth around the segment. Lidar points, widened by the cart's size, then lower those
 * distances. With dodge enabled it ranks bins to pick a travel direction, may build a polyline
 * detour, and keeps following that detour on later calls. Detour points, side, stage and counters
 * persist on the instance between calls, and the static obstacleTime is shared by all instances.
 * Speed is finally scaled by the free distance in the chosen direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using FundamentalLib;

#nullable enable

namespace ClumsyCore.DrivePlans {
    public class TrajectoryReplanningObstacleAvoidance {
        /// <summary>
        /// Static, so shared by every instance; set to the current time whenever the slow-down
        /// factor falls below 0.5.
        /// </summary>
        public static DateTime obstacleTime = DateTime.MinValue;
        /// <summary>
        /// Exponent of the slow-down curve; 0.5 makes speed grow with the square root of the free
        /// distance beyond obstacleStopDist.
        /// </summary>
        public double stoppingPow = 0.5;
        public float cartWidth = 400;
        public float cartLength = 800;
        /// <summary>
        /// Half-width in degrees of the bin fan; 45 gives 91 bins, where bin index = angle relative
        /// to heading + detourDeg.
        /// </summary>
        public int detourDeg = 45;
        /// <summary>
        /// Lidar points nearer than this are counted in enhance, which decides which bins count as
        /// passable when choosing a direction.
        /// </summary>
        public float dodgeStartDist = 750;
        /// <summary>
        /// Half-width of the corridor around the src-dst segment; rays are cut where they leave it,
        /// and detour points must stay inside it.
        /// </summary>
        public float derailWidth = 500;
        /// <summary>
        /// Points at or beyond this distance are not binned, and free distances below it start
        /// reducing speed.
        /// </summary>
        public float obstacleSlowDist = 1200;
        public float ignoreDist = 50;
        /// <summary>
        /// Free distance at or below which speed is scaled to zero.
        /// </summary>
        public double obstacleStopDist = 200;
        /// <summary>
        /// Minimum hits a bin needs before its obstacle distance is used.
        /// </summary>
        public int obstacleMinPoints = 2;
        /// <summary>
        /// When set, the point's own bearing is added to phi, which changes how many bins each
        /// point marks.
        /// </summary>
        public bool drifting = false;
        /// <summary>
        /// Enables direction choice and detour routes; when false, only the slow-down is applied.
        /// </summary>
        public bool dodge = false;
        double timeoutSgn = 1.5;

        /// <summary>
        /// Active detour polyline in world coordinates, or null when none is followed; cleared when
        /// finished, superseded, or stuck.
        /// </summary>
        private Tuple<double, double>[]? dodgePoints;
        /// <summary>
        /// Side of the current detour, +1 or -1, from the sign of chosen bin minus look-ahead
        /// bearing; it stays set after the route ends.
        /// </summary>
        private int dodgeSgn;
        /// <summary>
        /// Index of the route segment being followed, from dodgePoints[dodgeStage] to
        /// dodgePoints[dodgeStage + 1].
        /// </summary>
        private int dodgeStage;
        private int dodgeIteration;
        /// <summary>
        /// Counts calls with an active route and a slow-down factor below 0.2; more than 30 drops
        /// the route.
        /// </summary>
        private int dodgeStuckIterations;

        /// <summary>
        /// Returns the look-ahead point, the speed scaled by the slow-down factor, and whether that
        /// factor is below 0.1. The look-ahead is replaced by a point on the detour while a route
        /// is active. pos.th is in degrees.
        /// </summary>
        public (float, float, double, bool) Dodge(float srcX, float srcY, Location pos, float dstX, float dstY, float lkx, float lky, double speed) {
            var PainterDodge = UI.GetPainter("debug-dodge");
            // Bin k stands for the whole-degree angle k - detourDeg relative to pos.th.
            int c = detourDeg * 2 + 1;
            int[] badness = new int[c];
            int[] enhance = new int[c];
            float[] minD = new float[c];
            float[] disTogo = new float[c];
            Tuple<float, float>[] trs = new Tuple<float, float>[c];

            // src and dst must differ, or the direction below becomes NaN.
            float baseLen = (float)Math.Sqrt((dstX - srcX) * (dstX - srcX) + (dstY - srcY) * (dstY - srcY));

            // (dirX, dirY) is the unit vector from src to dst, so (dirY, -dirX) and (-dirY, dirX)
            // are the two normals of the path.
            float dirX = (dstX - srcX) / baseLen, dirY = (dstY - srcY) / baseLen;

            // Remaining distance to dst measured along the path direction; points at or beyond it
            // are not binned, so obstacles past the segment end do not slow the cart.
            double disLimit = ((dstX - pos.x) * dirX + (dstY - pos.y) * dirY);

            for (int j = 0; j < detourDeg * 2 + 1; j++) {
                disTogo[j] = 9999;
                double dis = 0;
                // World angle of bin j in radians.
                double th = (j - detourDeg + pos.th) / 180.0 * Math.PI;
                double cth = Math.Cos(th), sth = Math.Sin(th);
                // First side line: the segment shifted derailWidth along the normal (-dirY, dirX).
                float x1 = srcX - dirY * derailWidth, y1 = srcY + dirX * derailWidth, x2 = dstX - dirY * derailWidth, y2 = dstY + dirX * derailWidth;
                // Solves pos + ndis·(cth, sth) lying on the line through (x1, y1) and (x2, y2),
                // giving the distance along the ray to that line.
                double ndis = ((pos.x - x1) * (y2 - y1) - (pos.y - y1) * (x2 - x1)) / (x2 * sth - x1 * sth + y1 * cth - y2 * cth);
                // A crossing behind the cart puts no limit on this ray.
                if (ndis < 0) ndis = 9999;
                dis = ndis;

                x1 = srcX + dirY * derailWidth; y1 = srcY - dirX * derailWidth; x2 = dstX + dirY * derailWidth; y2 = dstY - dirX * derailWidth;
                ndis = ((pos.x - x1) * (y2 - y1) - (pos.y - y1) * (x2 - x1)) / (x2 * sth - x1 * sth + y1 * cth - y2 * cth);
                if (ndis < 0) ndis = 9999;
                // The nearer of the two side hits is kept (a hit behind is 9999), so a ray inside
                // the corridor gets the distance to the boundary it actually leaves through.
                dis = Math.Min(ndis, dis);

                disTogo[j] = (float)dis;

                // trs holds each bin's limiting world point: the corridor edge here, later
                // replaced by the nearest lidar point.
                trs[j] = Tuple.Create<float, float>((float)(pos.x + cth * disTogo[j]), (float)(pos.y + sth * disTogo[j]));
                // minD starts at the corridor distance, so bins are capped by the corridor even
                // with no obstacles.
                minD[j] = disTogo[j];
            }

            foreach (var component in Configuration.conf.layout.components) {
                if (component is Lidar2D lidar) {
                    var status = (Lidar2DStat)lidar.getStatus();
                    if (status.lastFrame != null)
                        foreach (var pt in status.lastFrame) {
                            // Returns with d under 10 are dropped.
                            if (pt.d < 10) continue;
                            // Applies the lidar's mounting pose to the point, giving it relative
                            // to the cart, whose forward axis is bin 0.
                            var ptG2L = LessMath.Transform2D(Tuple.Create(lidar.x, lidar.y, lidar.th), Tuple.Create(pt.x, pt.y, 0f));
                            double dist = Math.Sqrt(ptG2L.Item1 * ptG2L.Item1 + ptG2L.Item2 * ptG2L.Item2);
                            double angle = Math.Atan2(ptG2L.Item2, ptG2L.Item1);
                            // phi is the angle of the cart diagonal, and sin(phi) · l equals
                            // cartLength. Without drifting, the span below therefore depends only
                            // on cartLength and distance.
                            double phi = Math.Atan(cartLength / cartWidth) + (this.drifting ? angle : 0);

                            double theta = angle / Math.PI * 180.0;
                            float l = new System.Numerics.Vector2(cartLength, cartWidth).Length();
                            // Half the angular width the cart body covers at this distance. With
                            // 800 by 400, l is about 894 and sin(phi) about 0.894, so at 1000 away
                            // dth is asin(0.4), about 23.6 degrees, and the point marks bins from
                            // theta-23.6 to theta+23.6. A point nearer than half the cart length
                            // covers 90 degrees each side.
                            double dth = Math.Asin(Math.Min(1, Math.Sin(phi) * l / 2 / dist)) / Math.PI * 180.0;
                            // Only points farther than ignoreDist and nearer than both
                            // obstacleSlowDist and disLimit mark bins.
                            if (dist > ignoreDist && dist < Math.Min(obstacleSlowDist, disLimit)) {
                                // Steps one degree at a time with an exclusive end, so a span of
                                // ±23.6 marks 48 bins.
                                for (double th = theta - dth; th < theta + dth; th += 1) {
                                    // x is the distance along ray th to the foot of the
                                    // perpendicular from the point, that is, how far the cart can
                                    // go that way before drawing level with it.
                                    double x = Math.Cos(th / 180 * Math.PI) * ptG2L.Item1 + Math.Sin(th / 180 * Math.PI) * ptG2L.Item2;
                                    if (x <= ignoreDist) continue;
                                    int nth = (int)Math.Round(th);
                                    if (nth < -detourDeg || nth > detourDeg) continue; // Do not "dodge" points behind
                                    // enhance counts only points nearer than dodgeStartDist;
                                    // badness counts every binned point.
                                    if (dist < dodgeStartDist) {
                                        enhance[nth + detourDeg]++;
                                    }
                                    badness[nth + detourDeg]++;
                                    // Keeps the nearest hit per bin and stores its world position,
                                    // composing pos, the lidar pose and the point.
                                    if (minD[nth + detourDeg] > x) {
                                        minD[nth + detourDeg] = (float)x;
                                        var pointL2G1 = LessMath.Transform2D(Tuple.Create<double, double, double>(pos.x, pos.y, pos.th), Tuple.Create(lidar.x + 0.0, lidar.y + 0.0, lidar.th + 0.0));
                                        var pointL2G = LessMath.Transform2D(pointL2G1, Tuple.Create(pt.x + 0.0, pt.y + 0.0, 0.0));
                                        trs[nth + detourDeg] = Tuple.Create((float)pointL2G.Item1, (float)pointL2G.Item2);
                                    }
                                }
                            }
                        }
                }
            }

            // Bearing in degrees from pos to the look-ahead point.
            double dodgeBase = Math.Atan2(lky - pos.y, lkx - pos.x) / Math.PI * 180.0;
            double offset = pos.th - dodgeBase;
            // Wraps to about -180..180 and negates, giving the look-ahead's bearing relative to
            // the heading. Example: heading 350, bearing 10: 340 wraps to -20, negated to 20, so
            // the look-ahead falls in bin 20 + detourDeg.
            offset = -(offset - Math.Round(offset / 360.0) * 360.0);
            int offsetR = (int)Math.Round(offset);
            bool offsetOutOfScope = false;
            int m = offsetR + detourDeg;
            // Bins at exactly ±detourDeg also count as out of scope.
            if (offsetR <= -detourDeg || offsetR >= detourDeg) offsetOutOfScope = true;
            // Free distance toward the look-ahead. It is 9999 (no slow-down) outside the fan or
            // with fewer than obstacleMinPoints hits, otherwise the bin's nearest hit or corridor
            // distance.
            float minDis = offsetOutOfScope ? 9999 : badness[m] < obstacleMinPoints ? 9999 : minD[m];

            // Debug view: white lidar points in world coordinates, and each bin's end point (red
            // with enough near hits, else violet) joined to its limiting point.
            PainterDodge.Clear();
            foreach (var component in Configuration.conf.layout.components.OfType<Lidar2D>()) {
                var status = (Lidar2DStat)component.getStatus();
                if (status.lastFrame != null)
                    foreach (var pt in status.lastFrame) {
                        if (pt.d < 10) continue;
                        var ptG2L = LessMath.Transform2D(LessMath.Transform2D(Tuple.Create((float)pos.x, (float)pos.y, (float)pos.th), Tuple.Create(component.x, component.y, component.th)), Tuple.Create(pt.x, pt.y, 0f));
                        PainterDodge.Add(new Painter.Dot { color = System.Drawing.Color.White, x = ptG2L.Item1, y = ptG2L.Item2 });
                    }
            }
            for (int k = 0; k < minD.Length; k++) {
                var dis = minD[k];
                double th = (k - detourDeg) * Math.PI / 180.0;
                var dotG = LessMath.Transform2D(Tuple.Create((float)pos.x, (float)pos.y, (float)pos.th), Tuple.Create((float)Math.Cos(th) * dis, (float)Math.Sin(th) * dis, 0f));
                PainterDodge.Add(new Painter.Dot { color = enhance[k] < obstacleMinPoints ? System.Drawing.Color.Violet : System.Drawing.Color.Red, x = dotG.Item1, y = dotG.Item2 });
                PainterDodge.Add(new Painter.Line { color = System.Drawing.Color.DarkMagenta, xy = new float2[] { new float2 { x = dotG.Item1, y = dotG.Item2 }, new float2 { x = trs[k].Item1, y = trs[k].Item2 } } });
                // With 91 bins the step is 5, so every fifth bin gets an angle label.
                if (k % (minD.Length / 16) == 0)
                    PainterDodge.Add(new Painter.Text { text = $"-> {k - detourDeg}", x = dotG.Item1, y = dotG.Item2, color = System.Drawing.Color.Violet });
            }

            var PainterDodgeRoute = UI.GetPainter("dodge-route");
            if (dodge) {
                Hedingben.ToastText("Dodge Enabled", $"{this.GetType().Name}-{System.Reflection.MethodInfo.GetCurrentMethod().Name}");

                int dsgn = dodgeSgn;
                // The previous side restricts the choice only within one second of being assigned;
                // with dsgn 0 the side test always passes.
                if ((DateTime.Now - sgnAssignTime).TotalSeconds > 1) dsgn = 0;
                string type = "go through";
                // First choice: bins with fewer than obstacleMinPoints near hits, on the locked
                // side of the look-ahead bearing or on it, nearest to it first.
                int[] seqs = enhance.Select((b, id) => new { th = id - detourDeg, bad = b }).Where(p => p.bad < obstacleMinPoints && Math.Sign(p.th - offset) * dsgn >= 0).OrderBy(p => Math.Abs(p.th - offset)).Select(p => p.th).ToArray();
                // Then the same search without the side restriction.
                if (seqs.Length == 0) {
                    type = "go through all dir";
                    seqs = enhance.Select((b, id) => new { th = id - detourDeg, bad = b }).Where(p => p.bad < obstacleMinPoints).OrderBy(p => Math.Abs(p.th - offset)).Select(p => p.th).ToArray();
                }
                if (seqs.Length == 0) {
                    type = "detourable";
                    // Next, when every bin has near hits: bins whose free distance exceeds
                    // 0.7·obstacleStopDist + 0.3·dodgeStartDist (365 with defaults). They are
                    // ranked by free distance minus obstacleStopDist per detourDeg of deviation; a
                    // bin 30 degrees off with 1000 free scores 1000 - 30/45·200 ≈ 867.
                    seqs = Enumerable.Range(0, detourDeg * 2 + 1).Select(id => new { th = id - detourDeg, dist = minD[id] }).Where(p => dsgn * Math.Sign(p.th - offset) >= 0 && p.dist > obstacleStopDist * 0.7f + dodgeStartDist * 0.3f).OrderByDescending(p => p.dist - Math.Abs(p.th - offset) / detourDeg * obstacleStopDist).Select(p => p.th).ToArray();
                }
                // Last fallback: the same ranking on both sides.
                if (seqs.Length == 0) {
                    type = "detourable all dir";
                    seqs = Enumerable.Range(0, detourDeg * 2 + 1).Select(id => new { th = id - detourDeg, dist = minD[id] }).Where(p => p.dist > obstacleStopDist * 0.7f + dodgeStartDist * 0.3f).OrderByDescending(p => p.dist - Math.Abs(p.th - offset) / detourDeg * obstacleStopDist).Select(p => p.th).ToArray();
                }

                if (seqs.Length != 0) {
                    // Drops the route when the best bin is the look-ahead bearing itself, the
                    // route is still on its first segment, and the cart is more than a cart length
                    // from the route's second point.
                    if (offsetR == seqs[0] && dodgePoints != null && dodgeStage == 0 && LessMath.dist(pos.x, pos.y, dodgePoints[1].Item1, dodgePoints[1].Item2) > cartLength) {
                        Hedingben.ToastText("No need to keep dodge status, reset dodge routes");
                        dodgePoints = null;
                        PainterDodgeRoute.Clear();
                    }
                    // The chosen bin replaces the look-ahead direction for the slow-down, except
                    // when the look-ahead is out of scope and no route exists.
                    if (!(dodgePoints == null && offsetOutOfScope)) {
                        offsetR = seqs[0];
                        m = offsetR + detourDeg;
                        minDis = badness[m] < obstacleMinPoints ? 9999 : minD[m];
                    }
                } else offsetR = (int)offset;

                // Adds a gray line from pos to the look-ahead, then draws the points and bins
                // again on the same painter.
                PainterDodge.Add(new Painter.Line { color = System.Drawing.Color.DarkGray, width = 3, xy = new float2[] { new float2 { x = (float)pos.x, y = (float)pos.y }, new float2 { x = lkx, y = lky } } });
                foreach (var component in Configuration.conf.layout.components.OfType<Lidar2D>()) {
                    var status = (Lidar2DStat)component.getStatus();
                    if (status.lastFrame != null)
                        foreach (var pt in status.lastFrame) {
                            if (pt.d < 10) continue;
                            var ptG2L = LessMath.Transform2D(LessMath.Transform2D(Tuple.Create((float)pos.x, (float)pos.y, (float)pos.th), Tuple.Create(component.x, component.y, component.th)), Tuple.Create(pt.x, pt.y, 0f));
                            PainterDodge.Add(new Painter.Dot { color = System.Drawing.Color.White, x = ptG2L.Item1, y = ptG2L.Item2 });
                        }
                }
                for (int k = 0; k < minD.Length; k++) {
                    var dis = minD[k];
                    double th = (k - detourDeg) * Math.PI / 180.0;
                    var dotG = LessMath.Transform2D(Tuple.Create((float)pos.x, (float)pos.y, (float)pos.th), Tuple.Create((float)Math.Cos(th) * dis, (float)Math.Sin(th) * dis, 0f));
                    PainterDodge.Add(new Painter.Dot { color = enhance[k] < obstacleMinPoints ? System.Drawing.Color.Violet : System.Drawing.Color.Red, x = dotG.Item1, y = dotG.Item2 });
                    PainterDodge.Add(new Painter.Line { color = System.Drawing.Color.DarkMagenta, xy = new float2[] { new float2 { x = dotG.Item1, y = dotG.Item2 }, new float2 { x = trs[k].Item1, y = trs[k].Item2 } } });
                    if (k % (minD.Length / 16) == 0)
                        PainterDodge.Add(new Painter.Text { color = System.Drawing.Color.Violet, text = $"-> {k - detourDeg}", x = dotG.Item1, y = dotG.Item2 });
                }

                // A detour is planned only when the chosen bin differs from the look-ahead bearing
                // by more than 4 degrees and lies at least 3 degrees inside the fan edge.
                if (Math.Abs(offsetR - offset) > 4 && Math.Abs(offsetR) < detourDeg - 2) // start dodge
                {
                    // sgn +1 means the chosen bin is counterclockwise of the look-ahead bearing;
                    // (ux, uy) is the path normal pointing to that side.
                    int sgn = Math.Sign(offsetR - offset);
                    float ux = -dirY * sgn, uy = dirX * sgn;
                    // Takes the neighbouring bin one degree back toward the look-ahead bearing,
                    // paired with its free distance.
                    var minPI = Tuple.Create(offsetR - sgn + detourDeg, minD[offsetR - sgn + detourDeg]);
                    double th = pos.th + offsetR;
                    // p0 lies along the chosen direction, at the neighbour bin's free distance.
                    var p0 = Tuple.Create(pos.x + Math.Cos(th / 180 * Math.PI) * minPI.Item2, pos.y + Math.Sin(th / 180 * Math.PI) * minPI.Item2);
                    // trsP is the neighbour bin's limiting point, pushed half a cart width further
                    // to the dodge side.
                    var trsP = Tuple.Create(trs[minPI.Item1].Item1 + ux * cartWidth / 2.0, trs[minPI.Item1].Item2 + uy * cartWidth / 2.0);

                    // dis0 and dis1 are along-path coordinates, and p0up and trsPup are
                    // coordinates along the normal. Because dir and u are orthonormal, a point
                    // equals its along value times dir plus its normal value times u.
                    double dis0 = dirX * p0.Item1 + dirY * p0.Item2;
                    double dis1 = dirX * trsP.Item1 + dirY * trsP.Item2;
                    double p0up = ux * p0.Item1 + uy * p0.Item2, trsPup = ux * trsP.Item1 + uy * trsP.Item2;
                    double maxup = Math.Max(p0up, trsPup);
                    bool origDetourIntersect = false;
                    // dodgePOrig sits half a cart length past trsP along the path, at the larger
                    // sideways coordinate of p0 and trsP.
                    var dodgePOrig = Tuple.Create(dis1 * dirX + maxup * ux + cartLength / 2 * dirX, dis1 * dirY + maxup * uy + cartLength / 2 * dirY);
                    var ddX = dodgePOrig.Item1 - pos.x;
                    var ddY = dodgePOrig.Item2 - pos.y;

                    var pts = new List<Tuple<double, double>> { Tuple.Create(pos.x, pos.y), p0 };
                    Hedingben.ToastText($"db={dis0}, dc={dis1}, noc={origDetourIntersect}, uBC=({p0up},{trsPup}), type={type}", "tra_d");
                    // If p0 comes before trsP along the path, the route continues through trsP to
                    // dodgePOrig; otherwise it is pos and p0 only, and ordering uses the direction
                    // to p0.
                    if (dis0 < dis1) {
                        if (!origDetourIntersect)
                            pts.Add(trsP);
                        pts.Add(dodgePOrig);
                    } else {
                        ddX = p0.Item1 - pos.x;
                        ddY = p0.Item2 - pos.y;
                    }

                    // Keeps points on the dodge side of the line from pos along (ddX, ddY), or
                    // within 0.1 of it, ordered by progress along that direction; pos itself
                    // always passes the side test.
                    var p1 = pts.Where(pt => (-ddY * (pt.Item1 - pos.x) + ddX * (pt.Item2 - pos.y)) * sgn > -0.1)
                        .OrderBy(pt => ddX * pt.Item1 + ddY * pt.Item2).ToArray();
                    // The route is accepted only if every point lies within derailWidth sideways
                    // of the segment line.
                    bool st = p1.All(p => Math.Abs((p.Item1 - srcX) * ux + (p.Item2 - srcY) * uy) < derailWidth);
                    // A new route on the same side does not replace an existing one that already
                    // reaches further to that side.
                    if (st && dodgePoints != null && Math.Sign(dodgeSgn) == sgn) {
                        double up1 = dodgePoints.Max(pt => pt.Item1 * ux + pt.Item2 * uy);
                        double up2 = p1.Max(pt => pt.Item1 * ux + pt.Item2 * uy);
                        if (up1 > up2) {
                            Hedingben.ToastText($"Dodge no update, U:{up1:0.0}->{up2:0.0}", $"{this.GetType().Name}-{System.Reflection.MethodInfo.GetCurrentMethod().Name}");
                            st = false;
                        }
                    }
                    if (st) {
                        Hedingben.ToastText($"Start Dodging:{dodgeStage}/{p1.Length}", $"{this.GetType().Name}-{System.Reflection.MethodInfo.GetCurrentMethod().Name}");
                        dodgeStartTime = DateTime.Now;
                        for (int k = 0; k < p1.Length - 1; k++) {
                            PainterDodgeRoute.Add(new Painter.Line { color = System.Drawing.Color.Cyan, xy = new float2[] { new float2 { x = (float)p1[k].Item1, y = (float)p1[k].Item2 }, new float2 { x = (float)p1[k + 1].Item1, y = (float)p1[k + 1].Item2 } } });
                        }
                        PainterDodgeRoute.Add(new Painter.Dot { size = 3, color = System.Drawing.Color.Red, x = (float)p0.Item1, y = (float)p0.Item2 });
                        PainterDodgeRoute.Add(new Painter.Dot { size = 3, color = System.Drawing.Color.Green, x = (float)trsP.Item1, y = (float)trsP.Item2 });
                        PainterDodgeRoute.Add(new Painter.Dot { size = 3, color = System.Drawing.Color.Blue, x = (float)dodgePOrig.Item1, y = (float)dodgePOrig.Item2 });
                        dodgePoints = p1;
                        // sgnAssignTime moves only when the side changes, which starts the
                        // one-second side lock used above.
                        if (dodgeSgn != sgn) sgnAssignTime = DateTime.Now;
                        dodgeSgn = sgn;
                        dodgeStage = 0;
                        dodgeIteration = 0;
                        dodgeStuckIterations = 0;
                    }
                }

                // Follows the active route, whether it was built this call or earlier.
                if (dodgePoints != null) /* continue dodger */ {
                    dodgeIteration++;
                    Hedingben.ToastText($"Continue Dodging:{dodgeStage}/{dodgePoints.Length}", $"{this.GetType().Name}-{System.Reflection.MethodInfo.GetCurrentMethod().Name}");

                    double tdodgeX = dodgePoints[dodgeStage + 1].Item1 - dodgePoints[dodgeStage].Item1;
                    double tdodgeY = dodgePoints[dodgeStage + 1].Item2 - dodgePoints[dodgeStage].Item2;
                    double l = Math.Sqrt(tdodgeX * tdodgeX + tdodgeY * tdodgeY);
                    tdodgeX /= l; tdodgeY /= l;
                    // v is the cart's progress along the current segment, measured from its start
                    // point.
                    double v = (pos.x - dodgePoints[dodgeStage].Item1) * tdodgeX + (pos.y - dodgePoints[dodgeStage].Item2) * tdodgeY;
                    // The look-ahead becomes a point 1000 beyond the cart's projection on the
                    // segment line; offset, offsetR and minDis are then recomputed for it with the
                    // same formulas.
                    lkx = (float)((v + 1000) * tdodgeX + dodgePoints[dodgeStage].Item1);
                    lky = (float)((v + 1000) * tdodgeY + dodgePoints[dodgeStage].Item2);
                    dodgeBase = Math.Atan2(lky - pos.y, lkx - pos.x) / Math.PI * 180.0;
                    offset = pos.th - dodgeBase;
                    offset = -(offset - Math.Round(offset / 360.0) * 360.0);
                    offsetR = (int)Math.Round(offset);
                    bool stageOutOfScope = false;
                    m = offsetR + detourDeg;
                    if (offsetR <= -detourDeg || offsetR >= detourDeg) stageOutOfScope = true;
                    minDis = stageOutOfScope ? 9999 : badness[m] < obstacleMinPoints ? 9999 : minD[m];

                    // Advances at most one segment per call, once the projection passes the
                    // segment's end.
                    if (v > l) {
                        dodgeStage++;
                    }
                    // Reaching the last point's index ends the detour.
                    if (dodgeStage == dodgePoints.Length - 1) {
                        dodgePoints = null;
                        PainterDodgeRoute.Clear();
                    }
                }

            } else Hedingben.ToastText("Dodge Disabled", $"{this.GetType().Name}-{System.Reflection.MethodInfo.GetCurrentMethod().Name}");

            // A factor of 1 leaves the speed unchanged.
            double fOBS = 1.0; // slow coefficient
            if (minDis < obstacleSlowDist) {
                // Example with defaults: minDis 700 gives ((700 - 200) / 1000)^0.5 ≈ 0.71, and 200
                // or less gives 0. The factor is below 0.5 for minDis under 450, below 0.2 under
                // 240, and below 0.1 under 210.
                fOBS = Math.Pow(Math.Max(0, minDis - obstacleStopDist) / (obstacleSlowDist - obstacleStopDist), stoppingPow);
                speed = fOBS * speed;
                if (fOBS < 0.5) obstacleTime = DateTime.Now;
                // Staying nearly stopped for more than 30 calls while on a route abandons the
                // route.
                if (fOBS < 0.2 && dodgePoints != null) {
                    dodgeStuckIterations++;
                    if (dodgeStuckIterations > 30) {
                        dodgePoints = null;
                        PainterDodgeRoute.Clear();
                    }
                }
            }

            Hedingben.ToastText($"f{fOBS}, oOS{offsetOutOfScope}, dI{dodgeIteration}", "TRA-vals");
            // The flag is true when the factor is under 0.1, which with defaults means minDis
            // under about 210.
            return (lkx, lky, speed, fOBS < 0.1);
        }

        /// <summary>
        /// Time of the last side change, first set at construction.
        /// </summary>
        private DateTime sgnAssignTime = DateTime.Now;
        /// <summary>
        /// Set each time a new route is accepted.
        /// </summary>
        private DateTime dodgeStartTime = DateTime.MinValue;
    }
}
