/*
 * Finds a corridor's centreline from the latest scan of one 2D lidar. GetCorridor splits the scan
 * into points left and right of the robot's heading, fits lines to each side with RANSAC, and
 * keeps the lines that run nearly along the heading. It then pairs left and right lines whose
 * spacing matches the requested width and averages the paired endpoints into one left and one
 * right segment. The midpoints of those two segments form the centreline, which is returned in the
 * robot frame, or null when no pair matches. It reads the configured lidar mount, the robot's last
 * location and the lidar's last frame, and an optional painter receives world-frame debug
 * drawings.
 */
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    public class LidarDetectCorridor
    {
        public static LineSegment GetCorridor(string lidarName, float corridorWidth, ClumsyCore.DTools.Painter painter = null)
        {
            // The painter is cleared first so that it shows only this call's drawings.
            if (painter != null) { painter.Clear(); }
            var lidarMnt = ClumsyCore.Configuration.conf.layout.FindByName<Lidar2D>(lidarName);
            var rbtLoc = ClumsyCore.Interfaces.DetourInterface.lastLocation;

            // 几个坐标系
            var globalPos = LessMath.Transform2D(Tuple.Create(rbtLoc.x, rbtLoc.y, rbtLoc.th), Tuple.Create(lidarMnt.x + 0.0d, lidarMnt.y + 0.0d, lidarMnt.th + 0.0d));
            // This is the lidar mount pose relative to the robot origin; it is used at the end to
            // map lidar-frame results into the robot frame.
            var arrowRoot = LessMath.Transform2D(Tuple.Create(0.0d, 0.0d, 0.0d), Tuple.Create(lidarMnt.x + 0.0d, lidarMnt.y + 0.0d, lidarMnt.th + 0.0d));
            // This is a point 5000 units straight ahead of the robot in world coordinates, and
            // only its direction matters; for example, a robot at (1000,0) with heading 0 gives
            // (6000,0).
            var rbtDir = LessMath.Transform2D(Tuple.Create(rbtLoc.x, rbtLoc.y, rbtLoc.th), Tuple.Create(5000.0d, 0.0d, 0.0d));
            var global0 = LessMath.Transform2D(Tuple.Create(rbtLoc.x, rbtLoc.y, rbtLoc.th), Tuple.Create(0.0d, 0.0d, 0.0d));
            var rbtX = (float)global0.Item1;
            var rbtY = (float)global0.Item2;
            var aheadX = (float)rbtDir.Item1;
            var aheadY = (float)rbtDir.Item2;

            // This assumes the status is a Lidar2DStat; the points are later compared with
            // localFrom and localTo, so they are handled in the lidar's own frame.
            var points = (lidarMnt.getStatus() as ClumsyCore.Sensors.Lidar.Lidar2DStat).lastFrame.ToList();

            // localFrom和localTo是自车朝向上的两点在雷达局部系下的坐标
            var local = LessMath.SolveTransform2D(globalPos, Tuple.Create(rbtX + 0.0d, rbtY + 0.0d, 0.0d));
            var localFrom = new Vector2((float)local.Item1, (float)local.Item2);
            var local1 = LessMath.SolveTransform2D(globalPos, Tuple.Create(aheadX + 0.0d, aheadY + 0.0d, 0.0d));
            var localTo = new Vector2((float)local1.Item1, (float)local1.Item2);

            // 可以把lidar点云分成左右两部分
            var leftPoints = new List<Vector2>();
            var rightPoints = new List<Vector2>();
            foreach (ClumsyCore.Sensors.Lidar.LidarPoint2D lp in points)
            {
                var v1 = new Vector3(localTo.X - lp.x, localTo.Y - lp.y, 0.0f);
                var v0 = new Vector3(localFrom.X - lp.x, localFrom.Y - lp.y, 0.0f);
                // The sign of the cross product's Z gives the side. With localFrom (0,0), localTo
                // (1,0) and a point at (0.5,1), Z is -1, so the point goes left. Points lying
                // exactly on the heading line also go left.
                if (Vector3.Cross(v1, v0).Z > 0)
                {
                    rightPoints.Add(new Vector2(lp.x, lp.y));
                }
                else
                {
                    leftPoints.Add(new Vector2(lp.x, lp.y));
                }
            }

            if (painter != null)
            {
                // Draws the robot heading as a yellow arrow in world coordinates.
                painter.Add(new Painter.Line
                {
                    color = System.Drawing.Color.Yellow,
                    width = 2.0f,
                    endArrow = true,
                    xy = new float2[]
                    {
                        new float2{x=rbtX, y=rbtY },
                        new float2{x=aheadX, y=aheadY }
                    }
                });


                // Scan points are mapped through globalPos into world coordinates for drawing:
                // left points in chocolate, right points in cornflower blue.
                leftPoints.ForEach(p =>
                {
                    var ppp = LessMath.Transform2D(globalPos, Tuple.Create(p.X + 0.0d, p.Y + 0.0d, 0.0d));
                    painter.Add(new Painter.Dot { color = System.Drawing.Color.Chocolate, x = (float)ppp.Item1, y = (float)ppp.Item2 });
                });
                rightPoints.ForEach(p =>
                {
                    var ppp = LessMath.Transform2D(globalPos, Tuple.Create(p.X + 0.0d, p.Y + 0.0d, 0.0d));
                    painter.Add(new Painter.Dot { color = System.Drawing.Color.CornflowerBlue, x = (float)ppp.Item1, y = (float)ppp.Item2 });
                });
            }

            // 分别计算左右的直线，并使他们符合雷达和自车方向的夹角
            var wLeft = LineDetector.GetLineRANSAC(leftPoints, 20f, 1000, 5, 30);
            // Keeps only the left fits whose angle to the heading line is under 10.
            wLeft = wLeft.Where(ll =>
            {
                return LessMath.AngleBetweenLines(ll.Item1.X, ll.Item1.Y, ll.Item2.X, ll.Item2.Y, localTo.X, localTo.Y, localFrom.X, localFrom.Y) < 10.0d;
            }).ToList();
            var wRight = LineDetector.GetLineRANSAC(rightPoints, 20f, 1000, 5, 30);
            // Applies the same heading filter to the right-side fits.
            wRight = wRight.Where(ll =>
            {
                return LessMath.AngleBetweenLines(ll.Item1.X, ll.Item1.Y, ll.Item2.X, ll.Item2.Y, localTo.X, localTo.Y, localFrom.X, localFrom.Y) < 10.0d;
            }).ToList();
            // Each fit is turned to run along the heading, so their ends can be averaged below.
            wLeft = wLeft.Select(ll => Vector2.Dot(ll.Item2 - ll.Item1, localTo - localFrom) < 0 ? (ll.Item2, ll.Item1) : ll).ToList();
            wRight = wRight.Select(ll => Vector2.Dot(ll.Item2 - ll.Item1, localTo - localFrom) < 0 ? (ll.Item2, ll.Item1) : ll).ToList();

            // 找到左右的平行线，并且符合走廊宽度
            var candidates = new List<Tuple<int, int, double, double>>();
            // Every left fit is tested against every right fit.
            for (var idxLeft = 0; idxLeft < wLeft.Count; idxLeft++)
            {
                for (var idxRight = 0; idxRight < wRight.Count; idxRight++)
                {
                    var l = wLeft[idxLeft];
                    var r = wRight[idxRight];

                    var angleDiff = LessMath.AngleBetweenLines(l.Item1.X, l.Item1.Y, l.Item2.X, l.Item2.Y, r.Item1.X, r.Item1.Y, r.Item2.X, r.Item2.Y);
                    // The pair must be parallel to within 5.
                    if (!(angleDiff > 5.0d))
                    {
                        // Each endpoint's distance to the opposite line must be within 50 of
                        // corridorWidth. For example, a width of 1000 accepts any distance from
                        // 950 to 1050 for all four endpoints.
                        var dist11 = LessMath.Point2LineDist(r.Item1.X, r.Item1.Y, l.Item1.X, l.Item1.Y, l.Item2.X, l.Item2.Y);
                        var dist12 = LessMath.Point2LineDist(r.Item2.X, r.Item2.Y, l.Item1.X, l.Item1.Y, l.Item2.X, l.Item2.Y);
                        var dist21 = LessMath.Point2LineDist(l.Item1.X, l.Item1.Y, r.Item1.X, r.Item1.Y, r.Item2.X, r.Item2.Y);
                        var dist22 = LessMath.Point2LineDist(l.Item2.X, l.Item2.Y, r.Item1.X, r.Item1.Y, r.Item2.X, r.Item2.Y);
                        if (!(Math.Abs(dist11 - corridorWidth) > 50.0d) && !(Math.Abs(dist12 - corridorWidth) > 50.0d) && !(Math.Abs(dist21 - corridorWidth) > 50.0d) && !(Math.Abs(dist22 - corridorWidth) > 50.0d))
                        {
                            // The pair is stored by index along with its angle; the fourth item is
                            // always 0.0.
                            candidates.Add(Tuple.Create(idxLeft, idxRight, angleDiff, 0.0));
                        }
                    }
                }
            }

            // Logs the candidate count together with a tick timestamp.
            Console.WriteLine("candidates num: {0} {1}", candidates.Count, DateTime.Now.Ticks);
            // A null result means no corridor was found, so callers must handle it.
            if (candidates.Count == 0)
            {
                return null;
            }

            // vec*[01] for LEFT side, vec*[23] for RIGHT side
            var vec0 = new Vector2(candidates.Average(c => wLeft[c.Item1].Item1.X), candidates.Average(c => wLeft[c.Item1].Item1.Y));
            var vec1 = new Vector2(candidates.Average(c => wLeft[c.Item1].Item2.X), candidates.Average(c => wLeft[c.Item1].Item2.Y));
            var vec2 = new Vector2(candidates.Average(c => wRight[c.Item2].Item1.X), candidates.Average(c => wRight[c.Item2].Item1.Y));
            var vec3 = new Vector2(candidates.Average(c => wRight[c.Item2].Item2.X), candidates.Average(c => wRight[c.Item2].Item2.Y));

            // Draws the averaged left segment in pink and the averaged right segment in blue, both
            // mapped to world coordinates.
            if (painter != null)
            {
                var l0 = LessMath.Transform2D(globalPos, Tuple.Create(vec0.X + 0.0d, vec0.Y + 0.0d, 0.0d));
                var l1 = LessMath.Transform2D(globalPos, Tuple.Create(vec1.X + 0.0d, vec1.Y + 0.0d, 0.0d));
                painter.Add(new Painter.Line { color = System.Drawing.Color.DeepPink, width = 2.0f, xy = new float2[] { new float2 { x = (float)l0.Item1, y = (float)l0.Item2 }, new float2 { x = (float)l1.Item1, y = (float)l1.Item2 } } });
                var r0 = LessMath.Transform2D(globalPos, Tuple.Create(vec2.X + 0.0d, vec2.Y + 0.0d, 0.0d));
                var r1 = LessMath.Transform2D(globalPos, Tuple.Create(vec3.X + 0.0d, vec3.Y + 0.0d, 0.0d));

                painter.Add(new Painter.Line { color = System.Drawing.Color.Blue, width = 1.0f, xy = new float2[] { new float2 { x = (float)r0.Item1, y = (float)r0.Item2 }, new float2 { x = (float)r1.Item1, y = (float)r1.Item2 } } });
            }

            // midlines for left/right
            var dir0 = Vector2.Normalize(new Vector2(vec1.X - vec0.X, vec1.Y - vec0.Y));
            var dir1 = Vector2.Normalize(new Vector2(vec3.X - vec2.X, vec3.Y - vec2.Y));

            // The fits were turned along the heading above; should the two still run in opposite
            // directions, that is if the angle between their unit directions exceeds 90 degrees,
            // the right endpoints are swapped so that vec0 pairs with vec2 and vec1 with vec3
            // before averaging. Without this the midpoints would collapse toward the corridor
            // centre instead of spanning it.
            if (Math.Acos(Math.Clamp(Vector2.Dot(dir0, dir1), -1f, 1f)) > (Math.PI / 2.0d))
            {
                var tmp = vec3;
                vec3 = vec2;
                vec2 = tmp;
            }

            // Averaging the facing endpoints gives the centreline ends; for example, vec0 (0,500)
            // and vec2 (0,-500) give (0,0).
            var unidirectional0 = (vec0 + vec2) / 2.0f;
            var unidirectional1 = (vec1 + vec3) / 2.0f;
            // If the centreline points more than 90 degrees away from the heading, its ends are
            // swapped so the segment always runs forward.
            if (Math.Acos(Math.Clamp(Vector2.Dot(localTo - localFrom, unidirectional1 - unidirectional0) / (localTo - localFrom).Length() / (unidirectional1 - unidirectional0).Length(), -1f, 1f)) > (Math.PI / 2.0))
            {
                var tmp = unidirectional1;
                unidirectional1 = unidirectional0;
                unidirectional0 = tmp;
            }

            if (painter != null)
            {
                // Draws the centreline as a cyan arrow in world coordinates.
                var l0 = LessMath.Transform2D(globalPos, Tuple.Create(unidirectional0.X + 0.0d, unidirectional0.Y + 0.0d, 0.0d));
                var l1 = LessMath.Transform2D(globalPos, Tuple.Create(unidirectional1.X + 0.0d, unidirectional1.Y + 0.0d, 0.0d));
                painter.Add(new Painter.Line { color = System.Drawing.Color.Cyan, width = 2.0f, endArrow = true, xy = new float2[] { new float2 { x = (float)l0.Item1, y = (float)l0.Item2 }, new float2 { x = (float)l1.Item1, y = (float)l1.Item2 } } });
            }

            // arrowRoot maps the lidar-frame points into the robot frame, so the returned segment
            // is relative to the robot rather than the world.
            var cen0 = LessMath.Transform2D(arrowRoot, Tuple.Create(unidirectional0.X + 0.0d, unidirectional0.Y + 0.0d, 0.0d));
            var cen1 = LessMath.Transform2D(arrowRoot, Tuple.Create(unidirectional1.X + 0.0d, unidirectional1.Y + 0.0d, 0.0d));

            return new LineSegment(new Vector2((float)cen0.Item1, (float)cen0.Item2), new Vector2((float)cen1.Item1, (float)cen1.Item2));
        }
    }
}
