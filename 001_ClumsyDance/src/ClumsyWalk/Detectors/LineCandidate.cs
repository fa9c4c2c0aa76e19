using ClumsyCore.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    /// <summary>
    /// A line fitted to a set of indices into AllPoints, with fit-quality measures used to accept
    /// or reject it.
    /// </summary>
    class LineCandidate
    {
        public static List<System.Numerics.Vector2> AllPoints;
        // Indices of points forming this line
        public List<int> Ids;
        // Coordinates of the points forming this line
        public List<System.Numerics.Vector2> Points;
        // Fitted line
        public LineSegment Fit;
        // Max distance between this line and points forming this line
        public float MaxDistance;
        // The standard deviation of the line made of the points forming this line.
        public float StandardDeviation;
        // Ratio of the points forming this line on both sides of the fit line. 
        public float SidePortion;
        // The maximum number of points forming the line whose distance from the fit line is on the same side and 1[px] or more.
        public int ContinuousSameSideCnt;
        // Indices of points forming this line whose distance from the fit line is on the same side and 1[px] or more
        public List<int> ContinuousSameSideIds;

        public LineCandidate(List<int> ids)
        {
            Ids = ids.ToList();
            Points = ids.Select(ll => AllPoints[ll]).ToList();
            var fit = LessMath.FitLineSegment(Points);
            // Refits after dropping the two points farthest from the first fit, so single outliers
            // weigh less. All measures are set only when this second fit succeeds; otherwise Fit
            // stays null.
            var fit2 = LessMath.FitLineSegment(Points.OrderByDescending(pp => LessMath.Point2LineDist(pp, fit.Item2)).Skip(2).ToList());

            if (fit2.Item1)
            {

                Fit = fit2.Item2;
                MaxDistance = (float)Points.Max(pp => LessMath.Point2LineDist(pp,Fit));
                StandardDeviation = LessMath.LineFittingStandardDeviation(Points, Fit);
                var cnt = 0;

                int continuousSameSideCnt = 0;
                int contCnt = 0;
                // Starting at 0 makes the first point always open a new run.
                int prevSign = 0;
                List<int> continuousSameSidePts = new List<int>();
                for (int i= 0;i < Ids.Count;i++)
                {
                    var bias = LessMath.Point2LineBias(AllPoints[Ids[i]], Fit);
                    int curSign = Math.Sign(bias);
                    if(curSign < 0)
                    {
                        cnt++;
                    }
                    // A sign change closes the current run. The longest closed run so far is
                    // recorded with its ids.
                    if(curSign != prevSign)
                    {
                        prevSign = curSign;
                        if(contCnt > continuousSameSideCnt)
                        {
                            continuousSameSideCnt = contCnt;
                            ContinuousSameSideIds = continuousSameSidePts;
                        }
                        contCnt = 1;
                        continuousSameSidePts = new List<int>() { Ids[i] };
                    }
                    else if(Math.Abs(bias) > 1)
                    {
                        contCnt++;
                        continuousSameSidePts.Add(Ids[i]);
                    }
                }
                // The last run, which no sign change closed.
                if(contCnt > continuousSameSideCnt)
                {
                    continuousSameSideCnt = contCnt;
                    ContinuousSameSideIds = continuousSameSidePts;
                }
                // Fraction of points on the negative side, folded to the minority share in [0,
                // 0.5]. For example, 3 of 10 and 7 of 10 both give 0.3.
                SidePortion = (float)cnt / (float)Ids.Count;
                SidePortion = Math.Min(SidePortion, 1 - SidePortion);


                ContinuousSameSideCnt = continuousSameSideCnt;
            }
                       
        }
    }
}
