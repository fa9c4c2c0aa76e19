/*
 * Drives the robot into a three-walled recess seen by a 2D lidar. Each tick the lidar frame is
 * moved into the robot frame and split into line segments. Three-segment arrangements are searched
 * for a back wall with one side wall on each side of the forward axis. The first match gives a
 * steering angle toward a look-ahead point on its approach path and a speed that tapers with the
 * distance to the back wall; fi smooths that speed before calling moveAction. The iterator ends
 * once inside stopDistance and throws after too many ticks in a row without a match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Drawing;
using System.Xml.XPath;
using FundamentalLib;
using ClumsyCore.Pilot;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using CalvanexProtect;
using OpenCvSharp;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.LayoutDefinition;
using ClumsyDance.ClumsyWalk.Detectors;
using Interfaces = ClumsyCore.Interfaces;

namespace ClumsyDance.ClumsyDance.Movements
{
    public class TopHatFollowing : ClumsyCore.Pilot.MovementDefinition
    {
        /// <summary>
        /// Leaf function to move robot.
        /// </summary>
        public Action<double, double> moveAction;

        /// <summary>
        /// Name looked up in the layout each tick to find the Lidar2D; a wrong name makes that
        /// lookup fail at the first frame.
        /// </summary>
        public string lidar2dName = "noName";
        
        #region Detection
        /// <summary>
        /// The five detection values below are copied into LineDetector's static settings when Get
        /// starts, so they stay in effect for any other user of LineDetector afterwards.
        /// </summary>
        public double distBetween = 50;
        public double dist2Line = 5;
        public double avgDist2Line = 3;
        public double angleThreshold = 10;
        public int angleInvalidCnt = 4;
        public int numSeed = 10;
        /// <summary>
        /// Current smoothed speed, kept between ticks and between runs; fi moves it toward each
        /// requested speed.
        /// </summary>
        public double enterSpeed;
        #endregion

        /// <summary>
        /// Largest change fi allows in enterSpeed per call, e.g. from 0 toward 100 with 30 it goes
        /// 30, 60, 90, 100.
        /// </summary>
        public double thresAcc = 30;

        #region TopHat
        /// <summary>
        /// Any value of zero or below turns the width check off; otherwise a recess more than 100
        /// wider or narrower is rejected.
        /// </summary>
        public double knownWidth = -1;
        public int failThreshold = 10;
        /// <summary>
        /// Speed starts tapering once the back wall is closer than stopDistance plus this value.
        /// </summary>
        public double slowDownDist = 500;
        public double stopDistance = 600;
        /// <summary>
        /// How far along the approach path, past the foot point nearest the robot, the steering
        /// target is placed.
        /// </summary>
        public double lookAhead = 500;
        #endregion
        
        private Vector2 TransformPoint2D(Tuple<float, float, float> b, Tuple<float, float, float> t)
        {
            var res = b.Transform2D(t);
            return new Vector2(res.Item1, res.Item2);
        }

        public double baseSpeed;
        public float finSpeed;
        /// <summary>
        /// Exponent of the taper curve; 0.5 keeps speed high longer and drops it near the stop
        /// line.
        /// </summary>
        public double stoppingPow = 0.5;
        public double midBias = 0;
        public bool isReverse;

        [LicenseOrBlockAttribute]
        public override IEnumerable<bool> Get()
        {
            new LicenseOrBlockAttribute().OnEntry();
            global::ClumsyDance.ClumsyWalk.Detectors.LineDetector.DistanceBetween = distBetween;
            global::ClumsyDance.ClumsyWalk.Detectors.LineDetector.Distance2Line = dist2Line;
            global::ClumsyDance.ClumsyWalk.Detectors.LineDetector.AvgDistance2Line = avgDist2Line;
            global::ClumsyDance.ClumsyWalk.Detectors.LineDetector.AngleInvalidCnt = angleInvalidCnt;
            global::ClumsyDance.ClumsyWalk.Detectors.LineDetector.AngleThreshold = angleThreshold;
            var failCnt = 0;
            while (true)
            {
                // Yields before any work, so the caller drives one lidar frame per step.
                yield return true;
                
                var ll = ClumsyCore.Configuration.conf.layout.FindByName<Lidar2D>(lidar2dName);
                var info = ll.getStatus() as Lidar2DStat;
                var pts = info!.lastFrame.ToList();
                var loc = Interfaces.DetourInterface.lastLocation;
                // Lidar mounting pose on the robot, used to move raw lidar points into the robot
                // frame.
                var lidarPos = Tuple.Create(ll.x + 0.0, ll.y + 0.0, ll.th + 0.0);
                var pose = Tuple.Create(loc.x, loc.y, loc.th).Transform2D(lidarPos);
                var lines = global::ClumsyDance.ClumsyWalk.Detectors.LineDetector.DetectAllLineSegments(
                    pts.Select(p =>
                    {
                        var p1 = lidarPos.Transform2D(Tuple.Create(p.x + 0d, p.y + 0d, 0d));
                        return new Vector2((float) p1.Item1, (float) p1.Item2);
                    }).ToList(), numSeed, false);

                var painter = UI.GetPainter("TopHatFollowing_World_painter", false, Tuple.Create(0d, 0d, 0d));
                var painterLidar = UI.GetPainter("TopHatFollowing_painter", true);
                painter.Clear();
                painterLidar.Clear();
                bool success = false;
                bool atEnd = false;
                
                // Candidates are tried in turn and the loop breaks at the first one that passes,
                // so only that one steers the robot this tick.
                foreach (var passList in lines.GetPermutations(3))
                {
                    var l1 = passList[0];
                    var l2 = passList[1];
                    var l3 = passList[2];
                    // The middle line is the back wall and must lie at least 60 from the forward
                    // axis, i.e. across the robot's path.
                    if (LessMath.AngleBetweenLines(new LineSegment(0, 0, 1000, 0), l2) < 60)
                        continue;
                    var p31 = l1.Src;
                    var p32 = l1.Dst;
                    var p41 = l3.Src;
                    var p42 = l3.Dst;
                    // The first side line must start left of the forward axis and the third must
                    // not, so the side walls sit on opposite sides.
                    if (Vector2.Zero.IsAtLeft(Vector2.UnitX, p31) == false)
                        continue;
                    if (Vector2.Zero.IsAtLeft(Vector2.UnitX, p41) == true)
                        continue;

                    var p21 = l2.Src;
                    var p22 = l2.Dst;
                    
                    // Endpoints are put in a fixed left/right order around the robot; l3's pair is
                    // passed swapped so both side lines get a matching direction for the tests
                    // below.
                    DetectorHelper.SetLeftRight(Vector2.Zero, ref p21, ref p22);
                    DetectorHelper.SetLeftRight(Vector2.Zero, ref p31, ref p32);
                    DetectorHelper.SetLeftRight(Vector2.Zero, ref p42, ref p41);
                    // Rejects arrangements whose endpoint order does not put the side lines and
                    // the back line into the recess shape.
                    if (p21.IsAtLeft(p22, p31) == true)
                        continue;
                    if (p21.IsAtLeft(p22, p41) == true)
                        continue;
                    if (p31.IsAtLeft(p32, p22) == true)
                        continue;
                    if (p41.IsAtLeft(p42, p21) == false)
                        continue;
                    // Both side walls must be within 5 of perpendicular to the back wall.
                    if (LessMath.AngleBetweenLines(l2.Src.X, l2.Src.Y, l2.Dst.X, l2.Dst.Y,
                            l1.Src.X, l1.Src.Y, l1.Dst.X, l1.Dst.Y) < 85)
                        continue;
                    if (LessMath.AngleBetweenLines(l2.Src.X, l2.Src.Y, l2.Dst.X, l2.Dst.Y,
                            l3.Src.X, l3.Src.Y, l3.Dst.X, l3.Dst.Y) < 85)
                        continue;
                    
                    // The corners are where each side wall's line meets the back wall's line;
                    // parallel lines give no corner and the candidate is dropped.
                    var (tp1, ip1) = LessMath.TwoLinesIntersection(p31, p32, p21, p22);
                    if (tp1 == false)
                        continue;
                    var (tp2, ip2) = LessMath.TwoLinesIntersection(p41, p42, p21, p22);
                    if (tp2 == false)
                        continue;
                    
                    if (Vector2.Zero.IsAtLeft(Vector2.UnitX, ip1) == false)
                        continue;
                    if (Vector2.Zero.IsAtLeft(Vector2.UnitX, ip2) == true)
                        continue;

                    // Recess width is the distance between the two corners, e.g. corners 700 apart
                    // with knownWidth 800 are rejected because 100 is exceeded.
                    var wallWidth = Vector2.Distance(ip1, ip2);
                    if (knownWidth > 0)
                    {
                        if (Math.Abs(knownWidth - wallWidth) > 100)
                            continue;
                    }

                    var approachPath = DetectorHelper.GetApproachPath(new LineSegment(ip1, ip2), CoordinateSystem.Local,
                        5000, Tuple.Create<float, float, float>(0, (float)midBias, 0));
                    painter.DrawLine(Color.DarkCyan, approachPath.WorldPath);

                    success = true;
                    var l22 = new LineSegment(p21, p22);
                    painter.DrawLine(Color.Chartreuse, l22);
                    painter.DrawLine(Color.Cyan, p31, p32, thickness: 3);
                    painter.DrawLine(Color.Gold, p41, p42, thickness: 3);

                    // Perpendicular distance from the robot origin to the back wall line; it
                    // drives both the speed taper and the stop test.
                    var localOffset = LessMath.Point2LineDist(0, 0, ip1.X, ip1.Y, ip2.X, ip2.Y);
                    Zalsazo.ToastText($"wallD:{localOffset:0.0}, angle:{approachPath.WorldPath.Angle():0.0}", "3 walls");

                    // Foot of the perpendicular from the robot onto the approach path; stepping
                    // lookAhead from it along the path angle gives the target, so the robot steers
                    // back onto the path.
                    var hp = LessMath.PerpendicularPoint(Vector2.Zero, approachPath.WorldPath);
                    var armToNearestPoint = new LineSegment(Vector2.Zero, hp);
                    
                    painter.DrawLine(Color.Red, armToNearestPoint, false, false);

                    var target = Tuple.Create(hp.X, hp.Y, (float) approachPath.WorldPath.Angle())
                        .Transform2D(Tuple.Create((float) lookAhead, 0f, 0f));
                    var armToTarget = new LineSegment(Vector2.Zero, new Vector2(target.Item1, target.Item2));
                   
                    painter.DrawLine(Color.Red, armToTarget);

                    // In reverse the reference heading is 180, so rotDiff is measured against the
                    // robot's back.
                    var rotAngle = LessMath.RoundTh((isReverse ? 180 : 0));
                    var rotDiff = armToTarget.Angle().ThDiff(rotAngle);
                    
                    var speed = baseSpeed;
                    if (localOffset < stopDistance + slowDownDist)
                    {
                        // With stopDistance 600, slowDownDist 500, stoppingPow 0.5, baseSpeed 400
                        // and finSpeed 100, an offset of 725 gives (125/500)^0.5 = 0.5, so speed
                        // is 0.5*300+100 = 250; at 600 or less it is finSpeed.
                        speed = Math.Pow(Math.Max(0, localOffset - stopDistance) / slowDownDist, stoppingPow) *
                                (baseSpeed - finSpeed) + finSpeed;
                    }

                    if (isReverse)
                    {
                        speed *= -1;
                    }
                    
                    // The command below is still sent on this tick, then the outer loop ends and
                    // the iterator finishes.
                    if (localOffset < stopDistance)
                    {
                        atEnd = true;
                    }
                    
                    fi(rotDiff, speed);
                    
                    break;
                }

                if (atEnd)
                {
                    break;
                }

                if (!success)
                {
                    // failCnt counts frames in a row with no match and resets on any success. Past
                    // failThreshold the robot is stopped and the movement fails.
                    failCnt += 1;
                    if (failCnt > failThreshold)
                    {
                        moveAction(0, 0);
                        throw new Exception($"TopHat recess not found in {failCnt} scans");
                    }
                }
                else
                {
                    failCnt = 0;
                }

            }
        }

        private void fi(double th, double speed)
        {
            // Moves enterSpeed toward the requested speed by at most thresAcc, so a sudden jump in
            // the target is spread over several ticks.
            enterSpeed -= Math.Sign(enterSpeed - speed) * Math.Min(thresAcc, Math.Abs(enterSpeed - speed));
            speed = enterSpeed;
            DLog.Log($"move:{th:0.0},{speed:0.0} slot-follow-move");

            moveAction(th, speed);
        }
    }
}
