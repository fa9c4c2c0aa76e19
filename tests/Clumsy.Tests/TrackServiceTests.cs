/*
 * Drives the core's telvodor-track web API while moving the robot through an HTTP setLocation
 * endpoint. MapMainTrack starts a fresh robot program in its own temporary folder and maps a track
 * named t with keyframes at x 0, 200, 400 and 600. Each test takes ownership of that program and
 * disposes it with using. MoveTo waits for the API's status to show the cart at the new position,
 * then pauses so the service can take a keyframe. The tests then check status, projection, fork,
 * select, join, save and load, mostly by reading the document in the status.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Clumsy.Tests
{
    /// <summary>
    /// TelvodorTrackService on the core web API, against the stand-in robot's Detour: the robot is
    /// moved by setting its pose, and takes a keyframe each 200 mm while mapping.
    /// </summary>
    public class TrackServiceTests
    {
        static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Every route returns JSON, so the reply is parsed straight into a JObject.
        /// </summary>
        static JObject Track(string route) => JObject.Parse(CoreServer.Get("/api/telvodor-track/" + route));

        static void MoveTo(double x, double y)
        {
            // FormattableString.Invariant keeps the decimal point a '.' whatever the machine's
            // culture is.
            Http.GetStringAsync(FormattableString.Invariant($"http://127.0.0.1:4321/setLocation?x={x}&y={y}&th=0")).Wait();
            // cart is absent until the tracker has a pose, so null counts as not there yet. x and
            // y must each be within 1 mm.
            Sim.Until(() => { var c = (Track("status")["detourState"] as JObject)?["cart"]; return c != null && Math.Abs((double)c["x"] - x) < 1 && Math.Abs((double)c["y"] - y) < 1; });
            // Gives the service time to take a keyframe at the new position before the next move.
            Thread.Sleep(300);
        }

        static JArray Points(JObject status, int branch) => (JArray)status["document"]["branches"][branch]["points"];

        /// <summary>
        /// A new track mapped along x = 0, 200, 400, 600, with the robot at 600.
        /// </summary>
        static Program MapMainTrack()
        {
            // A program that fails during mapping is disposed here, because the caller's using is
            // never reached.
            var robot = Program.Robot(Directory.CreateTempSubdirectory("clumsy-track-").FullName);
            try
            {
                MoveTo(0, 0);
                Assert.Null((string)Track("status")["lastError"]);
                // reset=1 starts a fresh document named t on the ground map, and the reply shows
                // that mapping has begun.
                Assert.True((bool)Track("start?name=t&map=ground&reset=1")["mapping"]);
                foreach (var x in new[] { 0, 200, 400, 600 }) MoveTo(x, 0);
                return robot;
            }
            catch
            {
                robot.Dispose();
                throw;
            }
        }

        [Fact]
        public void MappingCapturesKeyframesAndStatusProjectsTheRobot()
        {
            using var robot = MapMainTrack();
            Assert.False((bool)Track("stop")["mapping"]);
            // Off the track: 450 mm along it and 30 mm to the side, which the projection reports
            // as laneDistance and bias.
            MoveTo(450, 30);
            var status = Track("status");

            Assert.Equal(new[] { 0f, 200, 400, 600 }, Points(status, 0).Select(p => (float)p["x"]));
            Assert.True((bool)status["projection"]["valid"]);
            Assert.InRange((double)status["projection"]["laneDistance"], 440, 460);
            Assert.InRange((double)status["projection"]["bias"], 25, 35);
        }

        [Fact]
        public void ForkBranchesFromTheActiveTrackAndSelectSwitches()
        {
            using var robot = MapMainTrack();
            var main = (string)Track("status")["activeBranchId"];
            // The fork starts a new branch at the robot's place on the active track and makes it
            // active.
            var forked = Track("fork?name=side");
            var side = (string)forked["activeBranchId"];
            MoveTo(600, 200);

            var status = Track("status");
            Assert.NotEqual(main, side);
            // The branch holds the fork point at 600,0 and the keyframe at 600,200. forkDistance
            // is 600, how far along the main track it leaves.
            Assert.Equal(new[] { 600f, 600 }, Points(status, 1).Select(p => (float)p["x"]));
            Assert.Equal(600, (double)status["document"]["branches"][1]["forkDistance"]);
            Assert.Equal(main, (string)Track("select?branch=" + main)["activeBranchId"]);
            // An unknown branch id is reported in an error field rather than by a failed request.
            Assert.Contains("not found", (string)Track("select?branch=nothing")["error"]);
        }

        [Fact]
        public void JoinIsRecordedWhenTheKeyframesRegister()
        {
            using var robot = MapMainTrack();
            Track("fork?name=back");
            // The back branch returns near the main track's start, ending at 10,12, so its last
            // keyframe is offset from the first by about 10 and 12 mm, as the match reports.
            foreach (var (x, y) in new[] { (600, 250), (300, 250), (10, 12) }) MoveTo(x, y);
            var status = Track("status");
            var start = (string)Points(status, 0).First()["id"];
            var end = (string)Points(status, 1).Last()["id"];
            var mainEnd = (string)Points(status, 0).Last()["id"];

            var join = Track($"join?pointA={start}&pointB={end}");
            Assert.True((bool)join["accepted"]);
            Assert.InRange((double)join["match"]["dxMmCurrent"], 8, 12);
            Assert.InRange((double)join["match"]["dyMmCurrent"], 10, 14);
            Assert.Single(Track("status")["document"]["joins"]);

            // The main track's end is about 600 mm from the back branch's end, so with window=1
            // the join is refused.
            Assert.False((bool)Track($"join?pointA={mainEnd}&pointB={end}&window=1")["accepted"]);
        }

        [Fact]
        public void SavedTrackLoadsBack()
        {
            using var robot = MapMainTrack();
            var folder = Directory.CreateTempSubdirectory("clumsy-track-save-").FullName;
            // A track file outside the working folder is refused.
            var outside = Path.Combine(folder, "t.json");
            // A path outside the working folder is refused, and no file is written there.
            Assert.Contains("outside of working directory", (string)Track("save?trackFn=" + Uri.EscapeDataString(outside))["error"]);
            Assert.False(File.Exists(outside));
            // A relative name lands in the working folder and is deleted at the end, while the
            // telvodor file may go to the temporary folder.
            var trackFn = "clumsy-track-test.json";
            var saved = Track($"save?trackFn={trackFn}&telvodorFn={Uri.EscapeDataString(Path.Combine(folder, "t.telvodor"))}");
            Assert.True((bool)saved["ok"]);
            // Starting another track replaces the document, so the load below must bring t back
            // from the file.
            Track("start?name=other&map=ground&reset=1");
            Assert.Equal("other", (string)Track("stop")["document"]["name"]);

            var loaded = Track("load?trackFn=" + Uri.EscapeDataString(trackFn));
            Assert.True((bool)loaded["ok"]);
            Assert.Equal("t", (string)loaded["status"]["document"]["name"]);
            Assert.Equal(4, Points((JObject)loaded["status"], 0).Count);
            // An empty trackFn is refused with an error.
            Assert.Contains("trackFn is required", (string)Track("load?trackFn=")["error"]);
            File.Delete(trackFn);
        }
    }
}
