/*
 * Steers an omnidirectional cart along a chain of straight segments. Init sets the start point,
 * AddPoint appends target points with an optional heading and start/end actions, and Track runs
 * the control loop one step per enumeration. Each step reads the cart pose, projects it onto the
 * current segment and picks a point ahead on it. It then takes that point into the cart frame and
 * sends a translation and rotation through G.oDriver.MoveCart. Commands are shaped by
 * heading-error gating, slowdown near waypoints, per-step rate limits and two static integrators,
 * and a lock lets points be appended while Track runs.
 */
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors;
using ClumsyCore.Utilities;
using FundamentalLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClumsyCore.DrivePlans
{
    public class OmniWheelTracking
    {
        /// <summary>
        /// Holds NSegs+1 points: index i starts segment i and i+1 ends it, and the end point's th
        /// is that segment's heading target (NaN for none).
        /// </summary>
        List<XYTh> pointsXYTh;
        /// <summary>
        /// Indexed by segment like trackType; entry i belongs to the segment ending at
        /// pointsXYTh[i+1].
        /// </summary>
        List<Action> actionStart, actionEnd;
        /// <summary>
        /// Per-segment mode: 1 makes the segment end in a stop at its end point, and any other
        /// value hands over to the next segment early.
        /// </summary>
        List<int> trackType;

        public bool debugPrint = true;
        /// <summary>
        /// Track's loop re-reads this each iteration, so segments added during tracking are driven
        /// too.
        /// </summary>
        int NSegs;

        /// <summary>
        /// Speed that InnerAdjustSpeed approaches as rd reaches zero.
        /// </summary>
        public float finSpeed;

        /// <summary>
        /// With wayPointFinSpeedPow and wayPointFinBase this gives wayPointFinDist = factor *
        /// speed^pow + base; e.g. factor 0 and base 1000 make the slowdown and handover zone 1000
        /// long.
        /// </summary>
        public float wayPointFinSpeedFactor;

        /// <summary>
        /// Added to the result of Math.Atan2, so it is in radians.
        /// </summary>
        public float speedDirBias;

        /// <summary>
        /// Consecutive steps within firstThAccuracy needed before the cart may translate.
        /// </summary>
        public int firstTurnNum;

        public float baseSpeed = Configuration.conf.basicSpeed;

        public float maxWSpeed = Configuration.conf.basicSpeed;
        /// <summary>
        /// Largest change of enterX or enterY per control step; thresWAcc does the same for
        /// enterRot.
        /// </summary>
        public double thresAcc = 100;
        public double thresWAcc = 120;

        /// <summary>
        /// Heading error below which a step counts toward ending the first turn; a value above 90
        /// ends it on the first such step.
        /// </summary>
        public double firstThAccuracy = 90;
        /// <summary>
        /// Final heading tolerance on the last segment; a larger error switches to rotationMode.
        /// </summary>
        public double finThAccuracy = 1;
        public double speedDegThres = 15;
        public double nffac = 0.2;
        public float lookAhead = 500;
        public double lookAheadFactor = 0.2;
        public double lookAheadPow = 1;
        public float trackFinDist = 10;

        public float wayPointFinSpeedPow = 1;
        public float wayPointFinBase = 1000;
        /// <summary>
        /// Width passed to gaussmf when weighting the lookahead by the lateral offset lss.
        /// </summary>
        public float lineSnappingDist = 1500;
        public double stoppingPow = 0.5;
        public double stoppingLAFac = 1;
        public float slowThreshold = 1000;

        /// <summary>
        /// Rate-limited command state; these are instance fields and are not reset between Track
        /// calls.
        /// </summary>
        public double enterX, enterY, enterRot;

        /// <summary>
        /// Static, so integrator states and gains are shared by every instance; with the saturation
        /// limits left at 0, each integrator is clamped back to 0 after every update.
        /// </summary>
        public static float integrateDth = 0;
        public static float integrateBias = 0;
        public static float integrateDthFac = 0;
        public static float integrateBiasFac = 0;
        public static float integrateAngSig = 2;
        public static float integrateBiasSig = 50;
        public static float integrateSaturationBias=0;
        public static float integrateSaturationDth=0;

        bool ended;

        /// <summary>
        /// When set, the last point ends Track once rd &lt; trackFinDist, with no slowdown, stop
        /// command, heading check or end action.
        /// </summary>
        public bool skipFinishing;

        struct XYTh
        {
            public double x;
            public double y;
            public double th;
        }

        /// <summary>
        /// rd is the remaining distance along the segment from the cart's projection to its end,
        /// and wayPointFinDist is the length of the slowdown zone.
        /// </summary>
        private struct TrackVelResult
        {
            public float rd;
            public double speed;
            public double wayPointFinDist;
        }

        private sealed class Callbacks
        {
            public OmniWheelTracking src;

            public Location pos;

            public List<Action> deferedActionEnd;

            /// <summary>
            /// Replaces speed, including any speed set by avoidance, with
            /// (max(0,rd)/wayPointFinDist)^stoppingPow between finSpeed and baseSpeed. E.g. rd 250,
            /// zone 1000, stoppingPow 0.5, baseSpeed 1000 and finSpeed 0 give 0.5*1000 = 500. A
            /// negative rd gives finSpeed.
            /// </summary>
            internal void InnerAdjustSpeed(ref TrackVelResult v)
            {
                if (v.rd < src.slowThreshold)
                {
                    src.isSlowingDown?.Invoke(true);
                }

                DLog.Log("slowing down, omni-slow");

                v.speed = Math.Pow(Math.Max(0, v.rd) / v.wayPointFinDist, src.stoppingPow) * (src.baseSpeed - src.finSpeed) + src.finSpeed;
            }
        }

        /// <summary>
        /// Delays a passing segment's end action until the cart moves away from that end point or a
        /// second passes; Check sits in Callbacks.deferedActionEnd and runs once per control step.
        /// </summary>
        private sealed class EndTrigger
        {
            public Callbacks cb;
            /// <summary>
            /// seg1 indexes actionEnd; the coordinates other than dstX, dstY only feed the log
            /// line.
            /// </summary>
            public int seg1;
            public float srcX, srcY, dstX, dstY;
            public float minD;
            public DateTime nt;

            internal void Check()
            {
                var d = LessMath.dist(dstX, dstY, cb.pos.x, cb.pos.y);

                if (d < minD)
                    minD = (float)d;

                // Fires once the robot has moved 200 past its closest approach to dstX,dstY, or
                // once a second has passed since nt. After it fires, the trigger removes itself
                // from the deferred list.
                if (d > minD + 200 || nt.AddMilliseconds(1000) < DateTime.Now)
                {
                    Console.WriteLine($"Invoke end action for segment {srcX},{srcY} -> {dstX},{dstY}");
                    cb.src.actionEnd[seg1]?.Invoke();
                    // Remove matches delegates by target and method, so this drops this trigger's
                    // own entry; it works mid-run because Track iterates a ToArray copy.
                    cb.deferedActionEnd.Remove(Check);
                }
            }
        }

        /// <summary>
        /// th is not stored, so the start point keeps heading 0. Must run before AddPoint, which
        /// reads the lists created here.
        /// </summary>
        public void Init(double x, double y, double th)
        {
            pointsXYTh = new List<XYTh> { new XYTh { x = x, y = y } };
            actionStart = new List<Action>();
            actionEnd = new List<Action>();
            trackType = new List<int>();
        }

        /// <summary>
        /// Add Point
        /// </summary>
        /// <param name="x">x</param>
        /// <param name="y">y</param>
        /// <param name="th">float.NaN : Don't care about rotation</param>
        /// <param name="start">action at start point</param>
        /// <param name="end">action at end point</param>
        /// <param name="type">0 : Passing point</param>
        public bool AddPoint(float x, float y, float th, Action start = null, Action end = null, int type = 0)
        {
            // Shared with Track's finish check, so no point can be appended between deciding the
            // last segment and setting ended.
            lock (this)
            {
                if (ended)
                    return false;

                if (pointsXYTh.Count == 0)
                    throw new Exception("LR Track not initialized!");

                XYTh last = pointsXYTh.Last();

                // A zero-length segment throws before the point is added.
                if ((float)LessMath.dist(x, y, last.x, last.y) <= 0)
                    throw new Exception($"Omni segment from ({last.x:0.0},{last.y:0.0}), " +
                        $"target th=" + (float.IsNaN(th)?$"Dont't care":$"{th}") + " distance=0?");

                pointsXYTh.Add(new XYTh { x = x, y = y, th=th});

                actionStart.Add(start);
                actionEnd.Add(end);
                trackType.Add(type);

                NSegs++;
            }
            
            return true;
        }

        /// <summary>
        /// Ask to track, yielding once per control step until tracking ended
        /// </summary>
        public IEnumerable<bool> Track(TrajectoryReplanningObstacleAvoidance avoidance=null)
        {
            // Callbacks carries the current pose and the deferred list shared with the EndTrigger
            // objects made below.
            Callbacks cb = new Callbacks();
            cb.src = this;

            Console.WriteLine("start tracking...");
            Painter painter = UI.GetPainter("debug-move");

            // Low-pass states updated at the end of each step: thConvergeEnter feeds the nffac
            // correction and thConvergeSpeed lengthens the lookahead.
            double thConvergeEnter = 0;
            double thConvergeSpeed = 0;

            cb.deferedActionEnd = new List<Action>();

            // While true, speed is multiplied by 0 so the cart only rotates; it is cleared after
            // enough aligned steps and set again after each stop point.
            bool firstTurning = true;
            int firstThAccuracyCounter = 1;

            // With NSegs 0 the loop never runs and Track ends without commanding the cart.
            for (int i = 0;i<NSegs;i++)
            {
                // Runs once when the segment becomes current, before its first step.
                actionStart[i]?.Invoke();

                float srcX = (float)pointsXYTh[i + 0].x;
                float srcY = (float)pointsXYTh[i + 0].y;
                float dstX = (float)pointsXYTh[i + 1].x;
                float dstY = (float)pointsXYTh[i + 1].y;

                double thTarget = pointsXYTh[i + 1].th;

                Console.WriteLine($"> Go segment {srcX},{srcY} -> {dstX},{dstY}");

                bool rotationMode = false;

                while (true)
                {
                    // https://math.stackexchange.com/a/1939835
                    // ax+by+c=0, x,y -> dist
                    var ax = srcX;
                    var ay = srcY;
                    var bx = dstX;
                    var by = dstY;

                    float abx = bx - ax;
                    float aby = by - ay;
                    float dab2 = abx * abx + aby * aby;
                    float dab = (float)Math.Sqrt(dab2);

                    // Constant term of the line through a and b.
                    float A = ax * (ay - by) - ay * (ax - bx);

                    if (dab == 0)
                        throw new Exception($"Go Omni Tracking d=0?");

                    float B0 = abx / dab;
                    float C0 = aby / dab;

                    var pos = cb.pos = DetourInterface.getCartLocation();
                    float px = (float)pos.x;
                    float py = (float)pos.y;

                    // Signed lateral offset: for a (0,0), b (1000,0) and cart (300,50), A = 0 and
                    // lss = (0 - 1000*50 + 0)/1000 = -50, so a cart left of the travel direction
                    // gives a negative value.
                    float lss = (aby * px - abx * py + A) / dab;

                    // Fraction of the segment at the projection: the same cart gives det =
                    // 300000/1000000 = 0.3 and projection (300,0).
                    float det = ((px - ax) * abx + (py - ay) * aby) / dab2;
                    float pdx = ax + det * abx; // closest point projection
                    float pdy = ay + det * aby;

                    var vel = new TrackVelResult();
                    // For that example rd = (1000-300)*1 + 0 = 700; it turns negative once the
                    // projection passes dst.
                    vel.rd = (dstX - pdx) * B0 + (dstY - pdy) * C0;

                    vel.speed = baseSpeed;
                    vel.wayPointFinDist = wayPointFinSpeedFactor * Math.Pow(vel.speed, wayPointFinSpeedPow) + wayPointFinBase;

                    // Used only for the heading arrow in the debug drawing.
                    double cos = Math.Cos(pos.th / 180 * Math.PI);
                    double sin = Math.Sin(pos.th / 180 * Math.PI);

                    // The lookahead grows with the filtered speed before it is weighted by lateral
                    // offset.
                    double lookAheadAdj = lookAhead + Math.Pow(thConvergeSpeed, lookAheadPow) * lookAheadFactor;

                    lookAheadAdj = LessMath.gaussmf(lss, lineSnappingDist) * lookAheadAdj;
                    // Stretches the lookahead inside the slowdown zone: rd 500 with zone 1000 and
                    // stoppingLAFac 1 multiplies it by 1.5, and rd at or beyond the zone leaves it
                    // unchanged.
                    lookAheadAdj = (float)(lookAheadAdj * (1 + Math.Max(0, vel.wayPointFinDist - vel.rd) / vel.wayPointFinDist * stoppingLAFac));

                    // The lookahead point lies ahead of the projection along the segment and may
                    // pass beyond dst.
                    double vhx = pdx + B0 * lookAheadAdj;
                    double vhy = pdy + C0 * lookAheadAdj;

                    bool escaping = false;

                    if (avoidance != null)
                    {
                        (vhx, vhy, vel.speed, escaping) = avoidance.Dodge(srcX, srcY, pos, dstX, dstY, (float)vhx, (float)vhy, vel.speed);
                    }

                    // A stopped step that skips the finish logic, deferred end actions,
                    // integrators and filters; the next enumeration retries.
                    if (escaping)
                    {
                        G.oDriver.MoveCart(0, 0, 0);
                        yield return true;
                        continue;
                    }

                    // A NaN target heading passes the cart's own heading as the target.
                    var rdlrth = LessMath.SolveTransform2D(Tuple.Create(pos.x, pos.y, pos.th),
                        Tuple.Create(vhx, vhy, double.IsNaN(thTarget) ? pos.th : thTarget));

                    // Travel direction in the cart frame; dirX and dirY form a unit vector that
                    // speed scales later.
                    var vdth = (Math.Atan2(rdlrth.Item2, rdlrth.Item1)) + speedDirBias;

                    var dirX = Math.Cos(vdth);
                    var dirY = Math.Sin(vdth);

                    double dth = LessMath.thDiff(0, (float)rdlrth.Item3);

                    // Cleared every step; InnerAdjustSpeed may raise it again below.
                    isSlowingDown?.Invoke(false);

                    if (vel.rd < vel.wayPointFinDist)
                    {
                        bool lastSegment;
                        bool finished = false;

                        lock (this)
                        {
                            // Decided under the lock because AddPoint can raise NSegs meanwhile.
                            lastSegment = i >= NSegs - 1;

                            if (lastSegment)
                            {
                                if (!skipFinishing)
                                {
                                    cb.InnerAdjustSpeed(ref vel);
                                }

                                if (vel.rd < trackFinDist)
                                {
                                    if (skipFinishing)
                                    {
                                        Console.WriteLine("End, skip slow down");
                                        yield break;
                                    }

                                    // Position reached but heading off: keep stepping with
                                    // translation suppressed until the error is within
                                    // finThAccuracy.
                                    if (Math.Abs(dth) > finThAccuracy)
                                    {
                                        rotationMode = true;
                                    }
                                    else
                                    {
                                        // Once ended is set, AddPoint refuses new points.
                                        ended = true;
                                        finished = true;
                                    }
                                }
                            }
                        }

                        // Stops the cart and runs the last end action; triggers still in the
                        // deferred list are not run after this.
                        if (finished)
                        {
                            G.oDriver.MoveCart(0, 0, 0);

                            Console.WriteLine($"End, write speed:{finSpeed}");
                            actionEnd[i]?.Invoke();
                            yield break;
                        }

                        if (!lastSegment)
                        {
                            // Passing point: switch to the next segment at once, with its end
                            // action deferred to an EndTrigger; firstTurning stays as it is, so
                            // the cart keeps moving.
                            if (trackType[i] != 1)
                            {
                                var trigger = new EndTrigger
                                {
                                    cb = cb,
                                    seg1 = i,
                                    srcX = srcX,
                                    srcY = srcY,
                                    dstX = dstX,
                                    dstY = dstY,
                                    minD = float.MaxValue,
                                    nt = DateTime.Now
                                };

                                cb.deferedActionEnd.Add(trigger.Check);

                                Console.WriteLine($"switch to next point");
                                break;
                            }

                            // Stop point: slow down and advance only within trackFinDist, then
                            // require a fresh first turn.
                            cb.InnerAdjustSpeed(ref vel);

                            if (vel.rd < trackFinDist)
                            {
                                actionEnd[i]?.Invoke();
                                Console.WriteLine($"stopping point reached, goto next point");

                                firstTurning = true;
                                break;
                            }
                        }
                    }

                    // Iterates a copy so a trigger can remove itself from the list during the
                    // loop.
                    foreach (var deferedAction in cb.deferedActionEnd.ToArray())
                        deferedAction();

                    // Subtracts a fraction of the filtered heading error from this step's error.
                    dth -= nffac * thConvergeEnter;

                    double angEstimated = dth;

                    // & evaluates both sides. With firstTurnNum 2 and the counter at 1, the first
                    // aligned step gives 2 (not > 2) and the second gives 3, which ends the turn.
                    if (Math.Abs(dth) < this.firstThAccuracy & firstTurning)
                    {
                        DLog.Log($"first turning {firstThAccuracy}");
                        firstThAccuracyCounter++;

                        if (firstThAccuracyCounter > firstTurnNum || this.firstThAccuracy > 90)
                        {
                            firstTurning = false;
                            DLog.Log($"First Turn Done. {firstThAccuracy}");
                        }
                    }
                    else
                    {
                        // A misaligned step restarts the count; this branch also runs every step
                        // once firstTurning is false.
                        firstThAccuracyCounter = 0;
                    }

                    // first turning ? : Normal turn
                    var convf = firstTurning ? 0 : LessMath.gaussmf(dth, speedDegThres);

                    // Speed is 0 during the first turn and otherwise scaled by gaussmf of the
                    // heading error.
                    vel.speed = (vel.speed * convf);

                    // Accumulates the y direction component times DriveTaskInterval/1000, weighted
                    // by gaussmf of lss and dth, then clamps it to ±integrateSaturationBias.
                    integrateBias += (float)(dirY / 1000 * Configuration.conf.DriveTaskInterval * LessMath.gaussmf(lss, integrateBiasSig) * LessMath.gaussmf(dth, integrateAngSig));
                    if(Math.Abs(integrateBias) > integrateSaturationBias)
                    {
                        integrateBias = integrateSaturationBias * Math.Sign(integrateBias);
                    }

                    // The bias acts toward the point PerpendicularPoint returns for the cart and
                    // segment, taken into the cart frame.
                    var latControlVector = LessMath.PerpendicularPoint(px, py, srcX, srcY, dstX, dstY);

                    var latControlVectorRobot = LessMath.SolveTransform2D(Tuple.Create(pos.x, pos.y, pos.th),
                        Tuple.Create(latControlVector.Item1, latControlVector.Item2, 0.0));

                    var latControlAng = Math.Atan2(latControlVectorRobot.Item2, latControlVectorRobot.Item1);

                    double vx = (dirX + integrateBias * integrateBiasFac * Math.Cos(latControlAng)) * vel.speed;
                    // enterX moves toward vx by at most thresAcc per step: enterX 0, vx 250 and
                    // thresAcc 100 give 100, 200, then 250. With skipZeroEnter the raw vx is sent,
                    // but enterX keeps following it.
                    enterX = enterX - Math.Sign(enterX - vx) * Math.Min(thresAcc, Math.Abs(enterX - vx));
                    if (!skipZeroEnter)
                        vx = enterX;

                    double vy = (dirY + integrateBias * integrateBiasFac * Math.Sin(latControlAng)) * vel.speed;
                    enterY = enterY - Math.Sign(enterY - vy) * Math.Min(thresAcc, Math.Abs(enterY - vy));
                    if (!skipZeroEnter)
                        vy = enterY;

                    // Weighted like integrateBias but driven by dth, then clamped to
                    // ±integrateSaturationDth.
                    integrateDth += (float)(dth / 1000 * Configuration.conf.DriveTaskInterval * LessMath.gaussmf(lss, integrateBiasSig) * LessMath.gaussmf(dth, integrateAngSig));
                    if (Math.Abs(integrateDth) > integrateSaturationDth)
                    {
                        integrateDth = integrateSaturationDth * Math.Sign(integrateDth);
                    }

                    double wth = dth + integrateDth * integrateDthFac;

                    // Same rate limit using thresWAcc, after which the result is capped to
                    // ±maxWSpeed.
                    enterRot = enterRot - Math.Sign(enterRot - wth) * Math.Min(thresWAcc, Math.Abs(enterRot - wth));
                    if (!skipZeroEnter)
                        wth = enterRot;

                    if (Math.Abs(wth) > maxWSpeed)
                        wth = Math.Sign(wth) * maxWSpeed;

                    // Holds position while the filtered heading error exceeds half of
                    // finThAccuracy.
                    if (rotationMode && Math.Abs(dth) > finThAccuracy * 0.5)
                    {
                        vx = vy = 0;
                    }

                    G.oDriver.MoveCart((float)vx, (float)vy, (float)wth);

                    // debug
                    {
                        // White arrow runs from the cart to the lookahead point, red shows the
                        // segment, and green-yellow is a 1000-long heading arrow.
                        painter.Clear();

                        painter.Add(new Painter.Line
                        {
                            color = System.Drawing.Color.White,
                            endArrow = true,
                            xy = new[] {
                                new float2{x=px,y=py },
                                new float2{x=(float)vhx,y=(float)vhy }
                            }
                        });


                        painter.Add(new Painter.Line
                        {
                            color = System.Drawing.Color.Red,
                            endArrow = true,
                            xy = new[] {
                                new float2{x = srcX, y = srcY},
                                new float2{x = dstX, y = dstY},
                            }
                        });

                        painter.Add(new Painter.Line
                        {
                            color = System.Drawing.Color.GreenYellow,
                            endArrow = true,
                            xy = new[] {
                                new float2{x = px, y = py},
                                new float2{x = (float)(px + 1000*cos), y = (float)(py + 1000*sin)},
                            }
                        });

                        if (debugPrint)
                            Hedingben.ToastText($"xyr:{vx:0.0}/{vy:0.0}/{wth:0.0},v{vel.speed:0.00},vxyth:({dirX:0.0},{dirY:0.0}),dth:{dth:0.0},bias:{lss:0.0}-la:{lookAheadAdj:0.0},rd:{vel.rd:0.0}",
                                "OmniWheelTracking-debug");
                    }

                    // Exponential filters with weight 0.05: at a constant speed of 500 starting
                    // from 0, thConvergeSpeed reaches 25 after one step.
                    thConvergeEnter = angEstimated * 0.05 + (0.95) * thConvergeEnter;
                    thConvergeSpeed = Math.Sqrt(vy * vy + vx * vx) * 0.05 + (0.95) * thConvergeSpeed;

                    // One control step per enumeration; the caller's iteration rate sets the step
                    // period.
                    yield return true;
                }
            }
        }

        /// <summary>
        /// Invoked with false every step, and with true during a slowdown when rd &lt;
        /// slowThreshold.
        /// </summary>
        public Action<bool> isSlowingDown;

        /// <summary>
        /// When true, raw commands are sent while the rate-limited values keep updating.
        /// </summary>
        public bool skipZeroEnter;
    }
}
