/*
 * Finds the front edge of a shelf in a single 2D lidar scan near a global approach point, and
 * returns that edge as a global segment. The lidar's global pose comes from the last robot
 * location combined with the lidar's mounting pose, and the approach and direction points are
 * moved into the lidar frame. Scan points outside a band around the line through those two points
 * are dropped. The rest go to LineDetector's segment search after its shared static tuning is
 * overwritten from this class's fields. Segments that lie across the approach line are ranked by
 * distance to the approach point, and each stage is drawn on a painter.
 */
using System.Collections.Generic;
using System.Linq;

namespace ClumsyDance.ClumsyDance.Detectors
{
    using System;
    using System.Drawing;
    using System.Numerics;

    using ClumsyCore;
    using ClumsyCore.DTools;
    using ClumsyCore.Interfaces;
    using ClumsyCore.LayoutDefinition;
    using ClumsyCore.Sensors;
    using ClumsyCore.Sensors.Lidar;
    using ClumsyCore.Utilities;

    using static global::ClumsyDance.ClumsyWalk.Detectors.LineDetector;

    public class LidarDetectShelf
    {
        /// <summary>
        /// Seed count passed to DetectAllLineSegments; it is public and static, so changing it
        /// affects every caller.
        /// </summary>
        public static int numSeed = 10;

        /// <param name="approxX">in global coordinates</param>
        /// <param name="approxY">in global coordinates</param>
        public static LineSegment FrontTry(string lidarName, double approxX, double approxY, double dirX, double dirY, double searchDepth = 300.0, double searchWidth = 1000.0)
        {
            // Returns null when fewer than 30 points pass the band filter, when no segment is
            // found, or when no segment passes the length and angle test.
            var painter = UI.GetPainter(nameof(LidarDetectShelf) + "-FrontTry");
            painter.Clear();

            var lidar = ClumsyCore.Configuration.conf.layout.FindByName<Lidar2D>(lidarName);
            var lidarLoc = DetourInterface.lastLocation;
            var lidarPos = LessMath.Transform2D(Tuple.Create(lidarLoc.x, lidarLoc.y, lidarLoc.th),
                Tuple.Create(lidar.x + 0.0, lidar.y + 0.0, lidar.th + 0.0));

            // vector to project front
            var local1 = LessMath.SolveTransform2D(lidarPos, Tuple.Create(approxX, approxY, 0.0));
            // dirX and dirY go through the same point transform as the approach point, so localTo
            // is a second lidar-frame point, and the search axis runs from localFrom through
            // localTo.
            var local3 = LessMath.SolveTransform2D(lidarPos, Tuple.Create(dirX, dirY, 0.0));

            var localFrom = new Vector2((float)local1.Item1, (float)local1.Item2);
            var localTo = new Vector2((float)local3.Item1, (float)local3.Item2);

            var stat = lidar.getStatus() as Lidar2DStat;

            if (stat == null)
            {
                throw new Exception("lidar " + lidarName + " is null");
            }

            var frameAll = stat.lastFrame
                .ToList();

            var frame = frameAll
                .Where((p) =>
                {
                    var valid = true;
                    // A point is kept when it lies within searchWidth of the axis and its
                    // perpendicular foot lies within searchDepth of localFrom on either side. With
                    // the defaults this is a 600 by 2000 rectangle.
                    var foot = LessMath.PerpendicularPoint(p.x, p.y, localFrom.X, localFrom.Y, localTo.X, localTo.Y);
                    if (LessMath.dist(foot.Item1, foot.Item2, p.x, p.y) > searchWidth)
                    {
                        valid = false;
                    }

                    if (LessMath.dist(foot.Item1, foot.Item2, localFrom.X, localFrom.Y) > searchDepth)
                    {
                        valid = false;
                    }
                    return valid;
                })
                .Select((p) =>
                {
                    return new Vector2(p.x, p.y);
                })
                .Where((p) =>
                {
                    return p.Length() > 1000.0f;
                })
                .ToList();

            // Every raw point is drawn, not only the kept ones: blue when the AngleBetweenVectors
            // result is under 20 and the point is within 1500 of localFrom, gray otherwise. The
            // colouring does not affect the result.
            foreach (var p in frameAll)
            {
                var linew = LessMath.AngleBetweenVectors(localTo.X, localTo.Y, p.x, p.y, localTo.X, localTo.Y, localFrom.X, localFrom.Y);
                var segShortDist = LessMath.dist(p.x, p.y, localFrom.X, localFrom.Y);

                var color = Math.Abs(linew) < 20.0 && segShortDist < 1500.0 ? System.Drawing.Color.DeepSkyBlue : System.Drawing.Color.DarkGray;
                var globalPoint = LessMath.Transform2D(lidarPos, Tuple.Create(p.x + 0.0, p.y + 0.0, 0.0));

                painter.Add(new Painter.Dot() { color = color, size = 1.0f, x = (float)globalPoint.Item1, y = (float)globalPoint.Item2 });
            }

            if (frame.Count < 30)
            {
                return null;
            }

            var localPoints = frame
                .Select((p) =>
                {
                    return new LidarPoint2D()
                    {
                        d = (float)LessMath.dist(p.X, p.Y, 0.0, 0.0),
                        x = p.X,
                        y = p.Y,
                        th = (float)(Math.Atan2(p.Y, p.X) / System.Math.PI * 180),
                    };
                })
                .ToList();

            // These write LineDetector's static parameters, brought in with using static, so they
            // must come before DetectAllLineSegments and stay in force for any later LineDetector
            // user.
            DistanceBetween = DistBetween;
            Distance2Line = Dist2Line;
            AngleThreshold = angleThreshold;
            AngleInvalidCnt = angleInvalidCnt;


            List<LineSegment> segments = DetectAllLineSegments(localPoints.Select((pt) => new Vector2(pt.x, pt.y)).ToList(), numSeed, false);


            if (segments.Count == 0)
            {
                return null;
            }


            // All segments are drawn before filtering, so rejected candidates also appear.
            segments.ForEach((l) =>
            {
                var start = LessMath.Transform2D(lidarPos, Tuple.Create(l.Src.X + 0.0, l.Src.Y + 0.0, 0.0));

                var end = LessMath.Transform2D(lidarPos, Tuple.Create(l.Dst.X + 0.0, l.Dst.Y + 0.0, 0.0));

                painter.Add(new Painter.Line()
                {
                    color = Color.DeepPink,
                    xy = new float2[]
                    {
                       new float2() {  x = (float)start.Item1, y = (float)start.Item2 },
                       new float2() { x = (float)end.Item1, y = (float)end.Item2 }
                    }
                });
            });

            segments = segments.Where((ll) =>
            {
                // Keeps segments longer than LineMinLength whose angle to the approach axis
                // exceeds 70, meaning edges that cross the approach direction rather than run
                // along it.
                return LessMath.dist(ll.Src.X, ll.Src.Y, ll.Dst.X, ll.Dst.Y) > LineMinLength &&
                    LessMath.AngleBetweenLines(ll.Src.X, ll.Src.Y, ll.Dst.X, ll.Dst.Y, localFrom.X, localFrom.Y, localTo.X, localTo.Y) > 70.0;
            }
            ).ToList();

            if (segments.Count == 0)
            {
                return null;
            }


            // Sorts nearest first by the distance from localFrom to each segment's line, so First
            // below takes the candidate closest to the approach point.
            segments.Sort((p, q) =>
            {
                return LessMath.Point2LineDist(localFrom.X, localFrom.Y, p.Src.X, p.Src.Y, p.Dst.X, p.Dst.Y)
                    .CompareTo(LessMath.Point2LineDist(localFrom.X, localFrom.Y, q.Src.X, q.Src.Y, q.Dst.X, q.Dst.Y));
            });

            var lineSeg = segments.First();

            var right = lineSeg.Dst;
            var left = lineSeg.Src;

            // SetLeftRight gets the lidar origin as reference and may swap the two ends through
            // ref, which sets the endpoint order of the result.
            global::ClumsyDance.ClumsyWalk.Detectors.DetectorHelper.SetLeftRight(new Vector2(), ref right, ref left);


            var pts = LessMath.Transform2D(lidarPos, Tuple.Create(right.X + 0.0, right.Y + 0.0, 0.0));

            var pte = LessMath.Transform2D(lidarPos, Tuple.Create(left.X + 0.0, left.Y + 0.0, 0.0));

            painter.Add(new Painter.Line()
            {
                color = Color.GreenYellow,
                width = 2,
                xy = new float2[]
                {
                       new float2() {  x = (float)pts.Item1, y = (float)pts.Item2 },
                       new float2() { x = (float)pte.Item1, y = (float)pte.Item2 }
                }
            });
            // Only the success path reaches Clear(1000); the early returns leave the painter with
            // whatever has been drawn so far.
            painter.Clear(1000);

            return new LineSegment(new Vector2((float)pts.Item1, (float)pts.Item2), new Vector2((float)pte.Item1, (float)pte.Item2));
        }
        /// <summary>
        /// Minimum segment length, in lidar-frame units. The next four fields are copied into
        /// LineDetector on every call.
        /// </summary>
        public static double LineMinLength = 1000;
        public static double Dist2Line = 100.0;
        public static double DistBetween = 100.0;
        public static double angleThreshold = 10.0;
        public static int angleInvalidCnt = 4;
    }
}
