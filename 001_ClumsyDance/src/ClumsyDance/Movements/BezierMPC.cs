using ClumsyCore;
using ClumsyCore.DrivePlans;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;


namespace ClumsyDance.ClumsyDance.Movements
{
    /// <summary>
    /// Model Predictive Control for Bezier path tracking.
    ///
    /// Supports all drive types:
    ///   - Steering (SW): optimize (v_drive, α_steer)
    ///   - Differential (LR): optimize (v_left, v_right)
    ///   - Omni: optimize (v_x, v_y, ω_rotation)
    ///
    /// Usage:
    ///   var mpc = new BezierMPC();
    ///   mpc.ConfigureFromLayout(layout);
    ///   mpc.path = bezierPath;
    ///   foreach (var step in mpc.Follow()) yield return step;
    /// </summary>
    public class BezierMPC
    {
        public enum DriveType { Steering, Differential, Omni }
        public DriveType driveType = DriveType.Steering;

        /// <summary>Bezier path to follow</summary>
        public BezierPath path;

        /// <summary>Prediction horizon (steps)</summary>
        public int horizon = 10;
        /// <summary>Time per prediction step (seconds)</summary>
        public double dt = 0.05;
        /// <summary>Base cruising speed</summary>
        public double baseSpeed = 500;
        /// <summary>Finish distance before stopping (mm)</summary>
        public double trackFinDist = 20;
        /// <summary>Distance before deceleration starts to finish (mm)</summary>
        public double slowdownDist = 1500;
        /// <summary>Deceleration power curve</summary>
        public double slowdownPow = 0.5;
        /// <summary>Speed at the end of the path before stopping</summary>
        public double finSpeed = 0;

        /// <summary>Cross-track error weight</summary>
        public double weightCrossTrack = 10.0;
        /// <summary>Heading error weight</summary>
        public double weightHeading = 5.0;
        /// <summary>Control input penalty, away from the warm start</summary>
        public double weightControl = 0.1;
        /// <summary>Control input rate-of-change penalty</summary>
        public double weightControlRate = 0.5;

        /// <summary>Vehicle wheelbase: distance between steering wheel and rear axle (mm)</summary>
        public double wheelBase = 500;
        /// <summary>Maximum steering angle (degrees)</summary>
        public double maxSteeringAngle = 45;
        /// <summary>Track width for differential drive (mm)</summary>
        public double trackWidth = 400;

        /// <summary>Steering wheel center X (from layout)</summary>
        public double steeringWheelX;
        /// <summary>Steering wheel center Y (from layout)</summary>
        public double steeringWheelY;

        /// <summary>Print debug info</summary>
        public bool debugPrint = true;

        // --- Layout setup ---

        /// <summary>
        /// Configures geometry parameters (steering wheel, wheelbase, track width)
        /// from a CartLayout definition by inspecting its components.
        /// </summary>
        public void ConfigureFromLayout(CartLayout layout)
        {
            // Without a chassis, the defaults are kept unchanged.
            if (layout?.chassis == null) return;

            var steeringWheels = layout.components?.OfType<SteeringWheel>().ToList();
            var wheels = layout.components?.OfType<Wheel>().ToList();

            // Steering wheel config
            if (steeringWheels != null && steeringWheels.Count > 0)
            {
                var sw = steeringWheels[0];
                steeringWheelX = sw.x;
                steeringWheelY = sw.y;
                maxSteeringAngle = sw.maxSteeringAngle;

                // Wheelbase: steering wheel to average driving wheel distance
                var drivingWheels = wheels.Where(w => !(w is SteeringWheel)).ToList();
                if (drivingWheels.Count > 0)
                {
                    double drivingCx = drivingWheels.Average(w => w.x);
                    double drivingCy = drivingWheels.Average(w => w.y);
                    // The wheelbase is the straight distance from the steering wheel to the
                    // centroid of the non-steering wheels.
                    wheelBase = Math.Sqrt((sw.x - drivingCx) * (sw.x - drivingCx) +
                                          (sw.y - drivingCy) * (sw.y - drivingCy));
                }
            }

            // Differential: track width from wheel spacing
            if (wheels != null && wheels.Count >= 2)
            {
                var sorted = wheels.OrderBy(w => w.y).ToList();
                // The track width is the y span of all wheels, steering wheels included. Under 1
                // mm, the wheels are treated as collinear, and the chassis width is used instead.
                trackWidth = Math.Abs(sorted.Last().y - sorted.First().y);
                if (trackWidth < 1)
                    trackWidth = layout.chassis.width;
            }
        }

        // --- Internal state ---

        /// <summary>Robot pose (x, y, th)</summary>
        struct State
        {
            public double x, y, th;
        }

        // --- Prediction models ---

        private State PredictSteering(State s, double velocity, double steeringAngle)
        {
            double steeringRad = steeringAngle * Math.PI / 180.0;
            // Near-zero steering takes the straight-line branch. Th is kept unchanged and
            // converted only for the trig.
            if (Math.Abs(steeringRad) < 1e-6)
            {
                double th = s.th * Math.PI / 180.0;
                return new State
                {
                    x = s.x + velocity * dt * Math.Cos(th),
                    y = s.y + velocity * dt * Math.Sin(th),
                    th = s.th,
                };
            }

            // The bicycle-model yaw rate is in rad per second. For example, v = 500, a 45 degree
            // steer (tan = 1) and wheelBase 500 give 1 rad/s, so one 0.05 s step turns about 2.9
            // degrees.
            double thDot = velocity * Math.Tan(steeringRad) / wheelBase;
            double thRad = s.th * Math.PI / 180.0;
            // Moving along the mid-step heading follows an arc more closely than using the start
            // heading. State.th stays in degrees, so the result is converted back.
            double thRad_mid = thRad + thDot * dt / 2;

            return new State
            {
                x = s.x + velocity * dt * Math.Cos(thRad_mid),
                y = s.y + velocity * dt * Math.Sin(thRad_mid),
                th = (thRad + thDot * dt) * 180.0 / Math.PI,
            };
        }

        private State PredictDifferential(State s, double vLeft, double vRight)
        {
            double vCenter = (vLeft + vRight) / 2.0;
            // A wheel-speed difference turns the cart. For example, vRight - vLeft = 40 with
            // trackWidth 400 gives 0.1 rad/s. TrackWidth must be non-zero.
            double thDot = (vRight - vLeft) / trackWidth;
            double thRad = s.th * Math.PI / 180.0;
            double thRad_mid = thRad + thDot * dt / 2;
            return new State
            {
                x = s.x + vCenter * dt * Math.Cos(thRad_mid),
                y = s.y + vCenter * dt * Math.Sin(thRad_mid),
                th = (thRad + thDot * dt) * 180.0 / Math.PI,
            };
        }

        private State PredictOmni(State s, double vx, double vy, double omega)
        {
            double thRad = s.th * Math.PI / 180.0;
            // Vx and vy are in the cart frame. They are rotated by th into world axes before
            // integrating.
            double dx = vx * Math.Cos(thRad) - vy * Math.Sin(thRad);
            double dy = vx * Math.Sin(thRad) + vy * Math.Cos(thRad);
            // Omega is in degrees per second, as it is bounded and sent to the omni driver.
            return new State
            {
                x = s.x + dx * dt,
                y = s.y + dy * dt,
                th = s.th + omega * dt,
            };
        }

        // --- Cost function ---

        private double EvaluateCost(State[] predicted, double[] controls, double[] prevControls, double[] reference)
        {
            double cost = 0;

            for (int i = 0; i < predicted.Length; i++)
            {
                double t;
                int segIdx;
                double xr, yr, dist, signedDist;

                // The tracking error and the reference heading come from the nearest path point to
                // each predicted pose, not from a time-indexed reference.
                path.NearestPoint(predicted[i].x, predicted[i].y,
                    out segIdx, out t, out xr, out yr, out dist, out signedDist);

                BezierPath.BezierSegment seg = path.segments[segIdx];

                // Reference heading at nearest point on path
                double pathThRad = BezierPath.EvaluateHeading(ref seg, t);

                // Heading error
                double thErr = predicted[i].th - pathThRad;
                // Wraps the heading error into about [-180, 180] degrees so a pose just across the
                // ±180 seam is not penalised as a near full turn. For example, 350 gives
                // Math.Round(0.972) = 1 and leaves -10.
                thErr -= Math.Round(thErr / 360.0) * 360.0;

                // Penalties: track toward waypoints and correct heading
                cost += weightCrossTrack * dist * dist;
                // The heading error is in degrees, so weightHeading is balanced against squared
                // degrees, while weightCrossTrack is balanced against squared mm.
                cost += weightHeading * thErr * thErr;
            }

            // Control penalty, measured from the warm start, so the cruising speed is not driven to zero
            for (int i = 0; i < controls.Length; i++)
                cost += weightControl * (controls[i] - reference[i]) * (controls[i] - reference[i]);

            // Rate-of-change penalty (smoothness)
            if (prevControls != null)
            {
                // Rate smoothing compares only the first entries against the previous output. The
                // previous output holds one step (dim values), so only step 0 is tied to it.
                for (int i = 0; i < Math.Min(controls.Length, prevControls.Length); i++)
                {
                    double deltaU = controls[i] - prevControls[i];
                    cost += weightControlRate * deltaU * deltaU;
                }
            }

            return cost;
        }

        /// <summary>Number of control dimensions per prediction step</summary>
        private int ControlDimension
        {
            get
            {
                switch (driveType)
                {
                    case DriveType.Steering: return 2; // (v_drive, α_steer)
                    case DriveType.Differential: return 2; // (v_left, v_right)
                    case DriveType.Omni: return 3; // (v_x, v_y, ω)
                    // Unknown drive types fall back to 2 values per step, but Rollout and
                    // ClampControls would leave them untouched.
                    default: return 2;
                }
            }
        }

        /// <summary>Propagate state through the horizon using given controls</summary>
        private State[] Rollout(State initial, double[] controls)
        {
            var states = new State[horizon];
            var s = initial;
            int dim = ControlDimension;

            for (int i = 0; i < horizon; i++)
            {
                int baseIdx = i * dim;
                switch (driveType)
                {
                    case DriveType.Steering:
                        s = PredictSteering(s, controls[baseIdx], controls[baseIdx + 1]);
                        break;
                    case DriveType.Differential:
                        s = PredictDifferential(s, controls[baseIdx], controls[baseIdx + 1]);
                        break;
                    case DriveType.Omni:
                        s = PredictOmni(s, controls[baseIdx], controls[baseIdx + 1], controls[baseIdx + 2]);
                        break;
                }
                states[i] = s;
            }
            return states;
        }

        /// <summary>
        /// Solve the MPC optimization problem via iterative gradient descent.
        /// Returns control for the first step.
        ///
        /// Steering: [v_drive, α_steer(deg)]
        /// Differential: [v_left, v_right]
        /// Omni: [v_x, v_y, ω]
        /// </summary>
        public double[] Solve(double x, double y, double th, double targetSpeed, double[] prevControls = null)
        {
            int dim = ControlDimension;
            int totalControls = dim * horizon;
            var state = new State { x = x, y = y, th = th };

            // Initialize controls
            var controls = new double[totalControls];
            InitializeControls(controls, state, targetSpeed);
            var reference = (double[])controls.Clone();

            // Iterative gradient descent
            const int maxIter = 30;
            // The cost of the warm start is the baseline that every trial step must beat.
            double currentCost = EvaluateCost(Rollout(state, controls), controls, prevControls, reference);
            var bestControls = new double[totalControls];
            // The step size and the probe size h are scaled to the drive type. Steering controls
            // mix speed with angles in degrees, while the other types use speeds only.
            double stepSize = driveType == DriveType.Steering ? 5.0 : 50.0;

            for (int iter = 0; iter < maxIter; iter++)
            {
                // Numerical gradient
                var gradient = new double[totalControls];
                double h = driveType == DriveType.Steering ? 0.5 : 5.0;

                for (int i = 0; i < totalControls; i++)
                {
                    var perturbed = (double[])controls.Clone();
                    perturbed[i] += h;
                    // Clamping before each cost evaluation keeps probes inside the same bounds as
                    // the final controls. At a bound, the two probes can coincide, which gives a
                    // zero gradient there.
                    ClampControls(perturbed, targetSpeed);
                    var cHigh = EvaluateCost(Rollout(state, perturbed), perturbed, prevControls, reference);

                    perturbed[i] -= 2 * h;
                    ClampControls(perturbed, targetSpeed);
                    var cLow = EvaluateCost(Rollout(state, perturbed), perturbed, prevControls, reference);

                    // This is a central difference. Each iteration runs 2 * dim * horizon
                    // rollouts, for example 40 with the defaults (Steering, horizon 10), plus one
                    // for the trial step.
                    gradient[i] = (cHigh - cLow) / (2 * h);
                }

                // Gradient descent step
                for (int i = 0; i < totalControls; i++)
                    bestControls[i] = controls[i] - stepSize * gradient[i];

                ClampControls(bestControls, targetSpeed);
                double newCost = EvaluateCost(Rollout(state, bestControls), bestControls, prevControls, reference);

                // The trial step is kept only if the cost drops. Otherwise the step shrinks by
                // 0.7, so after 30 failures it is about 0.7^30 of its start.
                if (newCost < currentCost)
                {
                    Array.Copy(bestControls, controls, totalControls);
                    currentCost = newCost;
                }
                else
                {
                    stepSize *= 0.7;
                }
            }

            // Only the first step of the optimised sequence is returned. The rest is discarded and
            // recomputed from the next measured pose.
            var result = new double[dim];
            Array.Copy(controls, result, dim);
            return result;
        }

        /// <summary>Warm-start control initialization via geometric path direction</summary>
        private void InitializeControls(double[] controls, State initial, double targetSpeed)
        {
            int dim = ControlDimension;
            double t;
            int segIdx;
            double xr, yr, signedDist, remainingDist;
            path.NearestPoint(initial.x, initial.y,
                out segIdx, out t, out xr, out yr, out signedDist, out remainingDist);

            BezierPath.BezierSegment seg = path.segments[segIdx];
            double pathThRad = BezierPath.EvaluateHeading(ref seg, t);
            double thErr = initial.th - pathThRad;
            thErr -= Math.Round(thErr / 360.0) * 360.0;

            for (int i = 0; i < horizon; i++)
            {
                int baseIdx = i * dim;
                switch (driveType)
                {
                    case DriveType.Steering:
                        controls[baseIdx] = targetSpeed;
                        // The initial steer is a proportional guess from the heading error and the
                        // lateral offset, clipped to the steering limit.
                        controls[baseIdx + 1] = Math.Max(-maxSteeringAngle,
                            Math.Min(maxSteeringAngle, -thErr * 0.5 - signedDist * 0.01));
                        break;
                    case DriveType.Differential:
                        // This is a wheel-speed split. Adding to the right wheel and removing the
                        // same amount from the left keeps the centre speed at targetSpeed.
                        double omegaInit = -thErr * 2.0 - signedDist * 0.05;
                        controls[baseIdx] = targetSpeed - omegaInit;
                        controls[baseIdx + 1] = targetSpeed + omegaInit;
                        break;
                    case DriveType.Omni:
                        // Omni: independent vx, vy translation and ω rotation
                        double thRad = initial.th * Math.PI / 180.0;
                        double pathThCos = Math.Cos(pathThRad * Math.PI / 180.0);
                        double pathThSin = Math.Sin(pathThRad * Math.PI / 180.0);
                        // This projects the path direction into the cart frame, so that
                        // translation follows the path whatever the cart's heading.
                        controls[baseIdx] = (pathThCos * Math.Cos(thRad) + pathThSin * Math.Sin(thRad)) * targetSpeed;
                        controls[baseIdx + 1] = (-pathThCos * Math.Sin(thRad) + pathThSin * Math.Cos(thRad)) * targetSpeed;
                        controls[baseIdx + 2] = -thErr * 2.0;
                        break;
                }
            }
        }

        /// <summary>Clamp controls to physically achievable bounds</summary>
        private void ClampControls(double[] controls, double targetSpeed)
        {
            int dim = ControlDimension;
            // The speed bound scales with the target and keeps a 100 unit floor. For example, a
            // target of 500 allows ±850. Negative speeds stay allowed, so reversing remains
            // possible.
            double maxV = Math.Abs(targetSpeed) * 1.5 + 100; // ensure enough slack for reversing

            // This assumes controls.Length is a multiple of dim. Any remainder entries are left
            // unclamped.
            for (int i = 0; i < controls.Length / dim; i++)
            {
                int baseIdx = i * dim;
                switch (driveType)
                {
                    case DriveType.Steering:
                        controls[baseIdx] = Math.Max(-maxV, Math.Min(maxV, controls[baseIdx]));
                        controls[baseIdx + 1] = Math.Max(-maxSteeringAngle,
                            Math.Min(maxSteeringAngle, controls[baseIdx + 1]));
                        break;
                    case DriveType.Differential:
                        controls[baseIdx] = Math.Max(-maxV, Math.Min(maxV, controls[baseIdx]));
                        controls[baseIdx + 1] = Math.Max(-maxV, Math.Min(maxV, controls[baseIdx + 1]));
                        break;
                    case DriveType.Omni:
                        controls[baseIdx] = Math.Max(-maxV, Math.Min(maxV, controls[baseIdx]));
                        controls[baseIdx + 1] = Math.Max(-maxV, Math.Min(maxV, controls[baseIdx + 1]));
                        // Omega is bounded to ±180.
                        controls[baseIdx + 2] = Math.Max(-180, Math.Min(180, controls[baseIdx + 2]));
                        break;
                }
            }
        }

        // --- Follow (lazy IEnumerable<bool>) ---

        /// <summary>
        /// Follow the Bezier path using MPC.
        /// Yields once per control loop iteration.
        /// </summary>
        public IEnumerable<bool> Follow()
        {
            // This fails at once on an empty path, because NearestPoint and segments[segIdx] need
            // at least one segment.
            if (path == null || path.segments.Count == 0)
                throw new Exception("BezierMPC: path not built");

            Painter painter = UI.GetPainter("debug-bezier-mpc");
            double[] prevControls = null;

            while (true)
            {
                Location pos = DetourInterface.getCartLocation();

                // Compute target speed (deceleration near path end)
                double t;
                int segIdx;
                double dist, xr, yr, signedDist;
                // Here the last out value, not the fifth, is taken as dist. It drives both the
                // slowdown and the finish test, while EvaluateCost uses the fifth value as its
                // tracking error.
                path.NearestPoint(pos.x, pos.y, out segIdx, out t, out xr, out yr, out signedDist, out dist);
                double targetSpeed = baseSpeed;
                if (dist < slowdownDist)
                    targetSpeed = Math.Pow(Math.Max(0, dist) / slowdownDist, slowdownPow) * (baseSpeed - finSpeed) + finSpeed;

                // Check finish
                if (dist < trackFinDist)
                {
                    switch (driveType)
                    {
                        case DriveType.Steering:
                            G.swDriver.MoveCart(0, 0);
                            break;
                        case DriveType.Differential:
                            G.lrDriver.MoveCart(0, 0);
                            break;
                        case DriveType.Omni:
                            G.oDriver.MoveCart(0, 0, 0);
                            break;
                    }
                    Console.WriteLine("BezierMPC: done");
                    // This ends the enumeration, so the caller's foreach stops after the stop
                    // command.
                    yield break;
                }

                // Solve MPC (one-shot: solve + output same step)
                var controls = Solve(pos.x, pos.y, pos.th, targetSpeed, prevControls);
                // The applied command becomes the reference for the rate penalty on the next
                // cycle.
                prevControls = controls;

                // Output
                switch (driveType)
                {
                    case DriveType.Steering:
                        G.swDriver.MoveCart(controls[0], controls[1]);
                        if (debugPrint)
                            Console.WriteLine($"MPC-SW: v={controls[0]:0.0}, steer={controls[1]:0.0}, rd={dist:0.0}");
                        break;
                    case DriveType.Differential:
                        G.lrDriver.MoveCart((float)controls[0], (float)controls[1]);
                        if (debugPrint)
                            Console.WriteLine($"MPC-LR: L={controls[0]:0.0}, R={controls[1]:0.0}, rd={dist:0.0}");
                        break;
                    case DriveType.Omni:
                        G.oDriver.MoveCart(controls[0], controls[1], controls[2]);
                        if (debugPrint)
                            Console.WriteLine($"MPC-Omni: vx={controls[0]:0.0}, vy={controls[1]:0.0}, w={controls[2]:0.0}, rd={dist:0.0}");
                        break;
                }

                // Visualization
                painter.Clear();
                DrawMPCVisualization(painter, pos, controls);

                // Each cycle yields once. The caller sets the loop rate, which need not match dt.
                yield return true;
            }
        }

        private void DrawMPCVisualization(Painter painter, Location pos, double[] controls)
        {
            // Bezier path
            double[] pathXs, pathYs;
            path.SamplePath(60, out pathXs, out pathYs);
            for (int i = 0; i < pathXs.Length - 1; i++)
                painter.Add(new Painter.Line
                {
                    color = Color.DarkCyan, width = 1,
                    xy = new[]
                    {
                        new float2 { x = (float)pathXs[i], y = (float)pathYs[i] },
                        new float2 { x = (float)pathXs[i + 1], y = (float)pathYs[i + 1] }
                    }
                });

            // Predicted trajectory with the first-step controls held over the horizon
            int dim = ControlDimension;
            // The drawn trajectory holds the first-step command for the whole horizon. It is not
            // the full optimised sequence, which Solve discards.
            var predicted = Rollout(new State { x = pos.x, y = pos.y, th = pos.th }, PadControls(controls));
            for (int i = 0; i < predicted.Length - 1; i++)
                painter.Add(new Painter.Line
                {
                    color = Color.Yellow, width = 1,
                    xy = new[]
                    {
                        new float2 { x = (float)predicted[i].x, y = (float)predicted[i].y },
                        new float2 { x = (float)predicted[i + 1].x, y = (float)predicted[i + 1].y }
                    }
                });
        }

        /// <summary>Pad single-step controls to full horizon for rollout</summary>
        private double[] PadControls(double[] firstStep)
        {
            int dim = ControlDimension;
            var full = new double[dim * horizon];
            for (int i = 0; i < horizon; i++)
                Array.Copy(firstStep, 0, full, i * dim, dim);
            return full;
        }
    }
}
