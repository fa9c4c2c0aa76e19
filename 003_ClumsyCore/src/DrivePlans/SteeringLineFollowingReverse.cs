/*
 * Drives the cart backwards along the segment from (srcX, srcY) to (dstX, dstY), steering from a
 * fork point forkLength out from the cart in its direction of travel. ComputeBias blocks the
 * thread for 250 ms while it averages the cart's and fork point's signed line offsets and the
 * remaining distance. ReverseFollow is a coroutine: each tick it builds a look-ahead target on the
 * line from the fork, adds an integral term, sends a negative-speed MoveCart and yields true, and
 * it yields false on arrival. The integrate fields are static, so their accumulated value is
 * shared by all instances and carries over between runs.
 */
using ClumsyCore.Interfaces;
using ClumsyCore.Interfaces.Drivers;
using ClumsyCore.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ClumsyCore.DrivePlans
{
    public class SteeringLineFollowingReverse
    {
        // set parameters
        public bool debugPrint = true;
        /// <summary>
        /// Half of the configured basic speed.
        /// </summary>
        public double basespeed = Configuration.conf.basicSpeed/2; //speed while middle line. 
         
        public double angleThres = 90;

        /// <summary>
        /// refAhead scales how much velocity lengthens the reference distance from the fork point;
        /// refAheadBase is the fixed part.
        /// </summary>
        public double refAhead = 0.3;
        public double lookAhead = 150; //when fthObjective ~ 0, we look forward by lookAhead.
        public double refAheadBase = 700; 
        public double dFactor = 0.15;
        public double forkLength = 500;

        /// <summary>
        /// When positive, the look-ahead is stretched near the end; at the default 0 it never
        /// applies.
        /// </summary>
        public double lookAheadDamperDist;

        /// <summary>
        /// integrateVal is the accumulated offset term and integrateSteeringFac its steering gain,
        /// 0 by default so it has no effect. The two Sig values set the gaussmf widths for offset
        /// and heading error, and integrateSaturation caps the sum.
        /// </summary>
        public static float integrateVal = 0;
        public static float integrateSteeringFac = 0;
        public static float integrateBiasSig = 50;
        public static float integrateAngThSig = 5;
        public static float integrateSaturation = 100;

        public double thDiffPow = 1;
        public double thDiffScale = 1;

        public double angSigma = 20;

        public double finSpeed = 0;
        public double slowdownd = 1000;
        public double slowdownFac = 0.5;
        public int stopWait = 250;
        public int rdWait = 250;


        public double dthBias;
        public double dthScale = 1;
        public double dthPow = 1;
        public double thresAcc = 9999;
        public double thresDeAcc = -1;

        public double srcX, srcY, dstX, dstY;

        /// <summary>
        /// Remaining distance along the line to dst, written by ComputeBias and by every
        /// ReverseFollow tick.
        /// </summary>
        public double rd = 9999;

        public double lastDth;
        public double lastBias;
        public double lastBiasF;
        public double finDist;
        public double lastSpeed;

        public bool slowdown = true;

        /// <summary>
        /// When the fork point's offset exceeds laBiasThres, the look-ahead is scaled by gaussmf of
        /// the excess with width laBiasSig.
        /// </summary>
        public double laBiasThres = 10000;
        public double laBiasSig = 200;

        public double turnSlowSigma = 60;
        public double turnSlowWeight = 0.7;

        /// <summary>
        /// Samples every 10 ms for 250 ms. The loop body runs at least once because the elapsed
        /// time starts near zero, so c is never 0 at the division.
        /// </summary>
        public void ComputeBias()
        { //check fork error
            double lx = dstX - srcX;
            double ly = dstY - srcY;
            double dAB = lx * lx + ly * ly;
            double d12 = Math.Sqrt(dAB);

            // C makes ly*x - lx*y + C zero on the line, so dividing by d12 gives a signed
            // perpendicular distance.
            double C = srcX * (srcY - dstY) - srcY * (srcX - dstX);

            double a = Math.Sqrt(dAB);
            double dx = lx / a;
            double dy = ly / a;

            var st = DateTime.Now;
            double sb = 0;
            double sa = 0;
            double srd = 0;
            double c = 0;

            while((DateTime.Now-st).TotalMilliseconds < 250)
            {
                var pos = DetourInterface.getCartLocation();
                var x = pos.x;
                var y = pos.y;


                // Adding 180 turns the heading into the direction of reverse travel, where the
                // fork point lies.
                var th = pos.th + 180;
                var ctd = Math.Cos(th / 180 * Math.PI);
                var std = Math.Sin(th / 180 * Math.PI);
                var hx = x + ctd * forkLength;
                var hy = y + std * forkLength;

                var dist_signedF = (ly * hx - lx * hy + C) / d12;

                var dist_signed = (ly * x - lx * y + C) / d12;
                c++;
                sb += dist_signedF;
                sa += dist_signed;

                var prog = ((pos.x - srcX) * lx + (pos.y - srcY) * ly) / dAB;
                var px = srcX + prog * lx;
                var py = srcY + prog * ly;
                // Distance from the cart's foot point on the line to dst, negative once past dst.
                srd += (dstX - px) * dx + (dstY - py) * dy;


                Thread.Sleep(10);
            }

            // Averages stored in the same fields ReverseFollow overwrites each tick.
            lastBias = sa / c;
            lastBiasF = sb / c;
            this.rd = srd / c;
        }

        public IEnumerable<bool> ReverseFollow()
        {

            var painter = UI.GetPainter("debug_move");
            double lx = dstX - srcX;
            double ly = dstY - srcY;
            double dAB = lx * lx + ly * ly;
            double d12 = Math.Sqrt(dAB);

            double C = srcX * (srcY - dstY) - srcY * (srcX - dstX);

            double a = Math.Sqrt(dAB);
            double dx = lx / a;
            double dy = ly / a;

            // Bearing from dst toward src; when reversing correctly toward dst, the cart's heading
            // points this way.
            var lineDir = Math.Atan2(srcY - dstY, srcX - dstX) / Math.PI * 180;
            var iter = 0;

            var tics = 0;

            if(debugPrint)
                Console.WriteLine($"Start reverse following, lineDir:{lineDir}, {srcX},{srcY}->{dstX},{dstY}, speed:{basespeed}, " +
                    $"lastSpeed:{lastSpeed}, fin(SV)=({finDist},{finSpeed}/t, slowdown?{slowdown})");

            while (true)
            {
                tics++;
                var pos = DetourInterface.getCartLocation();
                var stat = G.swDriver.GetStat();
                // Unlike the forward follower, nth is not negated, so the command is sent as dth +
                // dthBias.
                var nth = stat.angle - dthBias;

                var x = pos.x;
                var y = pos.y;

                var prog = ((x - srcX) * lx + (y - srcY) * ly) / dAB;
                var px = srcX + prog * lx;
                var py = srcY + prog * ly;
                rd = (dstX - px) * dx + (dstY - py) * dy;


                var zth = pos.th - lineDir;
                zth -= (Math.Round(zth / 360)) * 360;

                // If the heading is more than 20 degrees off lineDir, rd becomes 99999 so neither
                // the finish nor the slowdown can trigger while misaligned.
                if (Math.Abs(zth) > 20)
                    rd = 99999;

                double speed = basespeed;

                // Without slowdown the run ends without a stop command.
                if (rd < finDist && !slowdown)
                    yield return false;

                // With slowdown, arrival needs more than 10 ticks. The cart then holds zero speed
                // with steering at dthBias for stopWait ms, and next averages rd over rdWait ms to
                // report the settled distance.
                if(rd < finDist && tics > 10 && slowdown)
                {
                    var stopTh = (int)dthBias;
                    G.swDriver.MoveCart(0, stopTh);

                    var curDt = DateTime.Now;

                    while((DateTime.Now-curDt).TotalMilliseconds < stopWait)
                    {
                        G.swDriver.MoveCart(0, stopTh);

                        var npos = DetourInterface.getCartLocation();
                        prog = ((npos.x - srcX) * lx + (npos.y - srcY) * ly) / dAB;
                        px = srcX + prog * lx;
                        py = srcY + prog * ly;
                        rd = (dstX - px) * dx + (dstY - py) * dy;
                        yield return true;
                    }

                    curDt = DateTime.Now;
                    double rdSmooth = 0;

                    double c = 0;

                    while ((DateTime.Now - curDt).TotalMilliseconds < rdWait)
                    {
                        G.swDriver.MoveCart(0, stopTh);

                        var npos = DetourInterface.getCartLocation();
                        prog = ((npos.x - srcX) * lx + (npos.y - srcY) * ly) / dAB;
                        px = srcX + prog * lx;
                        py = srcY + prog * ly;
                        rd = (dstX - px) * dx + (dstY - py) * dy;
                        rdSmooth += rd;c++;
                        yield return true;
                    }

                    rd = rdSmooth / c;
                    Console.WriteLine($"final distance={rd}, target:{finDist}");
                    yield return false;
                }
                var slp = false;
                var tmpthres = thresAcc;

                if (rd < slowdownd && slowdown)
                {
                    // Interpolates between finSpeed and basespeed: rd 250, slowdownd 1000 and
                    // slowdownFac 0.5 give 0.5, the midpoint.
                    speed = Math.Pow(Math.Max(0, rd) / (slowdownd), slowdownFac) * (speed-finSpeed)+finSpeed;
                    slp = true;

                    if (thresDeAcc > 0)
                        tmpthres = thresDeAcc;
                }

                var th = pos.th + 180;

                var nthd = th;
                var ctd = Math.Cos(nthd / 180 * Math.PI);
                var std = Math.Sin(nthd / 180 * Math.PI);
                var hx = x + ctd * forkLength;
                var hy = y + std * forkLength;

                var dist_signedF = ( ly * hx - lx * hy + C) / d12;

                prog = ((hx - srcX) * lx + (hy - srcY) * ly) / dAB;
                var fpx = srcX + prog * lx;
                var fpy = srcY + prog * ly;

                // The reference point sits refAheadb out from the fork, along the travel direction
                // minus dFactor of nth; the cos(nth) term shrinks the speed part as the wheel
                // turns.
                var dtt = nthd - nth * dFactor;
                var ctdt = Math.Cos(dtt / 180 * Math.PI);
                var stdt = Math.Sin(dtt / 180 * Math.PI);
                var refAheadb = refAheadBase + Math.Abs(refAhead * Math.Cos(nth/180*Math.PI) * stat.velocity);

                var tx = hx + ctdt * refAheadb;
                var ty = hy + stdt * refAheadb;
                // Only printed.
                var dist_signedB = (ly * tx - lx * ty + C) / d12;


                var tpos = ((tx - srcX) * lx + (ty - srcY) * ly) / dAB;
                var tpx = srcX + tpos * lx;
                var tpy = srcY + tpos * ly;



                var tmpL = lookAhead;

                if(Math.Abs(dist_signedF) > laBiasThres)
                    tmpL = LessMath.gaussmf(Math.Abs(dist_signedF)- laBiasThres, laBiasSig, 0) * tmpL;

                // Stretches the look-ahead as rd shrinks: a damper distance of 500 at rd 250
                // doubles it.
                if (Math.Abs(rd) < lookAheadDamperDist)
                    tmpL *= Math.Abs(lookAheadDamperDist / (Math.Abs(rd)+0.001));

                // For the first four ticks the target is pushed almost infinitely far along the
                // line, so the cart first steers parallel to it.
                if (iter <= 3)
                    tmpL = 999999;

                // Unlike the forward follower, the target has no sideways mirror offset.
                double lax = tpx + (dx * tmpL);
                double lay = tpy + (dy * tmpL);

                var rsrc = Math.Atan2(lay - ty, lax - tx) / Math.PI * 180;
                var dth = th - rsrc;
                dth = dth - Math.Round(dth / 360) * 360;
                var rawdth = dth;
                // Shifted by whole turns to lie nearest lastDth, so the error doesn't jump by 360
                // when the bearing crosses ±180.
                dth = dth - Math.Round((dth - lastDth) / 360) * 360;

                // Here dthScale is applied before the power, the reverse of the forward follower.
                dth = Math.Sign(dth) * Math.Pow(Math.Abs(dth) * dthScale, dthPow);

                dth = nth + Math.Sign(dth - nth) * Math.Pow(Math.Abs(dth - nth), thDiffPow) * thDiffScale;

                var dist_signed = (ly * x - lx * y + C) / d12;

                // Adds the offset in metres times DriveTaskInterval, weighted by gaussmf of the
                // offset and of the heading error zth, then clamps it to ±integrateSaturation.
                integrateVal += (float)(dist_signed / 1000.0 * Configuration.conf.DriveTaskInterval * 
                    LessMath.gaussmf(dist_signed, integrateBiasSig, 0)
                    * LessMath.gaussmf(zth, integrateAngThSig, 0));

                if (Math.Abs(integrateVal) > integrateSaturation)
                    integrateVal = integrateSaturation * Math.Sign(integrateVal);

                dth += integrateVal * integrateSteeringFac;


                if (Math.Abs(dth) > angleThres)
                    dth = Math.Sign(dth) * angleThres;

                // With turnSlowWeight 0.7 the factor runs from 0.3 when gaussmf returns 0 to 1
                // when it returns 1; the next line also scales by the gap between measured and
                // commanded steering.
                speed *= LessMath.gaussmf(dth, turnSlowSigma, 0) * turnSlowWeight + 1 - turnSlowWeight;
                speed *= LessMath.gaussmf(nth - dth, angSigma, 0);

                // Ramps lastSpeed toward speed by at most tmpthres per tick; thresDeAcc replaces
                // thresAcc in the slowdown zone only when positive.
                lastSpeed -= Math.Sign(lastSpeed - speed) * Math.Min(tmpthres, Math.Abs(lastSpeed - speed));


                // The speed is negated to drive backwards.
                G.swDriver.MoveCart(-lastSpeed, dth + dthBias);

                if (debugPrint)
                    Console.WriteLine($"RF: angle:{rawdth:0.0}/cmd:{dth:0.0}/actual:{nth:0.0}, " +
                        $"s{speed:0}(fin?{slp},ang?{LessMath.gaussmf(nth - dth, angSigma, 0)}), rd={rd:0}, myth:{th:0.00}:{dtt:0.00}, b:{dist_signed:0.0}, bf{dist_signedF:0.0}, biaspd:{dist_signedB:0.00}, i={integrateVal:0.0}");
                         

                lastBias = dist_signed;
                lastBiasF = dist_signedF;
                
                var xx = x;
                var yy = y;

                // Debug drawing: yellow to the foot point, green to the fork point and its foot,
                // aqua to the reference point, white to the target, red for the extended line,
                // cyan for the segment.
                painter.Clear();
                painter.DrawLine(System.Drawing.Color.Yellow, (float)xx, (float)yy, (float)px, (float)py);
                painter.DrawLine(System.Drawing.Color.GreenYellow, (float)xx, (float)yy, (float)hx, (float)hy);
                painter.DrawLine(System.Drawing.Color.GreenYellow, (float)fpx, (float)fpy, (float)hx, (float)hy);
                painter.DrawLine(System.Drawing.Color.Aqua, (float)hx, (float)hy, (float)tx, (float)ty);

                painter.DrawLine(System.Drawing.Color.White, (float)tx, (float)ty,(float)lax, (float)lay);

                painter.DrawLine(System.Drawing.Color.Red, (float)(srcX-dx*1e6), (float)(srcY-dy*1e6), (float)dstX, (float)dstY);
                painter.DrawLine(System.Drawing.Color.Red, (float)srcX, (float)srcY, (float)(dstX + dx * 99999), (float)(dstY + dy * 99999));

                painter.DrawLine(System.Drawing.Color.Cyan, (float)srcX, (float)srcY, (float)dstX, (float)dstY);

                // Stored unfiltered, unlike the forward follower's low-pass filter.
                lastDth = dth;
                iter++;
                yield return true;
            }
        }
    }

}
