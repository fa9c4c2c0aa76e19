/*
 * Turns a detected line segment into an approach path. The segment's ends are ordered by side as
 * seen from the car, a target pose is placed at the segment's middle facing across it, and a
 * straight line of pathLen is laid out behind that pose, optionally shifted by a bias. The result
 * is returned in both world and car frames. SetLeftRight provides the ordering, and
 * GetApproachPath reads the car's last location from DetourInterface and draws the lines on a
 * painter as it goes.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using FundamentalLib;
using System;
using System.Drawing;
using System.Numerics;
using ClumsyCore.Interfaces;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    /// <summary>
    /// Both paths run from the far starting point to the target point at the segment, with every
    /// end at the segment's mean height; PathLen repeats the requested length and targetWidth is
    /// the detected segment's length.
    /// </summary>
    public class PathResult
    {
        public LineSegment WorldPath;
        public LineSegment CarPath;
        public double PathLen;
        public double targetWidth;
    }

    public class DetectorHelper
    {
        /// <summary>
        /// Swaps the two points when the Z of (left−pivot)×(right−pivot) is positive, so afterwards
        /// the turn from left to right about the pivot is clockwise or zero. Example: pivot (0,0),
        /// left (1,−1), right (1,1) gives Z = 1·1 − (−1)·1 = 2, so they swap; collinear points keep
        /// their order.
        /// </summary>
        public static void SetLeftRight(Vector2 pivot, ref Vector2 leftToBe, ref Vector2 rightToBe)
        {
            var crossRet = Vector3.Cross(new Vector3(leftToBe - pivot, 0), new Vector3(rightToBe - pivot, 0));

            if (crossRet.Z > 0)
            {
                var temp = rightToBe;
                var temp2 = leftToBe;
                leftToBe = temp;
                rightToBe = temp2;
            }
        }

        /// <summary>
        /// Same test as the 2D overload: the cross product's Z depends only on the XY parts, and
        /// the points' own Z values travel along unchanged when swapped.
        /// </summary>
        public static void SetLeftRight(Vector2 pivot, ref Vector3 leftToBe, ref Vector3 rightToBe)
        {
            var crossRet = Vector3.Cross(leftToBe - new Vector3(pivot, 0), rightToBe - new Vector3(pivot, 0));

            if (crossRet.Z > 0)
            {
                var temp = rightToBe;
                var temp2 = leftToBe;
                leftToBe = temp;
                rightToBe = temp2;
            }
        }

        /// <summary>
        /// Rebuilds the segment from its reordered 3D ends and assigns the new object to the
        /// reference; the old segment object is not modified.
        /// </summary>
        public static void SetLeftRight(Vector2 pivot, ref LineSegment ls)
        {
            Vector3 src3D = ls.Src3D;
            Vector3 dst3D = ls.Dst3D;
            SetLeftRight(pivot, ref src3D, ref dst3D);
            ls = new LineSegment(src3D, dst3D);
        }

        public static PathResult GetApproachPath(LineSegment detectResult, CoordinateSystem detectCoordsSystem = CoordinateSystem.WorldSpace, float pathLen = 5000, Tuple<float, float, float> bias = null, float biasAnchorDistance = 0)
        {
            if (detectResult == null)
            {
                return null;
            }

            float targetZ = (detectResult.Src3D.Z + detectResult.Dst3D.Z) / 2;

            var carLoc = DetourInterface.lastLocation;
            var carPos = Tuple.Create((float)carLoc.x, (float)carLoc.y, (float)carLoc.th);

            // Order is judged from the car: its world position in world space, the origin in car
            // space. Any other frame skips ordering, draws, and then reaches the exception at the
            // end.
            if (detectCoordsSystem == CoordinateSystem.WorldSpace)
            {
                SetLeftRight(new Vector2((float)carLoc.x, (float)carLoc.y), ref detectResult);
            }
            else if (detectCoordsSystem == CoordinateSystem.CarSpace)
            {
                SetLeftRight(Vector2.Zero, ref detectResult);
            }

            var half2Dpos = (detectResult.Src + detectResult.Dst) / 2;
            var forwardDir = Vector2.Normalize(detectResult.Dst - detectResult.Src);
            // Heading along Src→Dst in degrees, and adding 90 makes the target pose face across
            // the segment. Example: in car space a segment from (1000,500) to (1000,−500) keeps
            // its order, has direction (0,−1) and angle −90, so the target pose is (1000,0)
            // heading 0°.
            var angle = Math.Atan2(forwardDir.Y, forwardDir.X) / Math.PI * 180;

            var appPosition = Tuple.Create(half2Dpos.X, half2Dpos.Y, (float)angle + 90);
            var anchorAppPosition = appPosition;

            var pp = UI.GetPainter("GetApproachPath", detectCoordsSystem == CoordinateSystem.WorldSpace);
            pp.Clear();
            pp.Clear(3000);

            // Far start of the path: an offset of −pathLen along the target pose's own heading,
            // passed through Transform2D.
            var longTarget = LessMath.Transform2D(anchorAppPosition, Tuple.Create(-pathLen, 0f, 0f));
            pp.DrawLine(Color.AliceBlue, longTarget.Item1, longTarget.Item2, anchorAppPosition.Item1, anchorAppPosition.Item2, false, true);
            if (bias != null)
            {
                // The bias (forward, sideways, turn in degrees) is applied about a pivot
                // biasAnchorDistance behind the target. The heading is turned by bias.Item3 there,
                // the new target sits biasAnchorDistance + bias.Item1 ahead and bias.Item2
                // sideways, and the start sits pathLen behind it. With biasAnchorDistance 0, the
                // turn happens at the target itself.
                var anchorDirection = LessMath.Transform2D(appPosition, Tuple.Create(-biasAnchorDistance, 0f, 0f));
                anchorAppPosition = LessMath.Transform2D(Tuple.Create(anchorDirection.Item1, anchorDirection.Item2,
                    anchorDirection.Item3 + bias.Item3), Tuple.Create(biasAnchorDistance + bias.Item1, bias.Item2, 0f));
                longTarget = LessMath.Transform2D(Tuple.Create(anchorDirection.Item1, anchorDirection.Item2, anchorDirection.Item3 + bias.Item3), 
                    Tuple.Create(-pathLen+ biasAnchorDistance + bias.Item1, bias.Item2, 0f));
                pp.DrawLine(Color.Cyan, longTarget.Item1, longTarget.Item2, anchorAppPosition.Item1, anchorAppPosition.Item2, false, true);
            }

            // Car-space input is lifted to world through the car pose. World-space input is
            // brought into the car frame by SolveTransform2D against the same pose.
            if (detectCoordsSystem == CoordinateSystem.CarSpace)
            {
                var worldAnchor = LessMath.Transform2D(carPos, anchorAppPosition);
                var worldLong = LessMath.Transform2D(carPos, longTarget);
                return new PathResult
                {
                    WorldPath = new LineSegment(new Vector3((float)worldLong.Item1, (float)worldLong.Item2, targetZ), new Vector3((float)worldAnchor.Item1, (float)worldAnchor.Item2, targetZ)),
                    CarPath = new LineSegment(new Vector3((float)longTarget.Item1, (float)longTarget.Item2, targetZ), new Vector3((float)anchorAppPosition.Item1, (float)anchorAppPosition.Item2, targetZ)),
                    PathLen = pathLen,
                    targetWidth = detectResult.Length()
                };
            }
            else if (detectCoordsSystem == CoordinateSystem.WorldSpace)
            {
                var carAnchor = LessMath.SolveTransform2D(carPos, anchorAppPosition);
                var carLong = LessMath.SolveTransform2D(carPos, longTarget);
                return new PathResult
                {
                    WorldPath = new LineSegment(new Vector3((float)longTarget.Item1, (float)longTarget.Item2, targetZ), new Vector3((float)anchorAppPosition.Item1, (float)anchorAppPosition.Item2, targetZ)),
                    CarPath = new LineSegment(new Vector3((float)carLong.Item1, (float)carLong.Item2, targetZ), new Vector3((float)carAnchor.Item1, (float)carAnchor.Item2, targetZ)),
                    PathLen = pathLen,
                    targetWidth = detectResult.Length()
                };
            }
            throw new Exception("invalid coordinate frame choice");
        }
    }
}
