/*
 * Each test here builds a drive plan from one of the ClumsyCore.DrivePlans classes and passes it
 * to Run, which places the simulated robot at the origin, runs the plan in a DriveTask and returns
 * the last pose the plan left in DetourInterface.lastLocation. Near and InRange then check that
 * pose against the plan's end point or heading. The pose is static and shared, so every test
 * starts from a fresh Sim.Pose rather than from wherever the previous test stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClumsyCore;
using ClumsyCore.DrivePlans;
using ClumsyCore.Interfaces;
using Xunit;

namespace Clumsy.Tests
{
    /// <summary>
    /// Each drive plan run by a DriveTask from a start pose, moving the simulated robot of
    /// SimPilot through G's drivers, until it ends.
    /// </summary>
    public class DrivePlanTests
    {
        /// <summary>
        /// Read by BezierPath.BuildPath as x, y pairs, so the curve ends at (2000, 700), the point
        /// every forward Bezier test expects; negating each value mirrors it through the origin to
        /// (-2000, -700).
        /// </summary>
        static readonly double[] Curve = { 0, 0, 1000, 0, 2000, 700 };

        /// <summary>
        /// Runs the plan from (0, 0, th) and returns where it ended.
        /// </summary>
        static Location Run(IEnumerable<bool> plan, double th = 0, int seconds = 30)
        {
            // Resetting the pose here keeps one test's end from becoming the next test's start; th
            // sets the starting heading.
            Sim.Pose(0, 0, th);
            var task = new DriveTask(plan);
            // Waiting on a pool thread lets Wait(ms) time out: the default of 30 seconds becomes
            // 30000 ms, and a plan still running by then fails the test with this message.
            Assert.True(Task.Run(task.Wait).Wait(seconds * 1000), "the plan did not end");
            return DetourInterface.lastLocation;
        }

        /// <summary>
        /// Each axis is checked on its own, so the accepted area is a square: with the default 60
        /// around (2000, 700), x may be 1940 to 2060 and y 640 to 760.
        /// </summary>
        static void Near(Location l, double x, double y, double tolerance = 60)
        {
            Assert.InRange(l.x, x - tolerance, x + tolerance);
            Assert.InRange(l.y, y - tolerance, y + tolerance);
        }

        [Fact]
        public void LeftRightBezierTrackingEndsAtThePathEnd() =>
            Near(Run(new LeftRightBezierTracking { path = BezierPath.BuildPath(Curve), baseSpeed = 500, debugPrint = false }.Track()), 2000, 700);

        /// <summary>
        /// With isReverse set, the cart drives backwards along the mirrored curve to (-2000, -700).
        /// </summary>
        [Fact]
        public void LeftRightBezierTrackingInReverseEndsAtThePathEnd() =>
            Near(Run(new LeftRightBezierTracking { path = BezierPath.BuildPath(Curve.Select(v => -v).ToArray()), isReverse = true, baseSpeed = 500, debugPrint = false }.Track()), -2000, -700);

        /// <summary>
        /// A segment's end action waits until the cart has gone past its end point, some time
        /// after the next segment has started.
        /// </summary>
        static void EndActionAfterNextStart(DateTime nextStarted, DateTime endAction) =>
            Assert.True((endAction - nextStarted).TotalMilliseconds > 300, $"end action {(endAction - nextStarted).TotalMilliseconds:0} ms after the next segment started");

        /// <summary>
        /// The first point carries an end action and the second a start action, so the test can
        /// tell when each fired; re-adding the same point must throw, and the cart should end at
        /// (2000, 1500) facing about 90 degrees after turning left at the corner.
        /// </summary>
        [Fact]
        public void LeftRightWheelTrackingTurnsAtTheCornerAndDefersItsEndAction()
        {
            var lrw = new LeftRightWheelTracking { baseSpeed = 500, debugPrint = false };
            // Both stay at their default value until their callbacks set them.
            DateTime endAction = default, nextStarted = default;
            lrw.Init(0, 0);
            lrw.AddPoint(2000, 0, end: () => endAction = DateTime.Now);
            // A point equal to the last one added is refused; any exception type passes.
            Assert.ThrowsAny<Exception>(() => lrw.AddPoint(2000, 0));
            lrw.AddPoint(2000, 1500, start: () => nextStarted = DateTime.Now);
            var end = Run(lrw.Track());

            Near(end, 2000, 1500);
            Assert.InRange(end.th, 85, 95);
            EndActionAfterNextStart(nextStarted, endAction);
        }

        /// <summary>
        /// A turn on the spot from heading 0 must end within one degree of 90.
        /// </summary>
        [Fact]
        public void LeftRightWheelTrackingTurnToReachesTheHeading() =>
            Assert.InRange(Run(new LeftRightWheelTracking { debugPrint = false }.TurnTo(90)).th, 89, 91);

        [Fact]
        public void OmniBezierTrackingEndsAtThePathEnd() =>
            Near(Run(new OmniBezierTracking { path = BezierPath.BuildPath(Curve), baseSpeed = 500, debugPrint = false }.Track()), 2000, 700);

        [Fact]
        public void OmniWheelTrackingReachesEachPointAndItsHeading()
        {
            var ow = new OmniWheelTracking { baseSpeed = 500, debugPrint = false };
            DateTime endAction = default, nextStarted = default;
            ow.Init(0, 0, 0);
            // The first point is given NaN as its heading and the second 90; the end heading is
            // checked against the second, with a wider position tolerance of 120.
            ow.AddPoint(1500, 0, float.NaN, end: () => endAction = DateTime.Now);
            ow.AddPoint(1500, 1500, 90, start: () => nextStarted = DateTime.Now);
            var end = Run(ow.Track());

            Near(end, 1500, 1500, 120);
            Assert.InRange(end.th, 88, 92);
            EndActionAfterNextStart(nextStarted, endAction);
        }

        [Fact]
        public void SteeringBezierFollowingEndsAtThePathEnd() =>
            Near(Run(new SteeringBezierFollowing { path = BezierPath.BuildPath(Curve), eigenLength = 800, basespeed = 500, debugPrint = false }.Follow()), 2000, 700);

        /// <summary>
        /// The reverse follower gets a look-ahead of 750 and is allowed 100 mm at the mirrored end.
        /// </summary>
        [Fact]
        public void SteeringBezierFollowingReverseEndsAtThePathEnd() =>
            Near(Run(new SteeringBezierFollowingReverse { path = BezierPath.BuildPath(Curve.Select(v => -v).ToArray()), eigenLength = 800, basespeed = 500, lookAhead = 750, debugPrint = false }.ReverseFollow()), -2000, -700, 100);

        [Fact]
        public void SteeringLineFollowingEndsAtTheLineEnd() =>
            Near(Run(new SteeringLineFollowing { srcX = 0, srcY = 0, dstX = 2500, dstY = 400, basespeed = 500, debugPrint = false }.Follow()), 2500, 400);

        /// <summary>
        /// SpinToAbsolute must keep the robot within 5 mm of where it started while its heading
        /// reaches 87 to 93 degrees.
        /// </summary>
        [Fact]
        public void SteeringLineFollowingSpinToAbsoluteTurnsOnTheSpot()
        {
            var end = Run(new SteeringLineFollowing { debugPrint = false }.SpinToAbsolute(90));
            Near(end, 0, 0, 5);
            Assert.InRange(end.th, 87, 93);
        }

        [Fact]
        public void SteeringLineFollowingReverseEndsAtTheLineEnd() =>
            Near(Run(new SteeringLineFollowingReverse { srcX = 0, srcY = 0, dstX = -2500, dstY = -400, basespeed = 500, debugPrint = false }.ReverseFollow()), -2500, -400);

        [Fact]
        public void MultiAckermannFollowingEndsAtTheLineEnd() =>
            Near(Run(new MultiAckermannFollowing { srcX = 0, srcY = 0, dstX = 2500, dstY = 400, basespeed = 500, debugPrint = false }.Follow()), 2500, 400);

        /// <summary>
        /// Run resets the pose each time, so these four plans are checked independently: a 1000 mm
        /// straight run, an omni move expected to end at (0, 500), opposite wheel speeds that only
        /// turn the robot, and a steering move whose heading should end between 25 and 36.
        /// </summary>
        [Fact]
        public void DirectSpeedPlansDriveAsTold()
        {
            Near(Run(DirectSpeed.StableGoDist(DirectSpeed.DifferentialSpeed, 1000, basespeed: 1000)), 1000, 0, 30);
            Near(Run(DirectSpeed.GoOmni(0, 500, 0, 1000)), 0, 500, 40);
            Assert.InRange(Run(DirectSpeed.GoLeftRight(-300, 300, 1000)).th, 50, 65);
            Assert.InRange(Run(DirectSpeed.GoSteering(500, 90, 1000)).th, 25, 36);
        }
    }
}
