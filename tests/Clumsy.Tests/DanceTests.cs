/*
 * Tests ClumsyDance's lidar detectors on simulated scans. Each test declares a lidar2d layout with
 * the named lidar at x = 200 facing forward and puts the robot at the origin. It then feeds points
 * built by Sim.Wall and Sim.Post. Scan points are given in the lidar's frame, and results come out
 * 200 mm further along x: a wall scanned at 1300 is found near 1500. The last two tests check the
 * car-to-world approach path and that gated detectors throw LicenseException.
 */
using System;
using System.Linq;
using CalvanexProtect;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyDance.Detectors;
using ClumsyDance.ClumsyDance.Movements;
using ClumsyDance.ClumsyWalk.Detectors;
using Xunit;

namespace Clumsy.Tests
{
    /// <summary>
    /// The detectors on made-up scans of a lidar 200 mm ahead of a robot at the origin.
    /// </summary>
    public class DanceTests
    {
        /// <summary>
        /// Each test passes its own lidar name, except the two that use "stackerlidar".
        /// </summary>
        static void Lidar(string name)
        {
            Sim.Layout("{\"type\":\"lidar2d\",\"options\":{\"name\":\"" + name + "\",\"x\":200,\"y\":0,\"th\":0}}");
            Sim.Pose(0, 0, 0);
        }

        /// <summary>
        /// Checks each coordinate separately against a box of ±tolerance, 40 mm by default.
        /// </summary>
        static void Near(System.Numerics.Vector2 p, float x, float y, float tolerance = 40)
        {
            Assert.InRange(p.X, x - tolerance, x + tolerance);
            Assert.InRange(p.Y, y - tolerance, y + tolerance);
        }

        [Fact]
        public void CorridorBetweenTwoWallsRunsAlongItsMiddle()
        {
            Lidar("corridor-lidar");
            // Two parallel walls at y = ±1000; the middle line comes out near y = 0 and over 1000
            // mm long.
            Sim.Scan("corridor-lidar", Sim.Wall(500, 1000, 4000, 1000, 120).Concat(Sim.Wall(500, -1000, 4000, -1000, 120)).ToArray());

            var mid = LidarDetectCorridor.GetCorridor("corridor-lidar", 2000);

            Assert.InRange(mid.Src.Y, -20, 20);
            Assert.InRange(mid.Dst.Y, -20, 20);
            Assert.True(mid.Dst.X > mid.Src.X + 1000);
        }

        [Fact]
        public void WallIsOneLineInTheWorld()
        {
            Lidar("line-lidar");
            Sim.Scan("line-lidar", Sim.Wall(1300, -1000, 1300, 1000, 150));
            var line = Assert.Single(new Lidar2dDetectLine().DetectAll("line-lidar"));
            // The wall scanned at x = 1300 is found as one line near x = 1500, over 1500 mm long.
            Assert.InRange(line.Src.X, 1480, 1520);
            Assert.InRange(line.Dst.X, 1480, 1520);
            Assert.True(line.Length() > 1500);
        }

        [Fact]
        public void TwoPillarsAreBlobsAndOnePair()
        {
            Lidar("pillar-lidar");
            Sim.Scan("pillar-lidar", Sim.Post(1300, 350, 40, 7).Concat(Sim.Post(1300, -350, 40, 7)).Concat(Sim.Wall(2800, -3000, 2800, 3000, 300)).ToArray());
            var detector = new LidarBlobDetector();
            // Each blob becomes the average of its points. The posts at (1300, ±350) come out near
            // (1470, ±340), since their centres are at x = 1500 and the lidar sees their near
            // faces.
            var blobs = detector.SearchAllBlobs("pillar-lidar").Select(b => new System.Numerics.Vector2(b.ls.Average(p => p.x), b.ls.Average(p => p.y))).ToArray();
            Assert.Contains(blobs, b => Math.Abs(b.X - 1470) < 30 && Math.Abs(b.Y - 340) < 30);
            Assert.Contains(blobs, b => Math.Abs(b.X - 1470) < 30 && Math.Abs(b.Y + 340) < 30);

            var pair = Assert.Single(new LidarBlobPairDetector { LidarNames = "pillar-lidar" }.ObtainPairs(detector));
            // The one pair spans 650–710 mm, about the 700 mm between the post centres.
            Assert.InRange(pair.width, 650, 710);
        }

        [Fact]
        public void ShelfFrontIsFoundAcrossTheApproach()
        {
            Lidar("shelf-lidar");
            Sim.Scan("shelf-lidar", Sim.Wall(1800, -800, 1800, 800, 100));
            // The front scanned at 1800 is found near x = 2000 and over 1000 mm long.
            var front = LidarDetectShelf.FrontTry("shelf-lidar", 2000, 0, 1, 0);
            Assert.InRange(front.Src.X, 1980, 2020);
            Assert.InRange(front.Dst.X, 1980, 2020);
            Assert.True(front.Length() > 1000);
        }

        [Fact]
        public void CornerGivesASegmentAlongTheOtherArm()
        {
            Lidar("stackerlidar");
            Sim.Scan("stackerlidar", Sim.Wall(2500, 1000, 1000, 1000, 300).Concat(Sim.Wall(1000, 1000, 1000, 2500, 300)).ToArray());
            var seg = new LidarDetectCorner().DetectCorner(1, 0);
            // The result is within 40 mm of (0, 1500)–(1000, 1500): 1000 mm long and along x.
            Near(seg.Dst, 1000, 1500);
            Near(seg.Src, 0, 1500);
        }

        [Fact]
        public void SiteEdgeIsTheEndOfTheWall()
        {
            Lidar("stackerlidar");
            Sim.Scan("stackerlidar", Sim.Wall(1300, -1500, 1300, 200, 120));
            // Given and found in global coordinates, 200 mm ahead of the lidar's.
            var seg = new LidarDetectSite().DetectDoubleEdge(1500, 100, 1, 0);
            // Its end is near (1400, -1500), and its length is 990–1010 mm.
            Near(seg.Dst, 1400, -1500);
            Assert.InRange(seg.Length(), 990, 1010);
        }

        [Fact]
        public void ThreeLegTrayIsFoundFromAGuess()
        {
            Lidar("tray-lidar");
            Sim.Scan("tray-lidar", Sim.Post(1300, 0, 40, 7).Concat(Sim.Post(1300, 450, 40, 7)).Concat(Sim.Post(1300, -450, 40, 7)).ToArray());
            var guess = new LineSegment(1500, 0, 0, 0);

            // From the guess, the front runs from about (1460, 460) to (1460, -460), and the
            // extension's centre is near (1460, 0).
            var front = new Lidar2dDetect3LegTray().DetectWithGuess("tray-lidar", guess);
            Near(front.Src, 1460, 460);
            Near(front.Dst, 1460, -460);

            var centre = new LidarDetectTrayExtension().DetectWithGuess("tray-lidar", guess);
            Near(centre.Dst, 1460, 0);
        }

        [Fact]
        public void ApproachPathIsTakenFromTheCarIntoTheWorld()
        {
            Sim.Pose(1000, 500, 90);
            // The robot faces 90° at (1000, 500). The car-space target's middle is (1000, 0),
            // which maps to world (1000, 500 + 1000) = (1000, 1500); the path starts 5000 mm
            // behind it, at (1000, -3500).
            var path = DetectorHelper.GetApproachPath(new LineSegment(1000, 300, 1000, -300), CoordinateSystem.CarSpace);
            Near(path.CarPath.Dst, 1000, 0, 1);
            Near(path.WorldPath.Dst, 1000, 1500, 2);
            Near(path.WorldPath.Src, 1000, -3500, 2);
        }

        [Fact]
        public void GatedDetectorsAreRefusedWithoutLicence()
        {
            var guess = new LineSegment(1500, 0, 0, 0);
            // Each call throws before its arguments matter, so "any" and empty arrays do.
            Assert.Throws<LicenseException>(() => new Lidar2dDetect2LegTray().DetectAll("any"));
            Assert.Throws<LicenseException>(() => new Lidar2dDetect2LegTray().DetectWithGuess("any", guess));
            Assert.Throws<LicenseException>(() => new Cam3dDetectTray().DetectWithGuess("any", guess));
            Assert.Throws<LicenseException>(() => new Cam3dDetectTray().DetectAll("any"));
            Assert.Throws<LicenseException>(() => Cam3dDetectTray.ActualDetect(Tuple.Create(0f, 0f, 0f), new System.Numerics.Vector3[0], new (int, int, int)[0], null, null, guess));
            Assert.Throws<LicenseException>(() => new Cam3dDetectShelf().DetectAll("any"));
            Assert.Throws<LicenseException>(() => new Cam3dDetectShelf().DetectWithGuess("any", guess));
            // The enumeration is started with MoveNext so that the body behind Get runs.
            Assert.Throws<LicenseException>(() => new TopHatFollowing().Get().GetEnumerator().MoveNext());
        }
    }
}
