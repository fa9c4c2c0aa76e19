/*
 * Drive routines written as enumerables that a caller steps once per control tick. Each step sends
 * one motor command and yields true, and the routine ends with yield break when it is finished.
 * DirectSpeed ramps a speed over an odometer distance or repeats a fixed command until a time
 * limit passes. LeftRightBezierTracking follows a BezierPath on a differential drive. Each tick it
 * finds the nearest path point, the remaining distance and the curvature, predicts the pose, picks
 * a lookahead target, optionally dodges obstacles, ramps speed and rotation, and mixes them into
 * left and right wheel speeds. The ramp state in enterSpeed and enterRot is kept in fields, so it
 * carries from tick to tick and from one Track run to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;

namespace ClumsyCore.DrivePlans
{
    public class DirectSpeed
    {
        /// <summary>
        /// Sends no command and never ends by itself, so the caller decides when to stop
        /// enumerating it.
        /// </summary>
        public static IEnumerable<bool> Nop()
        {
            while (true)
            { yield return true; }
        }
        /// <summary>
        /// Runs at basespeed until the remaining distance drops below slowdownd, then follows a
        /// power curve down to finSpeed. Example: slowdownd 1500, basespeed 1000, finSpeed 0 and
        /// factor 0.6 at rd 750 give 0.5^0.6 × 1000 ≈ 660. The routine ends once rd falls below
        /// finDistance, so with the default of 0 it ends when the odometer passes dist.
        /// </summary>
        public static IEnumerable<bool> StableGoDist(Action<float> actionWithSpeed, float dist, float slowdownd = 1500, float thresAcc = 150, float basespeed = 1000, float finSpeed = 0, double slowdownFactor = 0.6, float finDistance = 0, float enterSpeed = 0)
        {
            // Iterator bodies run lazily, so the starting odometer value is read on the first
            // MoveNext, not when the method is called.
            var pos = Pilot.PilotBase.Odometer;
            while (true)
            {
                float rd = dist - (Pilot.PilotBase.Odometer - pos);
                var speed = basespeed;
                if(rd < slowdownd)
                {
                    // Math.Max clamps an overshoot (negative rd) to 0, because a negative base
                    // raised to a fractional power would give NaN.
                    speed = (float)(Math.Pow(Math.Max(0, rd) / slowdownd, slowdownFactor) * (basespeed - finSpeed) + finSpeed);
                }

                // The last command is finSpeed sent directly, without the acceleration ramp.
                if (rd < finDistance)
                {
                    actionWithSpeed(finSpeed);
                    yield break;
                }

                // Moves enterSpeed toward the target by at most thresAcc per tick. With enterSpeed
                // 0, a target of 1000 and thresAcc 150, it gives 150, 300, 450 and so on.
                // enterSpeed is a parameter, so this ramp state belongs to this one enumeration.
                enterSpeed -= Math.Sign(enterSpeed - speed) * Math.Min(thresAcc, Math.Abs(enterSpeed - speed));
                speed = enterSpeed;
                actionWithSpeed(speed);

                Console.WriteLine($"Stable rd:{rd}, speed:{speed}");

                yield return true;
            }
        }
        /// <summary>
        /// Fits the Action&lt;float&gt; shape that StableGoDist takes, and drives both wheels at
        /// the same speed.
        /// </summary>
        public static void DifferentialSpeed(float speed)
        {
            G.lrDriver.MoveCart(speed, speed);
        }
        /// <summary>
        /// Fits the same Action&lt;float&gt; shape, and drives at the given speed with zero
        /// steering.
        /// </summary>
        public static void SteeringSpeed(float speed)
        {
            G.swDriver.MoveCart(speed, 0);
        }
        /// <summary>
        /// time is in milliseconds, and zero or a negative value means it runs until the caller
        /// stops. The deadline is checked before each command, so no command is sent once time has
        /// passed.
        /// </summary>
        public static IEnumerable<bool> GoLeftRight(float left, float right, int time = -1)
        {
            var st = DateTime.Now;

            while (true)
            {
                if (time>0 && st.AddMilliseconds(time) < DateTime.Now)
                { yield break; }
                G.lrDriver.MoveCart(left, right);
                yield return true;
            }
        }
        /// <summary>
        /// Same timing rule as GoLeftRight, but it repeats a speed and steering command.
        /// </summary>
        public static IEnumerable<bool> GoSteering(double speed, double steering, int time = -1)
        {
            var st = DateTime.Now;

            while (true)
            {
                if (time > 0 && st.AddMilliseconds(time) < DateTime.Now)
                { yield break; }
                G.swDriver.MoveCart(speed, steering);
                yield return true;
            }
        }
        /// <summary>
        /// Same timing rule, repeating an omni speed and rotation command.
        /// </summary>
        public static IEnumerable<bool> GoOmni(double speedX, double speedY, double rotation, int time = -1)
        {
            var st = DateTime.Now;

            while (true)
            {
                if (time > 0 && st.AddMilliseconds(time) < DateTime.Now)
                { yield break; }
                G.oDriver.MoveCart(speedX, speedY, rotation);
                yield return true;
            }
        }
    }


    public class LeftRightBezierTracking
    {
        /// <summary>
        /// Must be set to a path with at least one segment before Track is enumerated, or the first
        /// MoveNext throws.
        /// </summary>
        public BezierPath path;

        public bool debugPrint = true;

        /// <summary>
        /// All three start from the configured basic speed. maxSpeed caps each wheel, and maxWSpeed
        /// caps the rotation term.
        /// </summary>
        public float baseSpeed = ClumsyCore.Configuration.conf.basicSpeed;
        public float maxSpeed = ClumsyCore.Configuration.conf.basicSpeed;
        public float maxWSpeed = ClumsyCore.Configuration.conf.basicSpeed;
        /// <summary>
        /// Largest change per tick: thresAcc when speed rises, thresDeAcc when it falls, and
        /// thresWAcc for rotation.
        /// </summary>
        public double thresAcc = 100;
        public double thresDeAcc = 100;
        public double thresWAcc = 120;
        /// <summary>
        /// Spread passed to gaussmf on the heading error, which scales forward speed.
        /// </summary>
        public double speedDegThres = 30;

        /// <summary>
        /// Fraction of the smoothed lastDth that is subtracted from the heading error.
        /// </summary>
        public double nffac = 0.5;

        /// <summary>
        /// Multiplied by the smoothed speed to give how far ahead the pose is projected.
        /// </summary>
        public float predict = 0.1f;

        /// <summary>
        /// 角度フィードフォワードのスケール 車体の動きに伴って制御指令の角度を補正し過渡応答を緩和するやつ
        /// </summary>
        public double thscale = 0.001f;

        /// <summary>
        /// 角度フィードバックのゲイン
        /// </summary>
        public float dthfac = 35;

        /// <summary>
        /// ルックアヘッドの距離 デフォルトでScale1.0
        /// </summary>
        public float lookAhead = 500;

        /// <summary>
        /// トラッキングの終了距離
        /// </summary>
        public float trackFinDist = 10;

        /// <summary>
        /// ラインのスナッピング距離
        /// </summary>
        public float lineSnappingDist = 1500;

        /// <summary>
        /// 曲率フィードフォワードのゲイン
        /// </summary>
        public double curvatureFeedforwardFactor = 200;

        /// <summary>
        /// 曲率フィードフォワードの絶対値の最大値
        /// </summary>
        public double maxCurvatureFeedforward = 300;

        /// <summary>
        /// 停止の指数
        /// </summary>
        public double stoppingPow = 0.5;

        /// <summary>
        /// 停止に近づくときにルックアヘッドを伸ばす係数
        /// </summary>
        public double stoppingLAFac = 1.0;

        /// <summary>
        /// trackfindistから何mmで速度がbasespeedになるか
        /// </summary>
        public float wayPointFinBase = 1000;

        /// <summary>
        /// Turns the travel heading by 180 degrees and negates the final forward speed.
        /// </summary>
        public bool isReverse = false;
        public float finSpeed;
        /// <summary>
        /// These are fields, so a later Track run starts from the ramp state the previous run left.
        /// </summary>
        public double enterSpeed = 0;
        public double enterRot = 0;

        /// <summary>
        /// Follow the Bezier path with a differential drive using a predicted pose and a lookahead target.
        /// </summary>
        public IEnumerable<bool> Track(TrajectoryReplanningObstacleAvoidance avoidance = null)
        {
            if (path == null || path.segments.Count == 0)
                throw new Exception("LeftRightBezierTracking: path not built");

            Console.WriteLine("start bezier LR tracking...");
            var painter = ClumsyCore.UI.GetPainter("debug-bezier-lr");
            // lastDth and lastSpeed are smoothed copies of the rotation command and the speed.
            // They are used only for prediction and feedforward.
            double lastDth = 0;
            double lastSpeed = 0;
            // While firstTurn holds, speed is zero, so the cart only turns. It is cleared after 11
            // ticks in a row with a heading error under 2 degrees.
            bool firstTurn = true;
            int firstTurnN = 0;
            int tics = 0;

            while (true)
            {
                tics++;
                var loc = DetourInterface.getCartLocation();
                double travelTh = isReverse ? loc.th + 180 : loc.th;

                // ---- Nearest point on the path ----
                path.NearestPoint(loc.x, loc.y,
                    out int nearestSeg, out double nearestT,
                    out double nx, out double ny, out double thBias, out double extra);
                // Can be negative once the cart is past the end of the path, as the diagnostic
                // below shows.
                double rd = path.RemainDistance(loc.x, loc.y);
                var seg = path.segments[nearestSeg];
                double curvature = BezierPath.EvaluateCurvature(ref seg, nearestT);
                if (tics == 1 && rd < trackFinDist)
                    Console.WriteLine(
                        $"BzLR: ARRIVED ON FIRST TICK, cart never moved - start pose already meets trackFinDist. " +
                        $"rd={rd:0.0}{(rd < 0 ? $" ({-rd:0.0}mm PAST the path end)" : "")}, trackFinDist={trackFinDist:0.0}, " +
                        $"bias={thBias:0.0}, pos=({loc.x:0},{loc.y:0},th{loc.th:0.0}), pathLen={path.TotalLength:0.0}");

                // Approach slowdown
                double speed = baseSpeed;
                double pd = wayPointFinBase;
                double slowdownRatio = 1.0;
                if (rd < pd)
                {
                    // Example: wayPointFinBase 1000, stoppingPow 0.5 and finSpeed 0 at rd 250 give
                    // sqrt(0.25) = 0.5 of baseSpeed. slowdownRatio then also halves the steering
                    // feedback.
                    speed = Math.Pow(Math.Max(0, rd) / pd, stoppingPow) * (baseSpeed - finSpeed) + finSpeed;
                    // Catches the 0/0 case, which happens when wayPointFinBase is 0 and rd is not
                    // positive.
                    if (double.IsNaN(speed))
                        speed = 0;
                    slowdownRatio = speed / baseSpeed;

                    if (rd < trackFinDist)
                    {
                        G.lrDriver.MoveCart(finSpeed, finSpeed);
                        Console.WriteLine($"BzLR End, speed:{finSpeed}");
                        yield break;
                    }
                }

                // ---- Predictive pose ----
                double predCos = Math.Cos((travelTh + thscale * lastDth) / 180 * Math.PI);
                // Projects the pose forward along the heading, shifted by thscale × lastDth, by a
                // distance of predict × lastSpeed.
                double predSin = Math.Sin((travelTh + thscale * lastDth) / 180 * Math.PI);

                float predX = (float)(loc.x + predict * lastSpeed * predCos);
                float predY = (float)(loc.y + predict * lastSpeed * predSin);

                // ---- Lookahead target ----
                double tlk = lookAhead;
                // The lookahead is scaled by gaussmf of thBias, with lineSnappingDist as the
                // spread.
                tlk = LessMath.gaussmf(thBias, lineSnappingDist, 0) * tlk;
                // Lengthens the lookahead as the end nears. The factor is 1 at rd ≥ pd and 1 +
                // stoppingLAFac at rd ≤ 0. Example: pd 1000 and rd 250 give 1.75.
                double lkAfac = 1.0 + (Math.Max(0, pd - Math.Max(0, rd))) / pd * stoppingLAFac;
                tlk *= lkAfac;
                double lkx, lky, lkTh, tFinal;
                path.GetLookaheadPoint(predX, predY, tlk, out lkx, out lky, out lkTh, out extra, out tFinal);

                // ---- Obstacle avoidance ----
                bool shouldStop = false;
                // Dodge may replace the target and the speed, or ask for a stop.
                if (avoidance != null)
                    (lkx, lky, speed, shouldStop) = avoidance.Dodge((float)nx, (float)ny, loc, (float)lkx, (float)lky, (float)lkx, (float)lky, speed);

                // A stop skips the ramp updates, so enterSpeed and enterRot keep their old values
                // for when driving resumes.
                if (shouldStop)
                {
                    G.lrDriver.MoveCart(0, 0);
                    yield return true;
                    continue;
                }

                // ---- Heading error to the lookahead target ----
                double nsdth = Math.Atan2(lky - predY, lkx - predX) / Math.PI * 180d;
                nsdth = travelTh - nsdth;
                // Wraps the difference between travel heading and bearing into the range −180 to
                // 180.
                nsdth -= (Math.Round(nsdth / 360d)) * 360d; // normalize
                if (Math.Abs(nsdth) < 2 && firstTurn)
                {
                    firstTurnN++;
                    if (firstTurnN > 10)
                        firstTurn = false;
                }
                else
                {
                    firstTurnN = 0;
                }

                // Angular drift feedforward
                nsdth -= nffac * lastDth;
                double dth = nsdth;

                // First-turn damping
                double speedgain = firstTurn ? 0 : LessMath.gaussmf(nsdth, speedDegThres, 0);

                speed *= speedgain;

                //スピードの加速度の制御
                var speedAcc = speed > enterSpeed ? thresAcc : thresDeAcc;
                // Step enterSpeed toward the target by at most speedAcc per tick, so speed ramps
                // linearly instead of jumping. Example: enterSpeed 0, target 350, thresAcc 100
                // gives 100, 200, 300, 350 on successive ticks. Rising uses thresAcc, falling uses
                // thresDeAcc.
                enterSpeed -= Math.Sign(enterSpeed - speed) * Math.Min(speedAcc, Math.Abs(enterSpeed - speed));
                speed = enterSpeed;

                if (isReverse) speed = -speed;

                // Steering gain

                double dx = dth * dthfac * slowdownRatio;

                // Curvature feedforward, by the speed's size: the feedback is not negated in
                // reverse either.
                double curvFF = -Math.Abs(speed) * curvatureFeedforwardFactor * curvature;
                // Clamps the feedforward to ±maxCurvatureFeedforward. Example: speed 500, factor
                // 200 and curvature 0.002 give −200, which stays within the default 300.
                if (Math.Abs(curvFF) > maxCurvatureFeedforward)
                    curvFF = Math.Sign(curvFF) * maxCurvatureFeedforward;
                dx += curvFF;

                //回転速度の加速度の制御
                enterRot -= Math.Sign(enterRot - dx) * Math.Min(thresWAcc, Math.Abs(enterRot - dx));
                dx = enterRot;

                // Clamped after the ramp, so enterRot itself can go past maxWSpeed.
                if (Math.Abs(dx) > maxWSpeed)
                    dx = Math.Sign(dx) * maxWSpeed;

                // Differential mixing
                double sl = speed + dx;
                // Each wheel is clamped on its own, which narrows the turn. Example: speed 1000,
                // dx 200 and maxSpeed 1000 give left 1000 and right 800.
                if (Math.Abs(sl) > maxSpeed)
                    sl = Math.Sign(sl) * maxSpeed;

                double sr = speed - dx;
                if (Math.Abs(sr) > maxSpeed)
                    sr = Math.Sign(sr) * maxSpeed;

                G.lrDriver.MoveCart((float)sl, (float)sr);

                // Visualization
                painter.Clear();
                // The painter is cleared every tick, so only the current state is drawn.
                DrawPathVisualization(painter, predX, predY, lkx, lky, loc);

                if (debugPrint)
                    Console.WriteLine($"BzLR l{sl:0.00},r{sr:0.00},v{speed:0.00}, dth{nsdth:0.00}({lastDth:0.00}), k:{curvature:0.0000}, ff:{curvFF:0.0}, bias:{thBias:0.0}-la:{tlk:0.0}, rd:{rd:0.0}"
                        );

                // Low-pass filters that move 5% and 3% of the way toward the new values each tick.
                lastDth += (dth - lastDth) * 0.05;
                lastSpeed += (enterSpeed - lastSpeed) * 0.03;

                yield return true;
            }
        }

        /// <summary>
        /// Draws each pair of neighbouring points from SamplePath(60) as a line, then an arrow from
        /// the predicted pose to the lookahead target.
        /// </summary>
        private void DrawPathVisualization(Painter painter, double predX, double predY, double lkx, double lky, Location pos)
        {
            // Draw path as line segments
            path.SamplePath(60,
                out double[] sampledX, out double[] sampledY);
            for (int i = 0; i < sampledX.Length - 1; i++)
            {
                painter.Add(new Painter.Line
                {
                    color = System.Drawing.Color.DarkCyan,
                    width = 1f,
                    xy = new Sensors.float2[] {
                        new Sensors.float2 { x = (float)sampledX[i], y = (float)sampledY[i] },
                        new Sensors.float2 { x = (float)sampledX[i + 1], y = (float)sampledY[i + 1] }
                    }
                });
            }

            // Lookahead/predict line
            painter.Add(new Painter.Line
            {
                color = System.Drawing.Color.White,
                endArrow = true,
                xy = new Sensors.float2[] {
                    new Sensors.float2 { x = (float)predX, y = (float)predY },
                    new Sensors.float2 { x = (float)lkx, y = (float)lky }
                }
            });
        }
    }
}
