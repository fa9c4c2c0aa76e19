/*
 * Tests TrajectoryReplanningObstacleAvoidance on points fed to a layout lidar named tra-lidar. The
 * first test calls Dodge directly with the car at the origin. It checks that the car stops for a
 * wall close ahead and moves its lookahead to the left for one ahead on the right. The second test
 * runs DriveTasks with LeftRightWheelTracking and then OmniBezierTracking. Meanwhile a background
 * task rescans a fixed world wall, converted into the robot's frame from the current simulated
 * pose.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClumsyCore;
using ClumsyCore.DrivePlans;
using ClumsyCore.Interfaces;
using Xunit;

namespace Clumsy.Tests
{
    /// <summary>
    /// TrajectoryReplanningObstacleAvoidance on what the layout's Lidar2D sees.
    /// </summary>
    public class AvoidanceTests
    {
        [Fact]
        public void NearObstacleStopsAndSideObstacleIsDodged()
        {
            Sim.Layout("{\"type\":\"lidar2d\",\"options\":{\"name\":\"tra-lidar\"}}");
            Sim.Pose(0, 0, 0);
            // Dodge is always called with the same arguments, so between calls only the scan
            // changes.
            var tra = new TrajectoryReplanningObstacleAvoidance { dodge = true };
            (float x, float y, double speed, bool stop) Dodge() => tra.Dodge(0, 0, DetourInterface.lastLocation, 3000, 0, 500, 0, 500);

            // Nearer than half the cart's length, right ahead.
            Sim.Scan("tra-lidar", Sim.Wall(150, -100, 150, 100, 20));
            // Lookahead (500, 0), speed 0 and stop set.
            Assert.Equal((500f, 0f, 0.0, true), Dodge());

            // Ahead on the right: the lookahead moves to the left, at full speed.
            Sim.Scan("tra-lidar", Sim.Wall(700, -300, 700, -100, 20));
            var (x, y, speed, stop) = Dodge();
            // Positive y is to the left, so y above 200 means the lookahead was pushed away from
            // the obstacle.
            Assert.True(y > 200, $"lookahead ({x}, {y})");
            Assert.Equal(500, speed);
            Assert.False(stop);
        }

        [Fact]
        public void PlanWithAvoidanceStopsBeforeAWall()
        {
            Sim.Layout("{\"type\":\"lidar2d\",\"options\":{\"name\":\"tra-lidar\"}}");
            Sim.Pose(0, 0, 0);
            using var seeing = new CancellationTokenSource();
            // The lidar sees a wall across the way at x = 1500, from where the robot is.
            var lidar = Task.Run(() =>
            {
                while (!seeing.IsCancellationRequested)
                {
                    // The simulated heading is in degrees and is turned into radians for the
                    // rotation below.
                    var (px, py, th) = (SimPilot.x, SimPilot.y, SimPilot.th / 180 * Math.PI);
                    // World to robot frame: the offset from the robot is rotated by -th. At pose
                    // (1000, 0, 0°) the wall at x = 1500 is scanned 500 mm ahead.
                    Sim.Scan("tra-lidar", Sim.Wall(1500, -600, 1500, 600, 60).Select(p =>
                        ((float)((p.Item1 - px) * Math.Cos(th) + (p.Item2 - py) * Math.Sin(th)),
                         (float)(-(p.Item1 - px) * Math.Sin(th) + (p.Item2 - py) * Math.Cos(th)))).ToArray());
                    // Rescanning every 30 ms keeps the wall where it is in the world as the robot
                    // moves.
                    Thread.Sleep(30);
                }
            });
            var lrw = new LeftRightWheelTracking { baseSpeed = 500, debugPrint = false };
            lrw.Init(0, 0);
            lrw.AddPoint(3000, 0);
            var task = new DriveTask(lrw.Track(new TrajectoryReplanningObstacleAvoidance()));
            // At 500 mm/s, 6 s would cover the whole 3000 mm track if nothing stopped the car.
            Thread.Sleep(6000);
            var stoppedAt = DetourInterface.lastLocation.x;
            Thread.Sleep(500);
            task.Stop();
            // Stopped 190–400 mm short of the wall.
            Assert.InRange(stoppedAt, 1100, 1310);
            // Moving no more than 5 mm in the next 500 ms means the car has stayed stopped.
            Assert.InRange(DetourInterface.lastLocation.x - stoppedAt, -5, 5);

            // Where the path ends past the wall, the omni plan slows for the wall too.
            Sim.Pose(0, 0, 0);
            // The Bézier path runs to x = 1700, past the wall at 1500.
            task = new DriveTask(new OmniBezierTracking { path = BezierPath.BuildPath(new double[] { 0, 0, 800, 0, 1700, 0 }), baseSpeed = 500, debugPrint = false }.Track(new TrajectoryReplanningObstacleAvoidance()));
            var fastest = 0.0;
            // About 6 s of 20 ms samples; only speeds past x = 1100 count. The test passes if the
            // car got there moving (at least 1) and at no more than 260, about half the base speed
            // of 500.
            for (var t = 0; t < 300; t++, Thread.Sleep(20))
                if (SimPilot.x > 1100) fastest = Math.Max(fastest, Math.Abs(SimPilot.v));
            task.Stop();
            // The scanning loop is stopped and joined so it does not keep feeding tra-lidar into
            // later tests.
            seeing.Cancel();
            lidar.Wait();
            Assert.InRange(fastest, 1, 260);
        }
    }
}
