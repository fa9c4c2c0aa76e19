/*
 * Drives a multi-axle cart along the straight segment from (srcX, srcY) to (dstX, dstY) as a
 * coroutine, with one control step each time the caller advances the enumerator. Each step reads
 * the cart pose and projects it onto the segment to get the lateral offset and the remaining
 * distance. It picks an aim point ahead of the projection, optionally lets the avoidance planner
 * replace the aim and speed, and chooses forward or reverse motion. It then turns the heading
 * errors into front and rear steering slopes, rate-limits the speed through the lastSpeed field,
 * sends the speed and heading command to the driver and redraws debug lines. The enumerator yields
 * false once the remaining distance drops below findist, and true otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors;
using ClumsyCore.Utilities;
using ClumsyCore.DTools;
using System.Drawing;
using Newtonsoft.Json;
using static ClumsyCore.DTools.Painter;
namespace ClumsyCore.DrivePlans
{
    /// <summary>
    /// basically conduct ackermann driving but reprojected to multi-axles.
    /// generate pseudo ackermann driver's commands in real time.
    /// </summary>
    public class MultiAckermannFollowing
    {
        public bool debugPrint = true;
        public double srcX, srcY, dstX, dstY;
        /// <summary>
        /// Arrival tolerance: once the distance left along the segment is below this, the cart is
        /// stopped if slowdown is set and false is yielded.
        /// </summary>
        public double findist = 20;
        public double basespeed = Configuration.conf.basicSpeed;
        public double lookAhead = 750;
        public double lookAheadFactor = 0.2;
        public double lookAheadPow = 1;
        public float radius = 1000;
        public double angleThres = 20;

        public bool slowdown = true;
        public double slowdownd = 1500;
        public double slowdownFac = 0.5;
        public double finSpeed = 0;

        public double laDistDecay = 2000;
        public double rotFac = 2; 
        public double thresAcc = 9999;
        /// <summary>
        /// Only used when positive and the cart is inside the slowdown zone, where it replaces
        /// thresAcc as the per-step speed change limit.
        /// </summary>
        public double thresDeAcc = -1; // no asymmetry 
        public double dthScale = 1;
        public double dthPow = 1;
        public double turnSlowSigma = 60;
        public double turnSlowWeight = 0.7;
        public double dthBias = 0;
        public DateTime lastTime = DateTime.MinValue;
        /// <summary>
        /// Kept between Follow runs, so a new run rate-limits from the speed the previous run left
        /// behind.
        /// </summary>
        public double lastSpeed = 0;
        public IEnumerable<bool> Follow(TrajectoryReplanningObstacleAvoidance avoidance = null)
        {
            var painter = UI.GetPainter("debug_move");
            var dx = dstX - srcX;
            var dy = dstY - srcY;
            var dd = dx * dx + dy * dy;
            var ddsqrt = Math.Sqrt(dd) + 0.0001; // avoid infinity value 
            // Constant term of the line through source and destination, so (cartX*dy - cartY*dx +
            // cDet)/|d| equals the cross product ((x-srcX)*dy - (y-srcY)*dx)/|d|, the signed
            // perpendicular distance.
            var cDet = srcX * (srcY - dstY) - srcY * (srcX - dstX);
            
            var dsqrt = Math.Sqrt(dd);
            double uX = (dx / dsqrt), uY = (dy / dsqrt);
            Console.WriteLine($"Follow: {srcX},{srcY}->{dstX},{dstY}, speed:{basespeed}, lastSpeed:{lastSpeed}");
            var _speed = 0.0;
            var _yF = 0.0;
            var _yB = 0.0;
            float _axisfullD = 0;
            (float, float) xf(float distance)
            {
                float pweight = distance / _axisfullD;
                double pm = (pweight * _yF + (1 - pweight) * _yB);
                double car_ph = Math.Atan(pm);
                float stang = (float)(Math.Atan(pm) / Math.PI * 180);
                float stbspd = (float)(_speed / Math.Cos(car_ph));

                return (stang, stbspd);
            }
            while (true)
            {
                lastTime = DateTime.Now;

                var loc = DetourInterface.getCartLocation();
                
                var cartX = loc.x;
                var cartY = loc.y;
                var go_href = Math.Atan2(dstY - srcY, dstX - srcX) / Math.PI * 180;
                var mldist = ((cartX * dy - cartY * dx + cDet) / ddsqrt);
                // Projection parameter along the segment: 0 at the source and 1 at the
                // destination, so footX, footY is the foot of the perpendicular from the cart.
                var mldist2 = ((cartX - srcX) * dx + (cartY - srcY) * dy) / (dd);
                var footX = srcX + mldist2 * dx;
                var footY = srcY + mldist2 * dy;

                // Signed distance from the foot point to the destination along the unit direction,
                // negative once the cart has passed the destination.
                var p_remainingDist = (dstX - footX) * uX + (dstY - footY) * uY;

                _speed = basespeed;

                if (p_remainingDist < findist)
                {
                    if (slowdown) G.Drive<MultiAckermann>().WriteAckermann(G.Drive<MultiAckermann>().AxisDistance().Select(_ => (0f, 0f)).ToArray());

                    yield return false;
                }

                double acc_dec_thres = thresAcc;
                if (slowdown && p_remainingDist < slowdownd)
                {
                    // Example: with 750 left, slowdownd 1500 and slowdownFac 0.5, speed is scaled
                    // by sqrt(0.5), about 0.707, and never drops below finSpeed.
                    _speed = Math.Max(Math.Pow(Math.Max(0, p_remainingDist) / slowdownd, slowdownFac) * _speed, finSpeed);
                    if (thresDeAcc > 0) acc_dec_thres = thresDeAcc;
                    if (debugPrint) Console.WriteLine($"slowdown, speed:{_speed}");

                }
                var stat = G.Drive<MultiAckermann>().GetStat();
                var avgRot = stat.Average(p => p.Item2);
                // The look-ahead grows with the average of the second element reported for each
                // axle. It is then scaled by a gaussmf weight of the lateral offset, blended
                // toward radius by the weight rx, which depends on how far the offset is from
                // radius.
                var dynamicLookAhead = lookAhead + Math.Pow(Math.Abs(avgRot), lookAheadPow) * lookAheadFactor;
                double r_dist = mldist;
                var rx = LessMath.gaussmf((r_dist - radius), radius / 3f, 0);
                dynamicLookAhead = LessMath.gaussmf(r_dist, laDistDecay, 0) * (radius * rx + (1 - rx) * dynamicLookAhead);
                double aimX = footX + uX * dynamicLookAhead;
                double aimY = footY + uY * dynamicLookAhead;

                

                bool dodgeUpdate = false;
                if (avoidance != null)
                {
                    (float destX, float destY, double outSpeed, bool reverse) = avoidance.Dodge((float)srcX, (float)srcY, loc,
                        (float)dstX, (float)dstY,
                        (float)aimX, (float)aimY, _speed);
                    aimX = destX;
                    aimY = destY;
                    _speed = outSpeed;
                    dodgeUpdate = reverse;
                }


                if (dodgeUpdate)
                {
                    // The avoidance asked for a reverse, so this step only writes each axle's pair
                    // with the first element zeroed and the second as GetStat reported it, without
                    // driving the cart.
                    G.Drive<MultiAckermann>().WriteAckermann(stat.Select(_ => (0f, _.Item2)).ToArray());

                    yield return true;
                    continue;
                }

                var thndir = Math.Atan2(aimY - cartY, aimX - cartX) / Math.PI * 180;
                var th_dx = LessMath.ThDiff(loc.th, thndir);
                var th_href = LessMath.ThDiff(loc.th, go_href);
                var th_inv = LessMath.ThDiff(loc.th + 180, thndir);
                var th_inv_href = LessMath.ThDiff(loc.th + 180, go_href);

                var dists = G.Drive<MultiAckermann>().AxisDistance();

                _axisfullD = dists.Max() - dists.Min();
                var to_dth = th_dx;
                var to_yaw = th_href;
                // If the heading error measured from the cart's back (th + 180) is no larger than
                // from its front, the cart drives backward: the reversed errors are used and the
                // speed is negated.
                if (Math.Abs(th_dx) >= Math.Abs(th_inv))
                {
                    to_dth = th_inv;
                    to_yaw = th_inv_href;
                    _speed *= -1;
                }

                to_dth = Math.Sign(to_dth) * Math.Pow(Math.Abs(to_dth), dthPow) * dthScale;
                // The factor is 1 - turnSlowWeight + turnSlowWeight*gaussmf, so with the default
                // 0.7 it is 0.3 when the gaussmf value is 0 and 1 when it is 1.
                _speed = _speed * (LessMath.gaussmf(to_dth, turnSlowSigma, 0) * turnSlowWeight + 1 - turnSlowWeight);

                double to_dth2 = to_dth;

                if (Math.Abs(to_dth2) > angleThres)
                {
                    to_dth2 = Math.Sign(to_dth2) * angleThres;
                }

                // The rear slope mixes the aim error with the heading error against the segment
                // direction, weighted by rotFac. Both it and the front angle are clamped to
                // ±angleThres before they become tangent slopes for xf.
                var to_yaw_q = to_dth - to_yaw * rotFac;
                if (Math.Abs(to_yaw_q) > angleThres)
                {
                    to_yaw_q = Math.Sign(to_yaw_q) * angleThres;
                }
                _yF = Math.Tan(to_dth2 / 180 * Math.PI);
                _yB = Math.Tan(to_yaw_q / 180 * Math.PI);


                List<(float, float)> extraFbSpeed = new List<(float, float)>();
                // Measures each axle's distance from the opposite end of the wheelbase, depending
                // on direction, so that the weight given to _yF in xf sits at the end chosen here.
                if (Math.Abs(th_dx) > Math.Abs(th_inv))
                {
                    foreach (var dist in dists)
                    {
                        extraFbSpeed.Add(xf(dist - dists.Min()));
                    }
                }
                else
                {
                    foreach (var dist in dists)
                    {
                        extraFbSpeed.Add(xf(dists.Max() - dist));
                    }

                }
                // Moves lastSpeed toward _speed by at most acc_dec_thres per step. For example,
                // from 0 toward 500 with thresAcc 9999, it reaches 500 in one step.
                lastSpeed = lastSpeed - Math.Sign(lastSpeed - _speed) * Math.Min(acc_dec_thres, Math.Abs(lastSpeed - _speed));
                if (debugPrint) Console.WriteLine($"MA: {lastSpeed:0}({avgRot},obj={_speed:0.0}),dth={to_dth:0.0}, rot={to_yaw:0.0}, bias:{mldist:0.0}, rd:{p_remainingDist}, ang={to_dth2:0.0}.{to_yaw_q:0.0}");
                // The turn command uses the shaped but unclamped to_dth, negated and offset by
                // dthBias.
                G.swDriver.MoveCart(lastSpeed, -to_dth + dthBias);

                painter.Clear();
                // A zero-length line marks the cart position. The arrows after it show the aim
                // point, the heading 1000 units ahead and the source-to-destination segment.
                painter.Add(new Painter.Line()
                {
                    color = Color.DeepSkyBlue, width = 1, xy = new float2[] { new float2() { x = (float)cartX, y = (float)cartY }, new float2() { x = (float)cartX, y = (float)cartY } }
                });
                painter.Add(new Painter.Line()
                {
                    color = Color.White, width = 1, endArrow = true,
                    xy = new float2[] { new float2() { x = (float)cartX, y = (float)cartY }, new float2() { x = (float)aimX, y = (float)aimY } }
                });
                painter.Add(new Painter.Line()
                {
                    color = Color.GreenYellow, width = 1, endArrow = true,
                    xy = new float2[] { new float2() { x = (float)cartX, y = (float)cartY },
                    new float2() { x = (float)(cartX + 1000 * Math.Cos(loc.th / 180 * Math.PI)), y = (float)(cartY + 1000 * Math.Sin(loc.th / 180 * Math.PI))} }
                });
                painter.Add(new Painter.Line()
                {
                    color = Color.Red, width = 1, endArrow = true,
                    xy = new float2[] { new float2() { x = (float)srcX, y = (float)srcY }, new float2() { x = (float)dstX, y = (float)dstY } }
                });
                yield return true;
            }


        }
    }

}
