/*
 * Detects the front edge of a three-legged tray using LidarDetectTray. DetectWithGuess accepts
 * only a global guess. It composes the robot pose with the lidar's mounting pose from the layout,
 * expresses the guess in the sensor frame as a start point plus direction, runs Detect, and maps
 * the result back to world coordinates. Detect pushes its settings into LidarDetectTray's shared
 * static parameters before each search. It then turns the returned pair into a segment centered on
 * the pair's dst point.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using static ClumsyCore.Configuration;
using ClumsyCore.Interfaces;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using ClumsyDance.Legacy;
using CalvanexProtect;

namespace ClumsyDance.ClumsyDance.Detectors
{
    public class Lidar2dDetect3LegTray : IObjectDetector
    {
        public int blobPtCount = 3;
        public int pivotMinPointsN = 7;
        public double traySize = 1000;
        public double blobSize = 200;

        public LineSegment DetectWithGuess(string sensorName, LineSegment guess, CoordinateSystem guessCoordinateSystem = CoordinateSystem.Global, CoordinateSystem outCoordinateSystem = CoordinateSystem.Global, List<DetectFilter> filters = null)
        {
            if (guessCoordinateSystem != CoordinateSystem.Global)
            {
                // Only global guesses are accepted. The output is always world coordinates;
                // outCoordinateSystem is not consulted.
                throw new Exception("** wrong input coordinate system!");
            }

            var currLoc = DetourInterface.lastLocation;
            var layout = conf.layout;
            // This is the lidar's mounting pose on the robot, looked up by name in the layout.
            var pLoc = layout.FindByName<Lidar2D>(sensorName);

            // Composing the robot pose with the sensor pose gives the sensor's pose in the world,
            // so world points can be moved into and out of the sensor frame.
            var transToWorld = LessMath.Transform2D(
                new Tuple<double, double, double>(currLoc.x, currLoc.y, currLoc.th),
                new Tuple<double, double, double>(pLoc.x + 0, pLoc.y + 0, pLoc.th + 0));

            var srcInLocal = LessMath.SolveTransform2D(transToWorld,
                new Tuple<double, double, double>(guess.Src.X + 0, guess.Src.Y + 0, 0));
            var dstInLocal = LessMath.SolveTransform2D(transToWorld,
                new Tuple<double, double, double>(guess.Dst.X + 0, guess.Dst.Y + 0, 0));
            // The direction is Dst minus Src in the sensor frame and is passed without
            // normalising.
            var res = Detect(srcInLocal.Item1, srcInLocal.Item2,
                dstInLocal.Item1 - srcInLocal.Item1, dstInLocal.Item2 - srcInLocal.Item2,
                sensorName, filters: filters);
            if (res == null)
            {
                return null;
            }

            var srcInWorld = LessMath.Transform2D(transToWorld,
                new Tuple<double, double, double>(res.Src.X + 0, res.Src.Y + 0, 0));
            var dstInWorld = LessMath.Transform2D(transToWorld,
                new Tuple<double, double, double>(res.Dst.X + 0, res.Dst.Y + 0, 0));
            return new LineSegment(new Vector2((float)srcInWorld.Item1, (float)srcInWorld.Item2),
                new Vector2((float)dstInWorld.Item1, (float)dstInWorld.Item2));
        }

        internal LineSegment Detect(double fromX, double fromY, double dirX, double dirY, string sensorName = "",
            LidarPoint2D[] ls = null, Tuple<double, double, double> givenPos = null, List<DetectFilter> filters = null)
        {
            // These are static members shared by every LidarDetectTray. Each call overwrites them
            // with this instance's values before searching.
            LidarDetectTray.BlobPtCount = blobPtCount;
            LidarDetectTray.PivotMinPointsN = pivotMinPointsN;
            LidarDetectTray.blobSz = (float)blobSize;
            var ts = new LidarDetectTray {lidarName = sensorName, tray_sz = (float)traySize};
            // A null result from FrontTry means no tray front was found.
            var res = ts.FrontTry(fromX, fromY, dirX, dirY, ls, givenPos, filters);
            if (res == null)
            {
                return null;
            }

            // Half of the reported width gives each end's offset from the center.
            var distBetweenLegs = res.width / 2;
            // This is the src-to-dst heading in degrees, minus 90, so the new frame's x axis lies
            // across that heading. For example, src (0,0) and dst (0,1000) give 90 - 90 = 0.
            var angleToLocalXAxis = Math.Atan2(res.dstY - res.srcY, res.dstX - res.srcX) / Math.PI * 180 - 90;
            // With rotation 0, dst (0,1000) and width 600, the ends land at (-300,1000) and
            // (300,1000).
            var src = LessMath.Transform2D(
                new Tuple<double, double, double>(res.dstX, res.dstY, angleToLocalXAxis),
                new Tuple<double, double, double>(-distBetweenLegs, 0, 0));
            var dst = LessMath.Transform2D(
                new Tuple<double, double, double>(res.dstX, res.dstY, angleToLocalXAxis),
                new Tuple<double, double, double>(distBetweenLegs, 0, 0));
            return new LineSegment(new Vector2((float)src.Item1, (float)src.Item2), new Vector2((float)dst.Item1, (float)dst.Item2));
        }
        
        [LicenseOrBlock]
        public List<LineSegment> DetectAll(string sensorName, CoordinateSystem outCoordinateSystem = CoordinateSystem.Global, List<DetectFilter> filters = null)
        {
            new LicenseOrBlockAttribute().OnEntry();
            // After the license check, this always throws.
            throw new NotSupportedException();
        }
    }
}
