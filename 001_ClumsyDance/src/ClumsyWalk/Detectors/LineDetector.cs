/*
 * Finds straight line segments in 2D point sets in two ways. GetLineRANSAC fits lines to sparse
 * random samples, counts inliers over all points, and keeps long lines whose angles differ from
 * the ones already kept. DetectAllCandidates walks points in polar-angle order and grows runs of
 * neighbouring points. It fits each run through LineCandidate, trims and validates it, and keeps
 * the last candidate that passed. Both detection routines rely on the static
 * LineCandidate.AllPoints list, which DetectAllCandidates sets and which the candidates' indices
 * refer to.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

using System.Drawing;

namespace ClumsyDance.ClumsyWalk.Detectors
{  
    public class LineDetector
    {
        private const bool Debug = false;
        public static double DistanceBetween = 50;
        public static double Distance2Line = 5;
        public static double AvgDistance2Line = 3;
        public static double AngleThreshold = 10;
        public static int AngleInvalidCnt = 4;

        /// <summary>
        /// A run must hold this many points, counted from its start index, before its span is
        /// compared with the seed length. The next three fields are the rejection limits used for
        /// each candidate.
        /// </summary>
        public static int SeedNumThreshold = 10;
        public static float StandardDeviationThreshold = 3;
        /// <summary>
        /// SidePortion is the smaller share of points on either side of the fit. For example, with
        /// 20 points of which 7 are on the negative side, it is min(0.35, 0.65) = 0.35, which is
        /// below 0.39, so the candidate is rejected.
        /// </summary>
        public static float SidePortionThreshold = 0.39f;
        public static int ContinuousSameSideThreshold = 13;

        public static List<(Vector2, Vector2)> GetLineRANSAC(List<Vector2> inPoints, float point2LineDist, int iter, int randN, int cntThres)
        {
            // Seeding with the point count makes runs on inputs of equal size repeat the same
            // sample sequence.
            Random rand = new Random(inPoints.Count);
            Vector2 direction = new Vector2();
            List<(Vector2, Vector2)> lines = new List<(Vector2, Vector2)>();
            for (int i = 0; i < iter; i++)
            {
                int j = 0;

                int randIdx = rand.Next(0, inPoints.Count);
                List<Vector2> ransacs = new List<Vector2>();
                for (; j < randN; j++)
                {
                    // Each sample index moves on from the previous one by a random offset between
                    // 13 and Count-1, wrapped modulo the count, so samples are not neighbours in
                    // the list.
                    randIdx = (randIdx + rand.Next(13, inPoints.Count)) % inPoints.Count;
                    ransacs.Add(inPoints[randIdx]);
                }

               
                float avg = ransacs.Average(p => p.X);
                float var = 0.0f;
                foreach (Vector2 p in ransacs)
                {
                    // This sums the absolute deviation of X from its mean. Below 0.01, the samples
                    // share nearly one X, and the iteration is skipped without fitting.
                    var += Math.Abs(p.X - avg);
                }
                if (var < 0.01f)
                {
                    continue;
                }
                var res = LessMath.FitLineSegment(ransacs,-1);
                var line = res.Item2;
                float x1 = line.Src.X;
                float y1 = line.Src.Y;
                float x2 =line.Dst.X;
                float y2 = line.Dst.Y;
                int cnt = 0;
                List<Vector2> inLier = new List<Vector2>();
                // Inliers are taken from every input point, not just the sample, by their distance
                // to the fitted line.
                inPoints.ForEach((p) =>
                {
                    if (LessMath.Point2LineDist(p.X, p.Y, x1, y1, x2, y2) < point2LineDist)
                    {
                        cnt++;
                        inLier.Add(p);
                    }
                });
                if (cnt > cntThres)
                {
                    
                    // 平均を取った点を中心として直線を伸ばす
                    Vector2 center = new Vector2(inLier.Average(p => p.X), inLier.Average(p => p.Y));
                    direction = line.Dst - line.Src;
                    direction /= direction.Length();

                    // The line is re-centred on the inlier mean and extended 2500 along the unit
                    // direction each way. This gives a 5000-long segment regardless of how far the
                    // inliers reach.
                    Vector2 dst = center + direction / 2 * 5000;
                    Vector2 src = center - direction / 2 * 5000;
                    bool isSame = false;
                    // Duplicates are judged by angle alone, so a nearly parallel line elsewhere is
                    // dropped as well. The first line found in a direction is the one kept.
                    foreach (var l in lines)
                    {
                        if (LessMath.AngleBetweenLines(dst.X, dst.Y, src.X, src.Y, l.Item1.X, l.Item1.Y, l.Item2.X, l.Item2.Y) < 0.5f)
                        {
                            isSame = true;
                            break;
                        }
                    }
                    if (!isSame)
                    {
                        // Each tuple holds (dst, src) in that order.
                        lines.Add((dst, src));

                    }
                }
            }

            return lines;
        }
        internal static List<LineCandidate> DetectAllCandidates(List<System.Numerics.Vector2> pts, float seedLength,bool sorted = false,Tuple<double,double,double> rtPos = null, bool visualize = true)
        {
            var painter = UI.GetPainter("LineDetector.DetectAllCandidates",false,rtPos);
            painter.Clear();
            if (!sorted)
            {
                // Points are ordered in place by polar angle about the origin, so the caller's
                // list is reordered. With sorted set to true, the caller's order is trusted as
                // given.
                pts.Sort((p, q) =>
                 {
                     return Math.Atan2(p.Y, p.X).CompareTo(Math.Atan2(q.Y, q.X));
                 });
            }
            if (visualize)
            {
                for (int i = 0; i < pts.Count; i++)
                {
                    painter.DrawDot(Color.DarkMagenta, pts[i], 1);
                    if (i != 0)
                    {
                        painter.DrawLine(Color.Gray, pts[i - 1], pts[i]);
                    }
                }
            }
            // LineCandidate maps indices to coordinates through AllPoints, so this must be the
            // same list as pts before any candidate is built.
            LineCandidate.AllPoints = pts;

            List<LineCandidate> candidates = new List<LineCandidate>();
            var tempPainter = UI.GetPainter("LineDetector.DetectAllCandidates.tempPainter", false, rtPos);
            tempPainter.Clear();
            // Each i is the start of a run. It begins at 1 because every step compares pts[j] with
            // pts[j-1].
            for (int i = 1; i < pts.Count;)
            {
                int j = i;
                bool detected = false;
                List<int> idxs = new List<int>();
                LineCandidate prevCandidate = null;
                for (; j < pts.Count; j++)
                {
                    tempPainter.Clear();
                    // A jump of more than 20 between consecutive points ends the run before that
                    // point is added.
                    if (Vector2.Distance(pts[j], pts[j - 1]) > 20)
                    {
                        break;
                    }
                   
                    idxs.Add(j);

                    // For example, with i = 5 and a threshold of 10, the seed-length check first
                    // runs at j = 14.
                    if (j - i + 1 < SeedNumThreshold)
                    {
                        continue;
                    }
                    // 最初のいくつかの点で検出できた
                    if (Vector2.Distance(pts[i], pts[j]) >= seedLength)
                    {
                        LineCandidate candidate = new LineCandidate(idxs);

                        int k = 0;
                        // Drops leading points up to the first place where the points cross the
                        // fit within 9 of it. The run then starts where points straddle the line;
                        // without such a place, or without a fit, no point is dropped.
                        for (; candidate.Fit != null && k < idxs.Count - 1; k++)
                        {
                            Vector2 cur = pts[idxs[k]];
                            int sign1 = Math.Sign(LessMath.Point2LineBias(cur, candidate.Fit));
                            int sign2 = Math.Sign(LessMath.Point2LineBias(pts[idxs[k + 1]], candidate.Fit));
                            if (sign1 != sign2 && Math.Abs(LessMath.Point2LineDist(cur, candidate.Fit)) < 9)
                            {
                                break;
                            }
                        }
                        if (k == idxs.Count - 1) k = 0;
                        // The trimmed list replaces idxs, so later points are appended to the
                        // trimmed run. The trimming is repeated each time the run grows.
                        idxs = idxs.Skip(k).ToList();
                        candidate = new LineCandidate(idxs);
                        // On rejection, if nothing was accepted yet from this start, the start is
                        // abandoned. Otherwise the previous accepted candidate stands, and the
                        // failing reasons are drawn when there is a fit to draw them on.
                        if (candidate.Fit==null || candidate.StandardDeviation > StandardDeviationThreshold ||
                            candidate.ContinuousSameSideCnt > ContinuousSameSideThreshold || 
                            candidate.MaxDistance > 15 ||
                            candidate.SidePortion < SidePortionThreshold)
                        {
                            if (prevCandidate == null || candidate.Fit == null)
                            {
                                break;
                            }
                            string candidateStr = "";
                            if(candidate.StandardDeviation > StandardDeviationThreshold)
                            {
                                candidateStr += String.Format("StandardDeviation:{0}\n", candidate.StandardDeviation);
                            }
                            if(candidate.ContinuousSameSideCnt > ContinuousSameSideThreshold)
                            {
                                candidateStr += String.Format("ContinuousSameSideCnt:{0}\n", candidate.ContinuousSameSideCnt);
                                foreach(var id in candidate.ContinuousSameSideIds)
                                {
                                    Vector2 p = pts[id];
                                    painter.DrawLine(Color.Red, p, LessMath.PerpendicularPoint(p, candidate.Fit));
                                }
                            }
                            if(candidate.MaxDistance > 15)
                            {
                                candidateStr += String.Format("MaxDistance:{0}\n", candidate.MaxDistance);
                            }
                            if (candidate.SidePortion < SidePortionThreshold)
                            {
                                candidateStr += String.Format("SidePortion:{0}\n", candidate.SidePortion);
                            }
                            painter.DrawLine(Color.GreenYellow, candidate.Fit);
                           
                            Vector2 last = pts[candidate.Ids.Last()];
                            tempPainter.DrawLine(Color.Cyan, last, LessMath.PerpendicularPoint(last, candidate.Fit));
                            painter.DrawText(Color.GreenYellow, candidateStr, (candidate.Fit.Src + candidate.Fit.Dst) / 2);
                            break;
                        }
                        int cnt = 0;
                        float bias = 0;
                        // Once a candidate is accepted, up to 5 following points (j+1 to j+5) have
                        // their signed offsets from the fit averaged. An average beyond 6 on
                        // either side means the points are veering away, so the run stops here and
                        // keeps this candidate.
                        for (int _j= j + 1; _j < pts.Count; _j++)
                        {
                            if (_j - j > 5)
                            {
                                break;
                            }
                            cnt++;
                            bias += LessMath.Point2LineBias(pts[_j], candidate.Fit);
                        }
                        // When j is the last point, cnt is 0 and the float division gives NaN,
                        // which fails the test below. The inner loop then ends on its own.
                        bias /= cnt;
                        prevCandidate = candidate;

                        detected = true;
                        if (Math.Abs(bias) > 6)
                        {
                            painter.DrawText(Color.GreenYellow, "tail terminates", pts[idxs.Last()]);
                            
                            break;
                        }
                    }
                }
                if (detected)
                {
                    // After a detection, the next start is j+1, so the point that ended the run is
                    // never the first index of the next run. Without a detection, the start
                    // advances by one.
                    i = j + 1;
                    // prevCandidate is the last candidate that passed, so a run whose latest
                    // extension failed keeps its earlier, shorter fit.
                    candidates.Add(prevCandidate);

                }
                else
                {
                    i++;
                }
            }

            // Only this final overlay depends on visualize. The clearing, the rejection drawings
            // and the tail text above are done regardless.
            if (visualize)
            {
                foreach (var candidate in candidates)
                {
                    painter.DrawText(Color.DarkGray, String.Format("std:{0}|maxD:{1:0.00}|SP:{2:0.00}",candidate.StandardDeviation,candidate.MaxDistance,candidate.SidePortion), (candidate.Fit.Src + candidate.Fit.Dst) / 2);
                    painter.DrawLine(Color.Cyan, candidate.Fit);
                    int startId = candidate.Ids.First();
                    int endId = candidate.Ids.Last();
                    // The perpendicular feet of the first and last points mark the candidate's
                    // extent along its fit.
                    Vector2 enclosingPoint1 = LessMath.PerpendicularPoint(pts[startId], candidate.Fit);
                    Vector2 enclosingPoint2 = LessMath.PerpendicularPoint(pts[endId], candidate.Fit);
                    painter.DrawLine(Color.Cyan, pts[startId], enclosingPoint1);
                    painter.DrawLine(Color.Cyan, pts[endId], enclosingPoint2);
                }
            }
            return candidates;
        }
       

        public static List<LineSegment> DetectAllLineSegments(List<System.Numerics.Vector2>pts,int numSeed,bool sorted = false,Tuple<double,double,double> rtPos = null)
        {
            // numSeed is passed as seedLength, the minimum distance between a run's start point
            // and its newest point. Drawing is turned off, and only the fitted segments are
            // returned.
            return DetectAllCandidates(pts, numSeed,sorted,rtPos,false).Select(cc => cc.Fit).ToList();
        }
    }
}
