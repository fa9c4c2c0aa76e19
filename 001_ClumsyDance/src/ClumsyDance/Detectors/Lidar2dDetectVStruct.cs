/*
 * Collects fresh 2D lidar frames from the named sensor, drops points rejected by the caller's
 * filters, sorts the rest by bearing, and passes them to LineDetector.DetectAllCandidates. Each
 * point is mapped through the sensor pose and then the car pose, so filters can test it in Sensor,
 * Car or World coordinates. The class's tuning fields are copied into LineDetector's settings
 * before each detection. A separate step turns each (center, heading) entry of ffCands into a
 * segment across the V's opening and expresses it in the requested output coordinate system.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using CalvanexProtect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace ClumsyDance.ClumsyDance.Detectors
{
    public partial class Lidar2dDetectVStruct : IObjectDetector
    {
        /// <summary>
        /// Passed to LineDetector.DetectAllCandidates as its seed length argument.
        /// </summary>
        public float SeedLength = 30f;

        public bool FacingConvexSide;
        /// <summary>
        /// VAngle (degrees) and VWingLength set the length of the segment built for each candidate;
        /// see halfSpan below.
        /// </summary>
        public float VAngle = 139f;
        public float VWingLength = 133f;

        /// <summary>
        /// Number of distinct lidar frames, told apart by lidar_tick, that the polling loop waits
        /// for.
        /// </summary>
        public int FramesToAverage = 1;
        /// <summary>
        /// These five values are copied into the matching LineDetector settings before each
        /// detection.
        /// </summary>
        public double distBetween = 50;
        public double dist2Line = 5;
        public double avgDist2Line = 3;
        public double AngleThreshold = 10;
        public int AngleInvalidCnt = 4;

        public List<LineSegment> DetectAll(string sensorName,
            CoordinateSystem outCoordinateSystem = CoordinateSystem.World,
             List<DetectFilter>? filters = null)
        {
            // The car pose is read once, so every frame in this call is mapped with the same pose
            // even if the car moves while frames are awaited.
            var carPos = DetourInterface.lastLocation;
            var carPosTup = Tuple.Create((float)carPos.x, (float)carPos.y, (float)carPos.th);

            var sensor = Configuration.conf.layout.FindByName<Lidar2D>(sensorName);
            var sensorPosTup = Tuple.Create(sensor.x, sensor.y, sensor.th);
            // Adding 0.0 gives a double-valued copy of the sensor pose for the painter and the
            // line detector, while sensorPosTup keeps its original element type for Transform2D.
            var sensorPosTup2 = Tuple.Create(sensorPosTup.Item1 + 0.0, sensorPosTup.Item2 + 0.0, sensorPosTup.Item3 + 0.0);
            var pa = UI.GetPainter("Lidar2dDetectVStruct.DetectAll", false, sensorPosTup2);

            pa.Clear();
            pa.Clear(1000);

            int todo = 0;
            List<(Vector2 candCenter, double candTh)> ffCands = new();
            // Starting at -1 means the first polled frame counts as new unless its tick is also
            // -1.
            long curTick = -1;
            while (todo < FramesToAverage)
            {
                var stat = sensor.getStatus() as Lidar2DStat;
                // A frame counts only when lidar_tick has changed; otherwise the loop sleeps 5 ms
                // and polls again, so one frame is not processed twice in a row.
                if (stat.lidar_tick != curTick)
                {
                    todo++;
                    curTick = stat.lidar_tick;
                }
                else
                {
                    Thread.Sleep(5);
                    continue;
                }

                // ToList takes the frame's points at this moment into a new list, so later steps
                // work on a fixed set.
                var data = stat.lastFrame.ToList();

                // These are assigned on LineDetector itself, not on an instance, so they stay set
                // after this method returns.
                LineDetector.DistanceBetween = distBetween;
                LineDetector.Distance2Line = dist2Line;
                LineDetector.AvgDistance2Line = avgDist2Line;
                LineDetector.AngleInvalidCnt = AngleInvalidCnt;
                LineDetector.AngleThreshold = AngleThreshold;

                var pc2dxy = data.Select(p => new Vector2(p.x, p.y)).ToList();

                // discarded is indexed like pc2dxy; every entry stays false when no filters are
                // given.
                var discarded = new bool[pc2dxy.Count];
                if (filters != null)
                {
                    for (int i = 0; i < pc2dxy.Count; i++)
                    {
                        var pt2d = pc2dxy[i];
                        // The raw point is passed through the sensor pose and then through the car
                        // pose. Sensor filters test the raw point, Car filters test pInS and World
                        // filters test pInW.
                        var pInS = LessMath.Transform2D(sensorPosTup, Tuple.Create(pt2d.X, pt2d.Y, (float)0.0));
                        var pInW = LessMath.Transform2D(carPosTup, pInS);
                        // A point survives only if every matching filter returns true. The first
                        // filter that returns false, or whose testFunction is null (the ?? false),
                        // marks it discarded and stops further tests. Filters with any other
                        // coordinate system are skipped.
                        foreach (var f in filters)
                        {
                            if (f.coordinateSystem == CoordinateSystem.Car)
                            {
                                if (f.testFunction?.Invoke(new Vector2(pInS.Item1, pInS.Item2)) ?? false)
                                {
                                    continue;
                                }
                                else
                                {
                                    discarded[i] = true;
                                    break;
                                }
                            }
                            if (f.coordinateSystem == CoordinateSystem.Sensor)
                            {
                                if (f.testFunction?.Invoke(new Vector2(pt2d.X, pt2d.Y)) ?? false)
                                {
                                    continue;
                                }
                                else
                                {
                                    discarded[i] = true;
                                    break;
                                }
                            }
                            if (f.coordinateSystem == CoordinateSystem.World)
                            {
                                if (f.testFunction?.Invoke(new Vector2(pInW.Item1, pInW.Item2)) ?? false)
                                {
                                    continue;
                                }
                                else
                                {
                                    discarded[i] = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                // The indexed Where keeps pc2dxy and discarded aligned, since both were indexed
                // over the unfiltered list.
                pc2dxy = pc2dxy.Where((_, i) => !discarded[i]).ToList();

                // Sorting by Atan2 orders the points by bearing in the sensor frame, from -π to π,
                // so neighbours in the list are neighbours in the scan.
                pc2dxy.Sort((Vector2 p, Vector2 q) => { return Math.Atan2(p.Y, p.X).CompareTo(Math.Atan2(q.Y, q.X)); });

                var cands = LineDetector.DetectAllCandidates(pc2dxy, SeedLength, true, sensorPosTup2, true);
                return null;
            }

            var result = ffCands.Select(cand =>
            {
                // halfSpan is half the distance between the wing tips: with VAngle 139 and
                // VWingLength 133, sin(69.5°)·133 ≈ 124.6, so the segment is about 249 long.
                var halfSpan = (float)(Math.Sin(VAngle / 2f / 180f * Math.PI) * VWingLength);
                // The two calls differ only by +90 and −90 on candTh, so left and right sit on
                // opposite sides of the candidate heading.
                var left = LessMath.Transform2D(cand.candCenter, (float)cand.candTh + 90f, halfSpan, 0f, 0f);
                var right = LessMath.Transform2D(cand.candCenter, (float)cand.candTh - 90f, halfSpan, 0f, 0f);
                return new LineSegment(left, right);
            }).ToList();

            // Car returns the segments as built, Sensor maps each endpoint through the sensor pose
            // only, and any other value maps through the sensor pose and then the car pose read at
            // the start.
            if (outCoordinateSystem == CoordinateSystem.Car)
            {
                return result;
            }
            if (outCoordinateSystem == CoordinateSystem.Sensor)
            {
                return result.Select(seg =>
                {
                    var src = LessMath.Transform2D(sensorPosTup, Tuple.Create(seg.Src.X, seg.Src.Y, 0f));
                    var dst = LessMath.Transform2D(sensorPosTup, Tuple.Create(seg.Dst.X, seg.Dst.Y, 0f));
                    return new LineSegment((double)src.Item1, (double)src.Item2, (double)dst.Item1, (double)dst.Item2);
                }).ToList();
            }
            return result.Select(seg =>
            {
                var src = LessMath.Transform2D(sensorPosTup, Tuple.Create(seg.Src.X, seg.Src.Y, 0f));
                src = LessMath.Transform2D(carPosTup, src);
                var dst = LessMath.Transform2D(sensorPosTup, Tuple.Create(seg.Dst.X, seg.Dst.Y, 0f));
                dst = LessMath.Transform2D(carPosTup, dst);
                return new LineSegment((double)src.Item1, (double)src.Item2, (double)dst.Item1, (double)dst.Item2);
            }).ToList();
        }
    }
}
