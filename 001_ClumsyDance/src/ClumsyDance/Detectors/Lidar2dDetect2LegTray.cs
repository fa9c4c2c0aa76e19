/*
 * Finds tray legs in 2D lidar data by pairing point blobs into leg segments. DetectWithGuess
 * builds a blob detector and a blob-pair detector from the public tuning fields. It brings a
 * guessed segment into the robot frame using the last recorded location, scores every detected
 * pair against that guess, and returns the best one, oriented and optionally mapped back to global
 * coordinates. DetectAll uses the same detectors but returns every pair. Both read
 * DetourInterface.lastLocation, so results depend on whatever pose was recorded last.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using CalvanexProtect;

namespace ClumsyDance.ClumsyDance.Detectors
{
    public class Lidar2dDetect2LegTray : IObjectDetector
    {
        [Obsolete]
        public double LegWidth;
        public double SearchAngle = 20;
        public float[] PotentialLegWidths = {};
        public float LegWidthErr = 100;
        public int PillarFindingScope = 20;
        public int SgnDir = 1;
        public float BlobDist = 100f;
        public float BlobSize = 200f;
        public int BlobPtCount = 5;
        public int Padding = 5;
        /// <summary>
        /// CenterChange is forwarded to ObtainPairs only by DetectWithGuess; DetectAll does not
        /// pass it.
        /// </summary>
        public Tuple<float, float, float> CenterChange = null;
        
        [LicenseDetail(trialMinutes = 60)]
        public LineSegment DetectWithGuess(string sensorNames, LineSegment guess, CoordinateSystem guessCoordinateSystem = CoordinateSystem.Global, CoordinateSystem outCoordinateSystem = CoordinateSystem.Global, List<DetectFilter> filters = null)
        {
            new LicenseDetailAttribute { trialMinutes = 60 }.OnEntry();
            LidarBlobPairDetector lbpd = new LidarBlobPairDetector
            {
                LidarNames = sensorNames,
                LidarName = sensorNames,
                width = (float)LegWidth,
                PotentialLegWidths = PotentialLegWidths,
                width_error = (float)LegWidthErr,
                PillarFindingScope = PillarFindingScope,
                sgnDir = SgnDir
            };
            LidarBlobDetector lbd = new LidarBlobDetector
            {
                blobDist = BlobDist,
                blobSz = BlobSize,
                BlobPtCount = BlobPtCount,
                padding = Padding
            };
            // The pairs are compared with the guess below. The guess is converted into the robot
            // frame only when it is given in global coordinates; otherwise it is used as passed.
            LidarBlobPairDetector.BlobPair[] bps = lbpd.ObtainPairs(lbd, centerChange: CenterChange, filters: filters);
            Location currLoc = DetourInterface.lastLocation;
            var translate = new Vector2((float)currLoc.x, (float)currLoc.y);
            if (guessCoordinateSystem == CoordinateSystem.Global)
            {
                // SolveTransform2D applies the inverse of the robot pose, turning a global point
                // into robot-relative coordinates. This overwrites the caller's guess object in
                // place.
                guess.Src = LessMath.SolveTransform2D(translate, (float)currLoc.th, guess.Src, 0);
                guess.Dst = LessMath.SolveTransform2D(translate, (float)currLoc.th, guess.Dst, 0);
            }

            // The painter is cleared on every call, so it shows only the latest guess, drawn
            // relative to the robot.
            Painter p = UI.GetPainter(name:nameof(Lidar2dDetect2LegTray)+"-"+nameof(DetectWithGuess));
            p.Clear();
            p.DrawLine(Color.Orange, guess, absolute: false,followRobot:true);
            // For each pair, this measures the distance from the guess's Src to the line through
            // the pair. It also measures how far the angle between the pair and the guess is from
            // 90 degrees, so a leg segment lying across the guess scores best.
            var candidatesProbs = bps.Select(bp =>
            {
                var detectedLeg = new LineSegment(bp.x1, bp.y1, bp.x2, bp.y2);
                var distP2Line = LessMath.Point2LineDist(guess.Src.X, guess.Src.Y, detectedLeg.Src.X, detectedLeg.Src.Y,
                    detectedLeg.Dst.X, detectedLeg.Dst.Y);
                var angleDiff = Math.Abs(LessMath.AngleBetweenLines(detectedLeg.Src.X, detectedLeg.Src.Y,
                    detectedLeg.Dst.X, detectedLeg.Dst.Y,
                    guess.Src.X, guess.Src.Y, guess.Dst.X, guess.Dst.Y) - 90);
                return (detectedLeg, distP2Line, angleDiff);
            })?.ToList();
            if (candidatesProbs == null || candidatesProbs.Count == 0)
            {
                return null;
            }
            var minDist = candidatesProbs.Min(pp => pp.distP2Line);
            var maxDist = candidatesProbs.Max(pp => pp.distP2Line);
            // Each criterion is scaled to 0..1 across the candidates. For example, distances 20,
            // 50 and 80 become 0, 0.5 and 1. When the spread is tiny (distance within 10, angle
            // within 1, length within 1), the term is dropped rather than divided by a near-zero
            // range.
            var noDistCompare = minDist + 10 >= maxDist;
            var minAngle = candidatesProbs.Min(pp => pp.angleDiff);
            var maxAngle = candidatesProbs.Max(pp => pp.angleDiff);
            var noAngleCompare = minAngle + 1 >= maxAngle;
            var minLen = candidatesProbs.Min(pp => pp.detectedLeg.Length());
            var maxLen = candidatesProbs.Max(pp => pp.detectedLeg.Length());
            var noLenCompare = minLen + 1 >= maxLen;
            
            // The lowest summed score wins. Distance, perpendicularity and shorter length all
            // weigh equally.
            var res = candidatesProbs.OrderBy(pp =>
                (noDistCompare?0:((pp.distP2Line - minDist) / (maxDist - minDist))) +
                (noAngleCompare?0:((pp.angleDiff - minAngle) / (maxAngle - minAngle))) + 
                (noLenCompare?0:((pp.detectedLeg.Length() - minLen) / (maxLen - minLen)))).FirstOrDefault().detectedLeg;
            if (res == null)
            {
                return null;
            }

            // These are vectors from guess.Dst to each end of the chosen segment. A negative cross
            // Z means the ends run clockwise around guess.Dst, so they are swapped. For example,
            // with guess.Dst at (0,0), Src (1,0) and Dst (0,1), Z is 1 and the order is kept.
            Vector3 v1 = new Vector3(res.Src - guess.Dst,0), v2 = new Vector3(res.Dst - guess.Dst,0);
            if (Vector3.Cross(v1, v2).Z < 0)
            {
                (res.Src, res.Dst) = (res.Dst, res.Src);
            }
            
            // Transform2D applies the robot pose, mapping robot-frame points back to global ones.
            if (outCoordinateSystem == CoordinateSystem.Global)
            {
                res.Src = LessMath.Transform2D(translate, (float)currLoc.th, res.Src, 0);
                res.Dst = LessMath.Transform2D(translate, (float)currLoc.th, res.Dst, 0);
            }
            
            return res;
        }

        [LicenseOrBlock]
        public List<LineSegment> DetectAll(string sensorName, CoordinateSystem outCoordinateSystem = CoordinateSystem.Global, List<DetectFilter> filters = null)
        {
            new LicenseOrBlockAttribute().OnEntry();
            Location currLoc = DetourInterface.lastLocation;
            Tuple<double, double, double> posTuple = new Tuple<double, double, double>(currLoc.x, currLoc.y, currLoc.th);
            var lbpd = new LidarBlobPairDetector
            {
                LidarName = sensorName,
                width = (float)LegWidth,
                PotentialLegWidths = PotentialLegWidths,
                width_error = LegWidthErr,
                PillarFindingScope = PillarFindingScope,
                sgnDir = SgnDir
            };
            var lbd = new LidarBlobDetector
            {
                blobDist = BlobDist,
                blobSz = BlobSize,
                BlobPtCount = BlobPtCount,
                padding = Padding
            };
            // No CenterChange is passed here, unlike DetectWithGuess.
            var bps = lbpd.ObtainPairs(lbd, filters: filters);
            // Every pair is mapped through the robot pose whatever outCoordinateSystem says, so
            // the output is always global.
            return bps.Select(bp =>
            {
                var p1 = LessMath.Transform2D(posTuple, new Tuple<double, double, double>(bp.x1, bp.y1, 0));
                var p2 = LessMath.Transform2D(posTuple, new Tuple<double, double, double>(bp.x2, bp.y2, 0));
                return new LineSegment(p1.Item1, p1.Item2, p2.Item1, p2.Item2);
            }).ToList();
        }
    }
}
