using System.IO;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Clumsy.Tests
{
    /// <summary>
    /// ClumsyLite's screens with DemoPilot: the layout editor, the 2DLM backplate, the cart trace
    /// and the View menu.
    /// </summary>
    public class ScreenTests
    {
        /// <summary>
        /// Without a folder, a new one gets DemoPilot; with one, its existing files are kept.
        /// </summary>
        static Program Start(string folder = null)
        {
            // An empty lambda rather than null selects the public constructor; with null, the call
            // would also fit the private one that takes the executable path as a string.
            var program = folder == null ? new Program(Program.WithDemoPilot) : new Program(f => { }, folder);
            program.WaitFor("WinUI: skipped");
            return program;
        }

        [Fact]
        public void LayoutEditorRotatesAComponentShowsItsScanAndSaves()
        {
            using var program = Start();
            using var robot = Program.Robot(program.Folder);
            program.Type("click Open Layout Editor");
            program.Type("click frontlidar:To Visualize");
            program.Type("click toplidar:To Visualize");
            program.Type("click toplidar-slice:To Visualize");
            // The gizmo takes "x,y,z;yaw", and the saved clumsy.json shows 0.5 and 0.1 stored as
            // 500 and 100, with yaw 30.
            program.Type("click frontlidar:Rotate");
            program.WaitFor("[GuizmoAction] type a pose");
            program.Type("0.5,0.1,0;30");
            program.Type("end");
            program.Type("click Save");
            program.WaitFor("[Alert] Fields Panel: Fields saved to clumsy.json");
            // An empty line dismisses the save alert.
            program.Type("");
            // The painters are redrawn point by point while show prints, so a count may be caught mid-frame.
            program.ShowUntil("painter layout_frontlidar: 720 dots");
            program.ShowUntil("painter layout_toplidar: 5760 dots");
            program.ShowUntil("painter layout_toplidar-slice: ");

            // The first component in the layout is taken to be frontlidar.
            var lidar = JObject.Parse(File.ReadAllText(Path.Combine(program.Folder, "clumsy.json")))["layout"]["components"][0]["options"];
            Assert.Equal(500, (float)lidar["x"]);
            Assert.Equal(100, (float)lidar["y"]);
            Assert.Equal(30, (float)lidar["yaw"], 1);

            program.Type("click frontlidar:Edit");
            program.Type("click maxDist:Value");
            program.WaitFor("[Input] Enter value for maxDist");
            // "far" is not a number, so the edit shows an error and keeps the old value.
            program.Type("far");
            program.WaitFor("[RichText] Edit maxDist Error");
            program.Type("");
            program.Type("click frontlidar:Delete");
            program.WaitFor("[Confirmation]  Delete 2D激光雷达-frontlidar?");
            program.Type("y");
            // The script closes the editor twice; its log line appears only if the second call
            // returns without stopping the script.
            new HttpClient().PostAsync("http://127.0.0.1:18008/exec?script_type=js",
                new StringContent("ui.CloseLayoutEditor(); ui.CloseLayoutEditor(); log('closed twice');")).Wait();
            program.WaitFor("closed twice");
            program.Type("show");
            // Only the show output after the delete click is checked for an Editor section.
            Assert.DoesNotContain("== Editor", program.WaitFor("[Open Layout Editor]").Split("clicked frontlidar:Delete")[1]);
        }

        [Fact]
        public void SensorIsCalibratedThroughPromptsWhileTheRobotMoves()
        {
            using var program = Start();
            using var robot = Program.Robot(program.Folder);
            program.Type("click Open Layout Editor");
            program.Type("click frontlidar:Edit");
            // A fixed mark seen by a lidar turned 1 degree, 350 mm ahead of the robot's centre: first
            // while the robot drives 2 m straight ahead, then while it turns on the spot.
            foreach (var (action, pose, before, after) in new[]
            {
                ("标定传感器角度", "x=2000&y=0&th=0", "1000,0", "-1000,34.9"),
                ("标定传感器位移", "x=2000&y=0&th=90", "658.63,488.58", "132.53,-1002.47")
            })
            {
                // Each calibration prompts for the mark's position before and after the robot
                // moves; the 300 ms sleep lets the new pose arrive. For the angle step, 2000 mm of
                // travel past a lidar turned 1 degree shifts the mark sideways by 2000 × sin 1° ≈
                // 34.9.
                program.Type($"click {action}:Execute");
                program.WaitFor("(press Enter)");
                program.Type("");
                program.WaitFor("X,Y=?");
                program.Type(before);
                program.WaitFor("X,Y=?");
                new HttpClient().GetStringAsync("http://127.0.0.1:4321/setLocation?" + pose).Wait();
                System.Threading.Thread.Sleep(300);
                program.Type(after);
                program.WaitFor("(press Enter)");
                program.Type("");
            }
            program.Type("show");
            // The text after the last "table Fields" holds the edited lidar's fields, each as
            // "name | value".
            var fields = program.WaitFor("table Status").Split("table Fields")[^1];
            float Field(string name) => float.Parse(System.Text.RegularExpressions.Regex.Match(fields, $@"\n\s+{name} \| (\S+)").Groups[1].Value);
            // The two calibrations should recover the lidar's 1-degree yaw and its 350 mm offset.
            Assert.Equal(1, Field("yaw"), 0.01);
            Assert.Equal(350, Field("x"), 0.5);
            Assert.Equal(0, Field("y"), 0.5);
        }

        [Fact]
        public void BackplateLoadsAMapShowsAndHidesIt()
        {
            using var program = Start();
            // The map file is built byte by byte in memory; the test relies only on it loading as
            // three points.
            var map = Path.Combine(program.Folder, "map.2dlm");
            var block = new MemoryStream();
            var bw = new BinaryWriter(block);
            bw.Write(0); bw.Write(1000f); bw.Write(0f); bw.Write(90f); bw.Write(0); bw.Write(false); bw.Write(false);
            bw.Write(0f); bw.Write(0f); bw.Write(0f);
            bw.Write(3);
            foreach (var p in new[] { 100f, 0, 200, 0, 300, 0 }) bw.Write(p);
            bw.Write(0);
            var file = new BinaryWriter(File.Create(map));
            file.Write(1); file.Write((int)block.Length); file.Write(block.ToArray());
            file.Close();

            program.Type("click Load Detour 2DLM Backplate");
            program.WaitFor("[FileBrowser] Load Detour 2D Lidar map");
            program.Type(map);
            program.WaitFor("sampled points=3");
            program.Type("show");
            program.WaitFor($"2DLM: {map} (3 points)");
            program.WaitFor("painter clumsy_detour_backplate: 3 dots");

            // After the box is unchecked, the backplate painter must be missing from the show
            // output printed after "[ ] Show Detour Backplate".
            program.Type("click Show Detour Backplate");
            System.Threading.Thread.Sleep(300);
            program.Type("show");
            Assert.DoesNotContain("clumsy_detour_backplate", program.WaitFor("[ ] Show Detour Backplate").Split("[ ] Show Detour Backplate")[1]);

            // clumsy.json is not a map, so loading it must raise the failure alert.
            program.Type("click Load Detour 2DLM Backplate");
            program.WaitFor("(type a path; end cancels)");
            program.Type(Path.Combine(program.Folder, "clumsy.json"));
            program.WaitFor("[Alert] 2DLM: Failed to load map");
        }

        [Fact]
        public void CartTraceSettingSurvivesARestart()
        {
            string folder;
            // The using block kills the first process before the second one starts in the same
            // folder.
            using (var program = Start())
            {
                folder = program.Folder;
                program.Type("click Trace Cart Location (10m)");
                program.WaitFor("clicked Trace Cart Location (10m)");
                Assert.True((bool)JObject.Parse(File.ReadAllText(Path.Combine(folder, "checkbox_status.json")))["cart-location-trace"]);
            }
            // The second run must read the checkbox from checkbox_status.json and show it ticked.
            using var again = Start(folder);
            again.Type("show");
            again.WaitFor("[x] Trace Cart Location (10m)");
        }

        [Fact]
        public void ViewMenuShowsAndHidesTheModelAndArrowAndFollows()
        {
            using var program = Start();
            program.Type("show");
            // By default the camera follows CarInWorld, only layout_ props are hidden, and painter
            // main holds one line.
            var shown = program.WaitFor("prop me::camera: moon of CarInWorld");
            Assert.Contains("prop CarInWorld: basic_car at", shown);
            Assert.Contains("props shown all but ^(layout_).*;", shown);
            Assert.Contains("painter main: 0 dots, 1 lines", shown);

            program.Type("click Show 3D Model");
            program.Type("click Show Arrow");
            program.Type("click Follow Robot");
            program.WaitFor("clicked Follow Robot");
            // The sleep gives the three toggles time to apply, and splitting after the last click
            // checks only the new dump.
            System.Threading.Thread.Sleep(300);
            program.Type("show");
            var hidden = program.WaitFor("prop me::camera: free").Split("clicked Follow Robot")[1];
            Assert.Contains("props shown all but ^(layout_|CarInWorld).*", hidden);
            Assert.DoesNotContain("painter main:", hidden);
        }
    }
}
