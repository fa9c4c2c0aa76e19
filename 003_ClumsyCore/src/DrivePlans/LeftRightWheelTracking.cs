/*
 * Drives a two-wheel cart along a chain of waypoints by turning path geometry into left and right
 * wheel speeds. Init sets the first vertex, and AddPoint appends segments with optional start and
 * end callbacks. AddPoint can run while Track is running, because both share a lock on the
 * instance and the ended flag. Track and TurnTo are coroutines: each step reads the cart pose from
 * DetourInterface, sends one MoveCart command and yields, so the caller sets the loop rate. Speed
 * and turn rate are rate-limited through enterSpeed and enterRot, which persist across calls and
 * are shared by both coroutines, while integrateVal is static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors;
using ClumsyCore.Utilities;
using FundamentalLib;
using float2 = ClumsyCore.Sensors.float2;
using float3 = ClumsyCore.Sensors.float3;
using Timer = System.Timers.Timer;

namespace ClumsyCore.DrivePlans
{
    /// <summary>
    /// 用左右轮的速度指令来执行轨迹跟踪的工具。
    /// 左右轮的速度需要小于maxSpeed。
    /// </summary>
    public class LeftRightWheelTracking
    {
        public bool debugPrint = true;
        public float baseSpeed = Configuration.conf.basicSpeed;
        public float maxSpeed = Configuration.conf.basicSpeed;
        public float maxWSpeed = Configuration.conf.basicSpeed;
        /// <summary>
        /// Largest change of forward speed per step when speeding up; thresDeAcc limits slowing
        /// down and thresWAcc limits the turn command.
        /// </summary>
        public double thresAcc = 100;
        public double thresDeAcc = 100;
        public double thresWAcc = 120;
        /// <summary>
        /// Width given to gaussmf on the heading error when Track scales forward speed down.
        /// </summary>
        public double speedDegThres = 30;
        /// <summary>
        /// Fraction of the smoothed heading-error history subtracted from the current error before
        /// it becomes a turn command, in both TurnTo and Track.
        /// </summary>
        public double nffac = 0.5;
        /// <summary>
        /// The cart position is extrapolated by predict times the smoothed speed, along a heading
        /// advanced by thscale times the smoothed error.
        /// </summary>
        public float predict = 0.1f;
        public double thscale = 0.001f;
        /// <summary>
        /// Gain from degrees of heading error to wheel speed difference.
        /// </summary>
        public float dthfac = 35;
        /// <summary>
        /// Base distance of the target point ahead of the projected position along the segment.
        /// </summary>
        public float lookAhead = 500;
        /// <summary>
        /// Remaining along-track distance below which a stopping point counts as reached.
        /// </summary>
        public float trackFinDist = 10;
        /// <summary>
        /// Slowing starts at wayPointFinSpeedFactor * speed^wayPointFinSpeedPow + wayPointFinBase;
        /// with the factor left at 0 that is 1000.
        /// </summary>
        public float wayPointFinSpeedPow = 1;
        public float wayPointFinBase = 1000;
        /// <summary>
        /// Width given to gaussmf on the cross-track bias when scaling the look-ahead.
        /// </summary>
        public float lineSnappingDist = 1500;
        public float degPrecision = 0.5f;
        /// <summary>
        /// Heading tolerance in degrees that ends the first turn of a segment in Track;
        /// degPrecision plays that part in TurnTo.
        /// </summary>
        public double firstThAccuracy = 2;
        public double stoppingPow = 0.5;
        public double stoppingLAFac = 1;
        /// <summary>
        /// Called when Track finishes the in-place turn at the start of a segment.
        /// </summary>
        public Action actionDoneTurn;

        public struct XY
        {
            public double x ;
            public double y;
        }

        /// <summary>
        /// Per-step values of Track: target speed, rd as the along-track distance left to the
        /// segment end, the slow-down zone length, and a scale on the turn command.
        /// </summary>
        private struct TrackState
        {
            public double speed;
            public float rd;
            public double wayPointFinDist;
            public double turnFactor;
        }

        /// <summary>
        /// Path vertices; segment i runs from pointsXY[i] to pointsXY[i + 1], and actionStart,
        /// actionEnd and trackType hold one entry per segment at index i.
        /// </summary>
        public List<XY> pointsXY;
        public List<Action> actionStart, actionEnd;
        /// <summary>
        /// Type 2 always stops at the segment end; type 1 passes through only if the next segment
        /// bends by less than about 84 degrees; any other value passes through.
        /// </summary>
        public List<int> trackType;
        /// <summary>
        /// Number of segments appended by AddPoint; Track reads it under the instance lock so the
        /// path can grow while tracking.
        /// </summary>
        int NSegs;
        /// <summary>
        /// When set, heading is taken as pose heading plus 180 and speed is negated, so the cart
        /// drives backwards.
        /// </summary>
        public bool isReverse;
        /// <summary>
        /// Wheel speed sent when the last point is reached, and the lowest speed SlowDown yields.
        /// </summary>
        public float finSpeed;
        public float wayPointFinSpeedFactor;

        /// <summary>
        /// Must run before AddPoint: (x, y) becomes the start of the first segment and all
        /// per-segment lists are replaced.
        /// </summary>
        public void Init(double x, double y)
        {
            pointsXY = new List<XY>(){new XY(){x = x, y = y}};
            actionStart = new List<Action>();
            actionEnd = new List<Action>();
            trackType = new List<int>();
        }

        /// <summary>
        /// Returns false once tracking has ended. A zero-length segment throws before the point is
        /// appended.
        /// </summary>
        public bool AddPoint(double x, double y, Action start = null, Action end = null, int type = 0)
        {
            // Track sets ended and reads NSegs under the same lock, so no point can be added after
            // the last segment was judged finished.
            lock (this)
            {
                if (ended)
                    return false;
                if (pointsXY.Count == 0)
                {
                    throw new Exception("LR Track not initialized!");
                }

                var last = pointsXY.Last();
                if (LessMath.dist(x, y, last.x, last.y) <= 0)
                    throw new Exception($"LR segment from ({last.x:0.0},{last.y:0.0}), distance=0?");
                pointsXY.Add(new XY(){x = x, y = y});
                actionStart.Add(start);
                actionEnd.Add(end);
                trackType.Add(type);
                NSegs++;
            }
            return true;
        }

        /// <summary>
        /// Consecutive in-tolerance steps needed before a turn counts as done.
        /// </summary>
        private const int RotNStreak = 10;

        /// <summary>
        /// Rotates in place toward absolute heading deg by giving the wheels equal and opposite
        /// speeds; yields false on the step the error has stayed under degPrecision for RotNStreak
        /// steps in a row, true otherwise.
        /// </summary>
        public IEnumerable<bool> TurnTo(float deg)
        {
            var lastDth = 0.0;
            var streak = 0;
            {
                for (;;)
                {
                    var loc = DetourInterface.getCartLocation();
                    var dth = loc.th - deg;
                    // Wraps the error into -180..180: heading 350 toward 10 gives 340, minus 1 *
                    // 360, so -20.
                    dth -= Math.Round(dth / 360) * 360;

                    var odth = dth;
                    if (Math.Abs(dth) < degPrecision)
                    {
                        streak++;
                        if (streak == RotNStreak)
                        {
                            G.lrDriver.MoveCart(0, 0);
                            Console.WriteLine("Turn done");
                            yield return false;
                        }
                    }
                    else
                        streak = 0;

                    // Subtracting part of the smoothed past error damps overshoot.
                    dth -= nffac * lastDth;
                    var rawVel = dth * dthfac;
                    // Moves enterRot toward the requested rate by at most thresWAcc per step: from
                    // 0 toward 500 with limit 120 it becomes 120.
                    enterRot -= Math.Sign(enterRot - rawVel) * Math.Min(thresWAcc, Math.Abs(enterRot - rawVel));
                    rawVel = enterRot;
                    if (Math.Abs(rawVel) > maxWSpeed) rawVel = Math.Sign(rawVel) * maxWSpeed;
                    var vl = rawVel;
                    var vr = -rawVel;
                    // Because vl - vr equals twice rawVel, this converts the clamped, rate-limited
                    // command back into degrees, so the damping history follows what was actually
                    // sent.
                    dth = 0.5 * (vl - vr) / dthfac;

                    G.lrDriver.MoveCart((int) vl, (int) vr);
                    var turnRatio = dth * dthfac / maxSpeed;
                    // Inflates the error cubically; at turnRatio = 0.5 the factor is 0.5 + 0.125 * 6 =
                    // 1.25 times the linear part.
                    var rdth = Math.Sign(dth) * (Math.Abs(turnRatio) + Math.Pow(Math.Abs(turnRatio), 3.0) * 6.0) * maxSpeed / dthfac;
                    Console.WriteLine($"l{vl:0.00},r{vr:0.00},t{rawVel:0.00},odth{odth:0.00}, dth{dth:0.00}, rdth:{rdth:0.00}");

                    // Slow moving average of the inflated error, feeding the damping term on the
                    // next step.
                    lastDth = rdth * 0.04 + 0.96 * lastDth;
                    yield return true;
                }
            }
        }

        /// <summary>
        /// Static, so the bias integral carries over between runs and instances; with
        /// integrateDthFac at 0 it never reaches the turn command.
        /// </summary>
        public static float integrateVal = 0;
        public static float integrateDthFac = 0f;
        public static float integrateAngSig = 5f;
        public static float integrateBiasSig = 50f;
        public static float integrateSaturation = 100;

        /// <summary>
        /// Follows the segments in order, yielding true after each wheel command and ending with
        /// yield break once the last point is within trackFinDist; avoidance, when given, may move
        /// the target point and change speed every step.
        /// </summary>
        public IEnumerable<bool> Track(TrajectoryReplanningObstacleAvoidance avoidance = null)
        {
            void SlowDown(ref TrackState s)
            {
                // Speed falls with the remaining distance: rd 250 in a 1000 zone with stoppingPow
                // 0.5, baseSpeed 400 and finSpeed 0 gives sqrt(0.25) * 400 = 200; NaN comes from
                // 0/0 when the zone length is zero.
                s.speed = Math.Pow(Math.Max(0f, s.rd) / s.wayPointFinDist, stoppingPow) * (baseSpeed - finSpeed) + finSpeed;
                if (double.IsNaN(s.speed))
                {
                    DLog.Log($"speed is Nan! {s.rd} {s.wayPointFinDist}");
                    s.speed = 0;
                }
                // Turning is scaled down in step with speed so the path does not wobble while
                // slowing.
                s.turnFactor = s.speed / baseSpeed;
            }

            Console.WriteLine("start tracking...");
            var xviz = UI.GetPainter("debug-move");
            double lastDth = 0;
            double lastEnter = 0;
            var firstTurning = true;
            var firstTurnStreak = 0;
            ClumsyCore.Interfaces.Location pos = default;
            var ending = false;
            var deferedActionEnd = new List<Action>();
            // Caps how fast the speed factor damp may recover, see its use below; reset to 1 at
            // each segment start.
            var revertingPower = 1.0;
            for (var lrIndex = 0; lrIndex < NSegs; lrIndex++)
            {
                {
                    // Start actions run once, when the segment is entered.
                    actionStart[lrIndex]?.Invoke();
                    float srcX = (float)pointsXY[lrIndex    ].x;
                    float srcY = (float)pointsXY[lrIndex    ].y;
                    float dstX = (float)pointsXY[lrIndex + 1].x;
                    float dstY = (float)pointsXY[lrIndex + 1].y;

                    revertingPower = 1;
                    Console.WriteLine($"> Go segment {srcX},{srcY} -> {dstX},{dstY}");

                    while (true)
                    {
                        float x0 = srcX;
                        float y0 = srcY;
                        float x1 = dstX;
                        float y1 = dstY;

                        float dx = x1 - x0;
                        float dy = y1 - y0;

                        float vDen = dx * dx + dy * dy;
                        float vDen2 = (float)Math.Sqrt(vDen);
                        // Constant term of the implicit line through the two endpoints. Dividing
                        // by the segment length below makes bias the signed perpendicular
                        // distance from the line.
                        float vNum2 = x0 * (y0 - y1) - y0 * (x0 - x1);
                        // Project pos on eqn(line1)
                        if (vDen2 == 0) throw new Exception("Go LR Tracking d=0?");
                        float dx0 = dx / vDen2;
                        float dy0 = dy / vDen2;
                        pos = DetourInterface.getCartLocation();
                        var dir = pos.th;
                        if (isReverse)
                            dir += 180;

                        float locX = (float)pos.x;
                        float locY = (float)pos.y;
                        bias = (dy * locX - dx * locY + vNum2) / vDen2;
                        // Fraction along the segment of the current position's projection: 0 at
                        // src, 1 at dst.
                        float wPercent = ((locX - x0) * dx + (locY - y0) * dy) / vDen;
                        float xClosest = x0 + wPercent * dx;
                        float yClosest = y0 + wPercent * dy;

                        var state = new TrackState();
                        // Along-track distance still to go; negative once the cart has passed dst.
                        state.rd = (float)((dstX - xClosest) * dx0 + (dstY - yClosest) * dy0);
                        state.speed = baseSpeed;
                        state.turnFactor = 1;
                        state.wayPointFinDist = wayPointFinSpeedFactor * Math.Pow(state.speed, wayPointFinSpeedPow) + wayPointFinBase;

                        // Inside the slow-down zone of this segment's end point.
                        if (state.rd < state.wayPointFinDist)
                        {
                            bool lastSegment;
                            var finished = false;
                            lock (this)
                            {
                                // Judged under the lock because AddPoint may append segments
                                // meanwhile, turning this into a pass-through point.
                                lastSegment = lrIndex >= NSegs - 1;
                                if (lastSegment)
                                {
                                    SlowDown(ref state);
                                    if (state.rd < trackFinDist)
                                    {
                                        ended = true;
                                        finished = true;
                                    }
                                }
                            }

                            if (lastSegment)
                            {
                                if (finished)
                                {
                                    // Sets ending so every deferred end action fires before this
                                    // segment's own end action runs.
                                    G.lrDriver.MoveCart((int)finSpeed, (int)finSpeed);
                                    Console.WriteLine($"End, write speed:{finSpeed}");
                                    ending = true;
                                    foreach (var action in deferedActionEnd.ToArray())
                                    {
                                        action();
                                    }
                                    actionEnd[lrIndex]?.Invoke();
                                    yield break;
                                }
                            }
                            else
                            {
                                // Type 2 always stops; type 1 is checked below.
                                var finalDrop = trackType[lrIndex] != 2;
                                var trackTp = trackType[lrIndex];
                                if (trackTp == 1)
                                {
                                    var nx = pointsXY[lrIndex + 2].x;
                                    var ny = pointsXY[lrIndex + 2].y;
                                    var ndx = nx - dstX;
                                    var ndy = ny - dstY;
                                    var dstLen = Math.Sqrt(ndx * ndx + ndy * ndy);
                                    ndx /= dstLen;
                                    ndy /= dstLen;
                                    // 0.1 is the cosine of about 84 degrees: a sharper bend than
                                    // that makes the cart stop at this point.
                                    if (ndx * dx0 + ndy * dy0 < 0.1)
                                    {
                                        finalDrop = false;
                                    }
                                }

                                if (finalDrop)
                                {
                                    var seg1 = lrIndex;
                                    var minD = float.MaxValue;
                                    var nt = DateTime.Now;
                                    Action endAction = null;
                                    // Defers the end action of a segment passed without stopping.
                                    // It runs once the cart moves 200 away from the closest
                                    // approach to dst, once a second has passed since setup, or
                                    // when tracking ends.
                                    endAction = () =>
                                    {
                                        var curDst = LessMath.dist(dstX, dstY, pos.x, pos.y);
                                        if (curDst < minD)
                                            minD = (float) curDst;

                                        if (curDst > minD + 200 || nt.AddMilliseconds(1000) < DateTime.Now || ending)
                                        {
                                            Console.WriteLine($"Invoke end action for segment {srcX},{srcY} -> {dstX},{dstY}");
                                            actionEnd[seg1]?.Invoke();
                                            deferedActionEnd.Remove(endAction);
                                        }
                                    };
                                    deferedActionEnd.Add(endAction);
                                    Console.WriteLine($"switch to next point");
                                    // Leaves for the next segment at full speed; firstTurning
                                    // stays false, so no in-place turn follows.
                                    break;
                                }

                                SlowDown(ref state);
                                if (state.rd < trackFinDist)
                                {
                                    actionEnd[lrIndex]?.Invoke();
                                    Hedingben.ToastText("turn point reached, goto next point", "LR-tracking");
                                    // Makes the next segment start with an in-place turn, because
                                    // damp is 0 while firstTurning holds.
                                    firstTurning = true;
                                    break;
                                }
                            }
                        }

                        // Deferred actions are checked every step; the copy is needed because each
                        // one removes itself from the list when it fires.
                        foreach (var action in deferedActionEnd.ToArray())
                        {
                            action();
                        }

                        // 正余弦
                        double cosTheta = Math.Cos(dir / 180 * Math.PI);
                        double sinTheta = Math.Sin(dir / 180 * Math.PI);
                        // Heading expected after the smoothed turn, used to extrapolate the
                        // position.
                        double cosThetaFuture = Math.Cos((dir + thscale * lastDth) / 180 * Math.PI);
                        double sinThetaFuture = Math.Sin((dir + thscale * lastDth) / 180 * Math.PI);
                        // Predict
                        float predX = (float)(pos.x + predict * lastEnter * cosThetaFuture);
                        float predY = (float)(pos.y + predict * lastEnter * sinThetaFuture);

                        // Track
                        var LA = lookAhead;
                        // The look-ahead distance is scaled by gaussmf of the cross-track bias.
                        LA = (float)LessMath.gaussmf(bias, lineSnappingDist, 0) *
                             LA;
                        // Grows the look-ahead as the end point nears: at rd 0 with stoppingLAFac
                        // 1 it doubles.
                        LA = (float)(LA * (1 + Math.Max(0, state.wayPointFinDist - state.rd) / state.wayPointFinDist * stoppingLAFac));

                        // Target point: the predicted position projected onto the line, then moved
                        // LA along the segment direction.
                        wPercent = ((predX - x0) * dx + (predY - y0) * dy) / vDen;
                        var xClo = x0 + wPercent * dx;
                        var yClo = y0 + wPercent * dy;
                        float vDisplayX = (float)(xClo + dx0 * LA);
                        float vDisplayY = (float)(yClo + dy0 * LA);

                        bool useful = false;
                        if (avoidance != null)
                        {
                            (vDisplayX, vDisplayY, state.speed, useful) = avoidance.Dodge(srcX, srcY, pos, dstX, dstY, vDisplayX,
                            vDisplayY, state.speed);
                        }

                        // When avoidance acts, forward speed is dropped and the cart only turns,
                        // at 0.7 of the turn gain.
                        if (useful)
                        {
                            state.speed = 0;
                            state.turnFactor = 0.7f;
                        }

                        double detourDth, curDir, angleTh;
                        detourDth = Math.Atan2(vDisplayY - predY, vDisplayX - predX) / Math.PI * 180;
                        curDir = dir;
                        angleTh = curDir - detourDth;
                        // Wraps the angle to the target into -180..180.
                        angleTh -= Math.Round(angleTh / 360) * 360;
                        // Needs RotNStreak + 1 consecutive in-tolerance steps before forward
                        // motion may begin.
                        if (Math.Abs(angleTh) < firstThAccuracy && firstTurning)
                        {
                            firstTurnStreak++;
                            if (firstTurnStreak > RotNStreak)
                            {
                                firstTurning = false;
                                Hedingben.ToastText("First Turn Done.", "LR-tracking");
                                actionDoneTurn?.Invoke();
                            }
                        }
                        else
                        {
                            firstTurnStreak = 0;
                        }

                        // Integrates the bias per step interval, weighted by gaussmf of bias and
                        // of angle error, then clamps it to plus or minus integrateSaturation.
                        integrateVal +=
                            (float) (bias / 1000 * Configuration.conf.DriveTaskInterval *
                                     LessMath.gaussmf(bias, integrateBiasSig) *
                                     LessMath.gaussmf(angleTh, integrateAngSig));
                        if (Math.Abs(integrateVal) > integrateSaturation)
                            integrateVal = integrateSaturation * Math.Sign(integrateVal);
                        // 控制角度
                        angleTh = angleTh - nffac * lastDth;
                        var rawDth = angleTh;
                        // While firstTurning, damp is 0 and the cart turns in place; otherwise
                        // speed is scaled by gaussmf of the heading error.
                        var damp = firstTurning ? 0.0 : LessMath.gaussmf(angleTh, speedDegThres);
                        // Damp may grow by at most 0.02 per step, so after a first turn it takes
                        // 50 steps to reach full speed; it may drop at once.
                        damp = Math.Min(damp, 0.02 + revertingPower);
                        revertingPower = damp;
                        state.speed = damp * state.speed;
                        // 稳速
                        var dAcc = state.speed > enterSpeed ? thresAcc : thresDeAcc;
                        enterSpeed = enterSpeed - Math.Sign(enterSpeed - state.speed) * Math.Min(dAcc, Math.Abs(enterSpeed - state.speed));
                        state.speed = enterSpeed;
                        // The sign is applied after rate limiting, so enterSpeed stays a
                        // magnitude.
                        if (isReverse)
                            state.speed = -state.speed;
                        var turn = (angleTh + integrateVal * integrateDthFac * (isReverse ? -1 : 1)) * dthfac * state.turnFactor;
                        // Math.Sign throws ArithmeticException on NaN; the inputs are logged
                        // before rethrowing.
                        try
                        {
                            enterRot = enterRot - Math.Sign(enterRot - turn) * Math.Min(thresWAcc, Math.Abs(enterRot - turn));
                        }
                        catch (Exception e)
                        {
                            DLog.Log($"turn:{turn},integrateVal:{integrateVal},b:{bias},x:{pos.x},y:{pos.y}th:{pos.th} ex:{e.FormatEx()}");
                            throw;
                        }

                        turn = enterRot;
                        //角速度限幅
                        if (Math.Abs(turn) > maxWSpeed) turn = Math.Sign(turn) * maxWSpeed;
                        // Each wheel is clamped on its own, so at the limit the ratio between turn
                        // and speed is not kept.
                        var cmdL = state.speed + turn;
                        //左轮限幅
                        if (Math.Abs(cmdL) > maxSpeed) cmdL = Math.Sign(cmdL) * maxSpeed;
                        var cmdR = state.speed - turn;
                        //右轮
                        if (Math.Abs(cmdR) > maxSpeed) cmdR = Math.Sign(cmdR) * maxSpeed;
                        G.lrDriver.MoveCart((float)cmdL, (float)cmdR);
                        // Redraws the debug view: white from predicted position to target, red for
                        // the segment, green-yellow for the 1000-long heading ray.
                        xviz.Clear();

                        xviz.Add(new ClumsyCore.DTools.Painter.Line()
                        {
                            color = System.Drawing.Color.White,
                            endArrow = true,
                            xy = new []{new float2() { x = predX, y = predY },new float2() { x = vDisplayX, y = vDisplayY }},
                        });
                        xviz.Add(new ClumsyCore.DTools.Painter.Line()
                        {
                            color = System.Drawing.Color.Red,
                            endArrow = true,
                            xy = new[] { new float2() { x = srcX, y = srcY }, new float2() { x = dstX, y = dstY } },
                        });
                        xviz.Add(new ClumsyCore.DTools.Painter.Line()
                        {
                            color = System.Drawing.Color.GreenYellow,
                            endArrow = true,
                            xy = new[] { new float2() { x = locX, y = locY }, new float2() { x = (float)(locX + cosTheta * 1000), y = (float)(locY + sinTheta * 1000) } },
                        });

                        if (debugPrint)
                            Console.WriteLine(
                                $"l{cmdL:0.00},r{cmdR:0.00},v{state.speed:0.00}({lastEnter:0.00}), " +
                                $"t{turn:0.00}, dth{rawDth:0.00}({lastDth:0.00}), f:{damp:0.00}, bias:{bias:0.0}-la:{LA:0.0}, rd:{state.rd:0.0}");

                        // Moving averages of heading error and speed used for damping and
                        // prediction on the next step.
                        lastDth = rawDth * 0.05 + 0.95 * lastDth;
                        lastEnter = enterSpeed * 0.030 + 0.970 * lastEnter;
                        yield return true;
                    }
                }
            }
        }

        /// <summary>
        /// Set by Track when the last point is reached; afterwards AddPoint refuses new points.
        /// </summary>
        private bool ended = false;
        /// <summary>
        /// Signed perpendicular distance from the current segment, updated every Track step.
        /// </summary>
        public float bias = 0;
        /// <summary>
        /// Rate-limited forward speed and turn command, kept between steps and calls.
        /// </summary>
        public double enterSpeed;
        public double enterRot;
    }
}
