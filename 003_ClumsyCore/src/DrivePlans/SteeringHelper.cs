using System;
using ClumsyCore.DTools;
using ClumsyCore.Utilities;

namespace ClumsyCore.DrivePlans {
    public static class SteeringHelper {
        /// <summary>
        /// Ratio of the wheel's rolling arc to the chassis forward advance over one step.  With
        /// <paramref name="wheelOffsetY"/>=0 this is cos(δ); for a laterally offset wheel it picks up
        /// the –Yw·sin(δ)/e correction.
        /// </summary>
        public static double CartDistanceFromSteeringWheelDistance(double steeringDeg, double eigenLength, double steeringWheelDistance, double wheelOffsetY) {
            ValidateOffsetGeometry(eigenLength, wheelOffsetY);
            // A near-zero wheelbase gives no steering geometry, so the wheel distance is passed
            // through unchanged.
            if (Math.Abs(eigenLength) < 1e-9) return steeringWheelDistance;
            double rad = steeringDeg / 180.0 * Math.PI;
            // For example, δ = 30°, e = 1000, Yw = 100 gives 0.866 - 0.1·0.5 = 0.816 of the wheel
            // distance.
            return steeringWheelDistance * (Math.Cos(rad) - (wheelOffsetY / eigenLength) * Math.Sin(rad));
        }

        public static double CurvatureFromSteering(double steeringDeg, double eigenLength) {
            return CurvatureFromSteering(steeringDeg, eigenLength, 0);
        }

        /// <summary>
        /// Ackermann curvature realized by a steering angle:
        ///   κ = –(tan δ)/e                                        (wheelOffsetY = 0)
        ///   κ = –sin δ / (e·cos δ – Yw·sin δ)                     (wheelOffsetY ≠ 0)
        /// </summary>
        public static double CurvatureFromSteering(double steeringDeg, double eigenLength, double wheelOffsetY) {
            ValidateOffsetGeometry(eigenLength, wheelOffsetY);
            if (Math.Abs(eigenLength) < 1e-9) return 0;
            // Negative sign: a positive steering angle gives negative curvature in this
            // convention. For example δ = 45°, e = 1000 gives κ = -0.001 per mm.
            if (wheelOffsetY == 0) return -Math.Tan(steeringDeg / 180.0 * Math.PI) / eigenLength;
            double rad = steeringDeg / 180.0 * Math.PI;
            return -Math.Sin(rad) / (eigenLength * Math.Cos(rad) - wheelOffsetY * Math.Sin(rad));
        }

        public static double CartDistanceFromSteeringWheelDistance(double steeringDeg, double eigenLength, double steeringWheelDistance) {
            return CartDistanceFromSteeringWheelDistance(steeringDeg, eigenLength, steeringWheelDistance, 0);
        }

        /// <summary>
        /// Inverse of CurvatureFromSteering: the steering angle realizing curvature κ.
        ///   δ = –atan(κ·e)                                     (no offset)
        ///   δ = –atan2(κ·e, 1 – κ·Yw)                          (with lateral offset)
        /// </summary>
        public static double SteeringFromCurvature(double curvature, double eigenLength, double wheelOffsetY) {
            ValidateOffsetGeometry(eigenLength, wheelOffsetY);
            if (Math.Abs(eigenLength) < 1e-9) return 0;
            if (wheelOffsetY == 0) return -Math.Atan(curvature * eigenLength) / Math.PI * 180.0;
            // atan2 keeps the right quadrant when 1 - κ·Yw is negative, which plain atan would
            // lose.
            return -Math.Atan2(curvature * eigenLength, 1 - curvature * wheelOffsetY) / Math.PI * 180.0;
        }

        public static double SteeringFromCurvature(double curvature, double eigenLength) {
            return SteeringFromCurvature(curvature, eigenLength, 0);
        }

        /// <summary>
        /// Advances the cart chassis by one step under a steering angle, shared by reverse and forward:
        ///   κ = CurvatureFromSteering(δ, e, Yw)
        ///   Δ = CartDistanceFromSteeringWheelDistance(δ, e, stepWheelDist, Yw)
        /// Returns κ and the next world position &amp; heading of the cart chassis.
        /// steeringWheelDistance is the wheel's rolling distance over the step.
        /// </summary>
        public static void AdvanceArcFromSteering(double x, double y, double headingDeg, double steeringDeg,
            double eigenLength, double steeringWheelDistance, double wheelOffsetY,
            out double curvature, out double nx, out double ny, out double nHeadingDeg) {
            curvature = CurvatureFromSteering(steeringDeg, eigenLength, wheelOffsetY);
            double forwardAdvance = CartDistanceFromSteeringWheelDistance(steeringDeg, eigenLength, steeringWheelDistance, wheelOffsetY);
            // Without an offset, the exact constant-curvature arc from LessMath is used.
            if (wheelOffsetY == 0 || Math.Abs(eigenLength) < 1e-9) {
                LessMath.AdvanceArc(x, y, headingDeg, curvature, forwardAdvance, out nx, out ny, out nHeadingDeg);
                return;
            }
            // Chord-average approximation of the constant-curvature advance for a small step.
            double deltaTheta = -steeringWheelDistance * Math.Sin(steeringDeg / 180.0 * Math.PI) / eigenLength;
            double halfTheta = deltaTheta / 2.0;
            // A short series stands in for sin(x)/x near zero to avoid dividing by zero.
            double sinc = Math.Abs(halfTheta) < 1e-6 ? 1.0 - halfTheta * halfTheta / 6.0 : Math.Sin(halfTheta) / halfTheta;
            double avgRad = headingDeg / 180.0 * Math.PI + halfTheta;
            nx = x + forwardAdvance * sinc * Math.Cos(avgRad);
            ny = y + forwardAdvance * sinc * Math.Sin(avgRad);
            nHeadingDeg = headingDeg + deltaTheta / Math.PI * 180.0;
        }

        public static void AdvanceArcFromSteering(double x, double y, double headingDeg, double steeringDeg,
            double eigenLength, double steeringWheelDistance,
            out double curvature, out double nx, out double ny, out double nHeadingDeg) {
            AdvanceArcFromSteering(x, y, headingDeg, steeringDeg, eigenLength, steeringWheelDistance, 0,
                out curvature, out nx, out ny, out nHeadingDeg);
        }

        // ---- Diagnostic overlays (shared by both controllers) ----

        /// <summary>Prediction arc built from the steering-driven step.</summary>
        public static void DrawPredictionArcFromSteering(Painter painter, System.Drawing.Color color,
            double x0, double y0, double headingDeg, double steeringDeg, double eigenLength, double steeringWheelDistance, double wheelOffsetY, int segs = 8) {
            double rx = x0, ry = y0;
            for (int i = 1; i <= segs; i++) {
                double s = steeringWheelDistance * i / segs;
                // Each segment is recomputed from the start pose at a growing distance, so errors
                // do not build up from step to step.
                AdvanceArcFromSteering(x0, y0, headingDeg, steeringDeg, eigenLength, s, wheelOffsetY, out _, out var nx, out var ny, out _);
                painter.DrawLine(color, (float)rx, (float)ry, (float)nx, (float)ny);
                rx = nx; ry = ny;
            }
        }

        public static void DrawPredictionArc(Painter painter, System.Drawing.Color color,
            double x0, double y0, double headingDeg, double curvature, double dist, int segs = 8) {
            double rx = x0, ry = y0;
            for (int i = 1; i <= segs; i++) {
                double d = dist * i / segs;
                LessMath.AdvanceArc(x0, y0, headingDeg, curvature, d, out var nx, out var ny, out var _);
                painter.DrawLine(color, (float)rx, (float)ry, (float)nx, (float)ny);
                rx = nx; ry = ny;
            }
        }

        public static void DrawHeadingArrow(Painter painter, System.Drawing.Color color, double x, double y, double headingDeg, double len, int width = 1) {
            double rad = headingDeg / 180.0 * Math.PI;
            painter.DrawLine(color, x, y, x + Math.Cos(rad) * len, y + Math.Sin(rad) * len, false, true, width);
        }

        /// <summary>
        /// Optional wheelbase override (mm) from configuration. NaN, infinite or negative values are
        /// rejected with an exception; a positive value replaces the given wheelbase, zero falls
        /// through to it.
        /// </summary>
        public static double ResolveWheelbase(double adapterWheelbase) {
            double configured = Configuration.conf.steeringWheelbase;
            if (double.IsNaN(configured) || double.IsInfinity(configured) || configured < 0)
                throw new ArgumentOutOfRangeException(nameof(configured), "Steering wheelbase override must be finite and nonnegative (mm).");
            // Zero means no override and uses the adapter value; that value itself is not checked
            // here.
            return configured > 0 ? configured : adapterWheelbase;
        }

        private static void ValidateOffsetGeometry(double eigenLength, double wheelOffsetY) {
            if (double.IsNaN(wheelOffsetY) || double.IsInfinity(wheelOffsetY))
                throw new ArgumentOutOfRangeException(nameof(wheelOffsetY), "Wheel Y offset must be finite (mm).");
            // An offset with a zero or non-finite wheelbase would divide by zero in the offset
            // formulas, so it is rejected up front.
            if (wheelOffsetY != 0 && (double.IsNaN(eigenLength) || double.IsInfinity(eigenLength) || Math.Abs(eigenLength) < 1e-9))
                throw new ArgumentException("A nonzero wheel Y offset requires a finite, nonzero eigenLength.", nameof(eigenLength));
        }
    }
}
