/*
 * Tracks a Bezier path with an omni-directional cart as a coroutine that runs one control step per
 * enumerator advance. Each step finds the nearest path point and the distance left, and picks a
 * look-ahead point on the path that stretches with speed, shrinks with lateral offset and
 * stretches again near the end. The avoidance planner, if given, may replace the look-ahead point
 * and speed or force a stop. The step then builds a velocity of along-path speed plus lateral
 * correction and expresses it in the cart's own axes. It rate-limits translation and rotation
 * through the enterX, enterY and enterRot fields, which persist between runs, sends the command to
 * the omni driver and redraws the path. The run ends when both remaining distance and heading
 * error are within tolerance.
 */
using ClumsyCore.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;

namespace ClumsyCore.DrivePlans
{
    /// <summary>
    /// This class is designed for tracking bezier curve with omni-directional drive.
    /// LookAheadPoint implementation is nailed to work nicely with omni-directional drive. 
    /// the logic is similar to MultiAckermannFollowing's, but different.
    /// </summary>
    public class OmniBezierTracking
    {
        public bool debugPrint = true;
        public BezierPath path;

        public float baseSpeed = Configuration.conf.basicSpeed;
        public float finSpeed = 0;
        // ============== rotational  =============
        public double finThAccuracy = 1;
        /// <summary>
        /// Largest change per step of each translational component in the enterX/enterY limiter;
        /// thresWAcc does the same for rotation.
        /// </summary>
        public double thresAcc = 100;
        public double thresWAcc = 120;
        public float maxWSpeed = Configuration.conf.basicSpeed;
        /// <summary>
        /// as the first step, adjust self rotation to as much as perpendicular.
        /// </summary>
        public double firstThAccuracy = 90;
        /// <summary>
        /// the reason for this kind of filter: normally you don't like to moonwalk, slow down moving objective speed 
        /// when there's large rotation
        /// </summary>
        public double speedDegThres = 15;
        /// <summary>
        /// Fraction of the filtered previous heading error subtracted from the current one each
        /// step, which damps oscillation.
        /// </summary>
        public double nffac = 0.2;
        // ================ naive tracking =============
        public float lookAhead = 500;
        public double lookAheadFactor = 0.2;
        public double lookAheadPow = 1;
        public float trackFinDist = 10;
        public float lineSnappingDist = 1500;
        public double lateralBiasFactor = 0.5;
        public double maxLateralSpeed = 300;
        public double stoppingPow = 0.5;
        public double stoppingLAFac = 1;
        public float wayPointFinBase = 1000;
        // ================

        public double enterX;
        public double enterY;
        public double enterRot;

        public IEnumerable<bool> Track(TrajectoryReplanningObstacleAvoidance avoidance = null)
        {
            if (path == null || path.segments.Count == 0)
            {
                throw new Exception("OmniBezierTracking: path not built");
            }
            Console.WriteLine("start bezier Omni tracking...");
            var painter = UI.GetPainter("debug-bezier-omni");
            double lastDth = 0;
            double lastSpeed = 0;
            bool firstTurn = true;
            int firstTurnN = 1;
            int tics = 0;
            while (true)
            {
                tics++;
                var loc = DetourInterface.getCartLocation();

                int nearestSeg; double nearestT, nearestDist, nearestpX, nearestpY, nearestAng;
          
                path.NearestPoint(loc.x, loc.y, out nearestSeg, out nearestT, out nearestpX, out nearestpY, out nearestDist, out nearestAng);
                var remainD = path.RemainDistance(loc.x, loc.y);

                // Diagnostic only: being within trackFinDist on the first tick does not end the
                // run, since the heading check below must pass as well.
                if (tics == 1 && remainD < trackFinDist)
                {
                    Console.WriteLine("BzOmni: ARRIVED ON FIRST TICK, cart never moved - start pose already meets trackFinDist. "
                        + $"rd={remainD:0.0}"
                        + (remainD < 0 ? $" ({-remainD:0.0}mm PAST the path end)" : "")
                        + $", trackFinDist={trackFinDist:0.0}, "
                        + $"bias={nearestDist:0.0}, pos=({loc.x:0},{loc.y:0},th{loc.th:0.0}), pathLen={path.TotalLength:0.0}");
                }

                double speed = baseSpeed;


                var wayPointFin = wayPointFinBase;

                double lookAheadDist = lookAhead + Math.Pow(lastSpeed, lookAheadPow) * lookAheadFactor;
                lookAheadDist = LessMath.gaussmf(nearestDist, lineSnappingDist, 0) * lookAheadDist;
                // Near the end the look-ahead is stretched by 1 + max(0, wayPointFin -
                // remainD)/wayPointFin*stoppingLAFac. With remainD 250, wayPointFin 1000 and
                // stoppingLAFac 1 that gives ×1.75, and ×1 when 1000 or more is left.
                lookAheadDist = (float)(lookAheadDist * (1 + Math.Max(0, wayPointFin - Math.Max(0, remainD)) / wayPointFin * stoppingLAFac));

                path.GetLookaheadPoint(loc.x, loc.y, lookAheadDist, out var laX, out var laY, out var laTh, out nearestAng, out nearestT);

                bool dodgeUpdate = false;
                if (avoidance != null)
                {
                    (float destX, float destY, double outSpeed, bool reverse) = avoidance.Dodge((float)nearestpX, (float)nearestpY, loc,
                        (float)laX, (float)laY,
                        (float)laX, (float)laY, speed);
                    laX = destX;
                    laY = destY;
                    speed = outSpeed;
                    dodgeUpdate = reverse;
                }


                if (dodgeUpdate)
                {
                    G.oDriver.MoveCart(0, 0, 0);
                    // Stopped: the rate limiter starts again from rest.
                    enterX = enterY = enterRot = 0;
                    yield return true;
                    continue;
                }

                // (ea, na) is the unit vector along the look-ahead heading and (eb, nb) its left
                // perpendicular, used to combine forward speed with lateral correction.
                var th = laTh / 180 * Math.PI; // the target robot direction (faces)
                var ea = Math.Cos(th);
                var na = Math.Sin(th);
                var eb = -na;
                var nb = ea;
                
                // The lateral correction has the sign opposite to nearestDist and is clamped to
                // ±maxLateralSpeed.
                var latOff = -nearestDist * lateralBiasFactor;
                if (Math.Abs(latOff) > maxLateralSpeed) latOff = Math.Sign(latOff) * maxLateralSpeed;

                var dth = LessMath.thDiff((float)loc.th, (float)laTh);
                // Inside wayPointFin, speed goes from baseSpeed down to finSpeed by
                // (remainD/wayPointFin)^stoppingPow, or lower where the avoidance slowed it. The run
                // ends only when both the distance and the heading are within tolerance.
                if (remainD < wayPointFin)
                {
                    // Example: with 250 left of wayPointFin 1000, stoppingPow 0.5 and finSpeed 0,
                    // speed is capped at half of baseSpeed.
                    speed = Math.Min(speed, Math.Pow(Math.Max(0, remainD) / wayPointFin, stoppingPow) * (baseSpeed - finSpeed) + finSpeed);
                    if (remainD < trackFinDist && Math.Abs(dth) < finThAccuracy)
                    {
                        G.oDriver.MoveCart(0, 0, 0);
                        Console.WriteLine("BzOmni End");
                        yield break;
                    }
                }
                dth = dth - nffac * lastDth;
                double dthCap = dth;
                // While firstTurn holds, speedGain is 0, so the cart only rotates. The phase ends
                // after five consecutive ticks within firstThAccuracy at the start (six after any
                // miss resets the count to 0), or at once if firstThAccuracy exceeds 90.
                if (Math.Abs(dth) < firstThAccuracy & firstTurn)
                {
                    firstTurnN++;
                    if (firstTurnN > 5 || firstThAccuracy > 90)
                    {
                        firstTurn = false;
                    }
                }
                else
                {
                    firstTurnN = 0;
                }
                var speedGain = firstTurn ? 0 : LessMath.gaussmf(dth, speedDegThres, 0);
                speed *= speedGain;
                var objaX = ea * speed + eb * latOff;
                var objaY = na * speed + nb * latOff;

                var th2 = loc.th / 180 * Math.PI;
                // Rotating by -loc.th expresses the path-frame objective in the cart's own axes.
                // Each component then moves at most thresAcc per step toward its target through
                // the persistent enter fields.
                var groundObjX = objaX * Math.Cos(th2) + objaY * Math.Sin(th2);
                enterX -= Math.Sign(enterX - groundObjX) * Math.Min(thresAcc, Math.Abs(enterX - groundObjX));
                groundObjX = enterX;

                var groundObjY = -objaX * Math.Sin(th2) + objaY * Math.Cos(th2);
                enterY -= Math.Sign(enterY - groundObjY) * Math.Min(thresAcc, Math.Abs(enterY - groundObjY));
                groundObjY = enterY;

                var groundRot = dth;
                enterRot -= Math.Sign(enterRot - groundRot) * Math.Min(thresWAcc, Math.Abs(enterRot - groundRot));
                groundRot = enterRot;

                // The clamp is applied after the rate limiter, so enterRot itself may go beyond
                // maxWSpeed.
                if (Math.Abs(groundRot) > maxWSpeed)
                {
                    groundRot = Math.Sign(groundRot) * maxWSpeed;
                }
                G.oDriver.MoveCart((float)groundObjX, (float)groundObjY, (float)groundRot);
                painter.Clear();


                DrawPathVisualization(painter, loc, laX, laY);


                if (debugPrint)
                    FundamentalLib.Hedingben.ToastText($"BzOmni xyr:{groundObjX:0.0}/{groundObjY:0.0}/{groundRot:0.0}," +
                        $"v{speed:0.00},lat:{latOff:0.0},dth:{dth:0.0},bias:{nearestDist:0.0},rd:{remainD:0.0}", "OmniBezierTracking-debug");


                // Low-pass filters of the corrected heading error and the commanded speed
                // magnitude feed the damping term and the speed-dependent look-ahead of the next
                // step.
                lastDth = dthCap * 0.05 + 0.95 * lastDth;
                lastSpeed = Math.Sqrt(groundObjX * groundObjX + groundObjY * groundObjY) * 0.05 + 0.95 * lastSpeed;
                yield return true;
            }
        }

        /// <summary>
        /// Draws the sampled path as consecutive line segments and a white arrow from the cart pose
        /// to the look-ahead point.
        /// </summary>
        private void DrawPathVisualization(Painter painter, Interfaces.Location pos, double lkx, double lky)
        {
            path.SamplePath(60, out var sX, out var sY);
            for (int i = 0; i < sX.Length - 1; i++)
            {
                painter.Add(new Painter.Line()
                {
                    color = Color.DarkCyan, width = 1,
                    xy = new Sensors.float2[]
                    {
                        new Sensors.float2() { x = (float)sX[i], y = (float)sY[i] },
                        new Sensors.float2() { x = (float)sX[i+1], y = (float)sY[i+1] }
                    }
                });
            }
            painter.Add(new Painter.Line()
            {
                color = Color.White, endArrow = true,
                xy = new Sensors.float2[]
                {
                    new Sensors.float2() { x = (float)pos.x, y = (float)pos.y },
                    new Sensors.float2() { x = (float)lkx, y = (float)lky }
                }
            });
        }
    }
}
