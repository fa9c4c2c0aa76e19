/*
 * Drives a cart forward along a BezierPath as an iterator, one steering and speed command per
 * step. Each pass reads the cart pose and steering state and predicts where the cart will be along
 * its current steering arc. It projects that prediction onto the extended path and aims at a goal
 * point la ahead along the path tangent, which avoidance may move. The steering angle sums a
 * pursuit angle toward that goal, a heading correction, a curvature feed-forward and an optional
 * lateral-bias integral, then it is rate-limited and clamped before G.swDriver.MoveCart. lastDth,
 * integrateVal and lastTime carry state between steps and between separate Follow runs, and each
 * step publishes a telemetry tuple.
 */
using System;
using System.Collections.Generic;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Interfaces.Drivers;
using ClumsyCore.Utilities;
using Configuration = ClumsyCore.Configuration;

using System.Drawing;

namespace ClumsyCore.DrivePlans {
    public class SteeringBezierFollowing
    {
        public bool debugPrint = true;
        /// <summary>
        /// Starting speed for every tick, before the slowdown, turn and steering-error factors
        /// scale it; it is read from configuration once, when the instance is built.
        /// </summary>
        public double basespeed = Configuration.conf.basicSpeed;

        /// <summary>
        /// Look-ahead length la = lookAhead + |velocity|^lookAheadPow · lookAheadFactor; with the
        /// defaults, a velocity of 1000 gives 750 + 200 = 950.
        /// </summary>
        public double lookAhead = 750;
        public double lookAheadFactor = 0.2d;
        public double lookAheadPow = 1d;
        /// <summary>
        /// Lateral wheel offset passed to SteeringHelper; a nonzero value with a zero or non-finite
        /// wheelbase makes those helpers throw.
        /// </summary>
        public double wheel_offset = Configuration.conf.wheel_offset;
        // Arc-based curvature FF: window length (mm) along the path over which
        // curvature is estimated numerically. 0 = fall back to point curvature BezierPath.EvaluateCurvature.
        public double curvatureWindow = Configuration.conf.steeringForwardCurvatureWindow;
        /// <summary>
        /// Prediction distance is theAheadDist = refAheadBase + refAheadScale · velocity, for
        /// example 300 + 0.1 · 1000 = 400; velocity is signed here, not absolute.
        /// </summary>
        public double refAheadScale = 0.1;
        public double refAheadBase = 300d;
        public double headLength = 200;
        /// <summary>
        /// Absolute clamp in degrees, applied to the steering angle several times during one tick.
        /// </summary>
        public double angleThres = 90;

        public bool slowdown = true;

        /// <summary>
        /// Inside slowdownd of the end, speed is scaled by (rd/slowdownd)^slowdownFac and floored
        /// at finSpeed; at rd = 375 that is 0.25^0.5 = 0.5, so half speed.
        /// </summary>
        public double slowdownd = 1500;
        public double slowdownFac = 0.5;

        /// <summary>
        /// Width of the gaussmf that shrinks la as remain_d grows.
        /// </summary>
        public double laDistDecay = 2000d;
        /// <summary>
        /// Arrival threshold on rd, the remaining distance returned by ProjectToExtendedPath.
        /// </summary>
        public double findist = 20;
        /// <summary>
        /// Largest step in degrees allowed between the measured steering nth and the new command in
        /// one tick.
        /// </summary>
        public float rotAcc = 45f;
        /// <summary>
        /// Largest change of the speed command per tick; thresDeAcc replaces it inside the slowdown
        /// zone, but only when it is positive.
        /// </summary>
        public double thresAcc = 9999d;
        public double thresDeAcc = -1;
        /// <summary>
        /// Width of the speed reduction applied when the command differs from the measured
        /// steering.
        /// </summary>
        public double angSigma = 20;

        public double dthScale = 1;
        public double dthPow = 1;
        public double directionFac = 1.00;

        public double thDiffPow = 1;
        public double thDiffScale = 1;
        /// <summary>
        /// At 0 the integral adds nothing to steering, although integrateVal still accumulates.
        /// </summary>
        public double integrateSteeringFac = 0;
        /// <summary>
        /// cFac = gaussmf · turnSlowWeight + 1 − turnSlowWeight; with weight 0.7, a gaussmf of 0
        /// still leaves 30% of the speed.
        /// </summary>
        public double turnSlowSigma = 60, turnSlowWeight = 0.7;

        public double integrateBiasSig = 50, integrateAngThSig = 5, integrateSaturation = 100;
        public BezierPath path;

        /// <summary>
        /// Fallback wheelbase for ResolveWheelbase; a positive configured steeringWheelbase
        /// overrides it.
        /// </summary>
        public double eigenLength;
        public double finSpeed = 0d; //direct speed at last
        /// <summary>
        /// Persists across Follow calls and is clamped to ±integrateSaturation.
        /// </summary>
        public double integrateVal = 0d;

        /// <summary>
        /// Stamped at the start of every tick, so the next Follow call can decay lastDth by the
        /// time that has passed.
        /// </summary>
        public DateTime lastTime = DateTime.MinValue;
        public double laCurveRadiusSig = 0;
        /// <summary>
        /// dthBias is the steering zero offset: it is removed from the measured angle and added
        /// back onto the command.
        /// </summary>
        public double dthBias; public double lastDth;

        /// <summary>Live per-tick telemetry tuple: (DateTime-ticks, x, y, th, curS, predictedS, bias,
        /// predictedLateral, remainDistance, predictedHeading, targetHeading, dirFix, turnFac, kffSigned,
        /// kappaFf, kappaFfRaw, curvatureWindow, kappaLookAhead, lookAheadDistance, refAheadDist, wheelbase,
        /// wheelOffset, lookAhead, lookAheadFactor, lookAheadPow, refAheadBase, refAheadScale, directionFac,
        /// dthScale, dthPow, finalSteeringCommand, speedCommand).  Consumers should treat it as object.</summary>
        static volatile object latestTelemetry;
        /// <summary>
        /// Last tuple written by any instance, replaced whole on each tick through the volatile
        /// field.
        /// </summary>
        public static object LatestTelemetry => latestTelemetry;


        /// <summary>
        /// Throws if the path has no segments. Yields true while driving or blocked and false on
        /// arrival.
        /// </summary>
        public IEnumerable<bool> Follow(TrajectoryReplanningObstacleAvoidance avoidance = null) {
            if (path == null || path.segments.Count == 0) throw new Exception("SteeringBezierFollowing: path not built");
            double wheelbase = SteeringHelper.ResolveWheelbase(eigenLength);
            Painter painter = UI.GetPainter("debug_wlk");
            // After 1 s idle, e^-1 ≈ 37% of lastDth remains; with lastTime at MinValue the factor
            // underflows to 0.
            lastDth = Math.Exp(-(DateTime.Now - lastTime).TotalSeconds) * lastDth;

            int tics = 0;
            while (true) {
                tics++;
                lastTime = DateTime.Now;

                Location l = DetourInterface.getCartLocation();

                // Supplies the segment index, the parameter u, the nearest point for drawing, and
                // the signed bias used by the integrator.
                path.NearestPoint(l.x, l.y, out int segInd, out double u, out double px, out double py, out double bias, out double _);

                // point curvature at the nearest path point while the cart is on the path
                double kappaFf = 0d;
                double curS;
                // curS is the arc distance on the extended path and rd is the remaining distance,
                // which is negative past the end.
                path.ProjectToExtendedPath(l.x, l.y, out curS, out _, out _, out _, out _, out double rd);
                // Point curvature is taken only strictly inside the path; beyond either end the
                // feed-forward stays 0 unless the window estimate below replaces it.
                if (curS > 0 && curS < path.TotalLength) {
                    var seg = path.segments[segInd];
                    kappaFf = BezierPath.EvaluateCurvature(ref seg, u);
                }
                double kappaFfRawRef = kappaFf;
                // Example: a 400 mm window whose eight sub-steps add up to a 10° turn gives
                // 10·π/180/400 ≈ 0.000436 per mm.
                if (curvatureWindow > 0 && !double.IsInfinity(curvatureWindow)) {
                    // Window estimate of curvature centred on the cart's extended arc distance.
                    // Use 8 sub-steps over the full window and accumulate heading delta to avoid
                    // single-point ±wrap artifacts near path endpoints.
                    double sLo = curS - curvatureWindow / 2.0;
                    path.EvaluateAtExtendedDistance(sLo, out _, out _, out var headingHere);
                    double sumDth = 0;
                    for (int sample = 1; sample <= 8; sample++) {
                        path.EvaluateAtExtendedDistance(sLo + curvatureWindow * sample / 8.0, out _, out _, out double headingThere);
                        double nextDth = headingThere - headingHere;
                        while (nextDth > 180) nextDth -= 360;
                        while (nextDth < -180) nextDth += 360;
                        sumDth += nextDth;
                        headingHere = headingThere;
                    }
                    kappaFf = sumDth * Math.PI / 180.0 / curvatureWindow;
                }
                double speed = basespeed;

                // arrival diagnostic on the very first tick: the start pose already satisfies findist
                if (tics == 1 && rd < findist) {
                    Console.WriteLine($"BzS: ARRIVED ON FIRST TICK, cart never moved - start pose already meets findist. rd={rd:0.0}{(rd < 0 ? $" ({-rd:0.0}mm PAST the path end)" : "")}, findist={findist:0.0}, bias={bias:0.0}, pos=({l.x:0},{l.y:0},th{l.th:0.0}), pathLen={path.TotalLength:0.0}");
                }

                // Stops the cart only when slowdown is set; the false value tells the caller that
                // the cart has arrived.
                if (rd < findist) {
                    if (slowdown) G.swDriver.MoveCart(0, 0);
                    yield return false;
                }

                double aThres = thresAcc;
                if (slowdown && rd < slowdownd) {
                    speed = Math.Max(Math.Pow(Math.Max(0, rd) / slowdownd, slowdownFac) * speed, finSpeed); //for higher precision
                    if (thresDeAcc > 0) aThres = thresDeAcc;
                }

                SteeringDriver.SDStat stat = G.swDriver.GetStat();
                // Measured steering is turned into the controller's sign convention; the command
                // at MoveCart reverses this.
                double nth = -(stat.angle - dthBias);
                double theAheadDist = refAheadBase + refAheadScale * stat.velocity;
                // Predicts the chassis pose after the wheel rolls theAheadDist at the current
                // steering.
                SteeringHelper.AdvanceArcFromSteering(l.x, l.y, l.th, nth, wheelbase, theAheadDist, wheel_offset,
                    out _, out double nx, out double ny, out double nth_pr);
                // pnew_th is the path tangent at the projection of the predicted pose.
                path.ProjectToExtendedPath(nx, ny, out double pnewS, out double pnew_px, out double pnew_py, out double pnew_th, out double remain_d, out double _);

                double kappaLookAhead = 0;

                // Look-ahead curvature is only evaluated when the projection falls inside the
                // path.
                if (pnewS > 0 && pnewS < path.TotalLength) {
                    path.NearestPoint(pnew_px, pnew_py, out int j, out double uu, out _, out _, out _, out _);

                    var seg2 = path.segments[j];
                    kappaLookAhead = BezierPath.EvaluateCurvature(ref seg2, uu);
                }
                // Heading error wrapped to ±180; it is used only to gate the integrator.
                double dth = l.th - pnew_th;
                dth = dth - Math.Round(dth / 360) * 360;
                double la = lookAhead + Math.Pow(Math.Abs(stat.velocity), lookAheadPow) * lookAheadFactor;

                // la is multiplied by 1 − gaussmf(radius), where radius = 1/|κ|. This is skipped
                // when the width is 0 or the curvature is near zero.
                if (laCurveRadiusSig > 0 && Math.Abs(kappaLookAhead) > 1e-09) { double lac = 1 / Math.Abs(kappaLookAhead); la *= 1 - LessMath.gaussmf(lac, laCurveRadiusSig); }

                la = LessMath.gaussmf(remain_d, laDistDecay) * la;

                double adth = pnew_th; //tangent direction
                // The goal point lies la ahead along the path tangent at the projected point.
                double gtx = pnew_px + Math.Cos(adth / 180 * Math.PI) * la;
                double gty = pnew_py + Math.Sin(adth / 180 * Math.PI) * la;
                bool blocked = false;
                //avoidance
                if (avoidance != null) {
                    (float nextX, float nextY, double outSpeed, bool blocked) r =
                        avoidance.Dodge(
                            (float)pnew_px, (float)pnew_py, l,
                            (float)gtx, (float)gty, (float)gtx, (float)gty,
                            speed
                        );
                    gtx = r.nextX; gty = r.nextY;
                    speed = r.outSpeed;
                    blocked = r.blocked;
                }

                // When blocked, speed drops to 0 and the measured steering is held, yielding true
                // so the caller keeps stepping.
                if (blocked) {
                    G.swDriver.MoveCart(0, stat.angle);
                    yield return true;
                } else {
                    // tu is the bearing from the predicted pose to the goal. trueAngle is the
                    // predicted heading minus that bearing, wrapped to ±180.
                    double tu = Math.Atan2(gty - ny, gtx - nx) / Math.PI * 180;
                    double trueAngle = nth_pr - tu;
                    trueAngle -= Math.Round(trueAngle / 360) * 360;
                    // Heading mismatch between the predicted pose and the path tangent, weighted
                    // by directionFac.
                    double ff = nth_pr - pnew_th; ff -= Math.Round(ff / 360) * 360; var turnFac = ff * directionFac;
                    trueAngle += turnFac;
                    // look-ahead abs limit
                    if (Math.Abs(trueAngle) > angleThres) trueAngle = Math.Sign(trueAngle) * angleThres;
                    // Shifts by a multiple of 360 so the angle stays within 180 of lastDth.
                    trueAngle -= Math.Round((trueAngle - lastDth) / 360) * 360; //180 boundary;
                    // Sign-preserving power shaping; it leaves the angle unchanged when dthPow and
                    // dthScale are both 1.
                    trueAngle = Math.Sign(trueAngle) * Math.Pow(Math.Abs(trueAngle), dthPow) * dthScale;
                    var kffSigned = SteeringHelper.SteeringFromCurvature(kappaFf, wheelbase, wheel_offset);
                    trueAngle += kffSigned;

                    // Bias in mm becomes metres times the drive interval. The two gaussmf gates
                    // shrink the increment as bias or heading error grows.
                    integrateVal += (bias / 1000) * Configuration.conf.DriveTaskInterval * LessMath.gaussmf(bias, integrateBiasSig) * LessMath.gaussmf(dth, integrateAngThSig); //[m/s]
                    if (Math.Abs(integrateVal) > integrateSaturation) integrateVal = integrateSaturation * Math.Sign(integrateVal);
                    trueAngle += integrateVal * integrateSteeringFac; //[m/s]
                    var postFF = trueAngle;
                    //limiter 2 for final results.. but do not disturb FF
                    trueAngle = nth + Math.Sign(trueAngle - nth) * Math.Min(Math.Abs(nth - trueAngle), rotAcc);
                    if (Math.Abs(trueAngle) > angleThres) trueAngle = Math.Sign(trueAngle) * angleThres; //just in case..

                    double cFac = LessMath.gaussmf(trueAngle, turnSlowSigma) * turnSlowWeight + 1 - turnSlowWeight;

                    var ggF = LessMath.gaussmf(nth - trueAngle, angSigma);

                    speed = speed * cFac * ggF;
                    var vThres = stat.velocity;
                    // Moves from the measured velocity toward the target by at most aThres; v =
                    // 200, target 800, aThres 100 gives 300.
                    var speed2 = vThres - Math.Sign(vThres - speed) * Math.Min(aThres, Math.Abs(vThres - speed));
                    // Reshapes the offset from nth by thDiffPow and thDiffScale, then clamps
                    // again.
                    trueAngle = nth + Math.Sign(trueAngle - nth) * Math.Pow(Math.Abs(trueAngle - nth), thDiffPow) * thDiffScale;
                    if (Math.Abs(trueAngle) > angleThres) trueAngle = Math.Sign(trueAngle) * angleThres;

                    if (debugPrint) Console.WriteLine($"BzS: S(v={vThres:0.0}->{speed2:0.0},obj={speed:0.0}F{cFac:0.00}x{ggF:0.00}),{trueAngle:0.0}>{postFF:0.0}>{nth:0.0}, dirFix:{turnFac:0.0}, kff:{kappaFf:0.0000}->ff:{kffSigned:0.0}, la:{la:0.0}, bias:{bias:0.0}, rd:{rd:0.0}, i:{integrateVal:0.0}, wheel_offset:{wheel_offset:0.0}");

                    var computeTs = DateTime.Now;
                    // Published before MoveCart; the last two items are exactly the steering and
                    // speed sent.
                    latestTelemetry = (computeTs.Ticks,
                        l.x, l.y, l.th,
                        curS, pnewS, bias, remain_d, rd,
                        nth_pr, tu, ff, turnFac, kffSigned,
                        kappaFf, kappaFfRawRef, curvatureWindow, kappaLookAhead,
                        la, theAheadDist, wheelbase, wheel_offset, lookAhead,
                        lookAheadFactor, lookAheadPow, refAheadBase, refAheadScale,
                        directionFac, dthScale, dthPow,
                        -trueAngle + dthBias, speed2);
                    // The steering sign is negated and dthBias is added back, undoing the
                    // conversion made when nth was read.
                    G.swDriver.MoveCart(speed2, -trueAngle + dthBias);

                    //visualizing
                    painter.Clear();
                    path.SamplePath(60, out double[] iix, out double[] iiy); for (int i = 0; i < iix.Length - 1; i++) painter.DrawLine(Color.Red, (float)iix[i], (float)iiy[i], (float)iix[i + 1], (float)iiy[i + 1]);
                    painter.DrawLine(Color.Yellow, (float)l.x, (float)l.y, (float)px, (float)py);
                    SteeringHelper.DrawPredictionArcFromSteering(painter, Color.Aqua, l.x, l.y, l.th, nth, wheelbase, theAheadDist, wheel_offset, 8);
                    SteeringHelper.DrawHeadingArrow(painter, Color.Orange, nx, ny, nth_pr, 500, 2);
                    painter.DrawLine(Color.GreenYellow, (float)nx, (float)ny, (float)pnew_px, (float)pnew_py);
                    painter.DrawLine(Color.White, (float)nx, (float)ny, (float)gtx, (float)gty);
                    painter.DrawDot(Color.Wheat, (float)gtx, (float)gty, 3f);
                    // Low-pass memory of the command: each tick blends in 3% of the new angle.
                    lastDth = trueAngle * 0.03 + 0.97 * lastDth;
                    yield return true;
                }
            }
        }
    }
}
