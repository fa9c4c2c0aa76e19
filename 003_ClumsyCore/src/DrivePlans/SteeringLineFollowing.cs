/*
 * Drives the cart forward along the straight segment from (srcX, srcY) to (dstX, dstY), and can
 * also spin it in place to an absolute heading. Both methods are coroutines: each enumeration step
 * reads the pose from DetourInterface and the steering state from G.swDriver, sends one MoveCart
 * command, and yields. Follow builds a look-ahead target on the line, turns it into a rate-limited
 * steering command and a ramped speed, and yields false once the remaining distance is under
 * findist. The public fields are tuning values set before enumeration. lastDth, lastTime and
 * lastSpeed carry state from one Follow run into the next.
 */
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Interfaces.Drivers;
using ClumsyCore.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClumsyCore.DrivePlans
{
    public class SteeringLineFollowing
    {
        // set parameters
        public bool debugPrint = true;
        public double findist = 20; //terminator. when within 20 mm, stop.
        public double basespeed = Configuration.conf.basicSpeed; //speed while middle line. 
        public double lookAhead = 750; //when fthObjective ~ 0, we look forward by lookAhead. 
        public double lookAheadFactor = 0.2; //how much we account for speed.
        public double lookAheadPow = 1; //how much we account for speed.
        /// <summary>
        /// Weight of the measured steering angle nth when choosing the direction along which the
        /// reference point is projected in Follow.
        /// </summary>
        public double dFactor = 0.2;
        /// <summary>
        /// The reference distance is refAheadBase + refAheadScale * velocity; with the defaults and
        /// a velocity of 1000 it is 300 + 100 = 400 mm.
        /// </summary>
        public double refAheadScale = 0.1;
        public double refAheadBase = 300; //look forward so that velocity becomes negligible, if speed is too fast. 
        /// <summary>
        /// Absolute cap in degrees on the steering command; Follow applies it twice per tick.
        /// </summary>
        public double angleThres = 90;
        public bool slowdown = true;

        public double srcX, srcY, dstX, dstY;
        public double slowdownd = 1500;
        public double slowdownFac = 0.5;

        public double laDistDecay = 2000;

        public double tail_l = 1000; //tail length

        /// <summary>
        /// rotAcc is the largest step, in degrees, the steering command may take away from the
        /// measured angle in one tick. thresAcc is the largest per-tick change of lastSpeed;
        /// thresDeAcc replaces it inside the slowdown zone, but only when it is positive.
        /// </summary>
        public float rotAcc = 45;
        public double thresAcc=9999;
        public double thresDeAcc=-1;
        public double finSpeed=0;
        public double angSigma = 20;
        public double dthBias;
        public double dthScale = 1;
        public double dthPow = 1;
        public double thDiffPow = 1;
        public double thDiffScale = 1;
        public double nffac;

        /// <summary>
        /// These shape the sideways offset of the look-ahead point from the tail point's distance
        /// to the line; mirrorThres caps that offset.
        /// </summary>
        public double mirrorThres = 500;
        public double mirrorScale=0.2f;
        public double mirrorPow = 1.1f;

        public double turnSlowSigma=60, turnSlowWeight=0.7;

        /// <summary>
        /// Filtered steering command from earlier ticks, used to unwrap and damp the next one;
        /// lastSpeed is the last speed sent, ramped toward each new target.
        /// </summary>
        public double lastDth;
        public double nfrange = 1;
        public DateTime lastTime = DateTime.MinValue;
        public double lastSpeed;

        /// <summary>
        /// Holds zero speed with steering 90 for readyTime ms, then drives at half basespeed until
        /// the heading is within finThres of theta, then holds zero speed with steering 0 for
        /// readyTime ms. It yields true on every tick and never yields false; enumeration simply
        /// ends.
        /// </summary>
        public IEnumerable<bool> SpinToAbsolute(double theta, double finThres = 3, int readyTime = 1500, float slowdownTh = 45f)
        {
            var st = DateTime.Now;
            while ((DateTime.Now - st).TotalMilliseconds< readyTime)
            {
                G.swDriver.MoveCart(0, 90);
                yield return true;
            }
            while (true)
            {
                var cur = DetourInterface.getCartLocation();
                var dth = theta - cur.th;
                // Wraps the error into [-180, 180] so the spin takes the short way: theta 350 at
                // heading 0 gives 350 - 360 = -10.
                dth -= Math.Round(dth / 360) * 360;

                var sign = Math.Sign(dth);
                if (Math.Abs(dth) < finThres)
                    break;

                var speed = sign * basespeed / 2;
                if (slowdown && Math.Abs(dth) < slowdownTh)
                {
                    // Within slowdownTh the speed scales by sqrt(|dth| / slowdownTh); dth 11.25
                    // with slowdownTh 45 gives a factor of 0.5.
                    speed = (Math.Sqrt(Math.Min(1, Math.Max(0, Math.Abs(dth)) / slowdownTh)) * speed) ;
                }
                G.swDriver.MoveCart(speed, 90);

                Console.WriteLine($"th diff:{dth}, speed:{speed}");
                yield return true;
            }

            st = DateTime.Now;
            while ((DateTime.Now - st).TotalMilliseconds < readyTime)
            {
                G.swDriver.MoveCart(0, 0);
                yield return true;
            }
        }

        public IEnumerable<bool> Follow(TrajectoryReplanningObstacleAvoidance avoidance=null)
        {
            var painter = UI.GetPainter("debug_move");
            
            // C makes ly*x - lx*y + C zero at both endpoints, so dividing by d12 gives the signed
            // perpendicular distance from the line; the 0.0001 keeps d12 above zero.
            double lx = dstX - srcX;
            double ly = dstY - srcY;
            double dAB = lx * lx + ly * ly;
            double d12 = Math.Sqrt(dAB) + 0.0001;
            
            double C = srcX * (srcY - dstY) - srcY * (srcX - dstX);

            double a = Math.Sqrt(dAB);
            double dx = lx / a;
            double dy = ly / a;

            // Decays lastDth by e^-t, where t is the seconds since the previous run's last tick;
            // with lastTime still at DateTime.MinValue the factor is zero, so the first run starts
            // from 0.
            lastDth = Math.Exp(-(DateTime.Now -lastTime).TotalSeconds) * lastDth;
            Console.WriteLine($"Follow: {srcX},{srcY}->{dstX},{dstY}, speed:{basespeed}, lastSpeed:{lastSpeed}");
            while (true)
            {
                lastTime = DateTime.Now;
                var pos = DetourInterface.getCartLocation();
                var x = pos.x;
                var y = pos.y;

                var dist_signed = (ly * x - lx * y + C) / d12;
                // prog is the fraction along the segment (0 at src, 1 at dst) of the cart's foot
                // point; rd is the distance from that foot to dst, and it goes negative past dst.
                var prog = ((x - srcX) * lx + (y - srcY) * ly) / dAB;
                var px = srcX + prog * lx;
                var py = srcY + prog * ly;
                var rd = (dstX - px) * dx + (dstY - py) * dy;
                double speed = basespeed;

                if (rd < findist)
                {
                    if (slowdown)
                        G.swDriver.MoveCart(0, 0);
                    yield return false;
                }
                var tmpthres = thresAcc;
                if (slowdown && rd < slowdownd)
                {
                    // Example: rd 375, slowdownd 1500, slowdownFac 0.5 gives sqrt(0.25) = 0.5, so
                    // half speed, but never below finSpeed.
                    speed = Math.Max(Math.Pow(Math.Max(0, rd) / ( slowdownd), slowdownFac) * speed, finSpeed);
                    if (thresDeAcc > 0)
                        tmpthres = thresDeAcc;
                    if(debugPrint)
                        Console.WriteLine($"slowdown, speed:{speed}");
                }
                var stat = G.swDriver.GetStat();
                // Negated so it shares dth's sign convention; the final MoveCart undoes this with
                // -dth + dthBias.
                var nth = -(stat.angle - dthBias);
                var ctd = Math.Cos(pos.th / 180 * Math.PI);
                var std = Math.Sin(pos.th / 180 * Math.PI);

                // The reference point is projected along the heading plus dFactor of nth; x and y
                // are overwritten here and from now on mean this point.
                var dtt = pos.th + nth*dFactor;
                var ctdt = Math.Cos(dtt / 180 * Math.PI);
                var stdt = Math.Sin(dtt / 180 * Math.PI);

                var refAhead = refAheadBase + refAheadScale*stat.velocity;

                x= pos.x + ctdt * refAhead;
                y = pos.y + stdt * refAhead;

                double dpx = ((x - srcX) * lx + (y - srcY) * ly) / dAB;
                double ccx = ((pos.x - srcX) * lx + (pos.y - srcY) * ly) / dAB;
                var hx = pos.x - ctd * tail_l;
                var hy = pos.y - std * tail_l;
                double hcx = ((hx - srcX) * lx + (hy - srcY) * ly) / dAB;

                // The foot of the target uses the largest projection among the reference point,
                // the cart and the tail point tail_l behind it, so the target never trails any of
                // them.
                double prog2 = Math.Max(dpx, Math.Max(ccx, hcx));
                px = srcX + prog2 * lx;
                py = srcY + prog2 * ly;
                var dbias = (ly * hx - lx * hy + C) / d12;



                var cspeed = stat.velocity;
                var lookAheadH = lookAhead + Math.Pow(Math.Abs(cspeed), lookAheadPow)*lookAheadFactor;

                // Look-ahead grows with |velocity|^lookAheadPow * lookAheadFactor, then is scaled
                // by LessMath.gaussmf of the lateral offset with width laDistDecay.
                lookAheadH = LessMath.gaussmf(dist_signed, laDistDecay, 0) * lookAheadH;

                var ebias = dbias;
                // Example: dbias 100 gives 100^1.1 * 0.2, about 31.7 mm, well under the 500 cap.
                var mscale = Math.Pow(Math.Abs(dbias), mirrorPow) * mirrorScale;
                ebias = Math.Sign(ebias) * Math.Min(mscale, mirrorThres);

                // The normal (-dy, dx) points away from the side with positive signed distance, so
                // the sideways term puts the target on the far side of the line from the tail.
                double lax = px + dx * lookAheadH + ebias*-dy;
                double lay = py + dy * lookAheadH + ebias*dx;

                bool nxObjectiveChanged = false;

                // Dodge may replace the target and the speed. When it reports a change, the cart
                // stops with its current steering and the rest of the tick is skipped, so lastDth
                // is left as it was.
                if (avoidance != null)
                {
                    (var x1, var y1, var newSpeed, var changed) = avoidance.Dodge((float)srcX,(float)srcY,pos, (float)dstX, (float)dstY, (float)lax, (float)lay,speed);
                    lax = x1;
                    lay = y1;
                    speed = newSpeed;
                    nxObjectiveChanged = changed;


                }

                if (nxObjectiveChanged)
                {
                    G.swDriver.MoveCart(0, stat.angle);
                    yield return true;
                    continue;
                }

                var rsrc = Math.Atan2(lay - y, lax - x) / Math.PI * 180;
                var dth = pos.th - rsrc;
                // The error is heading minus the bearing from the reference point to the target,
                // wrapped into [-180, 180].
                dth = dth - Math.Round(dth / 360) * 360;

                // Then it is shifted by whole turns to lie nearest lastDth, so it doesn't jump by
                // 360 when the bearing crosses ±180.
                dth = dth - Math.Round((dth-lastDth)/360)*360;
                dth = Math.Sign(dth) * Math.Pow(Math.Abs(dth), dthPow)*dthScale;
                var rawdth = dth;

                // Moves from nth toward the target by at most rotAcc: nth 0, target 60 and rotAcc
                // 45 give 45.
                dth = nth - Math.Sign(nth - dth) * Math.Min(Math.Abs(nth - dth), rotAcc);

                if (Math.Abs(dth) > angleThres)
                    dth = Math.Sign(dth) * angleThres;

                dth -= nffac * lastDth * LessMath.gaussmf(dth, nfrange, 0);
                // The factor is gaussmf * turnSlowWeight + 1 - turnSlowWeight; with 0.7 it is 1
                // when gaussmf returns 1 and 0.3 when it returns 0.
                speed *= LessMath.gaussmf(dth, turnSlowSigma, 0) * turnSlowWeight + 1 - turnSlowWeight;
                speed *= LessMath.gaussmf(nth - dth, angSigma, 0);

                // Ramps lastSpeed toward speed by at most tmpthres: 400 toward 200 with tmpthres
                // 50 gives 350.
                lastSpeed -= Math.Sign(lastSpeed - speed) * Math.Min(tmpthres, Math.Abs(lastSpeed - speed));

                // Reshapes the gap between nth and the command; with thDiffPow and thDiffScale
                // both 1 the command is unchanged.
                dth = nth + Math.Sign(dth - nth) * Math.Pow(Math.Abs(dth - nth), thDiffPow) * thDiffScale;

                if (Math.Abs(dth) > angleThres)
                    dth = Math.Sign(dth) * angleThres;

                if (debugPrint)
                    Console.WriteLine($"S: " +
                        $"{lastSpeed:0}({cspeed},obj={speed:0.0}),{dth:0.0}>{rawdth:0.0}>{nth:0.0}, bias:{dist_signed:0.0}>{dbias:0.0}, rd:{rd}, om:{mscale:0.0}");

                G.swDriver.MoveCart(lastSpeed, -dth+dthBias);

                var xx = pos.x;
                var yy = pos.y;

                // Debug drawing: blue from cart to reference point, white arrow to the target,
                // green 1000 mm heading arrow, red segment.
                painter.Clear();
                painter.Add(new Painter.Line()
                {
                    color = System.Drawing.Color.DeepSkyBlue,
                    width = 1,
                    xy = new Sensors.float2[]
                        {
                        new Sensors.float2(){x=(float)xx,y=(float)yy},
                        new Sensors.float2(){x=(float)x,y=(float)y}
                        }
                });

                painter.Add(new Painter.Line()
                {
                    color = System.Drawing.Color.White,
                    width = 1,
                    endArrow=true,
                    xy = new Sensors.float2[]
                        {
                        new Sensors.float2(){x=(float)x,y=(float)y},
                        new Sensors.float2(){x=(float)lax,y=(float)lay}
                        }
                });
                painter.Add(new Painter.Line()
                {
                    color = System.Drawing.Color.GreenYellow,
                    width = 1,
                    endArrow = true,
                    xy = new Sensors.float2[]
                        {
                        new Sensors.float2(){x=(float)xx,y=(float)yy},
                        new Sensors.float2(){x=(float)(xx+1000*Math.Cos(pos.th / 180 * Math.PI)),y=(float)(yy+1000 * Math.Sin(pos.th / 180 * Math.PI))}
                        }
                });
                painter.Add(new Painter.Line()
                {
                    color = System.Drawing.Color.Red,
                    width = 1,
                    endArrow=true,
                    xy = new Sensors.float2[]
                        {
                        new Sensors.float2(){x=(float)srcX,y=(float)srcY},
                        new Sensors.float2(){x=(float)dstX,y=(float)dstY}
                        }
                });

                // Low-pass filter that mixes 3% of this tick's command into lastDth.
                lastDth = dth * 0.03 + 0.97 * lastDth;
                yield return true;
            }
        }
    }
}
