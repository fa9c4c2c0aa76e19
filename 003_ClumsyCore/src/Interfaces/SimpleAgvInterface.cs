/*
 * Lets a script coordinate an AGV with a scheduler and run its work in order. Sites are locked and
 * released through HTTP calls to host:port, through the static external callbacks, or through
 * flags shared with PilotBase. Queue appends one step per pipeline. Each step waits for the
 * previous step in its own pipeline and for the latest step of the pipeline to its left, so a row
 * of actions forms a staggered barrier. Leave work is chained onto one static task shared by all
 * instances. Wait blocks on every pipeline tail and then on that leave chain, and each Queue call
 * registers the instance so WaitExistingQueues can drain all scripts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using FundamentalLib;
using Newtonsoft.Json;

namespace ClumsyCore.Interfaces
{
    public abstract class SimpleAgvInterface
    {
        /// <summary>
        /// The field initializers below copy from this static instance, so a new interface starts
        /// with whatever host, port, token and lock settings were stored in it before construction;
        /// Metadata refers to the same object.
        /// </summary>
        internal static ScriptMetaData tmpMeta = new ScriptMetaData();

        public String host = tmpMeta.host;
        public int port = tmpMeta.port;
        public bool nolock = tmpMeta.nolock;
        public bool useSimpleCallTraffic;
        public int token = tmpMeta.token;
        public int id = -1;
        public ScriptMetaData Metadata = tmpMeta;

        /// <summary>
        /// Count of consecutive network failures, shared by all instances; getHC rebuilds the
        /// client once it exceeds 3, and any successful call resets it to 0.
        /// </summary>
        private static int failTimes = 0;
        private static int timeout = 10;
        
        
        /// <summary>
        /// One HttpClient shared by all instances, created lazily with proxy use disabled.
        /// </summary>
        private static HttpClient _hc;

        public class ScriptMetaData
        {
            public string host;
            public int port;
            public bool nolock;
            public int token;
            public string requestInfo;
            public bool shared;
        }
        
        /// <summary>
        /// Shape of the scheduler's JSON reply to trylock and leave: a success flag or an error
        /// message.
        /// </summary>
        private class SchedResult
        {
            public bool success;
            public string? error;
        }

        public void PrintInterface()
        {
            Console.WriteLine($"{id}@{host}:{port}.");
        }
        
        /// <summary>
        /// Returns the shared client and creates it on first use. After four or more failures in a
        /// row (failTimes &gt; 3), it drops the old client, resets the counter and builds a fresh
        /// one.
        /// </summary>
        public static HttpClient getHC()
        {
            if (failTimes <= 3)
            {
                return _hc ?? (_hc = new HttpClient(new HttpClientHandler() { UseProxy = false }){Timeout = TimeSpan.FromSeconds(timeout)});
            }
            
            DLog.Log($"refresh api: network failed for {failTimes} times");
            _hc = null;
            failTimes = 0;
            return _hc ?? (_hc = new HttpClient(new HttpClientHandler() { UseProxy = false }){Timeout = TimeSpan.FromSeconds(timeout)});
        }

        /// <summary>
        /// Queues two steps. Pipeline 0 polls TryLock on dstid once a second until it succeeds,
        /// then pipeline 1 leaves srcid. Because the second step waits for the step just queued on
        /// pipeline 0, the leave runs only after the lock is held.
        /// </summary>
        public void Nop(int srcid, int dstid, int trackid)
        {
            Queue(new Func<Task>(async () =>
                {
                    // Lock the dst while leaving src.
                    while (!TryLock(dstid))
                    {
                        await Task.Delay(1000);
                    }
                    
                    Console.WriteLine($"* nop locked {dstid}");
                    return;
                }),
                new Func<Task>(async () =>
                {
                    Console.WriteLine($"* nop leaving {srcid}");
                    Leave(srcid);
                    return;
                }));
            
        }
        
        /// <summary>
        /// Command vision to recalculate position and target
        /// </summary>
        public void CalibPosition()
        {
            DetourInterface.CalibPosition();
        }
        
        /// <summary>
        /// Makes one attempt to lock a site: returns true when held, false when the caller should
        /// try again, and throws on rejection. Simple call traffic polls PilotBase; siteID -1 or
        /// nolock uses lockActions if set; otherwise the HTTP trylock route is called.
        /// </summary>
        public bool TryLock(int siteID)
        {
            if (useSimpleCallTraffic)
            {
                // In simple call traffic the grant arrives through PilotBase.latestLock. This
                // method only posts the wanted site in aquiringLock and checks whether it has been
                // granted, sleeping 300 ms between polls.
                if (PilotBase.latestLock == siteID)
                {
                    // A pending lockError is cleared before it is thrown, so the next attempt does
                    // not see it again.
                    if (PilotBase.lockError != "")
                    {
                        var se = PilotBase.lockError;
                        PilotBase.lockError = "";
                        throw new Exception(se);
                    }
                    
                    PilotBase.aquiringLock = -1;    // "Finish" aquiring.
                    return true;
                }

                PilotBase.aquiringLock = siteID;
                Thread.Sleep(300);
                return false;
            }
                    
            // Site -1 or nolock bypasses the scheduler; with no lockActions the lock is granted at
            // once.
            if (siteID == -1 || nolock)
            {
                if (lockActions != null)
                {
                    PilotBase.aquiringLock = siteID;    // "Start" aquiring
                    DLog.Log($"External lock {siteID}");
                    // Accepted returns immediately without updating PilotBase.latestLock, which is
                    // set below only when no lockActions is given.
                    switch (lockActions(siteID))
                    {
                        case LockReturn.Accepted:
                            DLog.Log($"> locked {siteID}");
                            return true;
                        
                        case LockReturn.Retry:
                            return false;
                        
                        case LockReturn.Bad:
                            throw new Exception($"External lock {siteID} failed");
                    }
                }
                else
                {
                    DLog.Log($"Dummy lock {siteID}");
                    // No lock actions are provided.
                }

                PilotBase.latestLock = siteID;
                return true;
            }

            var str = "";
            PilotBase.aquiringLock = siteID;    // "Start" aquiring
            try
            {
                var uri = $"http://{host}:{port}/trylock";
                Console.WriteLine($"use {uri} to lock {siteID} for carid={id}");
                // Blocking POST of {carid, siteid} as JSON; .Result makes the call synchronous on
                // the calling thread.
                str = getHC().PostAsync(uri, new StringContent(JsonConvert.SerializeObject(new
                {
                    carid = id,
                    siteid = siteID,
                }))).Result.Content.ReadAsStringAsync().Result;
                failTimes = 0;
            }
            catch (Exception e)
            {
                // Network errors count toward failTimes and come back as a retryable false after a
                // 1 s pause, not as exceptions.
                DLog.Log($"script {token} try lock {siteID} api failed, str=\r\n{str}\r\nexception:{ExceptionFormatter.FormatEx(e)}");
                failTimes++;
                Thread.Sleep(1000);
                return false;
            }


            // A reply with error text is a definitive rejection and throws; success false is a
            // refusal, returned as false after 1 s.
            var resp = JsonConvert.DeserializeObject<SchedResult>(str);
            if (resp.error != null)
            {
                DLog.Log($"try lock {siteID} rejected, message={resp.error}");
                throw new Exception($"try lock {siteID} rejected, message={resp.error}");
            }
            
            if (!resp.success)
            {
                Hedingben.ToastText($"* {host} refuse to give {siteID}");
                Thread.Sleep(1000);
                return false;
            }
            
            PilotBase.latestLock = siteID;
            DLog.Log($"locked {siteID}");
            return resp.success;
        }

        /// <summary>
        /// Releases a site. In simple call traffic it only appends the site to PilotBase.leaves.
        /// Otherwise the release is chained onto the static leaveTasks, so leaves from all
        /// instances run one after another in call order. A pending site stays in PilotBase.leaves
        /// until its release succeeds.
        /// </summary>
        public void Leave(int siteID)
        {
            if (useSimpleCallTraffic)
            {
                // The array is replaced rather than mutated; Wait prints this list while leave
                // actions are pending.
                PilotBase.leaves = PilotBase.leaves.Concat(new[] { siteID }).ToArray();
                return;
            }
            
            if (siteID == -1 || nolock)
            {
                if (leaveActions != null)
                {
                    PilotBase.leaves = PilotBase.leaves.Concat(new[] { siteID }).ToArray();

                    DLog.Log($"External leave {siteID}");
                    // ContinueWith runs even if the previous leave faulted, so one failing leave
                    // does not stop later ones. A Bad result faults this link and leaves the site
                    // in PilotBase.leaves.
                    leaveTasks = leaveTasks.ContinueWith(t =>
                    {
                        // Retry loops every 1 s; Accepted breaks out of the switch and then out of
                        // the loop.
                        while (true)
                        {
                            switch (leaveActions(siteID))
                            {
                                case LockReturn.Bad:
                                    DLog.Log($"External leave {siteID} failed, abort");
                                    throw new Exception($"External leave {siteID} failed");

                                case LockReturn.Accepted:
                                    break;

                                case LockReturn.Retry:
                                    DLog.Log($"External leave {siteID} declined... retry after 1s");
                                    Thread.Sleep(1000);
                                    continue;
                            }

                            break;
                        }

                        PilotBase.leaves = PilotBase.leaves.Where(p => p != siteID).ToArray();
                    });
                }
                else
                {
                    DLog.Log($"Dummy leave {siteID}");

                    // No lock actions are provided.
                }

                return;
            }

            // The HTTP release runs on the shared leave chain, after every earlier leave from any
            // instance has finished.
            leaveTasks = leaveTasks.ContinueWith(t =>
            {
                DLog.Log($"- cart leaving {siteID}");
                PilotBase.leaves = PilotBase.leaves.Concat(new[] { siteID }).ToArray();

                string str;
                // Network or parse errors retry forever at 1 s intervals; only a reply that
                // deserializes leaves the loop.
                while (true)
                {
                    str = "";
                    try
                    {
                        var uri = $"http://{host}:{port}/leave?carid={id}&siteid={siteID}";
                        str = getHC().GetStringAsync(uri).Result;
                        failTimes = 0;

                        var resp = JsonConvert.DeserializeObject<SchedResult>(str);
                        break;	// All OK, return
                    }
                    catch (Exception e)
                    {
                        failTimes++;
                        DLog.Log($"* leave {siteID} api failed, exception:{ExceptionFormatter.FormatEx(e)}\r\n * restarting leave action....");
                        Thread.Sleep(1000);
                    }
                    
                }

                // Success removes the site from leaves; error text or any other reply faults this
                // link, which Wait sees when it is the chain's tail.
                var respFinal = JsonConvert.DeserializeObject<SchedResult>(str);
                    
                if (respFinal.success)
                {
                    DLog.Log($"- cart left {siteID}");
                    PilotBase.leaves = PilotBase.leaves.Where(p => p != siteID).ToArray();
                    return;
                    
                }

                if (respFinal.error != null)
                {
                    DLog.Log($"- car leave {siteID} rejected:{respFinal.error}");
                    throw new Exception("Leave failed:" + respFinal.error);
                }

                DLog.Log($"- car leave {siteID} unexpected:{str}");
                throw new Exception("Leave failed, unexpected result:" + str);
            });
        }

        /// <summary>
        /// Optional static callbacks for the local lock mode (siteID -1 or nolock), shared by all
        /// instances; when they are null, locks and leaves are granted without action.
        /// </summary>
        public static Func<int, LockReturn> lockActions = null;
        public static Func<int, LockReturn> leaveActions = null;

        /// <summary>
        /// Wraps synchronous actions as already-completed tasks and queues them through the
        /// Func&lt;Task&gt; overload; a null action becomes a no-op step.
        /// </summary>
        public void Queue(params Action[] actions)
        {
            MaintainPipe(actions.Length);
            Queue(actions.Select(a =>
            {
                return new Func<Task>(() =>
                {
                    a?.Invoke();
                    return Task.CompletedTask;
                });
            }).ToArray());
        }

        /// <summary>
        /// Result of an external lock or leave callback: Accepted grants, Retry asks to poll again,
        /// Bad aborts with an exception.
        /// </summary>
        public enum LockReturn
        {
            Accepted,
            Retry,
            Bad,
        }

        /// <summary>
        /// Tail of the single chain of leave operations across all instances; each Leave replaces
        /// it with a new continuation.
        /// </summary>
        private static Task leaveTasks = Task.CompletedTask;

        /// <summary>
        /// With Metadata.shared, all shared instances append to the same static pipelines. A
        /// barrier is appended to each existing pipeline; since ContinueWith completes even after a
        /// faulted tail, new steps do not inherit earlier failures.
        /// </summary>
        public SimpleAgvInterface()
        {
            if (Metadata.shared)
            {
                Console.WriteLine($"SAI {token} use shared queue, ignore previous queue exceptions.");
                taskLs = staticTaskLs;
                queueInfo = staticQueueInfo;
                
                // Add a barrier for the new queue
                for (int i = 0; i < taskLs.Count; i++)
                {
                    taskLs[i].Add(taskLs[i].Last().ContinueWith(_ =>
                    {
                        Console.WriteLine($"SAI barrier on {i}-th pipeline");
                    }));
                }

                return;
            }

            taskLs = new();
            queueInfo = new ();
        }

        /// <summary>
        /// Diagnostics for one pipeline: the queuing caller's stack, a state label qid.pipe:stage,
        /// the thread that invoked the action, and its task.
        /// </summary>
        private class SaiInfo
        {
            public string stk = "/";
            public string info;
            public int invokerMtid;
            public Task task;
        }
        private static List<List<Task>> staticTaskLs = new();
        private static List<SaiInfo> staticQueueInfo = new();
        /// <summary>
        /// One task list per pipeline; each starts with a completed task and only grows, so Last()
        /// is always the tail.
        /// </summary>
        private List<List<Task>> taskLs;
        private List<SaiInfo> queueInfo;

        /// <summary>
        /// Grows the pipeline count to at least n and never shrinks it; each new pipeline starts
        /// with a completed task.
        /// </summary>
        private void MaintainPipe(int n)
        {
            for (int i = taskLs.Count; i < n; i++)
            {
                taskLs.Add(new List<Task>() { Task.CompletedTask });
                queueInfo.Add(new SaiInfo { info = "/" });
            }
        }

        /// <summary>
        /// True when every pipeline's tail has finished, whether it faulted or not.
        /// </summary>
        public bool IsEnd => taskLs.All((p) => p.Last().IsCompleted);

        /// <summary>
        /// Blocks until each pipeline tail and then the leave chain complete, logging queue states
        /// every 10 s. It throws if invoker is on the stack, since a queued action waiting for the
        /// tail would wait for itself.
        /// </summary>
        public void Wait(int pipe = -1)
        {
            if ((new System.Diagnostics.StackTrace().GetFrames() ?? Array.Empty<System.Diagnostics.StackFrame>()).Any(p =>
                    p.GetMethod().DeclaringType == typeof(SimpleAgvInterface) &&
                    p.GetMethod().Name == "invoker"))
            {
                throw new Exception("Must not wait inside queue!");
            }
            for (int j = 0; j < taskLs.Count; j++)
            {
                try
                {
                    while (!taskLs[j].Last().Wait(10000))
                    {
                        var trace = new System.Diagnostics.StackTrace(1, true);
                        Console.WriteLine("> Waiting for Queue, stat=" + string.Join(",", queueInfo.Select(p => p.info).ToArray()) + ". Waiter=\r\n" + trace.GetTopStack());
                        // The stages invoke and wait mean an action is running; their queuing
                        // stacks help locate what is blocking.
                        var conflict = queueInfo.Where(p => p.info.Contains("invoke") || p.info.Contains("wait"))
                            .ToArray();
                        if (conflict.Length != 0)
                        {
                            Console.WriteLine(string.Join("\r\n", conflict.Select(p => $"> Queue {p.info}: invoker=" + p.stk).ToArray()));
                        }
                    }

                    while (!leaveTasks.Wait(10000))
                    {
                        var trace = new System.Diagnostics.StackTrace(1, true);
                        Console.WriteLine("> Still waiting for Leave action, pending=["+string.Join(",", PilotBase.leaves)+"] Waiter=\r\n" + trace.BetterStackTrace());
                    }

                    Console.WriteLine("Wait done");
                }
                catch
                {
                    // A faulted tail throws here; configuration decides whether it is rethrown or
                    // logged, and the remaining pipelines are still waited.
                    if (Configuration.conf.guru.throwSAIError) throw;
                    else Console.WriteLine($"> SAI {token} Queue [{j}] error, continue...");
                }
            }
        }

        /// <summary>
        /// Kept as a separate method so its frame is on the stack while an action starts, which
        /// Wait checks for.
        /// </summary>
        private Task invoker(Func<Task> action)
        {
            return action();
        }

        /// <summary>
        /// Appends actions[i] to pipeline i, after that pipeline's previous step and after the tail
        /// pipeline i-1 had at queue time. For example, Queue(a,b) then Queue(c) gives pipeline 0:
        /// a, c and pipeline 1: b. Both b and c wait only for a, so they may run together.
        /// </summary>
        public void Queue(params Func<Task>[] actions)
        {
            if (actions.Length == 0)
            {
                throw new Exception("No task to queue");
            }

            // Registers this instance for WaitExistingQueues, which clears the set each time it
            // drains.
            lock (sais)
            {
                sais.Add(this);
            }
            MaintainPipe(actions.Length);
            // The caller's stack is captured once, so diagnostics show where each step was queued.
            var qstk = new System.Diagnostics.StackTrace(1,true).GetTopStack();
            for (int i = 0; i < actions.Length; i++)
            {
                var action = actions[i];
                var prev = taskLs[i].Last();
                // Position of the new step in its pipeline, used in the state labels.
                int qid = taskLs[i].Count;
                // Copy of i for the closure; the shared loop variable would hold its final value
                // by the time the step runs.
                int ii = i;
                Task cw = null;
                if (i > 0)
                {
                    cw = taskLs[i - 1].Last();
                }

                var qi = queueInfo[i];
                taskLs[i].Add(prev.ContinueWith(t =>
                {
                    qi.stk = qstk;
                    qi.info = $"{qid}.{ii}:left";

                    // Rethrows a fault of the previous step, so one failure faults every later
                    // step in that pipeline unless a shared-mode barrier follows it.
                    t.Wait();

                    qi.info = $"{qid}.{ii}:up";
                    // Wait till the pipeline that block current task is clear.
                    cw?.Wait();

                    // Start invoking an async task, caught its handler to provide traceback.
                    qi.invokerMtid = Thread.CurrentThread.ManagedThreadId;
                    qi.info = $"{qid}.{ii}:invoke";

                    qi.task = invoker(action);
                    qi.info = $"{qid}.{ii}:wait";
                    // Blocks this continuation's thread until the async action finishes, so the
                    // tail completes only when the action itself does.
                    qi.task.Wait();
                    qi.info = $"{qid}.{ii}:fin";
                }));
            }
        }

        /// <summary>
        /// Instances that have queued work since the last drain.
        /// </summary>
        private static HashSet<SimpleAgvInterface> sais = new ();
        /// <summary>
        /// Drains every registered script queue, then waits for all drive tasks.
        /// </summary>
        public static void WaitPrevious()
        {
            WaitExistingQueues();
            DriveTask.WaitAll();
            DLog.Log("Drive tasks and scripts are all finished.");
        }

        /// <summary>
        /// Forgets registered instances without waiting for them.
        /// </summary>
        internal static void ClearAll()
        {
            lock (sais)
            {
                sais.Clear();
            }
        }
        
        /// <summary>
        /// Snapshots and clears the set under the lock, then waits outside it so instances can keep
        /// queueing; an instance that queues during the wait is registered again for the next
        /// drain.
        /// </summary>
        internal static void WaitExistingQueues()
        {
            SimpleAgvInterface[] saisCopy;
            lock (sais)
            {
                saisCopy = sais.ToArray();
                sais.Clear();
            }
            foreach (var sai in saisCopy)
            {
                Console.WriteLine($"Wait script {sai.Metadata.requestInfo}({sai.token})");
                sai.Wait();
                while (!leaveTasks.Wait(10000))
                {
                    Console.WriteLine("> Wait All: still waiting for Leave action... leaving=" + string.Join(",", PilotBase.leaves));
                }

            }

        }
    }
}
