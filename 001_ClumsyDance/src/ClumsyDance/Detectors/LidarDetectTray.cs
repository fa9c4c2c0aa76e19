/*
 * Declares tray kinds and an adapter that lets the legacy tray detector be driven by a global
 * guess segment.
 */
#region

using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;

using System;
using System.Numerics;

#endregion

namespace ClumsyDance.ClumsyDance.Detectors
{
    public enum TrayType
    {
        ThreeLeg3D = 0,
        TwoLeg3D = 1,
        Any3D = 2
    }


    /// <summary>
    /// Converts a global guess segment into the lidar frame and passes its start point and
    /// direction to the base FrontTry; what it finds comes back in the global frame, or null.
    /// </summary>
    public class LidarDetectTrayExtension: global::ClumsyDance.Legacy.LidarDetectTray
    {
        /// <summary>
        /// Only GLOBAL input is accepted, and the result is mapped to global coordinates whatever
        /// outCoordinateSystem holds.
        /// </summary>
        public LineSegment DetectWithGuess(string lidarName, LineSegment guess, CoordinateSystem inCoordsSystem = CoordinateSystem.GLOBAL, CoordinateSystem outCoordinateSystem = CoordinateSystem.GLOBAL)
        {
            if (inCoordsSystem != CoordinateSystem.GLOBAL)
            {
                throw new Exception("** wrong input coordinate system!");
            }
            var lidarLoc = DetourInterface.lastLocation;
            var lidar = ClumsyCore.Configuration.conf.layout.FindByName<Lidar2D>(lidarName);

            var lpos = LessMath.Transform2D(Tuple.Create(lidarLoc.x, lidarLoc.y, lidarLoc.th),
                    Tuple.Create(lidar.x + 0.0, lidar.y + 0.0, lidar.th + 0.0));

            var g1x = LessMath.SolveTransform2D(lpos, Tuple.Create(guess.Src.X + 0.0, guess.Src.Y + 0.0, 0.0));
            var g2x = LessMath.SolveTransform2D(lpos, Tuple.Create(guess.Dst.X + 0.0, guess.Dst.Y + 0.0, 0.0));
            // The name is stored on the instance before base.FrontTry runs and stays there for
            // later calls.
            this.lidarName = lidarName;
            // The direction is the difference between the two converted endpoints, so its length
            // equals the length of the guess segment.
            var res = base.FrontTry(g1x.Item1, g1x.Item2, g2x.Item1 - g1x.Item1, g2x.Item2 - g1x.Item2);
            if (res == null)
                return null;
            // The base result's endpoints are read as lidar-frame values and mapped back through
            // the same pose lpos used for the input.
            var src = LessMath.Transform2D(lpos, Tuple.Create(res.srcX, res.srcY, 0.0));
            var dst = LessMath.Transform2D(lpos, Tuple.Create(res.dstX, res.dstY, 0.0));
            return new LineSegment(src.Item1, src.Item2, dst.Item1, dst.Item2);
        }
    }
}
