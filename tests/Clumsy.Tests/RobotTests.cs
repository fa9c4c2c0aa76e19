using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors.Lidar;
using Xunit;

namespace Clumsy.Tests
{
    /// <summary>
    /// The stand-in robot feeding the pose and the lidar, and moving by the pilot's commands.
    /// </summary>
    public class RobotTests
    {
        [Fact]
        public void DemoPilotsMovementTestMovesTheRobot()
        {
            using var program = new Program(Program.WithDemoPilot);
            using var robot = Program.Robot(program.Folder);
            program.WaitFor("WinUI: skipped");
            program.Type("click Slide:Execute");
            // The first DriveTask has id 1, and reason 0 means the movement ran to its end.
            program.WaitFor("GoOmni>d__6(id=1) finished, reason=0", 15000);
            robot.WaitFor("Robot: drive mode stop");
            program.Type("show");
            // The regex captures the first two numbers after "at (" on the contour prop's line.
            var at = Regex.Match(program.WaitFor("prop clumsy_vehicle_contour*: at"), @"contour\*: at \(([-\d.]+), ([-\d.]+), ").Groups;

            // These bounds are in the units show prints for the prop position.
            Assert.InRange(double.Parse(at[1].Value), -0.05, 0.05);
            Assert.InRange(double.Parse(at[2].Value), 1.3, 1.7);
        }

        [Fact]
        public void PoseAndLidarFollowTheSceneAndCalibPositionSetsThePose()
        {
            // The same lidar is written to the robot's clumsy.json and declared in-process, so
            // both sides agree on its name and offset.
            const string lidarJson = "{\"type\":\"lidar2d\",\"options\":{\"name\":\"robot-lidar\",\"x\":350}}";
            var folder = Directory.CreateTempSubdirectory("clumsy-robot-").FullName;
            File.WriteAllText(Path.Combine(folder, "clumsy.json"), "{\"layout\":{\"components\":[" + lidarJson + "]}}");
            Sim.Layout(lidarJson);
            Sim.Pose(0, 0, 0);
            // Asked before Detour is up, CalibPosition goes on asking until it answers.
            var early = System.Threading.Tasks.Task.Run(DetourInterface.CalibPosition);
            System.Threading.Thread.Sleep(1500);
            // Turned off so that the poses come from the robot rather than from the simulated
            // pilot.
            SimPilot.posting = false;
            try
            {
                using var robot = Program.Robot(folder, FundamentalLib.DObject.Folder);
                // Once the robot is up, the early call must return within 5 seconds.
                Assert.True(early.Wait(5000));
                var lidar = (Lidar2DStat)ClumsyCore.Configuration.conf.layout.FindByName<Lidar2D>("robot-lidar").getStatus();
                // A full frame has 720 points; waiting for it and for the pose near the origin
                // means the robot's data has arrived.
                Sim.Until(() => lidar.lastFrame.Length == 720);
                Sim.Until(() => Math.Abs(DetourInterface.lastLocation.x) < 1 && Math.Abs(DetourInterface.lastLocation.y) < 1);

                // From (350, 0) the wall at x = 8000 is 7650 ahead and the wall at y = 4000 is 4000 left.
                Assert.InRange(lidar.lastFrame.First(p => Math.Abs(p.th) < 0.1).d, 7640, 7660);
                Assert.InRange(lidar.lastFrame.First(p => Math.Abs(p.th - 90) < 0.1).d, 3990, 4010);

                // With biasX set to 1000, CalibPosition should move the robot to (1000, 0, 0),
                // which the robot logs.
                DetourInterface.biasX = 1000;
                DetourInterface.CalibPosition();
                Sim.Until(() => DetourInterface.lastOriginalLocation.x > 999);
                robot.WaitFor("Robot: pose set to (1000, 0, 0)");
            }
            finally
            {
                // These are static values, so they are reset even after a failure, leaving later
                // tests with the defaults.
                DetourInterface.biasX = 0;
                SimPilot.posting = true;
            }
        }
    }
}
