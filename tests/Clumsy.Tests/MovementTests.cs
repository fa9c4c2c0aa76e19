/*
 * ClumsyDance movements run here through Run against the same simulated robot as the drive plans,
 * with sensors declared by Sim.Layout and scenes supplied by Sim.Feed or Sim.Scan. Run does not
 * set the pose, so each test sets it first; some tests also write a lidar status directly or read
 * the dots a painter has drawn. Scenes and timers are held in using variables so they end with
 * their test and do not leak into the next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.DrivePlans;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyDance.Movements;
using Xunit;

namespace Clumsy.Tests
{
    /// <summary>
    /// ClumsyDance's movements run by a DriveTask on the simulated robot of SimPilot, with scans
    /// cast from a scene at its moving pose.
    /// </summary>
    public class MovementTests
    {
        /// <summary>
        /// The 40-second default is longer than in the drive plan tests; a movement that has not
        /// ended is stopped before the assertion fails, so it does not keep driving the shared
        /// simulated robot.
        /// </summary>
        static Location Run(IEnumerable<bool> movement, int seconds = 40)
        {
            var task = new DriveTask(movement);
            var ended = Task.Run(task.Wait).Wait(seconds * 1000);
            if (!ended) task.Stop();
            Assert.True(ended, "the movement did not end");
            return DetourInterface.lastLocation;
        }

        /// <summary>
        /// A short horizon keeps each cycle quick in a debug build; the steering wheel, which
        /// takes a quarter second to turn across, is steadier when cross-track error weighs less.
        /// </summary>
        [Theory]
        [InlineData(BezierMPC.DriveType.Steering, 0.1)]
        [InlineData(BezierMPC.DriveType.Differential, 10)]
        [InlineData(BezierMPC.DriveType.Omni, 10)]
        public void BezierMpcEndsAtThePathEnd(BezierMPC.DriveType kind, double weightCrossTrack)
        {
            // Each drive type follows the same curve from the origin and must end within 100 mm of
            // (2000, 700), measured as straight-line distance.
            Sim.Pose(0, 0, 0);
            var end = Run(new BezierMPC { driveType = kind, path = BezierPath.BuildPath(new double[] { 0, 0, 1000, 0, 2000, 700 }), wheelBase = 800, trackWidth = 600, horizon = 5, weightCrossTrack = weightCrossTrack, debugPrint = false }.Follow());
            Assert.InRange(LessMath.dist(end.x, end.y, 2000, 700), 0, 100);
        }

        [Fact]
        public void SlotFollowingStopsBeforeThePillarPair()
        {
            // The lidar sits 300 mm ahead of the robot's centre, and the robot starts 30 mm to the
            // side of the centre line between the pillars.
            Sim.Layout("{\"type\":\"lidar2d\",\"options\":{\"name\":\"slot-lidar\",\"x\":300,\"y\":0,\"th\":0}}");
            Sim.Pose(0, 30, 0);
            // The two circles at x 2000 are 700 apart, matching TrayWidth, and the feed ends with
            // the test.
            using var scene = Sim.Feed("slot-lidar", "{\"circles\":[[2000,350,35],[2000,-350,35]]}");
            // moveAction receives heading then speed, while MoveCart takes speed then heading,
            // hence the swapped order.
            var end = Run(new SlotFollowing { TrayWidth = 700, BlobPointCount = 3, BaseSpeed = 400, moveAction = (th, v) => G.swDriver.MoveCart(v, th) }.ContinousFollow());
            // It ends as the pair comes within StopDistance + SlowdownDistance (550 mm).
            Assert.InRange(end.x, 1350, 1550);
            // The robot has to stay within 30 mm of the centre line between the two pillars.
            Assert.InRange(end.y, -30, 30);
        }

        [Fact]
        public void KivaFollowCentresBetweenTheShelfLegs()
        {
            Sim.Layout("{\"type\":\"lidar2d\",\"options\":{\"name\":\"frontlidar\",\"x\":0,\"y\":0,\"th\":0}}");
            // Each call feeds its own set of legs and disposes the feed afterwards, so the second
            // call's legs replace the first call's.
            void FollowBetween(IEnumerable<string> legs)
            {
                using var scene = Sim.Feed("frontlidar", "{\"circles\":[" + string.Join(",", legs) + "]}");
                var end = Run(new KivaFollowShelfOfManyLegs { inshelfMillis = 4000, dfac = 150 }.Get());
                Assert.InRange(end.x, 1000, 1500);
                Assert.InRange(end.y, -30, 30);
            }
            // Starting 60 mm off centre and turned 4 degrees, the robot faces two rows of 8 legs
            // at y ±575, spaced 250 apart from x 600 to 2350.
            Sim.Pose(0, 60, 4);
            FollowBetween(Enumerable.Range(0, 8).SelectMany(i => new[] { $"[{600 + 250 * i},575,30]", $"[{600 + 250 * i},-575,30]" }));

            // Where one row of legs ends, the robot goes straight on.
            Sim.Pose(0, 0, 0);
            // The full row stays on the right, while the left row stops after x 600, 850 and 1100.
            FollowBetween(Enumerable.Range(0, 8).Select(i => $"[{600 + 250 * i},-575,30]").Concat(new[] { "[600,575,30]", "[850,575,30]", "[1100,575,30]" }));
        }

        [Fact]
        public void ReflexDockDrivesAlongTheReflectorsToTheLast()
        {
            // The dock's lidar looks backwards; its reflectors are given in its frame from the pose.
            Sim.Layout("{\"type\":\"lidar2d\",\"options\":{\"name\":\"frontlidar\",\"x\":0,\"y\":0,\"th\":180}}");
            Sim.Pose(0, 100, 3);
            // The status is written directly, so the dock reads the reflectors this test places
            // and no scan is needed.
            var stat = (Lidar2DStat)Configuration.conf.layout.FindByName<Lidar2D>("frontlidar").getStatus();
            // Six reflectors at y 700, spaced 300 apart from x 2500 to 4000.
            var reflectors = Enumerable.Range(0, 6).Select(i => Tuple.Create(2500.0 + 300 * i, 700.0, 0.0)).ToArray();
            // Every 20 ms, starting at once, the reflectors are recomputed in the frame of the
            // backward-facing lidar at the robot's current pose, whose heading is the robot's plus
            // 180.
            using var seen = new Timer(_ =>
            {
                var l = DetourInterface.lastLocation;
                var lidar = Tuple.Create(l.x, l.y, l.th + 180);
                stat.lastCapture = new Lidar2DStat.Frame
                {
                    reflexLs = reflectors.Select(r => LessMath.SolveTransform2D(lidar, r)).Select(p => new float2 { x = (float)p.Item1, y = (float)p.Item2 }).ToArray()
                };
            }, null, 0, 20);
            // Docking blocks, so it runs on a pool thread with a 60-second limit.
            Assert.True(Task.Run(() => ReflexDock.Dock()).Wait(60000));
            var end = DetourInterface.lastLocation;
            // The range includes x 4000, where the last reflector stands.
            Assert.InRange(end.x, 3500, 4100);
            Assert.InRange(end.y, 0, 100);
        }

        [Fact]
        public void WalkableTargetKeepsOffANearWall()
        {
            Sim.Layout("{\"type\":\"lidar2d\",\"options\":{\"name\":\"walk-lidar\",\"x\":0,\"y\":0,\"th\":0}}");
            Sim.Pose(0, 0, 0);
            Sim.Scan("walk-lidar", Sim.Wall(100, 700, 3000, 700, 300));
            // GetWalkable reads the latest scan that Sim.Scan left for walk-lidar.
            var target = LidarDetectWalkable.GetWalkable("walk-lidar", 1000);
            // Straight on, pushed right by three times the wall's intrusion of about 300 mm.
            Assert.InRange(target.Dst.X, 4900, 5100);
            Assert.InRange(target.Dst.Y, -1000, -850);
        }

        [Fact]
        public void WheelOdometryTurnsTowardsTheSlowerWheel()
        {
            // The two wheels are 600 mm apart; clearing the painter ensures that its last graph is
            // a dot from this run.
            Sim.Layout("{\"type\":\"wheel\",\"options\":{\"name\":\"left\",\"x\":0,\"y\":300}},{\"type\":\"wheel\",\"options\":{\"name\":\"right\",\"x\":0,\"y\":-300}}");
            var painter = UI.GetPainter("painter");
            painter.Clear();
            // Get is lazy: each MoveNext advances the odometry by one step, and the two wheel
            // deltas differ, so the path curves.
            var steps = new LRWheelOdometryCalculator { WheelDetal = new[] { new System.Numerics.Vector2(10, 0), new System.Numerics.Vector2(20, 0) } }.Get().GetEnumerator();
            for (var i = 0; i < 20; i++) steps.MoveNext();
            // The mean delta of 15 over 20 steps is 300, and x falls short of that because the
            // path bends towards positive y.
            var last = (Painter.Dot)painter.graphs.Last();
            Assert.InRange(last.x, 250, 285);
            Assert.InRange(last.y, 20, 60);

            // Split into sub-steps, the same travel takes the robot as far.
            painter.Clear();
            // interpN splits each step into 4 sub-steps, and the same ranges must still hold.
            steps = new LRWheelOdometryCalculator { WheelDetal = new[] { new System.Numerics.Vector2(10, 0), new System.Numerics.Vector2(20, 0) }, interpN = 4 }.Get().GetEnumerator();
            for (var i = 0; i < 20; i++) steps.MoveNext();
            last = (Painter.Dot)painter.graphs.Last();
            Assert.InRange(last.x, 250, 285);
            Assert.InRange(last.y, 20, 60);
        }
    }
}
