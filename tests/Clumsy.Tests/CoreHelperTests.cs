/*
 * Runs core classes in the test process on the simulated robot. It covers DriveTask's stop,
 * condition, failure and KillAll paths, time sync with a robot process, the odometer, LessLogic's
 * triggers, GetOnce and Statics, and FibonacciSampler. Forever, After and Failing are made-up step
 * sequences handed to DriveTask: one never ends, one turns true after a delay, and one throws on
 * its second step. Tests that change SimPilot or DetourInterface statics restore them in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using Xunit;

namespace Clumsy.Tests
{
    /// <summary>
    /// DriveTask's control, the time synchronizer and the core's small helpers.
    /// </summary>
    public class CoreHelperTests
    {
        /// <summary>
        /// Never ends, so its task ends only when stopped.
        /// </summary>
        static IEnumerable<bool> Forever()
        {
            while (true) yield return true;
        }

        /// <summary>
        /// Sleeps 10 ms per item and yields true once ms has passed.
        /// </summary>
        static IEnumerable<bool> After(int ms)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (true)
            {
                Thread.Sleep(10);
                yield return DateTime.Now > until;
            }
        }

        /// <summary>
        /// Yields once, then throws e or, if none is given, InvalidOperationException("broken
        /// wheel").
        /// </summary>
        static IEnumerable<bool> Failing(Exception e = null)
        {
            yield return true;
            throw e ?? new InvalidOperationException("broken wheel");
        }

        [Fact]
        public void DriveTasksStopByHandByConditionOrAllAndReportFailures()
        {
            Sim.Layout("");
            var task = new DriveTask(Forever());
            // A hand stop sets stopped_reason to -2.
            task.Stop();
            Assert.True(task.IsEnd);
            Assert.Equal(-2, task.stopped_reason);

            task = new DriveTask(Forever());
            // The task ends when the 300 ms condition turns true, long before the 5 s one, and
            // stopped_reason is 1.
            task.DoUntil(After(300));
            task.DoUntil(After(5000));
            task.Wait();
            Assert.Equal(1, task.stopped_reason);

            var failed = new DriveTask(Failing());
            Sim.Until(() => failed.IsEnd);
            // Wait rethrows a failure as an Exception with the step's exception as InnerException.
            Assert.Equal("broken wheel", Assert.Throws<Exception>(failed.Wait).InnerException.Message);
            // A type-loading failure, whose loader exceptions may be null, is reported too.
            failed = new DriveTask(Failing(new System.Reflection.ReflectionTypeLoadException(new Type[] { null }, new Exception[] { null })));
            Sim.Until(() => failed.IsEnd);
            Assert.IsType<System.Reflection.ReflectionTypeLoadException>(Assert.Throws<Exception>(failed.Wait).InnerException);

            var kept = new DriveTask(Forever(), "kept");
            var killed = new DriveTask(Forever(), "killed");
            // KillAll with a name filter returns how many tasks it ended; without a filter it ends
            // the rest.
            Assert.Equal(1, DriveTask.KillAll(name => name == "killed"));
            Assert.True(killed.IsEnd);
            Assert.False(kept.IsEnd);
            DriveTask.KillAll();
            Assert.True(kept.IsEnd);
        }

        [Fact]
        public void TimeIsSynchronizedWithTheRobot()
        {
            // The robot runs in its own temp folder; Until retries the sync while the robot's
            // socket still refuses.
            using var robot = Program.Robot(Directory.CreateTempSubdirectory("clumsy-time-").FullName);
            // Asked again until the robot's time server is up.
            Sim.Until(() =>
            {
                try { TimeSynchronizer.sync("127.0.0.1"); return true; }
                catch (System.Net.Sockets.SocketException) { return false; }
            });
            // Both ends are on this machine, so the offset is within ±20 ms.
            Assert.InRange(TimeSynchronizer.offset_ms, -20, 20);
            var watch = Stopwatch.StartNew();
            // The target is now + 200 ms + offset in ticks, so about 200 ms should pass locally;
            // 190–400 ms is accepted.
            TimeSynchronizer.Wait(DateTime.Now.AddMilliseconds(200 + TimeSynchronizer.offset_ms).Ticks);
            Assert.InRange(watch.ElapsedMilliseconds, 190, 400);
        }

        [Fact]
        public void OdometerAddsOnlyTheDistanceDriven()
        {
            Sim.Pose(0, 0, 0);
            // Only the test's own pose is posted, shifted 1000 mm in x by biasX; the finally puts
            // both statics back for later tests.
            SimPilot.posting = false;
            DetourInterface.biasX = 1000;
            try
            {
                // A pose after a gap of over 10 s starts the odometer's reference anew.
                Thread.Sleep(10500);
                var before = PilotBase.Odometer;
                // Post returns the pose's tick, so the wait ends when that very pose has been
                // taken in.
                var tick = Sim.Post(0, 0, 0);
                Sim.Until(() => DetourInterface.lastLocation.tick == tick);
                // Despite the 1000 mm shift, the odometer grows by at most 1 mm.
                Assert.InRange(PilotBase.Odometer - before, 0, 1);
            }
            finally
            {
                DetourInterface.biasX = 0;
                SimPilot.posting = true;
            }
        }

        [Fact]
        public void TriggersFireOnceAfterTheirTimeAndRearm()
        {
            var fired = 0;
            var fail = true;
            void Trigger()
            {
                fired++;
                if (fail) throw new Exception("once");
            }
            // Two calls at once only start the 100 ms hold; the call after 150 ms fires it, and
            // Until waits because firing may come after the call returns.
            LessLogic.TriggerOnce(true, 100, Trigger);
            LessLogic.TriggerOnce(true, 100, Trigger);
            Assert.Equal(0, fired);
            Thread.Sleep(150);
            LessLogic.TriggerOnce(true, 100, Trigger);
            Sim.Until(() => fired == 1);
            // The failed run is armed again: held for 100 ms more, it fires again, and then not.
            fail = false;
            Thread.Sleep(50);
            LessLogic.TriggerOnce(true, 100, Trigger);
            Thread.Sleep(150);
            LessLogic.TriggerOnce(true, 100, Trigger);
            Sim.Until(() => fired == 2);
            // Still held after the successful run, the trigger does not fire again: fired stays 2.
            Thread.Sleep(150);
            LessLogic.TriggerOnce(true, 100, Trigger);
            Thread.Sleep(100);
            Assert.Equal(2, fired);

            var switched = 0;
            void Switch() => switched++;
            // Fires on the first true only. A false with the last argument false does not rearm
            // it, but a false with true does, so the next true fires again.
            LessLogic.SwitcherTrigger(true, Switch, false);
            LessLogic.SwitcherTrigger(true, Switch, false);
            LessLogic.SwitcherTrigger(false, Switch, false);
            LessLogic.SwitcherTrigger(true, Switch, false);
            Assert.Equal(1, switched);
            LessLogic.SwitcherTrigger(false, Switch, true);
            LessLogic.SwitcherTrigger(true, Switch, false);
            Assert.Equal(2, switched);

            var value = 1;
            var seen = new List<int>();
            int Read() => value;
            // The callback gets the value before the change, starting from the type's default. 1
            // first gives 0, 1 again gives nothing, and 2 gives 1. For strings, "set" gives null,
            // then null gives "set".
            LessLogic.TriggerIfChanged(Read, seen.Add);
            LessLogic.TriggerIfChanged(Read, seen.Add);
            value = 2;
            LessLogic.TriggerIfChanged(Read, seen.Add);
            Assert.Equal(new[] { 0, 1 }, seen);
            string text = "set";
            var texts = new List<string>();
            string ReadText() => text;
            LessLogic.TriggerIfChanged(ReadText, texts.Add);
            text = null;
            LessLogic.TriggerIfChanged(ReadText, texts.Add);
            Assert.Equal(new string[] { null, "set" }, texts);

            // Fields holding null are not the trigger value.
            Assert.Equal("stop", LessLogic.GenTriggeredString(new Flags { stop = "on" }, "on"));
        }

        /// <summary>
        /// Two string fields for GenTriggeredString; slow stays null.
        /// </summary>
        class Flags
        {
            public string stop, slow;
        }

        [Fact]
        public void OnceAndStaticsKeepOneValueEach()
        {
            var made = 0;
            // Each key builds its value once: the second factory for helper-a is never called, and
            // helper-b's does not count, so made is 1.
            var a = GetOnce<List<int>>.Get("helper-a", () => { made++; return new List<int>(); });
            Assert.Same(a, GetOnce<List<int>>.Get("helper-a", () => { made++; return new List<int>(); }));
            Assert.NotSame(a, GetOnce<List<int>>.Get("helper-b", () => new List<int>()));
            Assert.Equal(1, made);

            // Declare returns a ref, so ++ changes the stored value. Count and Other each keep
            // their own slot from their initializer: 11, then 12, and 101.
            int Count() => ++Statics<int>.Declare(() => 10);
            int Other() => ++Statics<int>.Declare(() => 100);
            Assert.Equal(11, Count());
            Assert.Equal(12, Count());
            Assert.Equal(101, Other());
        }

        [Fact]
        public void FibonacciSamplerFindsEachLatticePointAndThinsClouds()
        {
            // Rounds toward negative infinity: -2.5 gives -3, -2 stays -2.
            Assert.Equal(-2, FibonacciSampler.Floor(-2f));
            Assert.Equal(-3, FibonacciSampler.Floor(-2.5f));
            // Every one of 150 sphere points maps back to its own index.
            for (var i = 0; i < 150; i++)
            {
                var (x, y, z, _, _) = FibonacciSampler.SphericalFibbonaci(i, 150);
                Assert.Equal(i, FibonacciSampler.InverseSphericalFibbonaci(new Vector3(x, y, z)).Item1);
            }

            var sampler = new FibonacciSampler { resolution = 2000, resBlock = 200, stdThres = 10, minZNumber = 5 };
            var wall = Enumerable.Range(0, 10).Select(i => new Vector3(3100 + i % 2, 0, 0)).ToArray();
            var spread = Enumerable.Range(0, 10).Select(i => new Vector3(0, 3010 + 15 * i, 0)).ToArray();
            // The ten wall points at x 3100 and 3101 merge into one point at 3100.5 with intensity
            // 7. The ten points spread from y 3010 to 3145 are left out of the result.
            var (points, intensities) = sampler.Compress(new[] { Vector3.Zero }, wall.Concat(spread).ToArray(), Enumerable.Repeat(7f, 20).ToArray());
            Assert.Equal(3100.5f, Assert.Single(points).X, 2);
            Assert.Equal(7f, Assert.Single(intensities));

            // Inserting the same points one by one and dumping gives the same single point.
            foreach (var p in wall.Concat(spread)) sampler.Insert(p, 1);
            Assert.Equal(3100.5f, Assert.Single(sampler.Dump().Item1).X, 2);
        }
    }
}
