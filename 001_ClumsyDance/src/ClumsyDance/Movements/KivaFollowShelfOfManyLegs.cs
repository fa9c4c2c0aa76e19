/*
 * Drives the robot along the lane between two rows of shelf legs for a fixed time, then ramps its
 * speed down to a stop. Each step of Get reads the front lidar's last frame and keeps, for each
 * distance slot, the leg point nearest the middle on each side. It then shifts both sides onto
 * their shared midpoint and fits a line through them with CalcLine. The wheels steer toward a
 * point lookahead ahead on that line, and each step is yielded so the caller advances the movement
 * one enumeration at a time. Raw points, kept points, side means and the fitted line are drawn on
 * the debug-move painter in world coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using ClumsyDance.Legacy;


namespace ClumsyDance.ClumsyDance.Movements
{
    public class KivaFollowShelfOfManyLegs : MovementDefinition
    {
        public float initSpeed = 800;
        public float inShelfSpeed = 300;
        public float stopDist = 500;
        /// <summary>
        /// Leg points are looked for in a band from 0.3 to 0.7 of width off the robot's centre line
        /// on each side; with 1150 that is 345 to 805 on the positive side and -805 to -345 on the
        /// negative side.
        /// </summary>
        public float width = 1150;
        public float lookahead = 500;
        public float resolution = 50;
        /// <summary>
        /// A point at forward distance x falls into slot round(x / resolution) - startingSlot, so
        /// with 50, 10 and 20 only points from 475 to just under 1475 ahead are used; x = 730 gives
        /// round(14.6) - 10 = 5.
        /// </summary>
        public int slots = 20;
        /// <summary>
        /// Gain from heading angle in radians to wheel-speed difference; the two wheels move apart
        /// by angle times dfac each.
        /// </summary>
        public float dfac=10;
        /// <summary>
        /// Duration of the shelf-following phase and then of the linear ramp to zero, both in
        /// milliseconds of DateTime.Now.
        /// </summary>
        public int inshelfMillis = 1000;
        public int deaccMillis = 500;
        public int startingSlot = 10;


        /// <summary>
        /// Fits a total least-squares line, minimising perpendicular distances: the direction is
        /// the eigenvector of the 2x2 covariance matrix with the larger eigenvalue. Returns the
        /// unit direction, the mean, the unit normal (direction turned by -90 degrees) and nd, so
        /// that every point p on the line satisfies normal·p + nd = 0. An empty sequence makes
        /// Average throw.
        /// </summary>
        private (double, double, float, float, double, double, double) CalcLine(IEnumerable<float2> tls)
        {
            // The sequence is materialised once because it is enumerated five times below.
            var points = tls as float2[] ?? tls.ToArray();

            float meanX = points.Average(f=>f.x);
            float meanY = points.Average(f=>f.y);

            float sumXX = points.Average(f=>f.x*f.x);
            float sumXY = points.Average(f=>f.x*f.y);
            float sumYY = points.Average(f=>f.y*f.y);


            
            // Variances and covariance as E[xx] - E[x]^2; the common 1/n factor does not change
            // the eigenvector direction.
            float sXX = sumXX - meanX * meanX;
            float sXY = sumXY - meanX * meanY;
            float sYY = sumYY - meanY * meanY;


            // The eigenvalues are (sXX + sYY ± sqrt(...)) / 2, so lam_1 is twice the larger one,
            // hence lam_1 / 2 below; sXX = 4, sYY = 1, sXY = 0 give lam_1 = 5 + 3 = 8 and
            // eigenvalue 4.
            double lam_1 = sXX + sYY + Math.Sqrt((sXX - sYY) * (sXX - sYY) +
                                                 4 * sXY * sXY);


            


            double vx, vy;


            // Either row of (C - λI)v = 0 yields an eigenvector, and the row whose diagonal
            // differs more from λ is used so the vector is not near zero. In the example sXX - 4 =
            // 0 and sYY - 4 = -3, so the else branch gives (3, 0), direction (1, 0).
            if (Math.Abs(sXX - lam_1 / 2) > Math.Abs(sYY - lam_1 / 2))
            {
                vy = (lam_1 / 2 - sXX);
                vx = sXY;
            }
            else
            {
                vx = (lam_1 / 2 - sYY);
                vy = sXY;
            }

            // If all points coincide there is no direction, and straight ahead, (1, 0), is taken.
            double vn = Math.Sqrt(vx * vx + vy * vy);
            if (vn == 0)
            {
                vx = 1;
                vn = 1;
            }
                
            vx /= vn;
            vy /= vn;


            // normal line is to (vx, vy) and passes a center of mass (meanX, meanY).
            double nx = vy;
            double ny = -vx;
            // With this nd the normal's line equation vy*x - vx*y + nd = 0 holds at the mean.
            double nd = vx * meanY - vy * meanX;


            double nu = Math.Sqrt(nx*nx+ny*ny);

            return (vx, vy, meanX, meanY, nx, ny, nd);
            



        }

        /// <summary>
        /// Each enumeration runs one control step and yields true; the first loop follows the shelf
        /// until inshelfMillis has passed, and the second ramps down.
        /// </summary>
        public override IEnumerable<bool> Get()
        {
            // These static detection settings stay changed after this movement ends.
            Legacy.LidarDetectTray.blobDist = 100;
            Legacy.LidarDetectTray.BlobPtCount = 3;
            UI.ClearAllPainters();

            // The layout must contain a Lidar2D named frontlidar whose status is a Lidar2DStat, or
            // the lines below fail.
            var lidar =
                ClumsyCore.Configuration.conf.layout.FindByName<Lidar2D>("frontlidar");

            // Mounting pose of the lidar, widened to doubles for Transform2D.
            var lidarLoc = Tuple.Create(lidar.x+0.0,lidar.y+0.0, lidar.th+0.0);

            // Start of the following phase; steps that find no legs still count toward
            // inshelfMillis.
            var stTime = DateTime.Now; 
            var painter = UI.getPainter("debug-move", true);
            while (true)
            {
                // The robot pose is read again on each step so drawn points follow the latest
                // location.
                var loc = ClumsyCore.Interfaces.DetourInterface.lastLocation;
                var pts = (lidar.getStatus() as Lidar2DStat)
                            .lastFrame.ToList();
                painter.Clear();
                
                // Per slot, the kept leg point for each side; null means no point fell in that
                // slot's band.
                float2?[] upper = new float2?[slots];
                float2?[] lower = new float2?[slots];
                foreach (var p in pts)
                {
                    var pl = Tuple.Create(p.x + 0.0,
                                          p.y + 0.0,
                                          0.0);
                    // pl1 is the point placed by the lidar's pose, and every slot and band test
                    // uses it; pg is further placed by the robot pose and is only drawn.
                    var pl1  = LessMath.Transform2D(lidarLoc, pl);
                    var pg = LessMath.Transform2D(
                                Tuple.Create(loc.x, loc.y,loc.th),
                                pl1);
                    painter.Add(new Painter.Dot
                    {color = System.Drawing.Color.Gray, x = (float) pg.Item1,
                        y = (float) pg.Item2, size = 1});

                    int slot = (int) (Math.Round(pl1.Item1 / resolution) -
                                      startingSlot);
                    if (slot >= 0 && slot < slots)
                    {
                        if (pl1.Item2 > width*0.3 && pl1.Item2 < width*0.7f)
                        {
                            // On the positive side the smallest y wins, the leg edge nearest the
                            // middle; a later point in the same slot replaces it only if closer.
                            if (upper[slot] == null || upper[slot].Value.y >
                                pl1.Item2)
                            {
                                upper[slot] = new float2
                                {
                                    x = (float) pl1.Item1, y = (float) pl1.Item2
                                };
                            }
                        }

                        if (pl1.Item2 < -width*0.3 && pl1.Item2 > -width*0.7f)
                        {
                            
                            // On the negative side the largest (least negative) y wins for the
                            // same reason.
                            if (lower[slot] == null || lower[slot].Value.y <
                                pl1.Item2)
                            {
                                lower[slot] = new float2
                                {
                                    x = (float) pl1.Item1, y = (float) pl1.Item2
                                };
                            }
                        }
                        
                    }
                    
                }
                // Select's index here counts filled entries, so each line prints 0 up to the count
                // minus one, not slot numbers.
                Console.WriteLine("upper="+string.Join(",",upper.Where(p=>p.HasValue).Select((p,i)=>string.Format("{0}",i))));
                Console.WriteLine("lower="+string.Join(",",lower.Where(p=>p.HasValue).Select((p,i)=>string.Format("{0}",i))));

                
                // Red dots mark kept positive-side points and green dots negative-side points,
                // both in world coordinates.
                for (int i = 0; i < slots; ++i)
                {
                    
                    if (upper[i] != null)
                    {
                        var pl = LessMath.Transform2D(
                            Tuple.Create(loc.x, loc.y, loc.th),
                            Tuple.Create((double) upper[i].Value.x,
                                         (double) upper[i].Value.y,
                                         0.0));
                        painter.Add(new Painter.Dot
                        {
                            color = System.Drawing.Color.Red,
                            x = (float) pl.Item1,
                            y = (float) pl.Item2,
                            size = 1
                        });
                    }
                }
                
                for (int i = 0; i < slots; ++i)
                {

                    if (lower[i] != null)
                    {
                        var pl = LessMath.Transform2D(
                            Tuple.Create(loc.x, loc.y, loc.th),
                            Tuple.Create((double) lower[i].Value.x,
                                         (double) lower[i].Value.y,
                                         0.0));
                        painter.Add(new Painter.Dot
                        {
                            color = System.Drawing.Color.Green,
                            x = (float) pl.Item1,
                            y = (float) pl.Item2,
                            size = 1
                        });
                    }
                }


                // Each side's mean is taken over its filled slots. A side with no filled slot gives
                // no centre line, and the robot goes straight on for this step.
                if (!upper.Any(p => p.HasValue) || !lower.Any(p => p.HasValue))
                {
                    G.lrDriver.MoveCart(inShelfSpeed, inShelfSpeed);
                    // The time limit is still checked here, so a lane with one side missing can
                    // end the phase.
                    if ((DateTime.Now - stTime).TotalMilliseconds >= inshelfMillis)
                        break;
                    yield return true;
                    continue;
                }
                // Per-side means over filled slots; both sides are known to have at least one
                // here.
                var upperX = upper.Where(p => p.HasValue)
                                     .Select(p => p.Value.x).Average();
                                      
                                      
                var upperY = upper.Where(p => p.HasValue)
                                     .Select(p => p.Value.y).Average();
                                      
                var lowerX = lower.Where(p => p.HasValue)
                                     .Select(p => p.Value.x).Average();
                                      
                var lowerY = lower.Where(p => p.HasValue)
                                     .Select(p => p.Value.y).Average();


                var upmp = LessMath.Transform2D(Tuple.Create(loc.x, loc.y,
                                                             loc.th),
                                                Tuple.Create((double) upperX,
                                                             (double) upperY,
                                                             0.0));

                painter.Add(new Painter.Dot
                {
                    color = System.Drawing.Color.Red,
                    size = 3,
                    x = (float) upmp.Item1,
                    y = (float) upmp.Item2
                });

                var lowmp = LessMath.Transform2D(Tuple.Create(loc.x, loc.y,
                                                             loc.th),
                                                Tuple.Create((double) lowerX,
                                                             (double) lowerY,
                                                             0.0));
                
                painter.Add(new Painter.Dot
                {
                    color = System.Drawing.Color.Green,
                    size = 3,
                    x = (float) lowmp.Item1,
                    y = (float) lowmp.Item2
                });

                // Each side is moved by its own mean onto the midpoint of both means, so the two
                // rows overlay on the lane's centre line and the fit follows their shared
                // direction. With upper mean y 600 and lower mean y -500 the midpoint is 50, and
                // an upper point at 620 becomes 70.
                var allp = upper.Where(p => p.HasValue)
                                .Select(p => new float2
                                 {
                                     x= (float)(p.Value.x - upperX + (upperX+lowerX)/2f),
                                     y= (float)(p.Value.y - upperY + (upperY+lowerY)/2f),
                                 }) .Concat(
                                      lower.Where(p => p.HasValue)
                                           .Select(p => new float2
                                            {
                                                x= (float)(p.Value.x - lowerX + (upperX+lowerX)/2f),
                                                y= (float)(p.Value.y - lowerY + (upperY+lowerY)/2f),
                                            })
                                     ).ToArray();


                // In this deconstruction nx, ny receive CalcLine's unit direction, mx, my the
                // mean, and vx, vy the unit normal.
                var (nx, ny, mx, my, vx, vy, nd) = CalcLine(allp);

                for(int i = 0;i<allp.Length;i++)
                {
                    
                            var pg = LessMath.Transform2D(
                                        Tuple.Create(loc.x, loc.y,loc.th),
                                        Tuple.Create((double) allp[i].x,
                                                     (double) allp[i].y,
                                                     0.0));;
                    painter.Add(new Painter.Dot
                    {color = System.Drawing.Color.Yellow, x = (float) pg.Item1,
                        y = (float) pg.Item2, size = 1});
                }

                // qf is 1 after CalcLine's normalisation, and the origin is the foot of the
                // perpendicular from the robot onto the line. A line along x through y = 50 gives
                // normal (0, -1) and nd = 50, so the origin is (0, 50).
                var qf = vx*vx+vy*vy;
                var originX = -nd*vx/qf;
                var originY = -nd*vy/qf;
                
                // Target lies lookahead along the direction from that foot; in the example (500,
                // 50).
                var target_x = originX + nx*lookahead;
                var target_y = originY + ny*lookahead;

                
                // The drawn line runs 1000 behind the foot and 1000 past the target.
                var op1 = LessMath.Transform2D(
                                        Tuple.Create(loc.x, loc.y,loc.th),
                                        Tuple.Create((double) originX -
                                                     nx*1000.0+0.0,
                                                     (double) originY -
                                                     ny*1000.0+0.0,
                                                     0.0));;
                var op2 = LessMath.Transform2D(
                                        Tuple.Create(loc.x, loc.y,loc.th),
                                        Tuple.Create((double) target_x +
                                                     nx*1000.0 +0.0,
                                                     (double) target_y+
                                                     ny*1000.0 +0.0,
                                                     0.0));;
                
                painter.DrawLine(System.Drawing.Color.Yellow,
                                 (float)op1.Item1,
                                 (float)op1.Item2,
                                 (float)op2.Item1,
                                 (float)op2.Item2,false,false,1,false);
                

                Console.WriteLine($"-px={originX},  py={originY}, lkx={target_x}, lky={target_y}");
                // Heading to the target in radians within (-π, π]; for (500, 50) about 0.0997.
                double lightDive = Math.Atan2(target_y, target_x);
                {
                    var fwdSpeed = inShelfSpeed;
                    // With 300 and dfac 10 that heading gives about 299.0 and 301.0, so a positive
                    // angle makes the second speed the larger.
                    G.lrDriver.MoveCart((float)(fwdSpeed - lightDive * dfac),
                                        (float)(fwdSpeed + lightDive * dfac));
                }
                
                if ((DateTime.Now - stTime).TotalMilliseconds >= inshelfMillis)
                    break;

                yield return true;
            }


            Console.WriteLine("straight go done");
            // The ramp restarts the clock and fac falls linearly from 1 to 0; 250 ms into 500
            // gives 0.5, so 150 per wheel. The pass that sees passmill beyond deaccMillis has fac
            // 0 and ends the loop, so the last command is always a stop.
            stTime = DateTime.Now;
            double passmill;
            do
            {
                passmill = (DateTime.Now -
                            stTime).TotalMilliseconds;
                double fac = Math.Max(0,
                                      1.0 - passmill /
                                      deaccMillis);
                G.lrDriver.MoveCart((float)(inShelfSpeed * fac),
                                    (float)(inShelfSpeed * fac));
                yield return true;
            } while (passmill <= deaccMillis);
            
            Console.WriteLine("Done");
        }
    }
}
