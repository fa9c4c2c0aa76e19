/*
 * Finds shelf-like vertical faces in the latest frame of a named 3D camera and returns one line
 * segment for each. DetectAll draws a thinned point cloud, then picks the nearest points in each
 * one-degree yaw window as anchors and clusters them by height. It keeps the dominant clusters and
 * grows their forward-facing anchors up and down image columns by depth. A bounding box over the
 * matching points gives the segment. Transform2D applies a planar pose to a 3D point, and both the
 * drawing and the output use it.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using ClumsyDance.Sensors;
using FundamentalLib;
using CalvanexProtect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ClumsyDance.ClumsyDance.Detectors
{
    public class Cam3dDetectShelf : IObjectDetector
    {
        [LicenseOrBlock]
        public LineSegment DetectWithGuess(string sensorName, LineSegment guess, CoordinateSystem guessCoordinateSystem = CoordinateSystem.Local, CoordinateSystem outCoordinateSystem = CoordinateSystem.Local, List<DetectFilter> filters = null)
        {
            new LicenseOrBlockAttribute().OnEntry();
            return null;
        }

        [LicenseOrBlock]
        public List<LineSegment> DetectAll(string sensorName, CoordinateSystem outCoordinateSystem = CoordinateSystem.Local, List<DetectFilter> filters = null)
        {
            new LicenseOrBlockAttribute().OnEntry();
            // The painter is cleared on every call, so the view shows only this call's cloud and
            // boxes.
            var painter = ClumsyCore.UI.GetPainter("Cam3dDetectTray-DetectWithGuess-painter");
            painter.Clear();
            Camera3D cam = Configuration.conf.layout.FindByName<Camera3D>(sensorName);
            if (cam == null)
            {
                throw new Exception("No camera " + sensorName);
            }

            Camera3D.Camera3DStat data = cam.getStatus() as Camera3D.Camera3DStat;
            Camera3D.Camera3DFrame frame = data.lastCapture;
            // A missing frame returns null, while a frame with no anchors returns an empty list,
            // so callers must handle both.
            if (frame == null)
            {
                DLog.Log("null cam lastCapture");
                return null;
            }
            var colors = frame.colors;
            var xyzs = frame.XYZs;
            var depths = frame.depths;
            var loc = ClumsyCore.Interfaces.DetourInterface.lastLocation;
            // Combines the last robot location with the camera's mounting pose; points passed
            // through posT are drawn at their world positions.
            var posT = LessMath.Transform2D(Tuple.Create((float)loc.x, (float)loc.y, (float)loc.th), Tuple.Create(cam.x, cam.y, cam.th));
            // Only every 29th point is drawn to keep the view light: with 290 points, indices 0,
            // 29, …, 261 give 10 dots.
            for (int i = 0; i < xyzs.Length; i += 29)
            {
                var wp = LessMath.Transform2D(posT, Tuple.Create(xyzs[i].X, xyzs[i].Y, 0f));
                painter.DrawDot(System.Drawing.Color.FromArgb(127, colors[i].Item1, colors[i].Item2, colors[i].Item3), wp.Item1, wp.Item2);
                painter.DrawDot3D(System.Drawing.Color.FromArgb(127, colors[i].Item1, colors[i].Item2, colors[i].Item3), new Vector3(wp.Item1, wp.Item2, xyzs[i].Z));
            }

            // pick up anchors
            var clusteringPts = xyzs.Select((pp, id) => (pp, id)).Where(pp => pp.pp.X > 100).Select(pp => (pp.pp, Math.Atan2(pp.pp.Y, pp.pp.X) / Math.PI * 180, pp.id)).ToList();
            // clusteringPts holds points more than 100 ahead in X, each with its yaw in degrees
            // and its index in the frame.
            var anchorYawWindows = new List<(Vector3, int)>();
            // Because X is positive, every yaw lies strictly between -90 and 90, so these
            // one-degree windows cover them all. A yaw of 12.4 falls in window 12, which keeps its
            // 10 points with the smallest X.
            for(int ii = -90; ii < 90; ii++)
            {
                var wins = (from pp in clusteringPts where ii <= pp.Item2 && pp.Item2 < ii + 1 select (pp.pp, pp.id)).OrderBy(pp => pp.Item1.X).Take(10);
                anchorYawWindows.AddRange(wins);
            }
            // Two points count as alike when their heights differ by less than 150; the merge
            // function averages position and sets the index to 0.
            var clusters = new LessMath.Clustering<(Vector3, int)>(anchorYawWindows, (vec1, vec2) => Math.Abs(vec1.Item1.Z - vec2.Item1.Z) < 150, list=>
             {
                 return (new Vector3(list.Average(pp => pp.Item1.X), list.Average(pp => pp.Item1.Y), list.Average(pp => pp.Item1.Z)), 0);
             }).GetClusters();
            Console.WriteLine("clustering:\n" + string.Join("\n", clusters.Select(kvp => string.Format("{0}: {1}", kvp.Key, kvp.Value.Count))));
            // No anchors, as in a frame with nothing in range, give no result.
            if (clusters.Count == 0)
                return new List<LineSegment>();
            var maxCount = clusters.Max(kvp => kvp.Value.Count);
            // Keeps clusters whose size is above 80% of the largest: with a largest of 50, a
            // cluster needs 41 or more members, and the largest always stays.
            var dumpedClusters = (from kvp in clusters where kvp.Value.Count > maxCount * 0.8 select kvp).ToList();
            var results = new List<LineSegment>();
            foreach (var kvp in dumpedClusters)
            {
                // Find all points for each anchor
                // for each of pt in anchors
                //   search in Y with depth from nearest depth
                var highYw = (from vv in kvp.Value where Math.Abs(Math.Atan2(vv.Item1.Y, vv.Item1.X) / Math.PI * 180) < 5 select vv)
                    .ToList();
                // Only anchors within 5 degrees of straight ahead are grown. A cluster where none
                // qualify gives no segment.
                var highYwid = (from vv in highYw select vv.Item2).ToList();
                // The grown point set starts from the forward anchors themselves.
                var anchorPts = (from vv in highYw select vv.Item1).ToList();
                foreach (var pt in highYwid)
                {
                    // pt is a row-major pixel index: with width 640, pt 1285 is row 2, column 5.
                    var ptD = depths[pt];
                    // search upwards
                    var col = pt % data.width;
                    var row = pt / data.width;
                    // Every pixel in the same column whose depth is within 100 of the anchor's
                    // joins, with no stop at gaps. Anchors sharing a column add the same pixels
                    // again, which leaves the min and max unchanged.
                    for (int i = row + 1; i < data.height; i++)
                    {
                        var nidx = i * data.width + col;
                        var nd = depths[nidx];
                        if (Math.Abs(ptD - nd) < 100)
                        {
                            // find it, expand
                            anchorPts.Add(xyzs[nidx]);
                        }
                    }
                    // search downwards
                    for (int i = row - 1; i >= 0; i--)
                    {
                        var nidx = i * data.width + col;
                        var nd = depths[nidx];
                        if (Math.Abs(ptD - nd) < 100)
                        {
                            // find it, expand
                            anchorPts.Add(xyzs[nidx]);
                        }
                    }
                }
                // This is empty only when no anchor in the cluster lay within 5 degrees of
                // straight ahead.
                if (anchorPts.Count == 0)
                    continue;
                var minZ = anchorPts.Min(vv => vv.Z);
                var maxZ = anchorPts.Max(vv => vv.Z);
                // avgD averages depth over all cluster members, not just the grown ones. The
                // filter below keeps frame points inside the grown height band whose depth is
                // within 50 of it: with avgD 1200, that is depths from 1150 to 1250, both
                // excluded.
                var avgD = kvp.Value.Average(vv => depths[vv.Item2]);
                var withinXYZ = xyzs.Where((x, i) => x.Z >= minZ && x.Z <= maxZ && Math.Abs(depths[i] - avgD) < 50).ToList();
                var ySorted = withinXYZ.OrderBy(pp => pp.Y).ToList();
                var minY = ySorted.First().Y;
                var maxY = ySorted.Last().Y;
                var zSorted = withinXYZ.OrderBy(pp => pp.Z).ToList();
                var minZ_ = zSorted.First().Z;
                var maxZ_ = zSorted.Last().Z;
                // minX and maxX are the X of the lowest-Y and highest-Y points, not the X
                // extremes, so the edge follows the face's slant.
                var minX = ySorted.First().X;
                var maxX = ySorted.Last().X;
                // Taken in order, the four corners trace the box outline drawn below.
                var f1 = Transform2D(posT, new Vector3(minX, minY, maxZ_));// X at min Y and max Z
                var f2 = Transform2D(posT, new Vector3(maxX, maxY, maxZ_));// X at max Y and max Z
                var f3 = Transform2D(posT, new Vector3(maxX, maxY, minZ_));// X at max Y and min Z
                var f4 = Transform2D(posT, new Vector3(minX, minY, minZ_));// X at min Y and min Z
                painter.DrawLine3D(System.Drawing.Color.DeepPink, f1, f2);
                painter.DrawLine3D(System.Drawing.Color.DeepPink, f2, f3);
                painter.DrawLine3D(System.Drawing.Color.DeepPink, f3, f4);
                painter.DrawLine3D(System.Drawing.Color.DeepPink, f4, f1);
                // Only the upper edge f1–f2 is returned, in the frame asked for; the other three
                // edges are drawn for debugging.
                var outT = outCoordinateSystem == CoordinateSystem.World ? posT : Tuple.Create(cam.x, cam.y, cam.th);
                // World output uses posT; any other coordinate system applies only the camera's
                // mounting pose.
                results.Add(new LineSegment(Transform2D(outT, new Vector3(minX, minY, maxZ_)), Transform2D(outT, new Vector3(maxX, maxY, maxZ_))));
            }

            // There can be fewer segments than kept clusters, since clusters without grown points
            // are skipped.
            return results;
        }

        /// <summary>
        /// Convert point in sensor local to robot local
        /// </summary>
        /// <param name="pos">Sensor Pos</param>
        /// <param name="vec">Point sensor local</param>
        /// <returns>Point robot local</returns>
        private Vector3 Transform2D(Tuple<float, float, float> pos, Vector3 vec)
        {
            // The point goes in as a pose with zero heading; only its X and Y are moved, and Z is
            // carried over unchanged.
            var wp = LessMath.Transform2D(pos, Tuple.Create(vec.X, vec.Y, 0f));
            return new Vector3(wp.Item1, wp.Item2, vec.Z);
        }
    }
}
