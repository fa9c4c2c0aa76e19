/*
 * Runs scripts on DemoPilot's DemoAgv class through the program's /exec route on port 18008. Each
 * test reads the outcome back from the program's console or by asking the traffic scheduler on
 * port 8222 directly. Each test starts the program with DemoPilot and a robot process, waits for
 * "WinUI: skipped", and disposes both through using declarations. script_type picks JavaScript or
 * C#. Because HTTP replies are not read, the tests block on the log line a script writes. The last
 * test checks that nolock, /btw and simple-call traffic never send a trylock.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Clumsy.Tests
{
    /// <summary>
    /// /exec scripts driving DemoPilot's AGV class against the stand-in traffic scheduler.
    /// </summary>
    public class AgvScriptTests
    {
        static readonly HttpClient Http = new HttpClient();

        static void Exec(string query, string script) =>
            Http.PostAsync("http://127.0.0.1:18008/exec?UserHostAddress=127.0.0.1&" + query, new StringContent(script)).Wait();

        /// <summary>
        /// Asks the scheduler itself, bypassing the program, with a body like
        /// {"carid":2,"siteid":5}, and returns the reply's "success" field.
        /// </summary>
        static bool SchedulerGrants(int car, int site) =>
            (bool)JObject.Parse(Http.PostAsync("http://127.0.0.1:8222/trylock", new StringContent($"{{\"carid\":{car},\"siteid\":{site}}}")).Result.Content.ReadAsStringAsync().Result)["success"];

        /// <summary>
        /// The robot comes back through out so the caller can dispose it alongside the program; it
        /// is started in the program's folder.
        /// </summary>
        static Program Start(out Program robot)
        {
            var program = new Program(Program.WithDemoPilot);
            robot = Program.Robot(program.Folder);
            program.WaitFor("WinUI: skipped");
            return program;
        }

        [Fact]
        public void SiteLockIsTakenRefusedToAnotherCarAndLeft()
        {
            using var program = Start(out var robot);
            using var _ = robot;
            // Car 1 takes site 5 from a JavaScript script, which prints true.
            Exec("script_type=js", "log('car 1 locks: ' + new DemoAgv(1).TryLock(5));");
            program.WaitFor("car 1 locks: true");
            // Refused here at the scheduler itself, so car 1's lock is really held there and not
            // only in the program.
            Assert.False(SchedulerGrants(2, 5));
            // The same refusal seen from C#, where a bool prints as "False" rather than
            // JavaScript's "false".
            Exec("script_type=cs", "Console.WriteLine(\"car 2 locks: \" + new DemoPilot.DemoAgv(2).TryLock(5));");
            program.WaitFor("car 2 locks: False");

            // Wait holds the script until the queued Leave is done, so "car 1 left" is logged only
            // after site 5 is released; that is why car 2 is then granted it.
            Exec("script_type=js", "var agv = new DemoAgv(1); agv.Leave(5); agv.Wait(); log('car 1 left');");
            program.WaitFor("car 1 left");
            Assert.True(SchedulerGrants(2, 5));
        }

        [Fact]
        public void QueuedPipelinesRunInTheirOrder()
        {
            using var program = Start(out var robot);
            using var _ = robot;
            // The first pipeline's first step sleeps 300 ms, so a2 could overtake a1 if pipelines
            // ran concurrently; the expected line needs a1 before b1 and a2, b2 last, and IsEnd
            // true once Wait returns.
            Exec("script_type=cs", @"var agv = new DemoPilot.DemoAgv(1);
                var order = new System.Collections.Concurrent.ConcurrentQueue<string>();
                agv.Queue(() => { Thread.Sleep(300); order.Enqueue(""a1""); }, () => order.Enqueue(""b1""));
                agv.Queue(() => order.Enqueue(""a2""), () => order.Enqueue(""b2""));
                agv.Wait();
                var o = order.ToList();
                Console.WriteLine($""queue a1<b1 {o.IndexOf(""a1"") < o.IndexOf(""b1"")} a1<a2 {o.IndexOf(""a1"") < o.IndexOf(""a2"")} b2 last {o.Last() == ""b2""} end {agv.IsEnd}"");");
            program.WaitFor("queue a1<b1 True a1<a2 True b2 last True end True");
        }

        [Fact]
        public void BtwNolockAndSimpleCallTrafficDoNotAskTheScheduler()
        {
            using var program = Start(out var robot);
            using var _ = robot;
            // A by-the-way script, before any /exec.
            Http.PostAsync("http://127.0.0.1:18008/btw", new StringContent("log('btw: ' + new DemoAgv(3).TryLock(-1));")).Wait();
            // Site -1 is granted from a /btw script sent before any /exec.
            program.WaitFor("btw: true");
            // With nolock=true both a real site (5) and -1 come back true.
            Exec("nolock=true&script_type=js", "log('nolock: ' + new DemoAgv(1).TryLock(5) + ' site -1: ' + new DemoAgv(1).TryLock(-1));");
            program.WaitFor("nolock: true site -1: true");
            // leaveActions answers Leave(6) with Accepted; the loop polls for at most 100 × 10 ms
            // = 1 s for site 6 to drop out of PilotBase.leaves. leaveActions is then reset to null
            // so later scripts are not answered by it.
            Exec("nolock=true&script_type=cs", @"SimpleAgvInterface.leaveActions = s => SimpleAgvInterface.LockReturn.Accepted;
                new DemoPilot.DemoAgv(1).Leave(6);
                for (var i = 0; i < 100 && PilotBase.leaves.Contains(6); i++) Thread.Sleep(10);
                SimpleAgvInterface.leaveActions = null;
                Console.WriteLine(""external leave pending: "" + PilotBase.leaves.Contains(6));");
            program.WaitFor("external leave pending: False");

            // Sets up simple-call traffic with 7 as the latest lock. The script below then gets 7
            // granted and 8 refused, and the next /traffic reply carries 8 in "curr".
            Http.GetStringAsync("http://127.0.0.1:18008/traffic?error=&latestLock=7&holdingLocks=").Wait();
            Exec("script_type=js", "var agv = new DemoAgv(1); agv.useSimpleCallTraffic = true; log('simple 7: ' + agv.TryLock(7) + ' 8: ' + agv.TryLock(8));");
            program.WaitFor("simple 7: true 8: false");
            Assert.Equal(8, (int)JObject.Parse(Http.GetStringAsync("http://127.0.0.1:18008/traffic?error=&latestLock=7&holdingLocks=").Result)["curr"]);
            // The robot process's output never shows "trylock", so none of the calls above reached
            // the scheduler.
            Assert.DoesNotContain("trylock", robot.Output);
        }
    }
}
