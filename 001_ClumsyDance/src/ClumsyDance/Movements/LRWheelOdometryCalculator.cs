/*
 * Dead-reckons a planar pose from the travel of the first two layout wheels, advancing one step
 * each time Get() is enumerated. Each pass reads WheelDetal, splits it into interpN sub-steps and
 * turns them into a body translation and a turn angle. It then composes that step onto currentPos
 * interpN times, and draws and logs the pose. At least two wheels must exist in the layout.
 */
using ClumsyCore;
using static ClumsyCore.Configuration;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using FundamentalLib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;

namespace ClumsyDance.ClumsyDance.Movements {
    public class LRWheelOdometryCalculator : MovementDefinition {
        public Vector2[] WheelDetal = new Vector2[2];
        /// <summary>
        /// Number of sub-steps per pass. It must be at least 1: at 0 the inner loop adds no samples
        /// and First() throws on the first pass.
        /// </summary>
        public int interpN = 1;

        public float detalXLinearFac = 1;
        public float detalYLinearFac = 1;
        public float detalThFac = 1;


        private List<Vector2> detalXYs = new List<Vector2>();
        private List<float> detalRads = new List<float>();
        /// <summary>
        /// Accumulated pose, carried across passes and never reset here.
        /// </summary>
        private Tuple<float, float, float> currentPos = Tuple.Create(0f, 0f, 0f); //x,y,th

        public override IEnumerable<bool> Get() {
            var painter = UI.GetPainter("painter");

            while (true) {
                var wheels = conf.layout.components.OfType<ClumsyCore.LayoutDefinition.Wheel>().ToList();
                var details = new Vector2[wheels.Count];
                for (var i = 0; i < WheelDetal.Length; i++) {
                    details[i] = new Vector2(
                        WheelDetal[i].X / interpN,
                        WheelDetal[i].Y / interpN);
                }
                var wRads = new float[wheels.Count];


                for (var j = 0; j < interpN; j++) {
                    for (var i = 0; i < wheels.Count; i++) {
                        // Each wheel's distance from the layout origin weights its delta. With
                        // both wheels at radius 100 and deltas (10,0) and (30,0), the body moves
                        // (20,0).
                        wRads[i] = (float)Math.Sqrt(wheels[i].x * wheels[i].x + wheels[i].y * wheels[i].y);
                    }

                    //calc total xy
                    Vector2 detalXY = (details[0] * wRads[0] + details[1] * wRads[1]) / (wRads[0] + wRads[1]);
                    //calc rad
                    //        reference x
                    var xRef = Vector2.Normalize(
                        new Vector2(wheels[0].x, wheels[0].y) -
                        new Vector2(wheels[1].x, wheels[1].y));
                    // Wheel 0's motion relative to the body average, minus its component along the
                    // axle direction xRef, leaves the turning part. Its length over wheel 0's
                    // radius is the angle in radians, never negative. With wheels at (0,±100) and
                    // the deltas above, this is length 10, so the angle is 0.1.
                    var detalXAx = details[0] - detalXY;
                    var xRefVertDetalXAx =
                        detalXAx - Vector2.Dot(detalXAx, xRef) * xRef;
                    float detalRad = xRefVertDetalXAx.Length() / wRads[0];

                    detalXYs.Add(detalXY);
                    detalRads.Add(detalRad);
                    // Each pass adds interpN samples and these trims cap the lists at interpN, so
                    // after a pass they hold only that pass's values.
                    if (detalXYs.Count > interpN) { detalXYs.RemoveAt(0); }
                    if (detalRads.Count > interpN) { detalRads.RemoveAt(0); }
                }
                // Takes the most frequent sample; on a tie, the one seen first wins.
                var detalXYCalc = detalXYs.GroupBy(x => x).Select(g => new { Key = g.Key, Count = g.Count() }).OrderByDescending(g => g.Count).First().Key;
                var detalRadCalc = detalRads.GroupBy(x => x).Select(g => new { Key = g.Key, Count = g.Count() }).OrderByDescending(g => g.Count).First().Key;

                // detalRad has no sign, so the direction comes from which wheel moved further
                // along X: wheel 0 ahead gives -1.
                var left2Right = WheelDetal[0].X > WheelDetal[1].X ? -1 : 1;
                painter.DrawDot(Color.Chartreuse, currentPos.Item1, currentPos.Item2);
                // Y is negated and the angle is converted to degrees before being composed onto
                // the pose, once per sub-step, so the whole travel is applied.
                for (var j = 0; j < interpN; j++)
                    currentPos = LessMath.Transform2D(
                        Tuple.Create(currentPos.Item1, currentPos.Item2, currentPos.Item3),
                        Tuple.Create(
                            detalXYCalc.X * detalXLinearFac,
                            -detalYLinearFac * detalXYCalc.Y,
                            (float)((detalRadCalc * detalThFac * left2Right) * 180 / Math.PI)));
                DLog.Log(
                    $"curX:{currentPos.Item1},curY:{currentPos.Item2},curTh:{currentPos.Item3}, curPos");
                yield return true;
            }
        }
    }
}
