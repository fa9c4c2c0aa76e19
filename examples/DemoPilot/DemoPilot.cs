// An example pilot: what a user of ClumsyCore writes to drive one robot. Its drive writers put the
// commands into AsUpperIO fields, which the lower controller (here the stand-in robot) reads, and
// its AsLowerIO fields take the controller's feedback.
using System;
using System.Collections.Generic;
using ClumsyCore;
using ClumsyCore.DrivePlans;
using ClumsyCore.Interfaces.Drivers;
using ClumsyCore.Pilot;
using FieldMember = ClumsyCore.FieldMember;

namespace DemoPilot
{
    public class DemoConf : PilotConfig
    {
        [FieldMember(desc = "Test speed (mm/s)")]
        public float testSpeed = 300;
        [FieldMember(desc = "Test run time (ms)")]
        public int testTime = 5000;
    }

    [CanDifferentialDrive(type = typeof(DemoDifferential))]
    [CanSteeringDrive(type = typeof(DemoSteering))]
    [CanOmniDrive(type = typeof(DemoOmni))]
    public class DemoPilot : PilotDefinition<DemoConf, DemoPilot>
    {
        [AsUpperIO(desc = "Drive mode: stop, differential, steering or omni")]
        public string mode = "stop";
        [AsUpperIO(desc = "Left, right wheel speed (mm/s)")]
        public float left, right;
        [AsUpperIO(desc = "Steering wheel angle (deg, clockwise) and speed (mm/s)")]
        public float steeringAngle, steeringSpeed;
        [AsUpperIO(desc = "Omni speed x, y (mm/s) and turn (deg/s, left)")]
        public float speedX, speedY, rotation;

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

        public override void DriveStop()
        {
            mode = "stop";
            left = right = steeringSpeed = speedX = speedY = rotation = 0;
        }

        [MethodMember(name = "Hello", desc = "Says hello on the console")]
        public void Hello()
        {
            hellos++;
            Console.WriteLine($"DemoPilot says hello ({hellos})");
        }
    }

    public class DemoDifferential : DifferentialWriterClass
    {
        public override void WriteLR(float left, float right)
        {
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
        DriveTask task;

        public void Run(IEnumerable<bool> plan)
        {
            task = new DriveTask(plan);
            task.Wait();
        }

        public void Stop() => task?.Stop();
    }

    [MovementTestAttribute(name = "Spin", desc = "Differential: spin on the spot")]
    public class Spin : MovementTest
    {
        readonly PlanRunner runner = new PlanRunner();
        public override void Test() => runner.Run(DirectSpeed.GoLeftRight(-DemoPilot.conf.testSpeed, DemoPilot.conf.testSpeed, DemoPilot.conf.testTime));
        public override void TestStop() => runner.Stop();
    }

    [MovementTestAttribute(name = "Steer", desc = "Steering wheel: drive a left curve")]
    public class Steer : MovementTest
    {
        readonly PlanRunner runner = new PlanRunner();
        public override void Test() => runner.Run(DirectSpeed.GoSteering(DemoPilot.conf.testSpeed, -20, DemoPilot.conf.testTime));
        public override void TestStop() => runner.Stop();
    }

    [MovementTestAttribute(name = "Slide", desc = "Omni: slide to the left")]
    public class Slide : MovementTest
    {
        readonly PlanRunner runner = new PlanRunner();
        public override void Test() => runner.Run(DirectSpeed.GoOmni(0, DemoPilot.conf.testSpeed, 0, DemoPilot.conf.testTime));
        public override void TestStop() => runner.Stop();
    }
}
