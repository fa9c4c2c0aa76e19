/*
 * Steers a vehicle between successive pairs of lidar-detected pillars (slots) spaced a set width
 * apart, one control step per element pulled from ContinousFollow. Each step merges every 2D lidar
 * frame into one vehicle-frame point list, finds pillar blobs, pairs blobs whose spacing matches
 * the tray width, and screens the pairs with CheckPair. It then picks one pair, either fresh after
 * a restart or by tracking the previous pick. From that pair it derives the distance to the pair's
 * line and a lookahead aim point, ramps speed and turn, and passes them to moveAction, which the
 * caller must set before pulling. Tracking state lives in iterator locals, while Finished, turning
 * and lastSlot live in fields.
 */
using ClumsyCore;
using static ClumsyCore.Configuration;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using ClumsyDance.Legacy;
using FundamentalLib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ClumsyDance.ClumsyDance.Movements
{
    public class SlotFollowing
    {
        public int BlobPointCount = 6;
        public int BlobSize = 80;
        public double BlobSearchRadius = 100;
        public float BlobDistance = 80;
        public float TrayWidth = 700;
        public float TrayWidthRange = 70;
        public float LookupNextDistance = 1000;
        /// <summary>
        /// Per-slot target widths indexed by the current slot number; when null, TrayWidth applies
        /// to every slot. Only blob pairing reads this; CheckPair and the d3 ranking always use
        /// TrayWidth.
        /// </summary>
        public float[] TrayWidths = null;
        public int Slots = 1;
        /// <summary>
        /// Half-width, counted in points of the bearing-sorted list, of the window in which a point
        /// must be the closest one to seed a blob.
        /// </summary>
        public int PillarFindingScope = 20;
        public double SafeDistance = 200;
        /// <summary>
        /// Multiplies blob x in the IgnorePillar test and the signed line distance in CheckPair, so
        /// it chooses which side of the vehicle and of the tray line counts.
        /// </summary>
        public int SignDirection = 1;
        public bool FilterMin = true;
        public float xTruncate = 100;
        public double Bias = 0;
        /// <summary>
        /// A blob is kept only if SignDirection * x exceeds SignDirection * IgnorePillar; with sign
        /// +1 and the default 0, only blobs with positive x survive.
        /// </summary>
        public int IgnorePillar = 0;
        /// <summary>
        /// This and MaxFirstThetaDiff only gate the very first pick of slot 0.
        /// </summary>
        public double MaxFirstYDiff = 500;
        public double MaxFirstThetaDiff = 30;
        public double MaxDistance = 5000;
        public bool IsReverse = false;
        public float seqThDiffTolerance = 5;

        public float BaseSpeed = 700;
        public double MaxAcceleration = 30;
        public double MaxSteeringAcceleration = 1;
        public float StopDistance = 50;
        public float SlowdownDistance = 500;
        public double MaxAngleThreshold = 10;
        public double LookaheadDistance = 200;
        public double LookaheadStopFactor = 1;
        public double StoppingPow = 0.5;
        /// <summary>
        /// Extra gain on the vehicle's along-tray offset when the aim point is built at procX.
        /// </summary>
        public float MirrorFactor = 0.2f;
        public double FinalTurnCompensateFac = 1;
        public double FinalTurnPrecision = 0.1;
        public float thBias = 0;
        public float FinalSpeed;
        public bool FinalTurnCompensate = false;
        /// <summary>
        /// Seconds since the last tracked step after which the loop ends; zero or negative disables
        /// it.
        /// </summary>
        public double TimeoutSecond = -1;
        /// <summary>
        /// When true, every step selects a pair as after a restart instead of tracking the previous
        /// one.
        /// </summary>
        public bool NoMemory = false;
        public LineSegment PathSeg = null;
        public bool Finished = false;
        public Action UpdateLastMove;
        public Action<string> raiseAlarm = null;
        /// <summary>
        /// ContinousFollow never resets turning, lastSlot or Finished, so a second run on the same
        /// instance starts with the values the previous run left.
        /// </summary>
        private bool turning;
        private bool lastSlot;

        public bool useFixedCenter = true;
        /// <summary>
        /// Gaussian widths for the blob-centre refinement: the first four rounds use sigma_s1, the
        /// last four use sigma_s2.
        /// </summary>
        public double sigma_s1 = 50, sigma_s2 = 30;
        /// <summary>
        /// Zone sizes for CheckPair; a negative depthOuterFar turns the check off.
        /// </summary>
        public float innerIgnore = 150, depthOuter = 100, depthOuterFar = 400, depthInner = 50, outerPadding = 50;
        public int allowedBadpoints = 5;

        bool inRange(double compared, float target, float range)
        {
            // Open interval: with target 700 and range 70, 769 passes, while 630 and 770 fail.
            return target - range < compared && compared < target + range;
        }

        class SBlob
        {
            public LidarPoint2D[] ls;
            public float x, y;
        }
        /// <summary>
        /// Counts lidar points lying where a real tray would leave empty space, and accepts the
        /// pair only if there are fewer than allowedBadpoints.
        /// </summary>
        bool CheckPair(LidarBlobPairDetector.BlobPair pair, LidarPoint2D[] p2lst)
        {
            if (depthOuterFar < 0) { return true; }
            double x1 = pair.x1, x2 = pair.x2, y1 = pair.y1, y2 = pair.y2;
            double vx = x2 - x1, vy = y2 - y1;
            double len2 = vx * vx + vy * vy;
            double len = Math.Sqrt(len2);
            double ux = vx / len, uy = vy / len;
            // Constant chosen so that vy*px - vx*py + cross is zero on the pair line; divided by
            // len this gives pline, the signed perpendicular distance of a point.
            double cross = x1 * (y1 - y2) - y1 * (x1 - x2);
            int passedWPs = 0;
            foreach (var wp in p2lst)
            {
                double px = wp.x, py = wp.y;
                double pline = (vy * px - vx * py + cross) / len;
                double t = ((px - x1) * vx + (py - y1) * vy) / len2;
                double projx = x1 + t * vx, projy = y1 + t * vy;
                // Equals (1 - t) * len: 0 at the second endpoint, len at the first, measured along
                // the pair.
                double innerd = (x2 - projx) * ux + (y2 - projy) * uy;

                // Zone beyond the line on the SignDirection side, between depthOuter and
                // depthOuterFar deep, spanning the tray width widened by outerPadding at both
                // ends.
                if (depthOuter < pline * SignDirection && pline * SignDirection < depthOuterFar && innerd > -outerPadding && innerd < TrayWidth + outerPadding)
                {
                    passedWPs++;
                }
                // Band hugging the line from -depthInner to depthOuter, over the middle of the
                // span with innerIgnore cut from each end; its depth bounds exclude the first
                // zone, so a point counts at most once.
                if (-depthInner < pline * SignDirection && pline * SignDirection <= depthOuter && innerd > innerIgnore && innerd < TrayWidth - innerIgnore)
                {
                    passedWPs++;
                }
            }
            // With allowedBadpoints 5, four stray points pass and five reject the pair.
            return passedWPs < allowedBadpoints;
        }

        public enum SlotType
        {
            Standing, Reflex
        }
        /// <summary>
        /// Only Standing has a blob search below; with any other type the blob list stays empty and
        /// no pair is found.
        /// </summary>
        public SlotType slotType = SlotType.Standing;
        /// <summary>
        /// Ramped speed and turn carried across steps; zeroed at the start of each run.
        /// </summary>
        public double enterSpeed = 0, enterRot = 0;
        public delegate void CloseToTargetHandle(int targetIndex, double distance, double angle);
        /// <summary>
        /// Raised on each step that picks a pair, with the slot index, the pair midpoint's distance
        /// from the vehicle and the pair angle in degrees.
        /// </summary>
        public event CloseToTargetHandle CloseToTarget;
        public Action<double, double> moveAction = null;
        public Func<bool> stopCondition = null;
        public Func<bool> waitCondition = null;

        /// <summary>
        /// Each pulled element is one step: true means continue. False is yielded once when the
        /// target is reached while no pair is seen. The iterator ends on timeout, stop condition,
        /// final alignment, or on nearing the last slot without FinalTurnCompensate.
        /// </summary>
        public IEnumerable<bool> ContinousFollow(bool skipManuver = false)
        {
            DLog.Log($"Start follow slots, {Slots} slot, dist={TrayWidth}mm. Full params:\r\n{this.DepackObject()}");
            enterSpeed = 0; enterRot = 0;

            // distance starts huge so the near-target check on a blind step cannot fire before any
            // pair is seen; dmin is the minimum midpoint distance a pair must exceed.
            double distOfClosestSlot = 9999999;
            double dmin = 0, lastTh = 0, lastX = 99999999, lastY = 9999999999;
            double distance = 999999, lastVel = 0, thRates = 0;
            bool restart = true;
            double lastTurn = 0;

            int curSlot = 0;
            // Time of the last step that steered from a pair; the blind alarm, timeout and the
            // stop and wait delays are all measured from it.
            var stamp = DateTime.Now;
            var painter = UI.GetPainter("ai-move");
            double lastChange = 0;
            int checkStarted = 0;

            while (true)
            {
                bool isLastSlot = curSlot == Slots - 1;
                UpdateLastMove?.Invoke();
                painter.Clear();
                painter.Clear(1000);

                if (stamp.AddSeconds(1) < DateTime.Now)
                {
                    var ts = DateTime.Now - stamp;
                    // Throttles the alarm to the first 100 ms of each second: 1.05 s gives 10 % 10
                    // = 0 and fires, 1.5 s gives 5 and does not.
                    if ((int)(ts.TotalMilliseconds / 100) % 10 == 0)
                    {
                        raiseAlarm?.Invoke("sf blind");
                    }
                }

                // Measured from the last tracked step, so steady tracking never times out.
                if (TimeoutSecond > 0 && stamp.AddSeconds(TimeoutSecond) < DateTime.Now)
                {
                    DLog.Log("terminated for timeout sf");
                    break;
                }

                // A true stop condition ends the run only after 10 s without a tracked step.
                if (stopCondition != null && stopCondition.Invoke() && stamp.AddSeconds(10) <= DateTime.Now)
                {
                    DLog.Log("terminated for stop condition met");
                    moveAction(0, 0);
                    break;
                }
                // Halts the vehicle but does not leave the loop; a later tracked step issues
                // moveAction again.
                if (waitCondition != null && waitCondition.Invoke() && stamp.AddSeconds(1) <= DateTime.Now)
                {
                    DLog.Log("stop for wait condition met");
                    moveAction(0, 0);
                    if (stamp.AddSeconds(60) <= DateTime.Now)
                    {
                        raiseAlarm?.Invoke("sf error stop");
                    }
                }

                List<LidarPoint2D> t1 = new List<LidarPoint2D>();
                // Merges the last frame of every 2D lidar in the layout into one list.
                foreach (var lds in conf.layout.components.OfType<Lidar2D>())
                {
                    var l1 = (Lidar2DStat)lds.getStatus();
                    if (l1.lastFrame != null)
                    {
                        foreach (var p in l1.lastFrame)
                        {
                            if (p.d < 10) { continue; }
                            // Moves each point by its sensor's pose, then rotates it by thBias,
                            // giving vehicle-frame x, y and recomputed range and bearing.
                            var pX = LessMath.Transform2D(Tuple.Create(0f, 0f, thBias), LessMath.Transform2D(Tuple.Create(lds.x, lds.y, lds.th), Tuple.Create(p.x, p.y, 0f)));
                            var modA = Math.Sqrt(pX.Item1 * pX.Item1 + pX.Item2 * pX.Item2);
                            t1.Add(new LidarPoint2D()
                            {
                                d = (float)modA,
                                th = (float)(Math.Atan2(pX.Item2, pX.Item1) / Math.PI * 180),
                                x = pX.Item1,
                                y = pX.Item2
                            });
                        }

                    }
                }
                // Sorting by bearing makes index neighbours angular neighbours, which the blob
                // window below relies on.
                var p2ls = t1.OrderBy(p => p.th).ToArray();

                foreach (var p2 in p2ls)
                {
                    painter.Add(new Painter.Dot() { color = Color.White, x = p2.x, y = p2.y });
                }

                List<SBlob> blobs = new List<SBlob>();

                if (slotType == SlotType.Standing)
                {
                    for (int i = 0; i < p2ls.Length; i++)
                    {
                        if (p2ls[i].d < 10) { continue; }
                        // Window from i - PillarFindingScope of 2 * PillarFindingScope points
                        // (Skip with a negative count skips none), kept within BlobSearchRadius of
                        // point i and ordered by range; point i itself lies within the radius.
                        var ds = p2ls.Skip(i - PillarFindingScope).Take(PillarFindingScope * 2).Where(p => p.d > 10 && LessMath.dist(p.x, p.y, p2ls[i].x, p2ls[i].y) < BlobSearchRadius).OrderBy(p => p.d).ToArray();
                        // Seeds a blob only where point i is the closest point in its
                        // neighbourhood.
                        if (p2ls[i].d == ds[0].d)
                        {
                            // These are static settings on LidarDetectTray, so they are written
                            // before every Blob call.
                            LidarDetectTray.BlobPtCount = BlobPointCount;
                            LidarDetectTray.blobSz = BlobSize;
                            LidarDetectTray.blobDist = BlobDistance;
                            var ltPoint = LidarDetectTray.Blob(p2ls, i, useFixedCenter);
                            if (ltPoint != null)
                            {
                                const int round = 4;
                                var x = p2ls[i].x;
                                var y = p2ls[i].y;
                                double pDist = 1;
                                // Mean-shift refinement: starting at the seed point, each round
                                // replaces the centre with the Gaussian-weighted mean of the
                                // blob's points around the previous centre; pDist starts at 0.0001
                                // so an all-zero weight sum cannot divide by zero.
                                for (int ri = 0; ri < round * 2; ri++)
                                {
                                    var gmX = x / pDist;
                                    var gmY = y / pDist;
                                    x = 0; y = 0; pDist = 0.0001;
                                    foreach (var pt in ltPoint.ls)
                                    {
                                        var gmPt = LessMath.gaussmf(LessMath.dist(gmX, gmY, pt.x, pt.y), ri < round ? sigma_s1 : sigma_s2);
                                        x += (float)(gmPt * pt.x);
                                        y += (float)(gmPt * pt.y);
                                        pDist += gmPt;
                                    }
                                }
                                var blob = new SBlob() { x = (float)(x / pDist), y = (float)(y / pDist), ls = ltPoint.ls };
                                if (SignDirection * blob.x > SignDirection * IgnorePillar)
                                {
                                    blobs.Add(blob);
                                }
                            }
                        }
                    }
                }

                foreach (var p in blobs)
                {
                    painter.Add(new Painter.Dot() { color = Color.Red, size = 5, x = p.x, y = p.y });
                }

                List<Tuple<SBlob, SBlob>> candidates = new List<Tuple<SBlob, SBlob>>();

                float mindiff = float.MaxValue;
                foreach (var curB in blobs)
                {
                    foreach (var tarB in blobs)
                    {
                        // Requiring curB.y > tarB.y lists each unordered pair once, with the
                        // higher-y blob as Item1.
                        if (curB == tarB) { continue; }
                        if (curB.y <= tarB.y) { continue; }
                        var x1 = curB.x;
                        var y1 = curB.y;
                        var x2 = tarB.x;
                        var y2 = tarB.y;

                        var metric_dist = Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
                        var tgtray_width = TrayWidth;
                        if (TrayWidths != null)
                        {
                            tgtray_width = TrayWidths[curSlot];
                        }
                        if (mindiff > Math.Abs(metric_dist - tgtray_width))
                            mindiff = (float)Math.Abs(metric_dist - tgtray_width);
                        // With TrayWidth 700 and range 70, a spacing of 760 is kept and 775 is
                        // dropped and drawn grey.
                        if (!inRange(metric_dist, tgtray_width, TrayWidthRange))
                        {
                            painter.DrawLine(Color.FromArgb(100, Color.Gray), x1, y1, x2, y2);
                            continue;
                        }

                        candidates.Add(Tuple.Create(new SBlob() { x = curB.x, y = curB.y }, new SBlob() { x = tarB.x, y = tarB.y }));
                    }
                }

                var parseCandidates = candidates.Select((p) =>
                {
                    double x1, y1, x2, y2;
                    // Item1 always has the larger y here, so the first branch is the one taken.
                    if (p.Item1.y > p.Item2.y)
                    {
                        x1 = p.Item1.x;
                        y1 = p.Item1.y;
                        x2 = p.Item2.x;
                        y2 = p.Item2.y;
                    }
                    else
                    {
                        x2 = p.Item1.x;
                        y2 = p.Item1.y;
                        x1 = p.Item2.x;
                        y1 = p.Item2.y;
                    }
                    var metric_dist = Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
                    // Ranking score, lower is better: midpoint (1000, 40), width 710 and TrayWidth
                    // 700 with FilterMin give 1000 + 200 + 10 = 1210, so lateral offset in y
                    // weighs five times more than x.
                    var metric_val = Math.Abs(x1 + x2) / 2 + Math.Abs(y1 + y2) / 2 * 5 + (FilterMin ? metric_dist - TrayWidth : 0);
                    // With y1 > y2 the angle lies between 0 and 180 degrees, and is 90 when the
                    // pair runs parallel to the y axis.
                    var pairTh = Math.Atan2(y1 - y2, x1 - x2) / Math.PI * 180;
                    var detect_d = Math.Sqrt(Math.Pow((x1 + x2) / 2, 2) + Math.Pow((y1 + y2) / 2, 2));
                    if (detect_d > MaxDistance)
                    {
                        return null;
                    }

                    if (!CheckPair(new LidarBlobPairDetector.BlobPair() { x1 = x1, x2 = x2, y1 = y1, y2 = y2 }, p2ls))
                    {
                        painter.DrawLine(Color.DarkOliveGreen, x1, y1, x2, y2, false, false);
                        return null;
                    }

                    return new { pair = p, distance = detect_d, pairWidth = metric_dist, d3 = metric_val, x = (p.Item1.x + p.Item2.x) / 2, y = ((p.Item1.y + p.Item2.y) / 2), th = pairTh };
                }).Where((p) => p != null).ToArray();
                foreach (var p in parseCandidates)
                {
                    painter.Add(new Painter.Line() { color = Color.Cyan, xy = new float2[] { new float2() { x = p.pair.Item1.x, y = p.pair.Item1.y }, new float2() { x = p.pair.Item2.x, y = p.pair.Item2.y } } });
                    painter.Add(new Painter.Line() { color = Color.Pink, xy = new float2[] { new float2() { x = (p.pair.Item1.x + p.pair.Item2.x) * 0.5f, y = (p.pair.Item1.y + p.pair.Item2.y) * 0.5f }, new float2() { x = p.pair.Item2.x, y = p.pair.Item2.y } } });
                    painter.Add(new Painter.Dot() { color = Color.Pink, x = (float)p.d3, y = (p.pair.Item2.y + p.pair.Item1.y) / 2 });
                    painter.Add(new Painter.Text() { color = Color.Pink, text = $"{p.distance:0.0}, {p.pairWidth:0.0}", x = (p.pair.Item2.x + p.pair.Item1.x) / 2, y = (p.pair.Item2.y + p.pair.Item1.y) / 2 });
                }

                // dmin pushes the search past the slot just left; xTruncate drops pairs whose
                // midpoint is almost beside the vehicle.
                var candidatesFiltered = parseCandidates.Where(p => p.distance > dmin && Math.Abs(p.x) > xTruncate).ToArray();
                if (restart)
                {
                    if (curSlot == 0)
                    {
                        // First slot: midpoint must be near y = 0 and the pair near 90 degrees.
                        candidatesFiltered = candidatesFiltered.Where(p => Math.Abs(p.y) < MaxFirstYDiff && Math.Abs(p.th - 90) < MaxFirstThetaDiff).ToArray();
                        bool[] discard = new bool[candidatesFiltered.Length];
                        for (int i = 0; i < candidatesFiltered.Length; i++)
                        {
                            var pair = candidatesFiltered[i].pair;
                            for (int j = 0; j < candidatesFiltered.Length; j++)
                            {
                                if (i == j) { continue; }
                                // Pairs sharing an endpoint within 10 units compete for the same
                                // pillar.
                                if (LessMath.dist(candidatesFiltered[j].pair.Item1.x, candidatesFiltered[j].pair.Item1.y, pair.Item1.x, pair.Item1.y) <= 10 ||
                                    LessMath.dist(candidatesFiltered[j].pair.Item2.x, candidatesFiltered[j].pair.Item2.y, pair.Item2.x, pair.Item2.y) <= 10)
                                {
                                    // Drops pair i if it is no farther than j yet deviates more
                                    // from TrayWidth.
                                    if (candidatesFiltered[i].distance <= candidatesFiltered[j].distance && Math.Abs(candidatesFiltered[i].pairWidth - TrayWidth) > Math.Abs(candidatesFiltered[j].pairWidth - TrayWidth))
                                    {
                                        discard[i] = true;
                                        break;
                                    }
                                }
                            }
                        }
                        candidatesFiltered = candidatesFiltered.Where((p, i) => !discard[i]).ToArray();
                        candidatesFiltered = candidatesFiltered.OrderBy(p => p.d3).ToArray();
                    }
                    else
                    {
                        // Later slots right after a switch must keep the previous pair angle; the
                        // angle difference is added to the score at ten times its weight.
                        candidatesFiltered = candidatesFiltered.Where(p => Math.Abs(p.th - lastTh) < seqThDiffTolerance).ToArray();
                        candidatesFiltered = candidatesFiltered.OrderBy(p => p.d3 + Math.Abs(p.th - lastTh) * 10).ToArray();
                    }

                }
                else
                {
                    // Tracking gate around the previous midpoint: radius 100 at first, then
                    // lastChange + 100, where lastChange is the largest accepted jump since the
                    // slot began; a jump of 60 widens the gate to 160.
                    candidatesFiltered = candidatesFiltered.Where(p => LessMath.dist(p.x, p.y, lastX, lastY) < Math.Max(100, lastChange + 100) && Math.Abs(p.th - lastTh) < seqThDiffTolerance).ToArray();
                    candidatesFiltered = candidatesFiltered.OrderBy(p => LessMath.dist(p.x, p.y, lastX, lastY)).ToArray();
                    if (candidatesFiltered.Length > 0)
                    {
                        lastChange = Math.Max(lastChange, LessMath.dist(candidatesFiltered[0].x, candidatesFiltered[0].y, lastX, lastY));
                    }
                }

                var finalResult = candidatesFiltered.FirstOrDefault();
                if (finalResult == null)
                {
                    // With no pair, the last command is repeated.
                    moveAction(lastTurn, lastVel);
                    // With StopDistance 50 the threshold is 50 + min(max(25, 5), 100) = 75,
                    // checked only after 1 s without a pair.
                    if (stamp.AddSeconds(1) < DateTime.Now && distance < StopDistance + Math.Min(Math.Max(25, StopDistance * 0.1), 100))
                    {
                        DLog.Log("it is very close to target, sf finished");
                        Finished = true;
                        turning = true;
                        if (!FinalTurnCompensate)
                        {
                            // If the caller resumes after false, the step still yields true and
                            // the loop goes on.
                            yield return false;
                        }

                    }

                    yield return true;
                    continue;
                }

                CloseToTarget?.Invoke(curSlot, finalResult.distance, finalResult.th);

                // Once tracking starts, the distance floor is lifted.
                dmin = -999;
                var tray = finalResult.pair;
                // Puts the lower-y blob in Item1, so the pair vector points toward increasing y.
                if (tray.Item1.y > tray.Item2.y)
                {
                    tray = Tuple.Create(tray.Item2, tray.Item1);
                }

                lastX = finalResult.x;
                lastY = finalResult.y;
                lastTh = finalResult.th;

                var pairDy = tray.Item2.y - tray.Item1.y;
                var pairDx = tray.Item2.x - tray.Item1.x;
                var pairLen2 = pairDx * pairDx + pairDy * pairDy;
                // Pair midpoint shifted by Bias along the pair direction.
                var centerX = tray.Item1.x * 0.5 + tray.Item2.x * 0.5 + Bias * pairDx / Math.Sqrt(pairLen2);
                var centerY = tray.Item1.y * 0.5 + tray.Item2.y * 0.5 + Bias * pairDy / Math.Sqrt(pairLen2);
                // Projection of the centre onto the line through the vehicle origin parallel to
                // the pair, i.e. the vehicle's offset along the tray.
                var projX = pairDx * (centerX * pairDx + centerY * pairDy) / pairLen2;
                var projY = (centerX * pairDx + centerY * pairDy) * pairDy / pairLen2;

                double relX = centerX - projX;
                double relY = centerY - projY;

                // The remaining perpendicular part has length equal to the distance from the
                // origin to the tray line, and is then made a unit normal pointing toward that
                // line.
                var distceval = Math.Sqrt(relX * relX + relY * relY);
                relX = relX / (distceval);
                relY = relY / (distceval);
                distance = distceval;

                // Lookahead lengthens inside the slowdown zone: Lookahead 200, Stop 50, Slowdown
                // 500, factor 1 and distance 300 give 200 * (1 + 250/500) = 300, reaching 400 at
                // distance 50.
                var lookAheadMod = (float)(LookaheadDistance * (1 + Math.Max(0, SlowdownDistance - (distceval - StopDistance)) / SlowdownDistance * LookaheadStopFactor));

                // Aim point: along-tray offset amplified by MirrorFactor plus the lookahead along
                // the normal.
                var procX = projX * (1 + MirrorFactor) + lookAheadMod * relX;
                var procY = projY * (1 + MirrorFactor) + lookAheadMod * relY;

                // Last slot inside the slowdown zone; without FinalTurnCompensate the first entry
                // ends the iteration at once.
                if (distceval < StopDistance + SlowdownDistance && isLastSlot)
                {
                    if (!lastSlot)
                    {
                        DLog.Log($"almost done, target={StopDistance}, ed={distceval}");
                        if (!FinalTurnCompensate)
                        {
                            yield break;
                        }
                    }

                    lastSlot = true;
                    // Below StopDistance the run is finished and, with compensation on, switches
                    // to the in-place final turn.
                    if (distceval < StopDistance)
                    {
                        DLog.Log($"last tray reached, restDistance={distceval:0.0}, tray={curSlot}");
                        Finished = true;
                        turning = true;
                        if (!FinalTurnCompensate)
                        {
                            yield break;
                        }
                    }
                }

                // Close enough to the current slot, so move on to the next one.
                if (distceval < LookupNextDistance && curSlot != Slots - 1)
                {
                    curSlot += 1;
                    DLog.Log($"looking for next tray, restDistance={distceval:0.0}, targetTrayDistance={finalResult.distance:0.0}, safeDist={SafeDistance:0.0}, curslot={curSlot}");
                    distOfClosestSlot = double.MaxValue;
                    lastChange = 0;
                    // The next slot's pair must lie beyond the current one by SafeDistance.
                    dmin = finalResult.distance + SafeDistance;
                    restart = true;
                    // Continues without yielding, so the next slot is searched at once on freshly
                    // read frames.
                    continue;
                }
                distOfClosestSlot = Math.Min(distOfClosestSlot, distceval);

                painter.Add(new Painter.Line() { color = Color.Orange, xy = new float2[] { new float2() { x = tray.Item1.x, y = tray.Item1.y }, new float2() { x = tray.Item2.x, y = tray.Item2.y } } });
                painter.DrawLine(Color.Red, (float)centerX, (float)centerY, (float)projX, (float)projY, false, true);
                painter.DrawLine(Color.Yellow, 0, 0, (float)procX, (float)procY);

                var atan2 = Math.Atan2(procY, procX) / Math.PI * 180;
                // Wraps the angle into (-180, 180]: -90 becomes 270 and then -90 again.
                var th = atan2 - Math.Floor(atan2 / 360) * 360;
                if (th > 180) { th -= 360; }

                // If the previous heading was nearly straight (under 2 degrees) and the new one
                // jumps by more than 10, the step is skipped. It repeats the last turn with
                // enterSpeed scaled down linearly to zero over 1 s since the last tracked step,
                // e.g. 0.4 s gives 60 %.
                if (!restart && Math.Abs(thRates - th) > 10 && Math.Abs(thRates) < 2)
                {
                    DLog.Log($"warn: sudden change in turn: {thRates}->{th}");
                    moveAction(lastTurn, enterSpeed * Math.Max(1 - (DateTime.Now - stamp).TotalSeconds, 0));
                    yield return true;
                    continue;
                }

                thRates = th;

                // A successful step ends the restart phase unless NoMemory forces selection from
                // scratch every time.
                restart = false;
                if (NoMemory)
                {
                    restart = true;
                }

                double vel = BaseSpeed;
                if (lastSlot && isLastSlot)
                {
                    // Speed eases toward FinalSpeed: distance 175, Stop 50, Slowdown 500,
                    // StoppingPow 0.5, BaseSpeed 700 and FinalSpeed 0 give (125/500)^0.5 * 700 =
                    // 350.
                    vel = (int)(Math.Pow(Math.Max(0, distceval - StopDistance) / SlowdownDistance, StoppingPow) * (BaseSpeed - FinalSpeed) + FinalSpeed);
                }

                if (IsReverse)
                {
                    vel *= -1;
                }

                // Changes speed by at most MaxAcceleration per step: from 0 toward 700 with 30
                // gives 30.
                enterSpeed = enterSpeed - Math.Sign(enterSpeed - vel) * Math.Min(MaxAcceleration, Math.Abs(enterSpeed - vel));
                // The ramped speed is scaled by gaussmf of the heading angle with
                // MaxAngleThreshold.
                vel = enterSpeed * LessMath.gaussmf(th, MaxAngleThreshold, 0);
                lastVel = vel;
                // Turn command ramps toward the heading by at most MaxSteeringAcceleration per
                // step.
                enterRot = enterRot - Math.Sign(enterRot - th) * Math.Min(MaxSteeringAcceleration, Math.Abs(enterRot - th));
                th = enterRot;
                lastTurn = th;

                // Final alignment turns in place until the normal toward the tray line points at 0
                // degrees, or 180 when reversing.
                if (FinalTurnCompensate && turning)
                {
                    double trueTh = 0;
                    double calcTh = Math.Atan2(centerY - projY, centerX - projX) / Math.PI * 180;
                    if (IsReverse)
                    {
                        trueTh = 180;
                    }
                    var diff = LessMath.ThDiff(calcTh, trueTh);
                    if (Math.Abs(diff) < FinalTurnPrecision)
                    {
                        // Within FinalTurnPrecision, leaving the loop ends the iterator.
                        break;
                    }
                    moveAction(diff * FinalTurnCompensateFac, 0);
                }
                else
                {
                    // Runs once per run: logs the vehicle's signed perpendicular distance from
                    // PathSeg, using the same line formula as CheckPair.
                    if (++checkStarted == 1 && PathSeg != null)
                    {
                        Location pos = DetourInterface.lastLocation;
                        var X1 = PathSeg.Dst.X - PathSeg.Src.X;
                        var Y1 = PathSeg.Dst.Y - PathSeg.Src.Y;

                        var len = Math.Sqrt(X1 * X1 + Y1 * Y1);
                        var cross = PathSeg.Src.X * (PathSeg.Src.Y - PathSeg.Dst.Y) - PathSeg.Src.Y * (PathSeg.Src.X - PathSeg.Dst.X);
                        double pline = (Y1 * pos.x - X1 * pos.y + cross) / len;
                        DLog.Log($"found first tray, perpendicular distance is {pline}");
                    }
                    moveAction(th, vel);
                }

                // Only a step that steered from a pair resets the blind timer.
                stamp = DateTime.Now;
                yield return true;
            }


        }
    }
}
