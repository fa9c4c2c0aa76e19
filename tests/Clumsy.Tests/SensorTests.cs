/*
 * Tests the safety regions that watch 2D lidars, 3D lidars and 3D cameras, the z-slice and
 * obstacle scans built from 3D sensors, and the cart trail painter, each fed by Sim. Each region
 * comes from a JSON layout and is started with capture. The test then polls its status object with
 * Sim.Until until the expected trigger shows. The 3D tests start casting frames from the shared
 * pillar-and-wall scene before loading the layout, and dispose the casting timers when the test
 * ends. The robot's pose is set with Sim.Pose, and the casters and the cart trail read it.
 */
using System;
using System.Linq;
using System.Threading;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyDance.Sensors;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Clumsy.Tests
{
    /// <summary>
    /// The safety regions, the 3D sensor types and the cart trail, with the robot at the origin.
    /// </summary>
    public class SensorTests
    {
        /// <summary>A pillar (r 150) 1 m ahead and a wall 2 m ahead.</summary>
        const string Scene = "{\"segments\":[[2000,-3000,2000,3000]],\"circles\":[[1000,0,150]]}";

        /// <summary>
        /// Binds Sim.Cast to the fixed Scene: a pillar of radius 150 centred at x 1000 and a wall
        /// along x 2000. The returned Timer posts a frame every 40 ms until it is disposed, so
        /// callers hold it in a using.
        /// </summary>
        static Timer Cast(Func<JObject, Robot.Scene, Action<long, (double, double, double)>> sensor, string options) =>
            Sim.Cast(sensor, JObject.Parse(options), Scene);

        [Fact]
        public void LidarRegionTriggersWithStrengthAndNamesItsGroup()
        {
            // The region is tied to the 2D lidar by name through usingLidars. Its contour is the
            // rectangle x 0..1000, y -300..300 in mm, and it reports the group "stop" when
            // triggered.
            Sim.Layout("{\"type\":\"lidar2d\",\"options\":{\"name\":\"ssc-lidar\"}}," +
                       "{\"type\":\"lidarssc\",\"options\":{\"name\":\"ssc\",\"group\":[\"stop\"],\"usingLidars\":\"ssc-lidar\",\"contour\":[0,-300,1000,-300,1000,300,0,300]}}");
            var region = Configuration.conf.layout.FindByName<LidarSSC>("ssc");
            // The status is fetched once and then polled, so the test relies on its fields being
            // updated in place after capture.
            var stat = (LidarSSCStat)region.getStatus();
            region.capture();

            // Twenty points at x 600 fall inside the contour, and ten at x 3000 fall outside it,
            // so dots counts only the 20 inside.
            Sim.Scan("ssc-lidar", Sim.Wall(600, -200, 600, 200, 20).Concat(Sim.Wall(3000, -200, 3000, 200, 10)).ToArray());
            Sim.Until(() => stat.triggered);
            Assert.Equal(20, stat.dots);
            // The 10th point, at 600 mm: 1 - (600 - 100) / (1000 - 100).
            Assert.InRange(stat.triggeredVal, 0.43, 0.46);
            // Filtered by the given groups, only the triggered "stop" is returned. Called with no
            // filter, it returns every triggered group.
            Assert.Equal(new[] { "stop" }, LidarSSC.GetGroupLidarSSC(new[] { "stop", "slow" }));
            Assert.Equal(new[] { "stop" }, LidarSSC.GetGroupLidarSSC());

            // The same wall with only 10 points must clear the trigger and reset triggeredVal to
            // 0, so the point count matters, not only where the points lie.
            Sim.Scan("ssc-lidar", Sim.Wall(600, -200, 600, 200, 10));
            Sim.Until(() => !stat.triggered);
            Assert.Equal(0, stat.triggeredVal);

            // Built outside the layout: ssc-lidar resolves, but nolidar does not, and capture
            // throws naming the missing one.
            var unknown = new LidarSSC { name = "ssc2", usingLidars = "ssc-lidar,nolidar" };
            Assert.Equal("No lidar nolidar", Assert.Throws<Exception>(unknown.capture).Message);
            // After the failed capture, status keeps the value it has before any capture.
            Assert.Equal("未开始捕获", ((LidarSSCStat)unknown.getStatus()).status);
        }

        [Fact]
        public void RegionsOfA3DLidarAndACameraTriggerOnThePillar()
        {
            // The pose is set first because each Cast frame is cast from
            // DetourInterface.lastLocation.
            Sim.Pose(0, 0, 0);
            using var lidar = Cast(Robot.Sensors.Lidar3D, "{\"name\":\"ssc-top\",\"z\":500}");
            using var camera = Cast(Robot.Sensors.Camera3D, "{\"name\":\"ssc-cam\",\"z\":500}");
            // Both sensors sit 500 mm up, and both regions share the contour x 0..1500, y
            // -400..400, which holds the pillar but not the wall.
            Sim.Layout("{\"type\":\"lidar3d\",\"options\":{\"name\":\"ssc-top\",\"z\":500}}," +
                       "{\"type\":\"camera3d\",\"options\":{\"name\":\"ssc-cam\",\"z\":500}}," +
                       "{\"type\":\"lidar3dssc\",\"options\":{\"name\":\"ssc3d\",\"group\":[\"front\"],\"usingLidars\":\"ssc-top\",\"contour\":[0,-400,1500,-400,1500,400,0,400]}}," +
                       "{\"type\":\"camera3dssc\",\"options\":{\"name\":\"ssccam\",\"usingTofCams\":\"ssc-cam\",\"contour\":[0,-400,1500,-400,1500,400,0,400]}}");
            var region3d = Configuration.conf.layout.FindByName<Lidar3DSSC>("ssc3d");
            var regionCam = Configuration.conf.layout.FindByName<Camera3DSSC>("ssccam");
            region3d.capture();
            regionCam.capture();

            // Waits for the 3D lidar region, through its static group query, before checking the
            // camera region.
            Sim.Until(() => Lidar3DSSC.GetGroupLidar3DSSC(new[] { "front" }).SequenceEqual(new[] { "front" }));
            var stat = (Camera3DSSCStat)regionCam.getStatus();
            Sim.Until(() => stat.triggered);
            // The pillar's face, 850 to 1000 mm ahead: 1 - (x - 100) / (1500 - 100).
            Assert.InRange(stat.triggeredVal, 0.34, 0.48);
            // While the pillar stays, the region stays triggered, also during a pass.
            for (var until = DateTime.Now.AddSeconds(1); DateTime.Now < until;)
                Assert.True(stat.triggered);

            // With no usingLidars set, capture throws the message prefix with no name after it.
            var empty = new Lidar3DSSC { name = "ssc3d-none" };
            Assert.Equal("No lidar3d ", Assert.Throws<Exception>(empty.capture).Message);
        }

        [Fact]
        public void SliceOfA3DLidarAndObstaclesOfACameraAreScans()
        {
            Sim.Pose(0, 0, 0);
            // The lidar sits at z 1000 and the slice keeps returns between z 900 and 1100, so the
            // slice is a flat scan at lidar height.
            using var lidar = Cast(Robot.Sensors.Lidar3D, "{\"name\":\"slice-top\",\"z\":1000}");
            using var camera = Cast(Robot.Sensors.Camera3D, "{\"name\":\"dodger\",\"z\":500}");
            Sim.Layout("{\"type\":\"lidar3d\",\"options\":{\"name\":\"slice-top\",\"z\":1000}}," +
                       "{\"type\":\"plannar3dlidarzrange\",\"options\":{\"name\":\"slice\",\"lidar3dName\":\"slice-top\",\"zmin\":900,\"zmax\":1100}}," +
                       "{\"type\":\"camera3ddodger\",\"options\":{\"name\":\"dodger\",\"z\":500}}");
            // Both the slice and the dodger are looked up as Lidar2D, so their outputs are read as
            // 2D scan frames.
            var slice = (Plannar3DLidarZRange.Planar3DLidarStat)Configuration.conf.layout.FindByName<Lidar2D>("slice").getStatus();
            var dodger = (Lidar2DStat)Configuration.conf.layout.FindByName<Lidar2D>("dodger").getStatus();
            Sim.Until(() => slice.lastFrame.Length > 0 && dodger.lastFrame.Length > 0);

            // 1024 slots: the pillar in slot 0, the wall at 45 degrees (slot 128) 2828 mm away.
            Assert.InRange(slice.lastFrame.First(p => p.th == 0).d, 845, 860);
            Assert.InRange(slice.lastFrame.First(p => p.th == 45).d, 2800, 2850);
            // The scene holds nothing behind the robot, so no point appears at 180 degrees.
            Assert.DoesNotContain(slice.lastFrame, p => p.th == 180);
            // The pillar subtends about ±8.5 degrees at 1000 mm, so near 0 degrees the camera's
            // obstacles are its face, 850 mm away.
            Assert.Contains(dodger.lastFrame, p => Math.Abs(p.th) < 5 && p.d > 840 && p.d < 1000);
            // Beyond 15 degrees only the wall can be seen, at x about 2000.
            Assert.Contains(dodger.lastFrame, p => Math.Abs(p.th) > 15 && p.x > 1950 && p.x < 2050);
        }

        [Fact]
        public void CartTrailSamplesTheMovingRobotUpToTenMetres()
        {
            Sim.Layout("");
            // Each trail sample adds five graphs to this painter, one of them a Line, so Samples
            // divides the count by 5.
            var painter = UI.GetPainter(CartTrail.PainterName, true);
            int Samples()
            {
                // Locked because the trail writes to graphs from another thread while the test
                // sleeps.
                lock (painter.graphs) return painter.graphs.Count / 5;
            }
            void To(double x, double th)
            {
                Sim.Pose(x, 0, th);
                // Gives the trail time to take or skip a sample at the new pose.
                Thread.Sleep(300);
            }
            To(0, 0);
            // Nothing is sampled before Enabled, so the first sample comes from the next pose
            // after it.
            CartTrail.Enabled = true;
            To(0, 0);
            Assert.Equal(1, Samples());
            // A 30-degree turn in place adds no sample. At 100 mm with the turn since the last
            // sample, one is added; 100 mm straight on adds none, and 200 mm does.
            To(0, 30);
            Assert.Equal(1, Samples());
            To(100, 30);
            Assert.Equal(2, Samples());
            To(200, 30);
            Assert.Equal(2, Samples());
            To(300, 30);
            Assert.Equal(3, Samples());
            // After the jumps to 5 m, 10 m and 15 m, three samples remain and no line reaches
            // below x 4000, so the early samples at 0 to 300 mm have been dropped.
            foreach (var x in new[] { 5000, 10000, 15000 })
                To(x, 30);
            Assert.Equal(3, Samples());
            lock (painter.graphs)
                Assert.True(painter.graphs.OfType<Painter.Line>().Min(l => l.xy.Min(p => p.x)) > 4000);

            // Disabling the trail clears the painter at once.
            CartTrail.Enabled = false;
            Assert.Empty(painter.graphs);
        }
    }
}
