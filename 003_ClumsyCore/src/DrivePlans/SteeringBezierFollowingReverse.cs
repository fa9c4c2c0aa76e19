/*
 * Drives a cart backward along a BezierPath as an iterator, mirroring the forward follower. It
 * plans with the rear-facing heading l.th + 180 and with the wheel offset negated. Each pass
 * predicts a pose along the current steering arc, projects it onto the extended path, aims la
 * ahead along the tangent, and sends a negated speed with the steering command. Arrival is judged
 * from rd, which is forced large while the rear heading is more than 20° off the path tangent.
 * With slowdown on, arrival holds the cart still for stopWait ms and averages remaining distance
 * over rdWait ms into rd before yielding false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using Configuration = ClumsyCore.Configuration;

using System.Drawing;
using ClumsyCore.Interfaces.Drivers;

namespace ClumsyCore.DrivePlans {
    public class SteeringBezierFollowingReverse
    {
        public bool debugPrint = true;
        /// <summary>
        /// Reverse driving starts at 70% of the configured basic speed.
        /// </summary>
        public double basespeed = Configuration.conf.basicSpeed * 0.7f;
        public double integrateBiasSig = 50, integrateAngThSig = 5, integrateSaturation = 100;
        public double angleThres = 90;
        public double lookAhead = 150;
        public double lookAheadPow = 1;
        public double wheel_offset = Configuration.conf.wheel_offset;
        public double integrateVal;
        public double forkLength = 500;
        public double thDiffPow = 1;
        public double thDiffScale = 1;
        public double integrateSteeringFac;
        public double angSigma = 20, slowdownd = 1000, slowdownFac = 0.5;
        /// <summary>
        /// Durations in milliseconds of the two hold phases after arrival.
        /// </summary>
        public int stopWait = 250, rdWait = 250;
        public double dthScale = 1;
        public double dthPow = 1;
        public double directionFac = 1.00;
        public double thresAcc = 9999d; public double thresDeAcc = -1;
        /// <summary>
        /// Public so the caller can read the last remaining distance; after arrival it holds the
        /// averaged final value.
        /// </summary>
        public double rd = 9999;
        /// <summary>
        /// reqAheadDist = refAheadBase + |refAheadScale · curDist|, for example 700 + 0.3 · 1000 =
        /// 1000.
        /// </summary>
        public double refAheadBase = 700; public double refAheadScale = 0.3;
        public bool slowdown = true;
        /// <summary>
        /// When the predicted lateral offset exceeds laBiasThres, la is faded by a gaussmf of the
        /// excess, with width laBiasSig.
        /// </summary>
        public double laBiasThres = 10000;
        public double laBiasSig = 200;
        public double turnSlowSigma = 60, turnSlowWeight = 0.7;

        public BezierPath path;
        public double lastDth;

        public SteeringBezierFollowingReverse() { }
        /// <summary>
        /// Inside lookAheadDamperDist, la is multiplied by damper/|rd|; for example, damper 500 and
        /// rd 250 double it. A value of 0 disables this.
        /// </summary>
        public double lookAheadDamperDist = 0, lookAheadFactor = 0;
        public double eigenLength;
        public double finSpeed = 0; public double finDist = 0;
        /// <summary>
        /// lastBias records each tick's bias, for reading after a step.
        /// </summary>
        public double dthBias = 0; public double lastBias;
        public double laCurveRadiusSig = 0;

        /// <summary>
        /// Throws on an empty path. Yields true while running and false on arrival.
        /// </summary>
        public IEnumerable<bool> ReverseFollow() {
            if (path == null || path.segments.Count == 0) throw new Exception("SteeringBezierFollowingReverse: path not built");
            double wheelbase = SteeringHelper.ResolveWheelbase(eigenLength);
            Painter painter = UI.GetPainter("debug_wlk");
            Stopwatch sw = new Stopwatch(); sw.Start();
            int iter = 0; int tics = 0;
            if (debugPrint) Console.WriteLine($"Start reverse bezier following, speed:{basespeed}, fin(SV)=({finDist},{finSpeed}/t, slowdown?{slowdown}@{slowdownd})");
            while (true) {
                tics++;
                Location l = DetourInterface.getCartLocation();
                var stat = G.swDriver.GetStat();
                // Unlike the forward follower, nth is not negated, and the command is sent without
                // negation.
                double nth = stat.angle - dthBias;

                path.NearestPoint(l.x, l.y, out int segInd, out double u, out double px, out double py, out double bias, out double _);

                double kappaFf = 0; double curS, ext_th;
                // ext_th is the extended-path tangent at the cart; rd is the remaining distance.
                path.ProjectToExtendedPath(l.x, l.y, out curS, out _, out _, out ext_th, out _, out rd);
                if (curS > 0 && curS < path.TotalLength) {
                    var seg = path.segments[segInd];
                    kappaFf = BezierPath.EvaluateCurvature(ref seg, u);
                }
                double myth = l.th + 180;
                double zth = myth - ext_th;
                zth -= Math.Round(zth / 360) * 360;
                // While the cart is misaligned, rd = 99999 keeps both arrival and slowdown from
                // triggering.
                if (Math.Abs(zth) > 20) {
                    rd = 99999;
                }

                double speed = basespeed;

                // arrival diagnostic on the very first tick: the start pose already satisfies finDist
                if (tics == 1 && rd <= finDist) {
                    Console.WriteLine($"RB: ARRIVED ON FIRST TICK, cart never moved - start pose already meets finDist. rd={rd:0.0}{(rd < 0 ? $" ({-rd:0.0}mm PAST the path end)" : "")}, finDist={finDist:0.0}, bias={bias:0.0}, pos=({l.x:0},{l.y:0},th{l.th:0.0}), pathLen={path.TotalLength:0.0}");
                }

                // Without slowdown, the iterator reports arrival as soon as rd reaches finDist,
                // even on the first tick.
                if (rd <= finDist && !slowdown) yield return false;
                // With slowdown, arrival cannot trigger during the first 10 ticks.
                if (rd <= finDist && tics > 10 && slowdown) {//arrival
                    // The hold steering is dthBias truncated to an integer.
                    int mm = (int)dthBias;
                    G.swDriver.MoveCart(0, mm);
                    DateTime dt = DateTime.Now;
                    while ((DateTime.Now - dt).TotalMilliseconds < stopWait) {
                        G.swDriver.MoveCart(0, mm);
                        rd = path.RemainDistance(l.x, l.y);
                        yield return true;
                    }
                    dt = DateTime.Now;
                    double mrd = 0; double md = 0;
                    while ((DateTime.Now - dt).TotalMilliseconds < rdWait) {
                        G.swDriver.MoveCart(0, mm);
                        l = DetourInterface.getCartLocation();
                        mrd += path.RemainDistance(l.x, l.y);
                        md++; yield return true;
                    }
                    // The mean of the samples taken over rdWait; with no samples, the previous rd
                    // is kept.
                    rd = md > 0 ? mrd / md : rd;
                    Console.WriteLine($"final distance={rd}, target:{finDist}");
                    yield return false;
                }

                bool onFinalStop = false;
                double aThres = thresAcc;
                if (rd < slowdownd && slowdown) {
                    //velocity
                    speed = Math.Pow(Math.Max(0, rd) / slowdownd, slowdownFac) * (speed - finSpeed) + finSpeed;
                    onFinalStop = true;
                    if (thresDeAcc > 0) aThres = thresDeAcc;
                }
                var reverseWheelOffset = -wheel_offset;
                // Converts wheel velocity to chassis advance: cos(nth) with no offset, otherwise
                // the offset-aware helper with the negated offset.
                double curDist = wheel_offset == 0
                    ? Math.Cos(nth / 180 * Math.PI) * stat.velocity
                    : SteeringHelper.CartDistanceFromSteeringWheelDistance(nth, wheelbase, stat.velocity, reverseWheelOffset);
                double reqAheadDist = refAheadBase + Math.Abs(refAheadScale * curDist);
                SteeringHelper.AdvanceArcFromSteering(l.x, l.y, myth, nth, wheelbase, reqAheadDist,
                    reverseWheelOffset, out _, out double nx, out double ny, out double nHeading);

                path.ProjectToExtendedPath(nx, ny, out double prS, out double pr_px, out double pr_py, out double pr_th, out double prBias, out _);

                double kappaLookAhead = 0;

                if (prS > 0 && prS < path.TotalLength) {
                    path.NearestPoint(pr_px, pr_py, out int prSeg, out double prU, out _, out _, out double _, out _);
                    var seg2 = path.segments[prSeg];
                    kappaLookAhead = BezierPath.EvaluateCurvature(ref seg2, prU);
                }
                double la = lookAhead + Math.Pow(Math.Abs(stat.velocity), lookAheadPow) * lookAheadFactor;

                if (laCurveRadiusSig > 0 && Math.Abs(kappaLookAhead) > 1e-09) { double lac = 1 / Math.Abs(kappaLookAhead); la *= 1 - LessMath.gaussmf(lac, laCurveRadiusSig); }

                if (Math.Abs(prBias) > laBiasThres) la = LessMath.gaussmf(Math.Abs(prBias) - laBiasThres, laBiasSig) * la;
                if (Math.Abs(rd) < lookAheadDamperDist && slowdown) la *= Math.Abs(lookAheadDamperDist / (Math.Abs(rd) + 0.001));

                // For iterations 0 to 3, a huge la makes the target bearing follow the path
                // tangent.
                if (iter <= 3) la = 999999;
                double theta = pr_th;
                double gtx = pr_px + Math.Cos(theta / 180 * Math.PI) * la;
                double gty = pr_py + Math.Sin(theta / 180 * Math.PI) * la;

                double tu = Math.Atan2(gty - ny, gtx - nx) / Math.PI * 180;
                double trueAngle = myth - tu;
                trueAngle -= Math.Round(trueAngle / 360) * 360;
                double dirFix = nHeading - pr_th;
                dirFix = dirFix - Math.Round(dirFix / 360) * 360;
                dirFix *= directionFac;
                trueAngle += dirFix;

                // The curvature feed-forward uses the cart's point curvature and the negated
                // offset.
                var kffSigned = SteeringHelper.SteeringFromCurvature(kappaFf, wheelbase, reverseWheelOffset);
                trueAngle += kffSigned;

                // dth keeps the clamped angle, before unwrapping, for the debug print.
                if (Math.Abs(trueAngle) > angleThres) trueAngle = Math.Sign(trueAngle) * angleThres; //nice limiter
                double dth = trueAngle;
                trueAngle -= Math.Round((trueAngle - lastDth) / 360) * 360;
                // Scaling here is applied inside the power, (|x|·dthScale)^dthPow, whereas the
                // forward follower uses |x|^dthPow · dthScale.
                trueAngle = Math.Sign(trueAngle) * Math.Pow(Math.Abs(trueAngle) * dthScale, dthPow);
                //dth diff saturation recover
                trueAngle = nth + Math.Sign(trueAngle - nth) * Math.Pow(Math.Abs(trueAngle - nth), thDiffPow) * thDiffScale;
                //path distance error integrator
                integrateVal += (bias / 1000) * Configuration.conf.DriveTaskInterval * LessMath.gaussmf(bias, integrateBiasSig) * LessMath.gaussmf(zth, integrateAngThSig); //[m/s]
                if (Math.Abs(integrateVal) > integrateSaturation) integrateVal = integrateSaturation * Math.Sign(integrateVal);

                trueAngle += integrateVal * integrateSteeringFac; //I component
                
                // Reverse has no rotAcc step limit; only this clamp bounds the final command.
                if (Math.Abs(trueAngle) > angleThres) trueAngle = Math.Sign(trueAngle) * angleThres; //nice limiter

                double cFac = LessMath.gaussmf(trueAngle, turnSlowSigma) * turnSlowWeight + 1 - turnSlowWeight;
                double ggF = LessMath.gaussmf(nth - trueAngle, angSigma);
                speed = speed * cFac * ggF;
                // vThres is the negated velocity, so the speed ramp works on positive values; the
                // command sent is negated again.
                var vThres = -stat.velocity; var speed2 = vThres - Math.Sign(vThres - speed) * Math.Min(aThres, Math.Abs(vThres - speed));

                G.swDriver.MoveCart(-speed2, trueAngle + dthBias);
                if (debugPrint) Console.WriteLine($"RB: angle:{dth:0.0}/cmd:{trueAngle:0.0}/actual:{nth:0.0}, " +
                $"s(vr={vThres:0.0}->{speed2:0.0},obj={speed:0.0},fin?{onFinalStop},{cFac:0.00}x{ggF:0.00}), " +
                    $"rd={rd:0}, b:{bias:0.0}, dirFix:{dirFix:0.0}, kff:{kffSigned:0.0}, kref:{kappaLookAhead:0.0000}, la:{la:0.0}, i={integrateVal:0.0}, wheel_offset:{wheel_offset:0.0}");

                lastBias = bias;

                painter.Clear(); path.SamplePath(60, out double[] iix, out double[] iiy); for (int i = 0; i < iix.Length - 1; i++) painter.DrawLine(Color.Red, (float)iix[i], (float)iiy[i], (float)iix[i + 1], (float)iiy[i + 1]);
                painter.DrawLine(Color.Yellow, (float)l.x, (float)l.y, (float)px, (float)py);
                SteeringHelper.DrawPredictionArcFromSteering(painter, Color.Aqua, l.x, l.y, myth, nth, wheelbase, reqAheadDist, reverseWheelOffset, 8);
                SteeringHelper.DrawHeadingArrow(painter, Color.Orange, nx, ny, nHeading, 500, 2);
                painter.DrawLine(Color.Cyan, (float)nx, (float)ny, (float)pr_px, (float)pr_py);
                painter.DrawLine(Color.White, (float)nx, (float)ny, (float)gtx, (float)gty);
                painter.DrawDot(Color.Wheat, (float)gtx, (float)gty, 1f);
                // Stored unfiltered, unlike the forward follower's 3% blend.
                lastDth = trueAngle;
                iter++;
                yield return true;
            }
        }
    }
}
