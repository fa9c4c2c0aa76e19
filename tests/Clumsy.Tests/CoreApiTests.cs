/*
 * Tests the program's HTTP API with blocking helpers that wait on .Result. Each test starts the
 * program with DemoPilot, and the first also starts a robot process. Scripts posted to /exec reply
 * with a token, and Finished polls /exec_result with it. Dialogs a script opens are printed on the
 * console and answered with program.Type, so the script and the test proceed in step.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Clumsy.Tests
{
    /// <summary>
    /// The core web API of the program started with DemoPilot (and the stand-in robot), on port
    /// 18008: its routes, scripts, the remote UI routes and UniversalCallApi.
    /// </summary>
    public class CoreApiTests
    {
        const string Api = "http://127.0.0.1:18008";
        static readonly HttpClient Http = new HttpClient();

        static string Get(string path) => Http.GetStringAsync(Api + path).Result;
        static string Post(string path, string body) => Http.PostAsync(Api + path, new StringContent(body)).Result.Content.ReadAsStringAsync().Result;

        static Program Start()
        {
            var program = new Program(Program.WithDemoPilot);
            program.WaitFor("WinUI: skipped");
            return program;
        }

        /// <summary>
        /// Polls every 100 ms until a status is present and not "pending", or the deadline passes
        /// (15 s by default). The last result is returned either way, so a hung script fails its
        /// assertion instead of looping forever.
        /// </summary>
        static JObject Finished(int token, int ms = 15000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (true)
            {
                var result = JObject.Parse(Get("/exec_result?token=" + token));
                // Until the script has started, its token is not known yet.
                if (result["status"] != null && (string)result["status"] != "pending" || DateTime.Now > until) return result;
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void RoutesReportThePilotAndTheRobot()
        {
            using var program = Start();
            using var robot = Program.Robot(program.Folder);

            Assert.Contains("\"driveStatus\"", Get("/getStat"));
            Assert.Equal("300", Get("/getParamValue?name=testSpeed"));
            var dll = JObject.Parse(Get("/getDllInfo"));
            Assert.Equal("DemoPilot.dll", (string)dll["filename"]);
            // The hash is the Base64 of the MD5 of DemoPilot.dll's bytes.
            Assert.Equal(Convert.ToBase64String(MD5.HashData(File.ReadAllBytes(Program.DemoPilotDll))), (string)dll["hash"]);
            Assert.Contains("\"layout\"", Get("/downloadRes?fn=clumsy.json"));
            // A file name climbing out with "../" gets status 500.
            Assert.Equal(500, (int)Http.GetAsync(Api + "/downloadRes?fn=../clumsy.json").Result.StatusCode);
            Assert.Equal(-5000, (float)JObject.Parse(Get("/getMapParameters"))["left"]);
            // A JPEG starts with the bytes FF D8.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, Http.GetByteArrayAsync(Api + "/drawworkspace?w=64&h=48").Result[..2]);
            // /remote hands the body back in resultsStr.
            Assert.Equal("hello", (string)JObject.Parse(Post("/remote", "hello"))["resultsStr"]);

            // After Steer the robot logs steering mode; after 1 s the feedback read is steer -20
            // and speed 300, compared to one decimal place.
            Get("/invokeMethod?type=pilot&name=Steer");
            robot.WaitFor("Robot: drive mode steering");
            Thread.Sleep(1000);
            var steering = JObject.Parse(Get("/getSteeringState"));
            // The pilot is stopped before the asserts, so a failing assert leaves it stopped.
            Get("/invokeMethod?type=pilot&name=stop");
            Assert.Equal(-20, (float)steering["last_feedback_st"], 1);
            Assert.Equal(300, (float)steering["last_feedback_sp"], 1);
        }

        [Fact]
        public void ScriptsRunOneAtATimeAndAskThroughTheProgramsDialogs()
        {
            using var program = Start();
            // This script blocks in GetInput. While it does, a second /exec is refused with
            // "occupied", until "Ada" is typed.
            var first = JObject.Parse(Post("/exec?script_type=js", "var n = ui.GetInput('name?'); log('js got ' + n); pilot.Hello();"));
            program.WaitFor("[Input] Clumsy Input name?");
            Assert.Equal("occupied", (string)JObject.Parse(Post("/exec?script_type=js", "log('second')"))["error"]);
            program.Type("Ada");
            Assert.Equal("finished", (string)Finished((int)first["token"])["status"]);
            program.WaitFor("js got Ada");

            var cancelled = JObject.Parse(Post("/exec?script_type=js", "ui.GetInput('cancel me');"));
            program.WaitFor("[Input] Clumsy Input cancel me");
            // Typing "end" cancels a dialog: GetInput fails with "UI operation canceled by user",
            // and GetLine's script ends with status "error".
            program.Type("end");
            Assert.Contains("UI operation canceled by user", (string)Finished((int)cancelled["token"])["detail"]);
            var line = JObject.Parse(Post("/exec?script_type=js", "ui.GetLine('line');"));
            program.WaitFor("[FollowMouse] type a line");
            program.Type("end");
            Assert.Equal("error", (string)Finished((int)line["token"])["status"]);

            // The C# script sees the loaded pilot as DemoPilot; its alert is closed with an empty
            // line, and it is given 30 s.
            var message = JObject.Parse(Post("/exec?script_type=cs", "ClumsyCore.UI.ShowMessage(\"cs runs in \" + ClumsyLib.pilot.GetType().Name);"));
            program.WaitFor("[Alert] Clumsy Message: cs runs in DemoPilot");
            program.Type("");
            Assert.Equal("finished", (string)Finished((int)message["token"], 30000)["status"]);
        }

        [Fact]
        public void NormalScriptFinishesAfterItsDriveTasks()
        {
            using var program = Start();
            var started = DateTime.Now;
            // With behaviour=normal the token is finished only once the DriveTask it started ends,
            // which here takes over 2 s.
            var exec = JObject.Parse(Post("/exec?behaviour=normal&script_type=cs",
                "new DriveTask(DirectSpeed.GoOmni(0, 0, 0, 2000));"));
            Assert.Equal("finished", (string)Finished((int)exec["token"], 30000)["status"]);
            Assert.True((DateTime.Now - started).TotalMilliseconds > 2000);
        }

        [Fact]
        public void RemoteUiShowsAndSetsThePilot()
        {
            using var program = Start();
            var view = JObject.Parse(Get("/viewPilot"));
            Assert.Equal("300", (string)view["msfields"]["testSpeed"]["value"]);
            Assert.Contains(view["actions"], a => (string)a["fn"] == "Hello");
            Assert.Contains(view["pilots"], p => (string)p["name"] == "Spin");

            // The new value is written to clumsy.json under msConf; an unknown name gets "Field
            // not found".
            Assert.Equal("OK", Get("/setPilotField?name=testSpeed&val=420"));
            Assert.Equal(420, (float)JObject.Parse(File.ReadAllText(Path.Combine(program.Folder, "clumsy.json")))["msConf"]["testSpeed"]);
            Assert.Equal("Field not found", Get("/setPilotField?name=nothing&val=1"));

            // The pilot's hello counter starts at 1 in a newly started program.
            Get("/invokeMethod?type=action&name=Hello");
            program.WaitFor("DemoPilot says hello (1)");
        }

        [Fact]
        public void UniversalCallCallsAndSets()
        {
            using var program = Start();
            // The second call, through /api/agent/call, prints count 2 and returns a result naming
            // Hello.
            Get("/call?cmd=pilot.Hello()");
            program.WaitFor("DemoPilot says hello (1)");
            Assert.Contains("\"Hello\"", (string)JObject.Parse(Get("/api/agent/call?cmd=UniversalCallApi.Call(pilot.Hello())"))["result"]);
            program.WaitFor("DemoPilot says hello (2)");
            // Only the program's own types are subjects.
            Assert.Contains("not found", Get("/call?cmd=File.Exists(clumsy.json)"));
            Assert.Contains("no public method", Get("/call?cmd=pilot.Nothing()"));
            // /api/agent/set replies with the value it set.
            Assert.Equal(650, (float)JObject.Parse(Get("/api/agent/set?path=conf.basicSpeed&val=650"))["value"]);
            Assert.Contains("/api/agent/set", Get("/api/agent/routes"));
        }
    }
}
