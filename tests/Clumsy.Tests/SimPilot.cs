/*
 * Simulates a robot for the tests. Start registers SimPilot with PilotActivator once and runs a
 * background thread that integrates a shared static pose every 20 ms and posts it through Sim.Post
 * as the Detour pose. The differential, steering, omni and Ackermann writers turn drive commands
 * into forward, sideways and turning speeds through Velocity. Every change to the shared state is
 * made under a lock on the SimPilot type. Place resets the state and blocks until DetourInterface
 * reports the new position.
 */
using System;
using System.Linq;
using System.Threading;
using ClumsyCore;
using ClumsyCore.DrivePlans;
using ClumsyCore.Interfaces.Drivers;
using ClumsyCore.Pilot;

namespace Clumsy.Tests
{
    /// <summary>
    /// The config handed to PilotActivator.Init, with one extra string field that stays unset.
    /// </summary>
    public class SimConf : PilotConfig
    {
        [ClumsyCore.FieldMember(desc = "Left unset")]
        public string note;
    }

    /// <summary>
    /// A pilot for the tests, started as the program starts one (PilotActivator.Init). Its writers
    /// set the velocity of a simulated robot whose pose, moved every 20 ms, is posted as the Detour
    /// pose that drive plans read: track width 600 mm, steering wheel 800 mm ahead, axles at 0 and
    /// 1000 mm.
    /// </summary>
    [CanDifferentialDrive(type = typeof(SimDifferential))]
    [CanSteeringDrive(type = typeof(SimSteering))]
    [CanOmniDrive(type = typeof(SimOmni))]
    [CanDrive<SimAckermann>]
    public class SimPilot : PilotDefinition<SimConf>
    {
        /// <summary>
        /// x and y are in mm and th in degrees. v and side are forward and leftward speeds in mm/s,
        /// and w is the turn rate in degrees/s, all in the robot's frame.
        /// </summary>
        public static double x, y, th, v, side, w;
        /// <summary>
        /// angle is the steering wheel's current angle and commandAngle its target, both in
        /// degrees. wheelSpeed is the steering wheel's speed along its own heading.
        /// </summary>
        public static float angle, wheelSpeed, commandAngle;
        /// <summary>
        /// When false, the pose is still integrated but no longer posted. The field is volatile
        /// because the loop thread reads it.
        /// </summary>
        public static volatile bool posting = true;
        static Thread thread;

        public static void Start()
        {
            lock (typeof(SimPilot))
            {
                // A second call returns here, so only one loop thread exists and Init runs once.
                if (thread != null) return;
                PilotActivator.Init(typeof(SimPilot), new SimConf());
                thread = new Thread(() =>
                {
                    while (true)
                    {
                        Thread.Sleep(20);
                        lock (typeof(SimPilot))
                        {
                            // v and w are re-derived only while the wheel is still turning.
                            // Example: at 90 degrees with speed 800, v is 0 and w is 800/800
                            // rad/s, about 57.3 degrees/s.
                            if (angle != commandAngle)
                            {
                                // The steering wheel turns at 180 deg/s.
                                angle += Math.Clamp(commandAngle - angle, -3.6f, 3.6f);
                                var delta = angle / 180 * Math.PI;
                                (v, w) = (wheelSpeed * Math.Cos(delta), wheelSpeed * Math.Sin(delta) / 800 / Math.PI * 180);
                            }
                            // Uses the heading halfway through the 20 ms step, so a turn that
                            // happens while driving bends the step's direction.
                            var mid = (th + w * 0.01) / 180 * Math.PI;
                            // The sideways speed is rotated by the same heading, so leftward
                            // motion in the robot's frame maps correctly to world x and y.
                            x += (v * Math.Cos(mid) - side * Math.Sin(mid)) * 0.02;
                            y += (v * Math.Sin(mid) + side * Math.Cos(mid)) * 0.02;
                            th += w * 0.02;
                        }
                        if (posting) Sim.Post(x, y, th);
                    }
                }) { IsBackground = true };
                thread.Start();
            }
        }

        /// <summary>
        /// Stands the robot still at a pose.
        /// </summary>
        public static void Place(double px, double py, double pth)
        {
            Start();
            // Zeroes every speed and the steering state too, so the robot stands still and no
            // half-finished wheel turn changes v or w afterwards.
            lock (typeof(SimPilot)) (x, y, th, v, side, w, angle, commandAngle, wheelSpeed) = (px, py, pth, 0, 0, 0, 0, 0, 0);
            // Only x and y are compared, each within 1 mm; the heading is not waited for.
            Sim.Until(() => Math.Abs(ClumsyCore.Interfaces.DetourInterface.lastLocation.x - px) < 1 && Math.Abs(ClumsyCore.Interfaces.DetourInterface.lastLocation.y - py) < 1);
        }

        public static void Velocity(double forward, double left, double turn)
        {
            lock (typeof(SimPilot)) (v, side, w) = (forward, left, turn);
        }

        public override void Init()
        {
        }

        /// <summary>
        /// Stopping means zero forward, sideways and turning speed.
        /// </summary>
        public override void DriveStop() => Velocity(0, 0, 0);
    }

    public class SimDifferential : DifferentialWriterClass
    {
        /// <summary>
        /// The 600 mm track width gives a turn rate of (right - left) / 600 rad/s. Example: left 0
        /// and right 600 give v 300 mm/s and about 57.3 degrees/s.
        /// </summary>
        public override void WriteLR(float left, float right) =>
            SimPilot.Velocity((left + right) / 2, 0, (right - left) / 600.0 / Math.PI * 180);
    }

    public class SimSteering : SteeringWriterClass
    {
        /// <summary>
        /// Speeds are applied at once using the wheel's current angle, not the commanded one. The
        /// loop thread updates them as the wheel turns toward the command.
        /// </summary>
        public override void WriteSteering(float angle, float velocity)
        {
            (SimPilot.commandAngle, SimPilot.wheelSpeed) = (angle, velocity);
            var delta = SimPilot.angle / 180 * Math.PI;
            SimPilot.Velocity(velocity * Math.Cos(delta), 0, velocity * Math.Sin(delta) / 800 / Math.PI * 180);
        }

        /// <summary>
        /// Reports the actual wheel angle, which can lag behind the command.
        /// </summary>
        public override SteeringDriver.SDStat GetSteeringStat() => new SteeringDriver.SDStat { angle = SimPilot.angle, velocity = SimPilot.wheelSpeed };
    }

    public class SimOmni : OmniWriterClass
    {
        public override void WriteOmni(float speedX, float speedY, float rotation) => SimPilot.Velocity(speedX, speedY, rotation);
    }

    public class SimAckermann : MultiAckermann
    {
        (float speed, float delta)[] last = { (0, 0), (0, 0) };

        /// <summary>
        /// Forward speed is the average of each axle's speed projected by its angle, and no turn is
        /// applied. Example: (1000, 0) and (1000, 60) give (1000 + 500) / 2 = 750.
        /// </summary>
        public override void WriteAckermann((float speed, float delta)[] vals)
        {
            last = vals;
            SimPilot.Velocity(vals.Average(a => a.speed * Math.Cos(a.delta / 180 * Math.PI)), 0, 0);
        }

        public override float[] AxisDistance() => new float[] { 0, 1000 };
        /// <summary>
        /// Returns the last values written, or two zero pairs before any write.
        /// </summary>
        public override (float speed, float delta)[] GetStat() => last;
    }
}
