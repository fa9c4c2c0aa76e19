/*
 * Hosts the HTTP API of the core on listenHost:port. Start registers static file roots, other
 * services and many handlers, then runs PicoHttpServer.Listener on its own thread. The handlers
 * query and control the pilot, run JS or C# scripts, relay map data from a local service and serve
 * files and parameters. The /exec handler runs scripts through ClumsyLib.DoTaskIfVoid and records
 * the run in lastExec; /exec_result reads it back by token. /getMapParameters sets the image size
 * that /getMapPng later requests.
 */
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Tenray.Topaz;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using FundamentalLib;

namespace ClumsyCore.Interfaces
{
    public class WebAPI
    {
        private static HttpClient hc = new HttpClient();
        /// <summary>
        /// Request id of the most recent /exec run; it is written inside log strings when a script
        /// starts.
        /// </summary>
        public static int lastRID = -1;
        /// <summary>
        /// Read only when the listener thread starts, so changing port or listenHost after Start
        /// has no effect.
        /// </summary>
        public static int port = 8008;
        public static string listenHost = "127.0.0.1";
        /// <summary>
        /// Only the latest run is kept, so /exec_result cannot look up earlier tokens.
        /// </summary>
        public static ExecObject lastExec;

        public class ExecObject
        {
            public int token;
            public int requestid;
            /// <summary>
            /// Goes from "pending" to "finished" or "error" in /exec's setStatus.
            /// </summary>
            public string status = "pending";
            public string detail = "/";
            public DateTime time = DateTime.Now;
        }

        public static bool started;

        [MethodMember(desc = "测试脚本", name = "AGV脚本调试")]
        public static void DummyTest()
        {
            // The input is read and discarded.
            UI.GetInput("输入脚本内容");
        }

        public static void Start()
        {
            // The started flag makes repeated calls register nothing twice.
            if (started)
                return;
            started = true;
            PicoHttpServer.AddServingResources("/","res/htdocs");
            PicoHttpServer.AddServingFiles("/", "htdocs");
            
            UniversalCallApi.Register();
            TelvodorTrackService.Register();
            UI.StartRemoteUI();
            PicoHttpServer.AddGetHandler("/exec_result", new { token = -1 }, (Query) =>
            {
                var token = Query.token;
                // Any token other than the latest run's, including the default -1 when none is
                // given, gets "invalid token".
                if(lastExec != null && lastExec.token == token)
                    return JsonConvert.SerializeObject(lastExec);
                else
                    return JsonConvert.SerializeObject(new { error = "invalid token" });
            });
            PicoHttpServer.AddGetHandler("/stop", () =>
            {
                Console.WriteLine("Wait current tasks and then stop");
                // Returns only after the current drive tasks are done, then the restart action
                // runs if one is set; /reset skips the wait.
                DriveTask.WaitCurrentAllTasks();
                ClumsyLib.RestartAction?.Invoke();
                return JsonConvert.SerializeObject(new { ok = true });
            });
            PicoHttpServer.AddGetHandler("/reset", () =>
            {
                ClumsyLib.RestartAction?.Invoke();
                return JsonConvert.SerializeObject(new { ok = true });
            });
            PicoHttpServer.AddGetHandler("/traffic", new { error = "", latestLock = -1, holdingLocks = "" }, Q =>
            {
                // Q is typed by the anonymous object, so error, latestLock and holdingLocks arrive
                // as string, int and string.
                PilotBase.lockError = Q.error;
                PilotBase.latestLock = Q.latestLock;
                // An empty list gives no locks; any item that is not an integer aborts the request
                // with an exception naming it, e.g. "3,x".
                int[] ls = (Q.holdingLocks.Length == 0) ? new int[0] : Q.holdingLocks.Split(',').Select(p =>
                  {
                      int result;
                      if (!int.TryParse(p, out result))
                          throw new Exception("processing (" + p + ") holding locks error, Q.hl=" + Q.holdingLocks + ".");
                      return result;
                  }).ToArray();
                lock (PilotBase.leaves)
                {
                    // Keeps only the leaves still held; leaves [3,5,7] with holdingLocks "5,7,9"
                    // become [5,7].
                    PilotBase.leaves = PilotBase.leaves.Where(p => ls.Contains(p)).ToArray();
                    return JsonConvert.SerializeObject(new { curr = PilotBase.aquiringLock, leaves = PilotBase.leaves });
                }
            });

            // Runs the posted text at once on this request as a Topaz script, outside the exec
            // queue, with the AGV types, pilot, ui and log exposed; only the exception message is
            // returned on failure.
            PicoHttpServer.AddPostTextHandler("/btw", new { }, (query, code) =>
            {
                Console.WriteLine("> BTW Script:" + code);
                try
                {
                    var engine = new TopazEngine();
                    foreach (var st in ClumsyLib.agvTypes)
                    {
                        engine.AddType(st, st.Name);
                    }
                    engine.SetValue("pilot", ClumsyLib.pilot);
                    engine.AddType(typeof(UI), "ui");
                    engine.SetValue("log", new Action<object>(Console.WriteLine));
                    engine.ExecuteScript(code);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("* BTW fault:" + ExceptionFormatter.FormatEx(ex));
                    return JsonConvert.SerializeObject(new { error = ex.Message });
                }
                return JsonConvert.SerializeObject(new { ok = true });
            });

            PicoHttpServer.AddPostTextHandler("/exec", new { requestname = "", nowait = false, requestid = 0, behaviour = "", UserHostAddress = "", nolock = false, sharedqueue = false, waitdrivetask = false, port = 0, script_type = "js" }, (Q, code) =>
            {
                if (ClumsyLib.agvTypes == null)
                    return JsonConvert.SerializeObject(new { error = "simple agv interface not implemented" });
                // Makes the request name usable in a file name: "/", "*", "\", ":" and "?" become
                // "_" and quote, "<", ">" and "|" are dropped, so "a/b:c" gives "a_b_c"; a null
                // name leaves desc null.
                var desc = Q.requestname?.Replace("/", "_").Replace("*", "_").Replace("\\", "_").Replace(":", "_").Replace("?", "_").Replace("\"", "").Replace("<", "").Replace(">", "").Replace("|", "");
                var fn = $"execode-{DateTime.Now.ToString("yyyyMMdd_hhmmss")}-{Q.requestid}-{desc}.js";

                bool nowait = Q.nowait;
                bool sharedqueue = Q.sharedqueue;
                bool waitdrivetask = Q.waitdrivetask;
                // Named presets override the three flags: "normal" waits for drive tasks with a
                // private queue, "fire-and-forget" uses the shared queue and skips that wait; any
                // other value keeps the flags as sent.
                if (!string.IsNullOrEmpty(Q.behaviour))
                {
                    if (Q.behaviour == "normal")
                    {
                        nowait = false;
                        waitdrivetask = true;
                        sharedqueue = false;
                    }
                    else if (Q.behaviour == "fire-and-forget")
                    {
                        nowait = false;
                        waitdrivetask = false;
                        sharedqueue = true;
                    }
                }
                // A port of 0 falls back to 8222.
                var port = Q.port == 0 ? 8222 : Q.port;
                string stype = "js";
                if (!string.IsNullOrEmpty(Q.script_type))
                    stype = Q.script_type;
                // Item1 of the result says whether the task was accepted; when false the reply
                // reports "occupied" and no script runs.
                var r = ClumsyLib.DoTaskIfVoid(execobj =>
                {
                    lastExec = execobj;
                    lastExec.requestid = Q.requestid;
                    
                    // Clears SimpleAgvInterface state before each run, then saves the code as a
                    // debug file.
                    SimpleAgvInterface.ClearAll();

                    DLog.Log($"exec code from:{Q.UserHostAddress}, token:{execobj.token}, sharedqueue?{sharedqueue}, nowait?{nowait}");
                    ClumsyCore.DTools.D.SaveDebugFile("exec", "execode", stype, code);

                    // Optional drive-task wait happens on the script's own thread; the status
                    // update itself is deferred to a task.
                    void setStatus(bool waitDriveTasks, string status, string detail = "/")
                    {
                        if (waitDriveTasks)
                        {
                            DLog.Log($"Script {execobj.token}(rid={lastRID}) requires to wait for DriveTasks, now wait...");
                            DriveTask.WaitAll(null);
                            DLog.Log("All DriveTasks completed...");
                        }
                        Task.Run(async () =>
                        {
                            // The status is published only once ClumsyLib.occupied is false,
                            // checking every 100 ms.
                            while (ClumsyLib.occupied)
                                await Task.Delay(100);

                            DLog.Log($"Mark execution {execobj.token} as {status}");
                            execobj.status = status;
                            execobj.detail = detail;
                            PilotBase.runningScript = $"{execobj.token}(rid={Q.requestid}):{execobj.status}";
                        });
                    }
                    
                    try
                    {
                        // The assignment inside the string also updates lastRID to this request's
                        // id.
                        PilotBase.runningScript = $"{execobj.token}(rid={lastRID = Q.requestid})";
                        // Set before the script runs, so calls made by the script see this
                        // request's host, port, token, lock and queue settings.
                        SimpleAgvInterface.tmpMeta = new SimpleAgvInterface.ScriptMetaData
						{
							host = Q.UserHostAddress,
                            port = port,
							nolock = Q.nolock,
							token = execobj.token,
							requestInfo = fn,
							shared = sharedqueue
						};
                        
                        // A script_type other than "js" or "cs" runs no code but still goes
                        // through the queue wait and is marked finished.
                        if (stype == "js")
                        {

                            var engine = new TopazEngine();
                            foreach (var st in ClumsyLib.agvTypes)
                            {
                                engine.AddType(st, st.Name);
                            }
                            engine.SetValue("pilot", ClumsyLib.pilot);
                            engine.AddType(typeof(UI), "ui");
                            engine.SetValue("log", new Action<object>(Console.WriteLine));
                            engine.ExecuteScript(code);

                        }
                        else if (stype == "cs")
                        {
                            // Compiled against ClumsyLib.scriptAsm and scriptNS, with unsafe code
                            // and debug info allowed; Wait blocks until evaluation ends and
                            // rethrows failures into the catch below.
                            CSharpScript.EvaluateAsync(code, ScriptOptions.Default.WithReferences(ClumsyLib.scriptAsm).WithAllowUnsafe(true).WithImports(ClumsyLib.scriptNS).WithEmitDebugInformation(true)).Wait();
                        }
                        // Unless nowait is set, the run waits for the existing SimpleAgvInterface
                        // queues before its status is set.
                        if (!nowait)
                        {
                            DLog.Log($"Script execution {execobj.token}(rid={lastRID}) completed, wait for Task and Queue");
                            
                            SimpleAgvInterface.WaitExistingQueues();
                            DLog.Log($"Queue of  {execobj.token}(rid={lastRID}) completed");
                        }
                        else
                        {
                            DLog.Log($"Script execution {execobj.token}(rid={lastRID}) completed, immediately allow next script");
                        }
                        setStatus(waitdrivetask, "finished");
                    }
                    catch(Exception ex)
                    {
                        var ss = ExceptionFormatter.FormatEx(ex);
                        DLog.Log($"WebAPI {execobj.token}(rid={lastRID}), fn={fn} exec run failed, msg: \r\n{ss}");
                        // Errors take the same wait path, so a failed run is reported only after
                        // the drive-task wait when that flag is on.
                        setStatus(waitdrivetask, "error", ss);
                    }
                }, fn);
                if (!r.Item1)
                    return JsonConvert.SerializeObject(new { error = "occupied", holding = ClumsyLib.occupiedId, lastRID = lastExec?.requestid });
                else
                    return JsonConvert.SerializeObject(new { token = r.Item2.token, requestid = Q.requestid });
            });

            PicoHttpServer.AddGetHandler("/getStat", () =>
            {
                var json = new JObject();
                if (ClumsyLib.pilot == null) return "{}";
                // Collects public instance and declared static fields plus inherited public
                // statics, and reports only those marked FieldMember with upload true and a
                // non-null value, as strings.
                var fs1 = ClumsyLib.pilot.GetType().GetFields();
                var fs2 = ClumsyLib.pilot.GetType().GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                foreach(var f in fs1.Concat(fs2))
                {
                    if (!Attribute.IsDefined(f, typeof(FieldMember)) || ((FieldMember)f.GetCustomAttribute(typeof(FieldMember))).upload == false)
                        continue;
                    var v = f.GetValue(ClumsyLib.pilot);
                    if (v != null)
                        json.Add(f.Name, v.ToString());
                }
                return json.ToString();
            });
            PicoHttpServer.AddGetHandler("/getSteeringState", () =>
            {
                // Uses the first SteeringWriterClass among the drive writers; without one the
                // reply is an error object.
                var dw = PilotBase.driveWriters.OfType<SteeringWriterClass>().FirstOrDefault();
                if (dw == null)
                    return JsonConvert.SerializeObject(new { error = "No steering driver loaded" });
                var stat = dw.GetSteeringStat();
                var loc = DetourInterface.getCartLocation();
                // Mixes config values, the last commanded speed and steering from SteeringDriver's
                // static fields, and feedback from both the writer and G.swDriver.
                return JsonConvert.SerializeObject(new
                {
                    used_steer_param_wo = Configuration.conf.wheel_offset,
                    used_steer_param_sl = Configuration.conf.steeringWheelbase,
                    used_steer_param_sr = Configuration.conf.steeringFeedbackReversed,

                    last_command_st = Drivers.SteeringDriver.thisSteering,
                    last_command_sp = Drivers.SteeringDriver.thisSpeed,
                    last_feedback_st = stat.angle,
                    last_feedback_sp = G.swDriver.GetStat().velocity,

                    last_bezier_trace = DrivePlans.SteeringBezierFollowing.LatestTelemetry,
                    last_speed = stat.velocity,
                    debug_roll = ClumsyLib.pilot?.GetType().GetField("Theta")?.GetValue(ClumsyLib.pilot),
                    curr_loc = loc,
                    
                });
            });
            // Image size in pixels requested by /getMapPng; it stays 1536 square until
            // /getMapParameters sees a map and resizes it.
            int ww = 1536, hh = 1536;
            PicoHttpServer.AddGetHandler("/getMapParameters", () =>
            {
                var t = hc.GetStringAsync($"http://127.0.0.1:4321/getMapParameters");
                t.Wait();
                var s = t.Result;
                var q = JsonConvert.DeserializeAnonymousType(s, new { left = 0f, right = 0f, up = 0f, down = 0f, pt = 0 });
                // Only when pt is above 10, the longer side is set to 1024 and the other scaled to
                // keep the aspect; w = 40, h = 20 gives 1024 by 512.
                if(q.pt > 10)
                {
                    var up = q.up;
                    var down = q.down;
                    var left = q.left;
                    var w = q.right - left;
                    var h = up - down;
                    ww = 1024;
                    hh = 1024;
                    if(w > h)
                    {
                        hh = (int)(h / w * hh);
                    }
                    else
                    {
                        ww = (int)(w / h * ww);
                    }
                }
                // The upstream JSON is returned unchanged.
                return s;
            });
            PicoHttpServer.AddGetHandler("/getMapPng", () =>
            {
                // Uses the size from the last /getMapParameters call, so that call should come
                // first for a matching image.
                var t = hc.GetByteArrayAsync($"http://127.0.0.1:4321/getMapPng?width={ww}&height={hh}");
                t.Wait();
                
                var s = t.Result;
                return new PicoHttpServer.BytesWithContentType { bytes = s, contentType = "image/png" };
            });

            PicoHttpServer.AddGetHandler("/getVersion", () =>
            {
                 return $"V{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}/Core-{G.CompileInfo}";
            });

            PicoHttpServer.AddGetHandler("/drawworkspace", new { w = 0, h = 0 }, Q =>
            {
                var data = DTools.WorkspaceRenderer.RenderJpg(Q.w, Q.h);
                return new PicoHttpServer.BytesWithContentType { bytes = data, contentType = "image/jpeg" };
            });
            PicoHttpServer.AddGetHandler("/cartTrace", new { on = -1 }, Q =>
            {
                // A negative value, the default, only reads the state; 0 turns the trail off and
                // clears it, any positive value turns it on.
                if (Q.on >= 0)
                    DTools.CartTrail.Enabled = Q.on > 0;
                return DTools.CartTrail.Enabled ? "on" : "off";
            });
            
            PicoHttpServer.AddGetHandler("/getDllInfo", () =>
            {
                using(var md5H = System.Security.Cryptography.MD5.Create())
                {
                    // Reports the base64 MD5 of the script DLL file as read now.
                    var hash = md5H.ComputeHash(File.ReadAllBytes(ClumsyLib.dllScriptName));
                    return JsonConvert.SerializeObject(new { filename = ClumsyLib.dllScriptName, hash = Convert.ToBase64String(hash) });
                }
            });
            PicoHttpServer.AddGetHandler("/downloadRes", new {fn=""}, Q =>
            {
                var baseDir = Path.GetFullPath(Directory.GetCurrentDirectory());
                var basePrefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
                // The name is resolved against the working directory; the check uses the directory
                // with a trailing separator, so a sibling such as "/app2" does not match "/app".
                var fullPath = Path.GetFullPath(Path.Combine(baseDir, Q.fn ?? ""));
                if (!fullPath.StartsWith(basePrefix, StringComparison.Ordinal))
                    throw new UnauthorizedAccessException("path outside of working directory: " + Q.fn);
                return File.ReadAllBytes(fullPath);
            });

            PicoHttpServer.AddGetHandler("/getParamValue", new { name="" }, (query)=>
            {
                var dllpilottype = ClumsyLib.pilot.GetType();
                // Reads the public static "conf" field from the pilot type, inherited fields
                // included.
                var pconf = dllpilottype.GetField("conf", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).GetValue(ClumsyLib.pilot);
                // Configuration.conf fields are searched before the pilot's conf, so a name
                // present in both returns the former; only FieldMember-marked fields match.
                foreach(var (f, o) in Configuration.conf.GetType().GetFields().Select(p => (p, (object)Configuration.conf)).Concat(
                    pconf.GetType().GetFields().Select(p => (p, pconf))))
                {
                    if (!Attribute.IsDefined(f, typeof(FieldMember)))
                        continue;
                    else
                    {
                        if(f.Name == query.name)
                            return f.GetValue(o)?.ToString();
                    }
                }
                return "not found";
            });

            // The listener is started after all handlers are registered; this thread is not a
            // background thread, so it keeps the process alive.
            var t1 = new Thread(new ThreadStart(() =>
            {
                PicoHttpServer.Listener($"http://{listenHost}:{port}/");
            }))
            { Name = "PICOHttp" };
            t1.Start();
        }
    }
}
