/*
 * Finds straight line segments in the latest scan of a named 2D lidar and can map them into world
 * coordinates; DetectWithGuess picks the one nearest a given segment. The static tuning values are
 * written into LineDetector's static settings on every DetectAll call, so they also govern any
 * later use of those settings until they are changed again.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using FundamentalLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    public class Lidar2dDetectLine : IObjectDetector
    {
        public static int NumSeed = 7;
        public static float seedLength = 300;
        public static double DistBetween = 50;
        public static double angleThreshold = 10;
        public static int angleInvalidCnt = 4;

        /// <summary>
        /// The detected segment whose middle lies nearest the guess's middle, in the guess's frame.
        /// </summary>
        public LineSegment DetectWithGuess(string sensorName, LineSegment guess, CoordinateSystem inCoordsSystem = CoordinateSystem.WorldSpace, CoordinateSystem outCoordinateSystem = CoordinateSystem.WorldSpace, List<DetectFilter> filters = null)
        {
            // Distance is measured between segment midpoints, and FirstOrDefault gives null when
            // nothing is detected. The guess must already be in inCoordsSystem, which is also the
            // frame DetectAll returns here.
            var mid = (guess.Src + guess.Dst) / 2;
            return DetectAll(sensorName, inCoordsSystem, filters).OrderBy(l => Vector2.Distance((l.Src + l.Dst) / 2, mid)).FirstOrDefault();
        }

        public List<LineSegment> DetectAll(string sensorName, CoordinateSystem outCoordinateSystem = CoordinateSystem.WorldSpace, List<DetectFilter> filters = null)
        {
            var lidar = Configuration.conf.layout.FindByName<Lidar2D>(sensorName);
            // Copies the last frame into a list so detection runs on one fixed snapshot. A status
            // of another type makes the as-cast null and throws here.
            List<LidarPoint2D> points = (lidar.getStatus() as Lidar2DStat).lastFrame.ToList();

            LineDetector.DistanceBetween = DistBetween;
            LineDetector.AngleThreshold = angleThreshold;
            LineDetector.AngleInvalidCnt = angleInvalidCnt;
            LineDetector.SeedNumThreshold = NumSeed;
            var lines = LineDetector.DetectAllLineSegments(
                points.Select(p => new Vector2(p.x, p.y)).ToList(),
                (int)seedLength);

            // For world output, the car's last location is composed with the lidar's mount pose,
            // and each endpoint is mapped through that pose. For any other frame the segments stay
            // in the lidar's own coordinates.
            if (outCoordinateSystem == CoordinateSystem.WorldSpace)
            {
                Location location = DetourInterface.lastLocation;

                var lidarPos = LessMath.Transform2D(Tuple.Create(location.x, location.y, location.th), Tuple.Create(lidar.x + 0.0, lidar.y + 0.0, lidar.th + 0.0));
                lines = lines.Select(ll =>
                    {
                        var trans0 = LessMath.Transform2D(lidarPos, Tuple.Create(ll.Src.X + 0.0, ll.Src.Y + 0.0, 0.0));
                        var trans1 = LessMath.Transform2D(lidarPos, Tuple.Create(ll.Dst.X + 0.0, ll.Dst.Y + 0.0, 0.0));
                        return new LineSegment(trans0.Item1, trans0.Item2, trans1.Item1, trans1.Item2);
                    }
                ).ToList();
            }

            return lines;
        }
    }
}
