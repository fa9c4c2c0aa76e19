// An example pilot: what a user of ClumsyCore writes to drive one robot. Its drive writers put the
// commands into AsUpperIO fields, which the lower controller (here the stand-in robot) reads, and
// its AsLowerIO fields take the controller's feedback.
using System;
using System.Collections.Generic;
using ClumsyCore;
using ClumsyCore.DrivePlans;
using ClumsyCore.Interfaces;
using ClumsyCore.Interfaces.Drivers;
using ClumsyCore.Pilot;
using FieldMember = ClumsyCore.FieldMember;

namespace DemoPilot
{
    /// <summary>
    /// Holds the settings the movement tests below read through DemoPilot.conf. testSpeed is the
    /// speed for every test, and testTime bounds only the three direct-speed tests (Spin, Steer and
    /// Slide).
    /// </summary>
    public class DemoConf : PilotConfig
    {
        [FieldMember(desc = "Test speed (mm/s)")]
        public float testSpeed = 300;
        [FieldMember(desc = "Test run time (ms)")]
        public int testTime = 5000;
    }

    /// <summary>
    /// Each attribute names one of the writer classes below. Every writer puts its command into
    /// this pilot's AsUpperIO fields and sets mode to match, so the writer called last decides what
    /// mode shows.
    /// </summary>
    [CanDifferentialDrive(type = typeof(DemoDifferential))]
    [CanSteeringDrive(type = typeof(DemoSteering))]
    [CanOmniDrive(type = typeof(DemoOmni))]
    public class DemoPilot : PilotDefinition<DemoConf, DemoPilot>
    {
        /// <summary>
        /// Only "stop" (from DriveStop) and the three writers' values are ever assigned here.
        /// </summary>
        [AsUpperIO(desc = "Drive mode: stop, differential, steering or omni")]
        public string mode = "stop";
        [AsUpperIO(desc = "Left, right wheel speed (mm/s)")]
        public float left, right;
        [AsUpperIO(desc = "Steering wheel angle (deg, clockwise) and speed (mm/s)")]
        public float steeringAngle, steeringSpeed;
        [AsUpperIO(desc = "Omni speed x, y (mm/s) and turn (deg/s, left)")]
        public float speedX, speedY, rotation;

        /// <summary>
        /// Nothing in this file writes the feedback fields. DemoSteering.GetSteeringStat reports
        /// them as they stand, so it gives the lower side's values and not the commanded ones.
        /// </summary>
        [AsLowerIO(desc = "Steering wheel angle fed back (deg)")]
        public float angleFeedback;
        [AsLowerIO(desc = "Steering wheel speed fed back (mm/s)")]
        public float speedFeedback;

        [FieldMember(desc = "Times Hello ran")]
        public int hellos;

        public override void Init()
        {
            Console.WriteLine("DemoPilot ready");
        }

        /// <summary>
        /// The chained assignment zeroes all six speed fields but leaves steeringAngle as it was,
        /// so a stop keeps the last wheel angle.
        /// </summary>
        public override void DriveStop()
        {
            mode = "stop";
            left = right = steeringSpeed = speedX = speedY = rotation = 0;
        }

        [MethodMember(name = "Hello", desc = "Says hello on the console")]
        public void Hello()
        {
            // The count lives in the hellos field, so it keeps growing across calls.
            hellos++;
            Console.WriteLine($"DemoPilot says hello ({hellos})");
        }
    }

    public class DemoDifferential : DifferentialWriterClass
    {
        public override void WriteLR(float left, float right)
        {
            // The writer keeps no state of its own: every value goes straight onto the shared
            // pilot instance.
            var p = DemoPilot.self;
            p.mode = "differential";
            p.left = left;
            p.right = right;
        }
    }

    public class DemoSteering : SteeringWriterClass
    {
        public override void WriteSteering(float angle, float velocity)
        {
            var p = DemoPilot.self;
            p.mode = "steering";
            p.steeringAngle = angle;
            p.steeringSpeed = velocity;
        }

        /// <summary>
        /// The SDStat values are the fed-back angle and speed, so a plan reading this sees the
        /// lower controller's state rather than its own last command.
        /// </summary>
        public override SteeringDriver.SDStat GetSteeringStat() =>
            new SteeringDriver.SDStat { angle = DemoPilot.self.angleFeedback, velocity = DemoPilot.self.speedFeedback };
    }

    public class DemoOmni : OmniWriterClass
    {
        public override void WriteOmni(float speedX, float speedY, float rotation)
        {
            var p = DemoPilot.self;
            p.mode = "omni";
            p.speedX = speedX;
            p.speedY = speedY;
            p.rotation = rotation;
        }
    }

    /// <summary>
    /// Runs one drive plan in a DriveTask, for a movement test, until it ends or is stopped.
    /// </summary>
    public class PlanRunner
    {
        /// <summary>
        /// This stays null until the first Run, which is why Stop uses ?. and does nothing before
        /// then. Each Run replaces it, so Stop only reaches the latest task.
        /// </summary>
        DriveTask task;

        public void Run(IEnumerable<bool> plan)
        {
            // The plan's enumeration starts here, and Wait blocks the calling test until the task
            // returns.
            task = new DriveTask(plan);
            task.Wait();
        }

        public void Stop() => task?.Stop();

        /// <summary>
        /// The point forward and left (mm) of the robot's pose.
        /// </summary>
        public static (double x, double y) Ahead(double forward, double left)
        {
            var l = DetourInterface.lastLocation;
            // The pose heading th is in degrees. The offset (forward, left) is rotated by it and
            // then added to the pose. With th = 90, Ahead(2000, 0) gives (x, y + 2000) and
            // Ahead(0, 1000) gives (x - 1000, y).
            var rad = l.th / 180 * Math.PI;
            return (l.x + forward * Math.Cos(rad) - left * Math.Sin(rad), l.y + forward * Math.Sin(rad) + left * Math.Cos(rad));
        }
    }

    [MovementTestAttribute(name = "Spin", desc = "Differential: spin on the spot")]
    public class Spin : MovementTest
    {
        readonly PlanRunner runner = new PlanRunner();
        /// <summary>
        /// Opposite wheel speeds of equal size, such as -300 and +300, turn the robot about its
        /// centre with no net forward motion.
        /// </summary>
        public override void Test() => runner.Run(DirectSpeed.GoLeftRight(-DemoPilot.conf.testSpeed, DemoPilot.conf.testSpeed, DemoPilot.conf.testTime));
        public override void TestStop() => runner.Stop();
    }

    [MovementTestAttribute(name = "Steer", desc = "Steering wheel: drive a left curve")]
    public class Steer : MovementTest
    {
        readonly PlanRunner runner = new PlanRunner();
        /// <summary>
        /// The steering angle is clockwise-positive according to the field's description. A value
        /// of -20 therefore turns the wheel 20 degrees the other way, which gives the left curve.
        /// </summary>
        public override void Test() => runner.Run(DirectSpeed.GoSteering(DemoPilot.conf.testSpeed, -20, DemoPilot.conf.testTime));
        public override void TestStop() => runner.Stop();
    }

    [MovementTestAttribute(name = "Slide", desc = "Omni: slide to the left")]
    public class Slide : MovementTest
    {
        readonly PlanRunner runner = new PlanRunner();
        /// <summary>
        /// Only the y component is nonzero (testSpeed) and rotation is 0, so the robot slides
        /// sideways without turning.
        /// </summary>
        public override void Test() => runner.Run(DirectSpeed.GoOmni(0, DemoPilot.conf.testSpeed, 0, DemoPilot.conf.testTime));
        public override void TestStop() => runner.Stop();
    }

    [MovementTestAttribute(name = "Track", desc = "Differential: 2 m ahead, then 1 m to the left")]
    public class Track : MovementTest
    {
        readonly PlanRunner runner = new PlanRunner();

        public override void Test()
        {
            var plan = new LeftRightWheelTracking { baseSpeed = DemoPilot.conf.testSpeed };
            // All points come from the pose read before the plan runs, so the route is fixed
            // relative to where the robot stood at the start.
            var (x, y) = PlanRunner.Ahead(0, 0);
            plan.Init(x, y);
            (x, y) = PlanRunner.Ahead(2000, 0);
            // The two waypoints make an L: first 2000 mm straight ahead, then a point 1000 mm to
            // the left of that.
            plan.AddPoint(x, y);
            (x, y) = PlanRunner.Ahead(2000, 1000);
            plan.AddPoint(x, y);
            runner.Run(plan.Track());
        }

        public override void TestStop() => runner.Stop();
    }

    [MovementTestAttribute(name = "Follow", desc = "Steering wheel: follow a line 2 m ahead, 0.5 m to the left")]
    public class Follow : MovementTest
    {
        readonly PlanRunner runner = new PlanRunner();

        public override void Test()
        {
            var (x0, y0) = PlanRunner.Ahead(0, 0);
            // The line runs from the robot's current position to a point 2000 mm ahead and 500 mm
            // left, so following it also needs a slight turn to the left.
            var (x1, y1) = PlanRunner.Ahead(2000, 500);
            runner.Run(new SteeringLineFollowing { srcX = x0, srcY = y0, dstX = x1, dstY = y1, basespeed = DemoPilot.conf.testSpeed }.Follow());
        }

        public override void TestStop() => runner.Stop();
    }

    [MovementTestAttribute(name = "Omni track", desc = "Omni: 1.5 m ahead, then 1.5 m to the left, facing left")]
    public class OmniTrack : MovementTest
    {
        readonly PlanRunner runner = new PlanRunner();

        public override void Test()
        {
            var plan = new OmniWheelTracking { baseSpeed = DemoPilot.conf.testSpeed };
            // The start heading is captured once, so the final heading below is relative to where
            // the robot faced when the test began.
            var th = (float)DetourInterface.lastLocation.th;
            var (x, y) = PlanRunner.Ahead(0, 0);
            plan.Init(x, y, th);
            (x, y) = PlanRunner.Ahead(1500, 0);
            // The first waypoint gets NaN instead of a heading. Only the last waypoint is given
            // one, th + 90, a quarter turn to the left according to the rotation field's
            // description.
            plan.AddPoint((float)x, (float)y, float.NaN);
            (x, y) = PlanRunner.Ahead(1500, 1500);
            plan.AddPoint((float)x, (float)y, th + 90);
            runner.Run(plan.Track());
        }

        public override void TestStop() => runner.Stop();
    }

    /// <summary>
    /// The robot as an AGV for /exec scripts: its site locks come from the traffic scheduler that
    /// the script's sender names.
    /// </summary>
    public class DemoAgv : SimpleAgvInterface
    {
        public DemoAgv(int carId)
        {
            // The car id is stored as given and not checked.
            id = carId;
        }
    }
}
