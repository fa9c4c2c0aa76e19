/*
 * Docks the robot against a row of reflective points seen by the front 2D lidar, through a
 * per-tick iterator handed to ClumsyCore.DriveTask.WaitDriveTask. Phase 1 fits a line through the
 * reflectors with rfxfit and steers toward a lookahead point until the robot is within stage2Dist
 * of that line. Phase 2 tracks one reflector at a lateral offset and slows near the end, stopping
 * once it passes the target x. Both phases send wheel commands through one speed ramp that shares
 * enterSpeed.
 */
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ClumsyDance.ClumsyDance.Movements
{
    public class ReflexDock
    {
        /// <summary>
        /// dockSign mirrors y so one routine serves either side. Forward is treated as -x: headings
        /// are atan2 of negated coordinates, and phase 2 finishes when the reflector's x rises
        /// above -target.
        /// </summary>
        public static void Dock(float dockSign = 1, float dist = 640, float mirrorFactor = 0.1f, float lookahead = 500, float factor = 0.18f, float factor2 = 0.5f, float maxTurn = 10, float baseSpeed = 200, float thresAcc = 10, float stage2Dist = 1500, float target = 0f, float finDist = 800, float reflexClearance = 5000, float ph2Bias = 30)
        {
            ClumsyCore.Sensors.Lidar.Lidar2D lidar = ClumsyCore.Configuration.conf.layout.FindByName<ClumsyCore.Sensors.Lidar.Lidar2D>("frontlidar");
            
            ClumsyCore.Sensors.Lidar.Lidar2DStat lstat = (ClumsyCore.Sensors.Lidar.Lidar2DStat)lidar.getStatus();

            // Each yield is one control tick. Ending the sequence finishes the drive, while an
            // exception aborts it.
            IEnumerable<bool> sm()
            {
                double enterSpeed = 0;
                int lastpt = -1;
                DateTime lastcp = DateTime.Now;

                void drive(double diff, double speed)
                {
                    // Moves enterSpeed toward the requested speed by at most thresAcc per call,
                    // e.g. 0 toward 200 with thresAcc 10 gives 10, 20, 30. Slowing is ramped the
                    // same way, so a zero request only lowers speed by thresAcc per tick.
                    enterSpeed += -Math.Sign(enterSpeed - speed) * Math.Min(thresAcc, Math.Abs(enterSpeed - speed));
                    speed = enterSpeed;

                    // diff is subtracted from the left wheel and added to the right, and both
                    // values are truncated to whole numbers.
                    ClumsyCore.G.lrDriver.MoveCart((float)(int)(-diff + speed), (float)(int)(diff + speed));
                }

                while (true)
                {
                    var ls = lstat.lastCapture.reflexLs;
                    // Fewer than two points cannot define a line, so the robot is held and the
                    // tick counts as bad.
                    if (ls.Length < 2)
                    {
                        drive(0, 0);
                        // lastcp is refreshed only on accepted frames, so this throws after 10
                        // seconds without one, whether points were missing or pairs were rejected.
                        if (lastcp.AddSeconds(10) < DateTime.Now)
                        {
                            Console.WriteLine($"continous 10 seconds bad, failed");
                            throw new Exception("failed");
                        }
                        yield return true;
                        continue;
                    }

                    // The two points lowest in x - dockSign*y form a rough line. Every point
                    // within 300 of it is refitted with rfxfit, and the two seed points always
                    // pass this filter.
                    var pts = ls.OrderBy(p => p.x - dockSign * p.y).Take(2).ToArray();
                    float A = pts[0].y - pts[1].y, B = pts[1].x - pts[0].x,
                        C = pts[0].x * pts[1].y - pts[0].y * pts[1].x;
                    var (A_, B_, C_) = rfxfit(ls.Where(p => Math.Abs(p.x * A + p.y * B + C) / Math.Sqrt(A * A + B * B) < 300).ToArray());

                    // npt is the seed point furthest toward the dockSign side.
                    var npt = pts.OrderByDescending(p => dockSign * p.y).First();


                    double fa = B_, fb = -A_;

                    // Flips the fitted direction so its y component points toward the dockSign
                    // side.
                    if (fb * dockSign < 0) {
                        fb = -fb;
                        fa = -fa;
                    }

                    var normN = Math.Sqrt(fa * fa + fb * fb);
                    fa = (float)(fa / normN);
                    fb = (float)(fb / normN);


                    // pDest lies dist along the line from npt. ttdest is its projection onto the
                    // parallel line through the robot's origin, so the remainder is the
                    // perpendicular offset between the two lines.
                    var pDest = new float2 { x = (float)(npt.x + fa * dist), y = (float)(npt.y + fb * dist) };

                    var ttdest_x = fa * (pDest.x * fa + pDest.y * fb) / normN;
                    var ttdest_y = (pDest.x * fa + pDest.y * fb) * fb / normN;

                    double dist_to_ideal_path_x = pDest.x - ttdest_x;
                    double dist_to_ideal_path_y = pDest.y - ttdest_y;
                    double dists = Math.Sqrt(dist_to_ideal_path_x * dist_to_ideal_path_x + dist_to_ideal_path_y * dist_to_ideal_path_y);
                    dist_to_ideal_path_x /= dists;
                    dist_to_ideal_path_y /= dists;

                    // t equals dists, the robot's perpendicular distance to the line through
                    // pDest.
                    var t = dist_to_ideal_path_x * (pDest.x - ttdest_x) + dist_to_ideal_path_y * (pDest.y - ttdest_y);

                    // The steering target lies mirrorFactor beyond the projected point and
                    // lookahead toward the line, e.g. with the defaults it is 1.1 times ttdest
                    // plus 500 across.
                    var tg_target_x = ttdest_x * (1 + mirrorFactor) + lookahead * dist_to_ideal_path_x;
                    var tg_target_y = ttdest_y * (1 + mirrorFactor) + lookahead * dist_to_ideal_path_y;

                    if (lastpt != -1)
                    {
                        // If t jumps by more than 250 between accepted frames, the pair is treated
                        // as wrong and the frame is skipped.
                        if (Math.Abs(lastpt - t) > 250)
                        {
                            Console.WriteLine($"probably bad reflex pair!");
                            drive(0, 0);
                            if (lastcp.AddSeconds(10) < DateTime.Now)
                            {
                                Console.WriteLine($"continous 10 seconds bad, failed");
                                throw new Exception("failed");
                            }

                            yield return true;
                            continue;
                        }
                    }


                    lastcp = DateTime.Now;

                    
                    // Phase 1 ends once the robot is within stage2Dist of the line, 1500 by
                    // default.
                    if (t < stage2Dist)
                    {
                        Console.WriteLine($"Phase 1 complete");
                        break;
                    }
                    else
                    {
                        lastpt = (int)t;

                        // The heading error in degrees is scaled and clamped, e.g. with factor
                        // 0.18 and maxTurn 10, 30° gives 5.4 and 90° gives 10.
                        var diff = Math.Atan2(-tg_target_y, -tg_target_x);
                        diff = diff / Math.PI * 180;
                        var kappa = Math.Sign(diff) * Math.Min(Math.Abs(diff * factor), maxTurn);
                        Console.WriteLine($"P1:M:{kappa}, {baseSpeed}, d:{t}");
                        drive(kappa, baseSpeed);
                        yield return true;
                    }
                }


                // rtout counts every empty frame in phase 2 and is never reset. At 500 the
                // sequence ends without throwing.
                int rtout = 0;

                //ph2 search for ref


                while (true)
                {
                    // Keeps reflectors whose dockSign*y lies within 500 of -(dist+ph2Bias) and
                    // whose x is above -reflexClearance, then uses the one with the smallest x.
                    var ls2r = lstat.lastCapture.reflexLs.Where(p => Math.Abs(dockSign * p.y + dist + ph2Bias) < 500
                    && p.x > -reflexClearance).OrderBy(p => p.x);

                    if (!ls2r.Any())
                    {
                        rtout++;
                        if (rtout == 500)
                        {
                            Console.WriteLine("no reflex found");
                            yield break;
                        }

                        drive(0, 0);
                        yield return true;
                        continue;
                    }

                    var ph2 = ls2r.First();
                    // Steers to bring the reflector onto the lateral offset dist+ph2Bias, with
                    // factor2 as the gain.
                    var diff = Math.Atan2(-(dockSign * ph2.y + dist + ph2Bias), -ph2.x);
                    diff = diff / Math.PI * 180;
                    var kappa = Math.Sign(diff) * Math.Min(Math.Abs(diff * factor2), maxTurn);

                    Console.WriteLine($"P2:{kappa}, reflex:{ph2.x}");
                    // Phase 2 is done when the reflector's x passes -target. The final zero
                    // request only begins the ramp down.
                    if (ph2.x > -target)
                    {
                        drive(0, 0);
                        Console.WriteLine("Phase 2 complete, done");
                        break;
                    }

                    if (ph2.x > -target - finDist)
                    {
                        // Within finDist of the target, speed scales with the remaining fraction
                        // to the power 0.7, e.g. 400 left of 800 gives 0.5^0.7 ≈ 0.62, about 123
                        // at base speed 200.
                        var speed2 = Math.Pow((Math.Max(0, -target - ph2.x) / finDist), 0.7) * baseSpeed;
                        drive(kappa, speed2);
                    }
                    else
                    {
                        drive(kappa, baseSpeed);
                    }
                    yield return true;

                }
            }

            ClumsyCore.DriveTask.WaitDriveTask(sm());
        }

        /// <summary>
        /// Fits a line to the points by total least squares. The direction is the covariance
        /// eigenvector for the larger eigenvalue, and the returned (A, B, C) is a unit normal and
        /// offset so that A*x + B*y + C = 0 passes through the centroid.
        /// </summary>
        internal static Tuple<double,double,double> rfxfit(ClumsyCore.Sensors.float2[] c_list)
        {
            double ex = 0, ey = 0, ex2 = 0, ey2 = 0, exy = 0, n = 0;
            for (int i = 0; i < c_list.Length; i++)
            {
                int weight = 1;
                ex += weight * c_list[i].x;
                ey += weight * c_list[i].y;
                ex2 += weight * c_list[i].x * c_list[i].x;
                ey2 += weight * c_list[i].y * c_list[i].y;
                exy += weight * c_list[i].x * c_list[i].y;
                n += weight;
            }
            ex /= n;
            ey /= n;
            ex2 /= n;
            ey2 /= n;
            exy /= n;
            var a = (ex2 - ex*ex);
            var b = (exy - ex * ey);
            var c = (ey2 - ey * ey);
            // e/2 is the larger eigenvalue of the covariance matrix [[a, b], [b, c]].
            var d = Math.Sqrt((a - c) * (a - c) + 4 * b * b);
            var e = a + c + d;
            double pD2_x, pD2_y;
            // Either row of the eigen equation yields the eigenvector. Taking the row with the
            // larger entry avoids a near-zero vector when the line lies close to an axis.
            if (Math.Abs(a - e / 2) > Math.Abs(c - e / 2))
            {
                pD2_y = e / 2 - a;
                pD2_x = b;
            }
            else
            {
                pD2_x = e / 2 - c;
                pD2_y = b;
            }
            var pD2nrm = Math.Sqrt(pD2_x * pD2_x + pD2_y * pD2_y);
            pD2_x /= pD2nrm;
            pD2_y /= pD2nrm;

            // Turning the direction by 90° gives the normal, and C makes the centroid satisfy the
            // equation.
            var A_ = pD2_y;
            var B_ = - pD2_x;
            var C_ = pD2_x * ey - pD2_y * ex;
            return Tuple.Create(A_, B_, C_);
        }
    }
}
