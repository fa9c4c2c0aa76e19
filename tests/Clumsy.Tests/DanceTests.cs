using System.Linq;
using CalvanexProtect;
using ClumsyDance.ClumsyDance.Detectors;
using ClumsyDance.ClumsyWalk.Detectors;
using Xunit;

namespace Clumsy.Tests
{
    public class DanceTests
    {
        [Fact]
        public void CorridorBetweenTwoWallsRunsAlongItsMiddle()
        {
            Sim.Layout("{\"type\":\"lidar2d\",\"options\":{\"name\":\"corridor-lidar\",\"x\":200,\"y\":0,\"th\":0}}");
            Sim.Pose(0, 0, 0);
            Sim.Scan("corridor-lidar", Sim.Wall(500, 1000, 4000, 1000, 120).Concat(Sim.Wall(500, -1000, 4000, -1000, 120)).ToArray());

            var mid = LidarDetectCorridor.GetCorridor("corridor-lidar", 2000);

            Assert.InRange(mid.Src.Y, -20, 20);
            Assert.InRange(mid.Dst.Y, -20, 20);
            Assert.True(mid.Dst.X > mid.Src.X + 1000);
        }

        [Fact]
        public void GatedDetectorIsRefusedWithoutLicence()
        {
            Assert.Throws<LicenseException>(() => new Lidar2dDetect2LegTray().DetectAll("any"));
        }
    }
}
