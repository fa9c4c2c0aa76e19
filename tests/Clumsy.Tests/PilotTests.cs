/*
 * Each test starts ClumsyLite through Program, either with DemoPilot and its clumsy.json copied in
 * or with a prepared or empty folder, and waits for "WinUI: skipped" before typing anything. Typed
 * lines act as console commands: show dumps the panels, "click Name:Button" presses a control, and
 * an empty line dismisses a prompt or alert. WaitFor searches only the output printed since the
 * last typed line, so each wait matches the reply to that line. Some tests then read clumsy.json
 * back from the program's folder.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Clumsy.Tests
{
    /// <summary>
    /// The program with DemoPilot: loading it, its Fields, Status and Actions panels and its
    /// movement tests.
    /// </summary>
    public class PilotTests
    {
        [Fact]
        public void PilotFromClumsyJsonLoadsWithItsPanels()
        {
            using var program = new Program(Program.WithDemoPilot);
            // Lines typed before this marker could be read before the program is ready for them.
            program.WaitFor("WinUI: skipped");
            program.Type("show");
            // The Fields and Status rows the assertions check are printed before this Actions
            // header.
            var output = program.WaitFor("== Actions (local) ==");

            Assert.Contains("DemoPilot Loaded", output);
            // Panel rows print as name | value | description.
            Assert.Contains("testSpeed | 300 | Test speed (mm/s)", output);
            Assert.Contains("mode | stop |", output);
            Assert.Contains("diagnosis | ", output);
            Assert.Contains("Hello | [Execute] | Says hello on the console", output);
        }

        [Fact]
        public void FieldEditSavesToClumsyJsonAndBadValueShowsError()
        {
            using var program = new Program(Program.WithDemoPilot);
            program.WaitFor("WinUI: skipped");
            // Clicking a field's value opens an input; 450 is accepted, while "soon" for testTime
            // raises an error and an empty line dismisses it.
            program.Type("click testSpeed:Value");
            program.WaitFor("[Input] Edit testSpeed");
            program.Type("450");
            program.Type("click testTime:Value");
            program.WaitFor("[Input] Edit testTime");
            program.Type("soon");
            program.WaitFor("[RichText] Edit testTime Error");
            program.Type("");
            program.Type("click Save");
            program.WaitFor("[Alert] Fields Panel: Fields saved to clumsy.json");

            var msConf = JObject.Parse(File.ReadAllText(Path.Combine(program.Folder, "clumsy.json")))["msConf"];
            Assert.Equal(450, (float)msConf["testSpeed"]);
            // The rejected text leaves testTime at 5000 in the saved file.
            Assert.Equal(5000, (int)msConf["testTime"]);
        }

        [Fact]
        public void ActionRunsAndMovementTestStartsAndStops()
        {
            using var program = new Program(Program.WithDemoPilot);
            program.WaitFor("WinUI: skipped");
            program.Type("click Hello:Execute");
            program.WaitFor("DemoPilot says hello (1)");
            // Spin starts a DriveTask running DirectSpeed.GoLeftRight, and show then reports the
            // differential mode.
            program.Type("click Spin:Execute");
            program.WaitFor("DriveTask ClumsyCore.DrivePlans.DirectSpeed.<GoLeftRight>");
            program.Type("show");
            program.WaitFor("mode | differential |");
            program.Type("click 显示DriveTask:Execute");
            // This alert names the iterator by its nested type name, with a '+' where the log line
            // above had a '.'.
            program.WaitFor(": ClumsyCore.DrivePlans.DirectSpeed+<GoLeftRight>");
            program.WaitFor("[Alert] Clumsy Message:");
            program.Type("");
            program.Type("click Stop:Execute");
            program.WaitFor("[Alert] Stop Button: Movement Terminated.");
            // A movement stopped this way finishes with reason -2, whereas in RobotTests a
            // movement that runs to its end finishes with reason 0.
            program.WaitFor("finished, reason=-2");
        }

        [Fact]
        public void ChoosePilotDllLoadsItAndItsPanelsAppear()
        {
            // Without a prepare action the folder holds no pilot, so one is chosen through the
            // file browser.
            using var program = new Program();
            program.WaitFor("WinUI: skipped");
            program.Type("click Choose Pilot DLL");
            program.WaitFor("[FileBrowser] Choose Pilot DLL");
            program.Type(Program.DemoPilotDll);
            program.WaitFor("DemoPilot ready");
            program.Type("show");
            var output = program.WaitFor("== Actions (local) ==");

            Assert.Contains("DemoPilot Loaded", output);
            Assert.Contains("== Fields (local) ==", output);
            // clumsy.json records only the DLL's file name under script.
            Assert.Equal("DemoPilot.dll", (string)JObject.Parse(File.ReadAllText(Path.Combine(program.Folder, "clumsy.json")))["script"]);
        }

        [Fact]
        public void MissingPilotDllIsLoggedAndTheProgramKeepsRunning()
        {
            // Nothing has been typed yet, so both waits search the output from its start, and
            // their order does not matter.
            using var program = new Program(f => File.WriteAllText(Path.Combine(f, "clumsy.json"), "{\"script\": \"Missing.dll\"}"));
            program.WaitFor("Pilot Missing.dll not loaded");
            program.WaitFor("WinUI: skipped");
            program.Type("show");
            program.WaitFor("[Choose Pilot DLL]");
        }
    }
}
