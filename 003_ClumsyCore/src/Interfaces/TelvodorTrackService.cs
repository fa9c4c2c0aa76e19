/*
 * Keeps an in-memory track map of branches made of Detour keyframe poses and serves it over HTTP.
 * Register installs the handlers and starts PollLoop. PollLoop fetches Detour telemetry, refreshes
 * point poses, appends keyframes while mapping, recomputes distances and projects the cart onto
 * the track. Join fetches keyframe images from Detour and scores endpoint pairs with a native
 * registrar. Save, load and import pair the JSON document with a map saved or loaded on Detour.
 * Every static field is shared, so it is touched under Sync, while Detour requests mostly run
 * outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using FundamentalLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace ClumsyCore.Interfaces
{
    /// <summary>
    /// TelvoDor track mapping service for Detour/Clumsy.
    /// </summary>
    public static class TelvodorTrackService
    {
        /// <summary>
        /// Written into the document on load and import, and returned in status and error replies.
        /// </summary>
        public const string Version = "1.1.0-magtrack";
        /// <summary>
        /// Read on every Detour request, with any trailing slash trimmed before the path is
        /// appended.
        /// </summary>
        public static string DetourBaseUrl = "http://127.0.0.1:4321";
        /// <summary>
        /// Validate rejects any document whose schema string is not exactly this value.
        /// </summary>
        private const string Schema = "telvodor-track-map/1";
        /// <summary>
        /// Side length of a keyframe image: GetKeyframeImage requires exactly AlgoSize*AlgoSize
        /// bytes, and Join converts pixels to millimetres as px/AlgoSize*viewField; e.g. 32 px with
        /// viewField 150 gives 32/320*150 = 15 mm.
        /// </summary>
        private const int AlgoSize = 320;

        /// <summary>
        /// Guards document, activeBranchId, projection, lastDetourState, lastError, lastEvent,
        /// mapping and ImageCache; the lock is reentrant, so helpers such as StatusJson can be
        /// called while it is held.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// One client for all Detour traffic; each request blocks its caller and fails after 3
        /// seconds.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(3.0) };
        /// <summary>
        /// Keyed "map:keyframeId"; cleared whenever load or import replaces the document.
        /// </summary>
        private static readonly Dictionary<string, byte[]> ImageCache = new Dictionary<string, byte[]>();
        /// <summary>
        /// Last telemetry without an error field; null until the first successful poll, and read by
        /// the map preview and SwitchCamera.
        /// </summary>
        private static JObject lastDetourState;
        /// <summary>
        /// Static initializers run in textual order and activeBranchId below has no initializer, so
        /// the branch id NewDocument assigns here is kept.
        /// </summary>
        private static TrackDocument document = NewDocument("magnetic-track", "ground", "ground.telvodor");
        private static string activeBranchId;
        /// <summary>
        /// Starts invalid; PollLoop replaces it after each successful poll.
        /// </summary>
        private static TrackProjection projection = new TrackProjection();
        private static string lastError = "waiting for Detour";
        private static string lastEvent = "initialized";
        /// <summary>
        /// Gates Capture in PollLoop and selects the shorter poll interval.
        /// </summary>
        private static bool mapping;
        /// <summary>
        /// Makes Register install handlers and start the poll thread only on its first call.
        /// </summary>
        private static bool started;
        private static Thread pollThread;

        /// <summary>
        /// Pose of one captured keyframe; th is in degrees (Project converts it with PI/180), and
        /// distance is the path length from the branch's first point, reported as mm.
        /// </summary>
        public sealed class TrackPoint { public string id; public int keyframeId; public float x; public float y; public float th; public long tick; public double distance; }
        /// <summary>
        /// A fork records its parent branch, the parent point it started from and that point's
        /// distance, which RecomputeDistances refreshes.
        /// </summary>
        public sealed class TrackBranch { public string id; public string name; public string parentBranchId; public string forkPointId; public double forkDistance; public string createdUtc; public List<TrackPoint> points = new List<TrackPoint>(); }
        /// <summary>
        /// pointA/pointB are the endpoints the caller asked to join, matchedPointA/B the window
        /// points that scored best, with the offset in pixels and in millimetres.
        /// </summary>
        public sealed class TrackJoin { public string id; public string pointA; public string pointB; public string matchedPointA; public string matchedPointB; public int keyframeA; public int keyframeB; public float score; public float dxPx; public float dyPx; public float dth; public float dxMm; public float dyMm; public string backend; public string createdUtc; }
        /// <summary>
        /// Serialized track file; viewField defaults to 150 and is replaced by Detour's map
        /// viewField whenever telemetry reports a positive one.
        /// </summary>
        public sealed class TrackDocument { public string schema = Schema; public string version = Version; public string name = "magnetic-track"; public string detourMapName = "ground"; public string detourMapFile = "ground.telvodor"; public double viewField = 150.0; public string createdUtc = DateTime.UtcNow.ToString("o"); public string updatedUtc = DateTime.UtcNow.ToString("o"); public List<TrackBranch> branches = new List<TrackBranch>(); public List<TrackJoin> joins = new List<TrackJoin>(); }
        /// <summary>
        /// Where the cart lies on the track: laneDistance along its branch, routeDistance with the
        /// fork offsets of all ancestor branches added, bias as signed sideways offset, heading in
        /// degrees.
        /// </summary>
        public sealed class TrackProjection { public bool valid; public string branchId; public string branchName; public string pointId; public int keyframeId = -1; public string source = "none"; public double laneDistance; public double routeDistance; public double branchLength; public double bias; public double heading; public double segmentStart; public double segmentEnd; }

        /// <summary>
        /// One registration result decoded from the native 16-byte output.
        /// </summary>
        private sealed class NativeRegistration { public float x; public float y; public float th; public float score; public string backend; }

        /// <summary>
        /// A single native core is created on the first registration and reused afterwards, with
        /// every call serialized by NativeSync.
        /// </summary>
        private static class TelvodorCpuRegistrar
        {
            [DllImport("regcore_telvodor_cpu", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr Version();
            [DllImport("regcore_telvodor_cpu", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr CreateRegCore();
            [DllImport("regcore_telvodor_cpu", CallingConvention = CallingConvention.Cdecl)] private static extern void InitRegOnly(IntPtr handle);
            [DllImport("regcore_telvodor_cpu", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr LoadRegImage(IntPtr handle, byte[] image, int regIndex);
            [DllImport("regcore_telvodor_cpu", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr Preprocess(IntPtr handle, int regIndex, int algoIndex);
            [DllImport("regcore_telvodor_cpu", CallingConvention = CallingConvention.Cdecl)] private static extern void Set(IntPtr handle, int algoIndex);
            [DllImport("regcore_telvodor_cpu", CallingConvention = CallingConvention.Cdecl)] private static extern void Reg(IntPtr handle, int algoIndex, byte[] output);
            private static readonly object NativeSync = new object();
            private static IntPtr core = IntPtr.Zero;
            private static string backend;

            /// <summary>
            /// Loads the template into slot 0 and the compared image into slot 1, preprocesses
            /// each, selects slot 0 as reference with Set, then Reg writes four floats: x, y, th
            /// and score.
            /// </summary>
            public static NativeRegistration Register(byte[] template, byte[] compared)
            {
                lock (NativeSync)
                {
                    // If CreateRegCore returns null an exception is thrown and core stays zero, so
                    // the next call tries to create it again.
                    if (core == IntPtr.Zero)
                    {
                        core = CreateRegCore();
                        if (core == IntPtr.Zero) throw new InvalidOperationException("regcore_telvodor_cpu CreateRegCore returned null");
                        InitRegOnly(core);
                        // The backend label is the library's version string, or the library name
                        // when that pointer yields null.
                        backend = Marshal.PtrToStringAnsi(Version()) ?? "regcore_telvodor_cpu";
                    }
                    LoadRegImage(core, template, 0);
                    LoadRegImage(core, compared, 1);
                    Preprocess(core, 0, 0);
                    Preprocess(core, 1, 1);
                    Set(core, 0);
                    // Four 4-byte floats, read back at offsets 0, 4, 8 and 12.
                    var output = new byte[16];
                    Reg(core, 1, output);
                    return new NativeRegistration {
                        x = BitConverter.ToSingle(output, 0), y = BitConverter.ToSingle(output, 4),
                        th = BitConverter.ToSingle(output, 8), score = BitConverter.ToSingle(output, 12), backend = backend
                    };
                }
            }
        }

        public static string GetVersion() { return Version; }

        /// <summary>
        /// Query defaults come from the anonymous objects, so a missing parameter takes the shown
        /// value; the two status routes share one handler.
        /// </summary>
        public static void Register()
        {
            if (started) return;
            started = true;
            PicoHttpServer.AddGetHandler<string>("/api/telvodor-track", StatusJson);
            PicoHttpServer.AddGetHandler<string>("/api/telvodor-track/status", StatusJson);
            // Any nonzero reset discards the current document and begins a new one.
            PicoHttpServer.AddGetHandler("/api/telvodor-track/start", new { name = "", map = "ground", telvodor = "", reset = 0 }, q => StartMapping(q.name, q.map, q.telvodor, q.reset != 0));
            PicoHttpServer.AddGetHandler<string>("/api/telvodor-track/stop", StopMapping);
            PicoHttpServer.AddGetHandler("/api/telvodor-track/fork", new { name = "" }, q => Fork(q.name));
            PicoHttpServer.AddGetHandler("/api/telvodor-track/select", new { branch = "" }, q => SelectBranch(q.branch));
            // Defaults of 4 for window and 17 for threshold apply when the query omits them.
            PicoHttpServer.AddGetHandler("/api/telvodor-track/join", new { pointA = "", pointB = "", window = 4, threshold = 17.0f }, q => Join(q.pointA, q.pointB, q.window, q.threshold));
            PicoHttpServer.AddGetHandler("/api/telvodor-track/save", new { trackFn = "", telvodorFn = "" }, q => SavePair(q.trackFn, q.telvodorFn));
            PicoHttpServer.AddGetHandler("/api/telvodor-track/load", new { trackFn = "" }, q => LoadPair(q.trackFn));
            // The document arrives as the POST body; loadTelvodor decides whether Detour loads the
            // paired map first.
            PicoHttpServer.AddPostTextHandler("/api/telvodor-track/import", new { loadTelvodor = true }, (q, body) => Import(body, q.loadTelvodor));
            PicoHttpServer.AddGetHandler<PicoHttpServer.BytesWithContentType>("/api/telvodor-track/export", Export);
            PicoHttpServer.AddGetHandler<PicoHttpServer.BytesWithContentType>("/api/telvodor-track/gtexmap.png", TelvodorMapPreview);
            PicoHttpServer.AddGetHandler("/api/telvodor-track/camera", new { odometry = "", camera = "", save = 0 }, q => SwitchCamera(q.odometry, q.camera, q.save != 0));
            // A background thread, so the endless poll loop does not keep the process alive.
            pollThread = new Thread(PollLoop) { Name = "TelvoDorTrackPoll", IsBackground = true };
            pollThread.Start();
        }

        /// <summary>
        /// Blank arguments fall back to the default names. It also makes the new main branch
        /// active, so callers other than the field initializer must hold Sync.
        /// </summary>
        private static TrackDocument NewDocument(string name, string map, string telvodor)
        {
            var doc = new TrackDocument {
                name = string.IsNullOrWhiteSpace(name) ? "magnetic-track" : name,
                detourMapName = string.IsNullOrWhiteSpace(map) ? "ground" : map,
                detourMapFile = string.IsNullOrWhiteSpace(telvodor) ? "ground.telvodor" : telvodor
            };
            var branch = new TrackBranch { id = NewId("b"), name = "Main track", createdUtc = DateTime.UtcNow.ToString("o") };
            doc.branches.Add(branch);
            activeBranchId = branch.id;
            return doc;
        }
        /// <summary>
        /// Prefix, hyphen and the first ten hex digits of a new GUID, e.g. "p-" followed by ten
        /// digits.
        /// </summary>
        private static string NewId(string prefix) { return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 10); }
        private static string Json(object value) { return JsonConvert.SerializeObject(value, Formatting.Indented); }

        /// <summary>
        /// Serializes the whole shared state, including the document and the last raw telemetry, in
        /// one snapshot taken under the lock.
        /// </summary>
        private static string StatusJson() { lock (Sync) return Json(new { schema="clumsy-telvodor-track-status/1", version=Version, mapping, activeBranchId, lastEvent, lastError, projection, detourState=lastDetourState, document }); }

        /// <summary>
        /// The document is changed first, then Detour is asked to enter update mode; mapping is set
        /// only if Detour accepts, and a refused switch leaves the document edits in place.
        /// </summary>
        private static string StartMapping(string name, string map, string telvodor, bool reset)
        {
            try {
                lock (Sync) { if (reset) document = NewDocument(name, map, telvodor); else { if (!string.IsNullOrWhiteSpace(name)) document.name=name; if (!string.IsNullOrWhiteSpace(map)) document.detourMapName=map; if (!string.IsNullOrWhiteSpace(telvodor)) document.detourMapFile=telvodor; EnsureActiveBranch(); } document.updatedUtc = DateTime.UtcNow.ToString("o"); }
                // The map name is read after the lock is released, so it reflects whatever the
                // document holds at that moment.
                if (!DetourSucceeded(DetourGet("/switchSLAMMode?name=" + E(document.detourMapName) + "&update=true"), out var slamError)) { return Fail("Detour refused mapping mode: " + slamError); }
                lock (Sync) { mapping = true; lastError = null; lastEvent = "mapping started"; }
                return StatusJson();
            } catch (Exception ex) { return Fail("start mapping failed: " + ex.Message); }
        }

        /// <summary>
        /// mapping is cleared before Detour is contacted, so capture stops even when the mode
        /// switch fails.
        /// </summary>
        private static string StopMapping()
        {
            lock (Sync) { mapping = false; lastEvent = "mapping stopped"; }
            try {
                if (!DetourSucceeded(DetourGet("/switchSLAMMode?name=" + E(document.detourMapName) + "&update=false"), out var slamError)) { return Fail("track stopped, but Detour production mode failed: " + slamError); }
                lock (Sync) lastError = null;
                return StatusJson();
            } catch (Exception ex) { return Fail("track stopped, but Detour production mode failed: " + ex.Message); }
        }

        /// <summary>
        /// Forks from the projected point when the projection lies on the active branch, otherwise
        /// from its last point. The new branch starts with a copy of that point carrying the same
        /// keyframe, a new id and distance 0, and becomes active.
        /// </summary>
        private static string Fork(string name)
        {
            lock (Sync)
            {
                var parent = EnsureActiveBranch();
                if (parent.points.Count == 0) return Json(new { error = "cannot fork before the active track has a keyframe" });
                var point = parent.points.Last();
                // A projection from another branch, or a point id that no longer exists, leaves
                // the last point as fork point.
                if (projection.valid && projection.branchId == parent.id)
                {
                    var projected = parent.points.FirstOrDefault(p => p.id == projection.pointId);
                    if (projected != null) point = projected;
                }
                // The default name counts branches before the fork is added; with only the main
                // track it is "Fork 1".
                var branch = new TrackBranch { id=NewId("b"), name=string.IsNullOrWhiteSpace(name)?"Fork "+document.branches.Count:name, parentBranchId=parent.id, forkPointId=point.id, forkDistance=point.distance, createdUtc=DateTime.UtcNow.ToString("o") };
                // Sharing the keyframe id lets RefreshPointPoses move the copy with its parent
                // point, and stops Capture from appending the same keyframe straight after the
                // fork.
                branch.points.Add(new TrackPoint { id=NewId("p"), keyframeId=point.keyframeId, x=point.x, y=point.y, th=point.th, tick=point.tick, distance=0 });
                document.branches.Add(branch); activeBranchId=branch.id; document.updatedUtc=DateTime.UtcNow.ToString("o");
                lastEvent = $"forked {parent.name} at {point.distance:0} mm -> {branch.name}"; lastError=null; return StatusJson();
            }
        }

        private static string SelectBranch(string branchId)
        {
            // Exact id match only; mapping and the projection are left as they are.
            lock (Sync) { var b=document.branches.FirstOrDefault(x=>x.id==branchId); if(b==null) return Json(new{error="branch '"+branchId+"' not found"}); activeBranchId=b.id; lastEvent="selected "+b.name; return StatusJson(); }
        }

        /// <summary>
        /// Detour must report a successful map save before the track file is written, so a Detour
        /// failure leaves any existing track file untouched.
        /// </summary>
        private static string SavePair(string trackFilename, string telvodorFilename)
        {
            try {
                TrackDocument doc;
                // Without a track filename one is derived from the document name, e.g. "ground/1"
                // becomes "ground_1.telvodor-track-map.json" on platforms where '/' is invalid in
                // file names.
                lock (Sync) { if(string.IsNullOrWhiteSpace(trackFilename)) trackFilename=SafeFilename(document.name)+".telvodor-track-map.json"; if(!string.IsNullOrWhiteSpace(telvodorFilename)) document.detourMapFile=telvodorFilename; if(string.IsNullOrWhiteSpace(document.detourMapFile)) document.detourMapFile=SafeFilename(document.detourMapName)+".telvodor"; document.updatedUtc=DateTime.UtcNow.ToString("o"); doc=document; }
                // Resolved before Detour is asked to save, so a path outside the working directory
                // throws before anything is saved.
                var path=WorkingPath(trackFilename);
                var save=DetourGet("/saveMap?name="+E(doc.detourMapName)+"&fn="+E(doc.detourMapFile)+"&saveconf=true");
                if(!DetourSucceeded(save,out var saveError)) { return Fail("Detour TelvoDor save failed; track file not written: "+saveError); }
                var dir=Path.GetDirectoryName(path); if(!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Serialized under Sync so the poll thread cannot change the document mid-write;
                // written as UTF-8 without a byte order mark.
                lock (Sync) File.WriteAllText(path, JsonConvert.SerializeObject(document, Formatting.Indented), new UTF8Encoding(false));
                lock (Sync) { lastEvent="saved TelvoDor + track map"; lastError=null; }
                return Json(new { ok=true, version=Version, trackFile=path, telvodorFile=doc.detourMapFile, detour=ParseJson(save) });
            } catch (Exception ex) { return Fail("save failed: "+ex.Message); }
        }

        /// <summary>
        /// The file is parsed and validated, and Detour must load the paired map before anything
        /// shared is replaced. The result of the following mode switch is not checked.
        /// </summary>
        private static string LoadPair(string trackFilename)
        {
            try {
                if(string.IsNullOrWhiteSpace(trackFilename)) return Json(new{error="trackFn is required"});
                var path=WorkingPath(trackFilename); var doc=JsonConvert.DeserializeObject<TrackDocument>(File.ReadAllText(path));
                string err=Validate(doc); if(err!=null) return Json(new{error=err});
                var load=DetourGet("/loadMap?name="+E(doc.detourMapName)+"&fn="+E(doc.detourMapFile));
                if(!DetourSucceeded(load,out var loadError)) { return Fail("track not activated because Detour TelvoDor load failed: "+loadError); }
                DetourGet("/switchSLAMMode?name="+E(doc.detourMapName)+"&update=false");
                // The first branch becomes active, the projection is reset, cached keyframe images
                // are dropped and distances are rebuilt from the stored poses.
                lock (Sync) { document=doc; document.version=Version; activeBranchId=document.branches[0].id; mapping=false; projection=new TrackProjection(); ImageCache.Clear(); RecomputeDistances(); lastEvent="loaded TelvoDor + track map"; lastError=null; }
                return Json(new{ok=true,file=path,detour=ParseJson(load),status=ParseJson(StatusJson())});
            } catch(Exception ex) { return Fail("load failed: "+ex.Message); }
        }

        /// <summary>
        /// Works like LoadPair on the request body, except Detour loading is optional and the
        /// projection is left for the next poll to recompute.
        /// </summary>
        private static string Import(string body, bool loadTelvodor)
        {
            try {
                // A body that is not JSON throws and is reported through Fail; a body that parses
                // to null fails validation.
                TrackDocument doc=JsonConvert.DeserializeObject<TrackDocument>(body); string err=Validate(doc); if(err!=null) return Json(new{error=err});
                JToken load=null;
                if(loadTelvodor) {
                    var response=DetourGet("/loadMap?name="+E(doc.detourMapName)+"&fn="+E(doc.detourMapFile));
                    if(!DetourSucceeded(response,out var error)) return Fail("import rejected because Detour TelvoDor load failed: " + error);
                    load=ParseJson(response);
                }
                lock (Sync) { document=doc; document.version=Version; activeBranchId=document.branches[0].id; mapping=false; ImageCache.Clear(); RecomputeDistances(); lastEvent="track map imported"; lastError=null; }
                return Json(new{ok=true,detour=load,status=ParseJson(StatusJson())});
            } catch(Exception ex){return Fail("import failed: "+ex.Message);}
        }

        private static PicoHttpServer.BytesWithContentType Export()
        { lock(Sync) { return new PicoHttpServer.BytesWithContentType{bytes=new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(document,Formatting.Indented)),contentType="application/json"}; } }

        /// <summary>
        /// Requests a map image from Detour centred on the last cart position at a fixed scale and
        /// size; any failure comes back as a text/plain body holding the exception message.
        /// </summary>
        private static PicoHttpServer.BytesWithContentType TelvodorMapPreview()
        {
            try
            {
                string map;
                double x = 0, y = 0;
                lock (Sync)
                {
                    map = document.detourMapName;
                    // Falls back to 0 when no telemetry has arrived yet or it has no cart.
                    x = (double?)lastDetourState?["cart"]?["x"] ?? 0;
                    y = (double?)lastDetourState?["cart"]?["y"] ?? 0;
                }
                var url = DetourBaseUrl.TrimEnd('/') + "/api/agent/gtexmap.png?name=" + E(map) +
                          "&centerX=" + x.ToString(CultureInfo.InvariantCulture) +
                          "&centerY=" + y.ToString(CultureInfo.InvariantCulture) +
                          "&scale=0.16&width=480&height=300";
                return new PicoHttpServer.BytesWithContentType {
                    bytes = Http.GetByteArrayAsync(url).GetAwaiter().GetResult(),
                    contentType = "image/png"
                };
            }
            catch (Exception ex)
            {
                return new PicoHttpServer.BytesWithContentType { bytes = Encoding.UTF8.GetBytes(ex.Message), contentType = "text/plain" };
            }
        }

        /// <summary>
        /// Sets "&lt;odometry&gt;.camName" on Detour to the camera name; save maps to nosave=0,
        /// otherwise nosave=1.
        /// </summary>
        private static string SwitchCamera(string odometry, string camera, bool save)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(camera)) return Json(new { error = "camera is required" });
                lock (Sync)
                {
                    // Without an explicit odometry the name comes from the last telemetry's
                    // "odometry" field.
                    if (string.IsNullOrWhiteSpace(odometry)) odometry = (string)lastDetourState?["odometry"];
                }
                if (string.IsNullOrWhiteSpace(odometry)) return Json(new { error = "odometry is required until Detour telemetry is available" });

                var response = DetourGet("/set?path=" + E(odometry + ".camName") + "&val=" + E(camera) + "&nosave=" + (save ? "0" : "1"));
                if (!DetourSucceeded(response, out var error)) return Fail("camera switch failed: " + error);
                lock (Sync)
                {
                    lastEvent = "camera switch requested: " + odometry + " -> " + camera;
                    lastError = null;
                }
                return Json(new { ok = true, camera, odometry, detour = ParseJson(response) });
            }
            catch (Exception ex) { return Fail("camera switch failed: " + ex.Message); }
        }

        /// <summary>
        /// Never returns. Each cycle fetches state with 24 local keyframes and then, under one
        /// lock: refreshes existing poses, captures if mapping, recomputes distances and projects.
        /// Distances must be rebuilt after both pose refresh and capture so that Project sees
        /// current values.
        /// </summary>
        private static void PollLoop()
        {
            while (true)
            {
                try
                {
                    string map;
                    lock (Sync) map = document.detourMapName;
                    var text = DetourGet("/api/agent/telvodor/state?name=" + E(map) + "&local=24");
                    var state = JObject.Parse(text);
                    // A Detour error field is turned into an exception so it lands in lastError
                    // and the previous state is kept.
                    if (state["error"] != null) throw new InvalidOperationException((string)state["error"]);
                    lock (Sync)
                    {
                        lastDetourState = state;
                        lastError = null;
                        double? mapField = (double?)state["map"]?["viewField"];
                        // Zero, negative or missing values leave the stored viewField unchanged.
                        if (mapField.HasValue && mapField.Value > 0) document.viewField = mapField.Value;
                        RefreshPointPoses(state);
                        if (mapping) Capture(state);
                        RecomputeDistances();
                        projection = Project(state);
                    }
                }
                catch (Exception ex)
                {
                    lock (Sync) lastError = "Detour telemetry: " + ex.Message;
                }
                // Polls every 100 ms while mapping and every 250 ms otherwise, including after a
                // failed cycle.
                Thread.Sleep(mapping ? 100 : 250);
            }
        }

        /// <summary>
        /// Picks the keyframe to record: usingKeyframe if present, otherwise the first of compared
        /// and registered keyframes. The keyframe must be listed in localKfs. It is appended to the
        /// active branch with distance = previous distance + straight-line step; e.g. previous at
        /// (0,0) with 500 and new at (30,40) gives 550.
        /// </summary>
        private static void Capture(JObject state)
        {
            var local = new HashSet<int>((state["localKfs"] as JArray ?? new JArray())
                .Select(p => (int?)p["id"]).Where(id => id.HasValue).Select(id => id.Value));
            var kf = state["usingKeyframe"];
            if (kf != null && kf.Type != JTokenType.Null)
            {
                // A usingKeyframe that is not local ends the capture; compared and registered
                // keyframes are then not tried.
                if (!local.Contains((int?)kf["id"] ?? int.MinValue)) return;
            }
            else
                kf = new[] { state["comparedKeyframe"], state["registeredKeyframe"] }.FirstOrDefault(p => p != null && p.Type != JTokenType.Null && local.Contains((int?)p["id"] ?? int.MinValue));
            if (kf == null || kf.Type == JTokenType.Null) return;
            int? id = (int?)kf["id"];
            if (!id.HasValue) return;
            var branch = EnsureActiveBranch();
            var last = branch.points.LastOrDefault();
            // Only the immediately preceding point is compared, so a keyframe revisited after
            // others is appended again.
            if (last != null && last.keyframeId == id.Value) return;
            var point = new TrackPoint { id=NewId("p"), keyframeId=id.Value, x=(float?)kf["x"] ?? 0, y=(float?)kf["y"] ?? 0, th=(float?)kf["th"] ?? 0, tick=(long?)kf["tick"] ?? 0 };
            point.distance = last == null ? 0 : last.distance + Dist(last.x,last.y,point.x,point.y);
            branch.points.Add(point);
            document.updatedUtc=DateTime.UtcNow.ToString("o");
            lastEvent=$"captured {branch.name} keyframe {point.keyframeId} at {point.distance:0} mm";
        }


        /// <summary>
        /// Builds a keyframe-id to pose table from the telemetry and copies those poses into every
        /// matching point on every branch; fields missing from a pose keep the point's old value.
        /// </summary>
        private static void RefreshPointPoses(JObject state)
        {
            var poses = new Dictionary<int, JToken>();
            Action<JToken> add = token =>
            {
                if (token == null || token.Type == JTokenType.Null) return;
                var id = (int?)token["id"];
                if (id.HasValue) poses[id.Value] = token;
            };
            add(state["usingKeyframe"]);
            add(state["registeredKeyframe"]);
            add(state["comparedKeyframe"]);
            // Local keyframes are added last, so their pose wins when the same id also appears as
            // using, registered or compared keyframe.
            if (state["localKfs"] is JArray local) foreach (var token in local) add(token);
            foreach (var point in document.branches.SelectMany(b => b.points))
            {
                if (!poses.TryGetValue(point.keyframeId, out var pose)) continue;
                point.x = (float?)pose["x"] ?? point.x;
                point.y = (float?)pose["y"] ?? point.y;
                point.th = (float?)pose["th"] ?? point.th;
                point.tick = (long?)pose["tick"] ?? point.tick;
            }
        }

        /// <summary>
        /// Rebuilds each branch's cumulative distances from 0 at its first point, then copies each
        /// fork point's new distance into its child's forkDistance. All branches are done first so
        /// the fork lookups see fresh parent values; a missing fork point keeps the stored
        /// forkDistance.
        /// </summary>
        private static void RecomputeDistances()
        {
            foreach (var branch in document.branches)
            {
                double distance = 0;
                for (int i = 0; i < branch.points.Count; i++)
                {
                    if (i > 0) distance += Dist(branch.points[i-1].x,branch.points[i-1].y,branch.points[i].x,branch.points[i].y);
                    branch.points[i].distance = distance;
                }
            }
            foreach (var branch in document.branches.Where(b=>b.parentBranchId!=null))
            {
                var parent=document.branches.FirstOrDefault(p=>p.id==branch.parentBranchId);
                var point=parent?.points.FirstOrDefault(p=>p.id==branch.forkPointId);
                if(point!=null) branch.forkDistance=point.distance;
            }
        }

        /// <summary>
        /// Anchors the cart on a track point, preferring the active branch's last point whose
        /// keyframe is the using, compared or registered keyframe (in that order), then any branch
        /// in document order, then the active point nearest the cart (source "nearest").
        /// </summary>
        private static TrackProjection Project(JObject state)
        {
            var cart=state["cart"]??state["usingKeyframe"];
            if(cart==null||cart.Type==JTokenType.Null) return new TrackProjection();
            double cx=(double?)cart["x"]??0, cy=(double?)cart["y"]??0;
            var ids=new List<Tuple<int,string>>();
            AddProjectionId(ids,state["usingKeyframe"],"using"); AddProjectionId(ids,state["comparedKeyframe"],"compared"); AddProjectionId(ids,state["registeredKeyframe"],"registered");
            TrackBranch branch=null; TrackPoint point=null; string source="nearest";
            TrackBranch active=document.branches.FirstOrDefault(b=>b.id==activeBranchId);
            foreach(var id in ids) { point=active!=null?active.points.LastOrDefault(p=>p.keyframeId==id.Item1):null; if(point!=null){branch=active;source=id.Item2;break;} }
            if(point==null) foreach(var id in ids){ foreach(var br in document.branches){ point=br.points.LastOrDefault(p=>p.keyframeId==id.Item1); if(point!=null){branch=br;source=id.Item2;break;} } if(point!=null)break; }
            if(point==null&&active!=null&&active.points.Count>0){branch=active;point=active.points.OrderBy(p=>Dist(p.x,p.y,cx,cy)).First();}
            if(point==null||branch==null) return new TrackProjection();
            // The segment runs from the anchor to the next point, or from the previous point to
            // the anchor at a branch end; a lone point gets a unit segment along its heading.
            int index=branch.points.IndexOf(point); TrackPoint a,b;
            if(branch.points.Count==1){ a=point; double tr=point.th*Math.PI/180; b=new TrackPoint{x=point.x+(float)Math.Cos(tr),y=point.y+(float)Math.Sin(tr),distance=1}; }
            else if(index<branch.points.Count-1){a=point;b=branch.points[index+1];} else {a=branch.points[index-1];b=point;}
            // The 0.001 floor keeps coincident points from dividing by zero.
            float vx=b.x-a.x,vy=b.y-a.y; double length=Math.Sqrt(vx*vx+vy*vy); if(length<.001)length=.001;
            // Projects the cart onto the segment: long1 is the dot product, bias the cross product
            // (positive when the cart lies counterclockwise of the direction). E.g. a=(0,0) at
            // distance 100, b=(10,0), cart (4,3) gives lane 104 and bias 3. Nothing is clamped, so
            // lane may fall below the segment start or beyond the branch length.
            double tx=vx/length,ty=vy/length,rx=cx-a.x,ry=cy-a.y,long1=rx*tx+ry*ty,bias=tx*ry-ty*rx,lane=a.distance+long1;
            double branchLength=branch.points.LastOrDefault()?.distance??0;
            return new TrackProjection{valid=true,branchId=branch.id,branchName=branch.name,pointId=point.id,keyframeId=point.keyframeId,laneDistance=lane,routeDistance=RouteOffset(branch)+lane,branchLength=branchLength,bias=bias,heading=Math.Atan2(ty,tx)*180/Math.PI,segmentStart=a.distance,segmentEnd=b.distance,source=source};
        }

        /// <summary>
        /// An id already listed keeps its earlier source, so a keyframe that is both using and
        /// compared is labelled "using".
        /// </summary>
        private static void AddProjectionId(List<Tuple<int,string>> ids,JToken token,string source){ int? id=(int?)(token!=null?token["id"]:null); if(id.HasValue&&ids.All(p=>p.Item1!=id.Value)) ids.Add(Tuple.Create(id.Value,source)); }
        /// <summary>
        /// Sums fork distances up the parent chain; e.g. a branch forked at 200 on a child that
        /// forked at 300 on the main track gives 500. The seen set stops the walk if parents form a
        /// cycle.
        /// </summary>
        private static double RouteOffset(TrackBranch branch)
        {
            double total=0; var seen=new HashSet<string>();
            while(branch!=null&&branch.parentBranchId!=null&&seen.Add(branch.id)){ total+=branch.forkDistance; branch=document.branches.FirstOrDefault(b=>b.id==branch.parentBranchId); }
            return total;
        }

        /// <summary>
        /// Both ids must be first or last points of some branch. Each point in one endpoint window
        /// is registered against each point in the other, skipping pairs with the same keyframe.
        /// The best score is kept and recorded as a join only if it reaches the threshold.
        /// Registration and image downloads run outside Sync, so polling continues meanwhile.
        /// </summary>
        private static string Join(string pointAId, string pointBId, int window, float threshold)
        {
            try
            {
                TrackBranch branchA,branchB; TrackPoint pointA,pointB;
                List<TrackPoint> windowA,windowB; string map; double viewField;
                lock(Sync)
                {
                    if(!TryFindEndpoint(pointAId,out branchA,out pointA)||!TryFindEndpoint(pointBId,out branchB,out pointB)) return Json(new{error="join points must be existing branch endpoints"});
                    if(pointA.id==pointB.id) return Json(new{error="select two different endpoints"});
                    // Clamps the window to 1..8 and maps zero or negative to 4; e.g. 20 becomes 8
                    // and -3 becomes 4.
                    window=Math.Max(1,Math.Min(window<=0?4:window,8));
                    windowA=EndpointWindow(branchA,pointA,window); windowB=EndpointWindow(branchB,pointB,window);
                    map=document.detourMapName; viewField=document.viewField;
                }
                NativeRegistration best=null; TrackPoint bestA=null,bestB=null;
                foreach(var a in windowA) foreach(var b in windowB) if(a.keyframeId!=b.keyframeId)
                {
                    var result=TelvodorCpuRegistrar.Register(GetKeyframeImage(map,a.keyframeId),GetKeyframeImage(map,b.keyframeId));
                    // Replaces the best when the new score is higher, or when the current best
                    // score is NaN; ties keep the earlier pair.
                    if(best==null||!(best.score>=result.score)){best=result;bestA=a;bestB=b;}
                }
                if(best==null) return Json(new{error="no distinct keyframe pair in endpoint windows"});
                bool accepted=best.score>=threshold;
                TrackJoin join=null;
                if(accepted)
                {
                    // Millimetre offsets use the viewField read under the lock before registration
                    // started.
                    join=new TrackJoin{id=NewId("j"),pointA=pointA.id,pointB=pointB.id,matchedPointA=bestA.id,matchedPointB=bestB.id,keyframeA=bestA.keyframeId,keyframeB=bestB.keyframeId,score=best.score,dxPx=best.x,dyPx=best.y,dth=best.th,dxMm=(float)(best.x/AlgoSize*viewField),dyMm=(float)(best.y/AlgoSize*viewField),backend=best.backend,createdUtc=DateTime.UtcNow.ToString("o")};
                    lock(Sync)
                    {
                        // Any earlier join between the same two endpoints, in either order, is
                        // replaced.
                        document.joins.RemoveAll(j=>(j.pointA==pointA.id&&j.pointB==pointB.id)||(j.pointA==pointB.id&&j.pointB==pointA.id));
                        document.joins.Add(join); document.updatedUtc=DateTime.UtcNow.ToString("o");
                        lastEvent=string.Format("joined endpoints: score {0:0.0}",best.score); lastError=null;
                    }
                }
                // candidatesTested is the full window product, counting pairs skipped for sharing
                // a keyframe; the current-mm values are also returned when the join is rejected.
                return Json(new{ok=true,accepted,threshold,candidatesTested=windowA.Count*windowB.Count,inputs=new{pointA=pointA.id,pointB=pointB.id},match=new{pointA=bestA.id,pointB=bestB.id,keyframeA=bestA.keyframeId,keyframeB=bestB.keyframeId,score=best.score,dxPx=best.x,dyPx=best.y,dth=best.th,dxMmCurrent=best.x/AlgoSize*viewField,dyMmCurrent=best.y/AlgoSize*viewField,backend=best.backend},join});
            }
            catch(Exception ex){return Fail("join registration failed in Clumsy: "+ex.Message);}
        }

        /// <summary>
        /// Inner points never qualify; the first branch in document order whose first or last point
        /// has the id wins.
        /// </summary>
        private static bool TryFindEndpoint(string pointId,out TrackBranch branch,out TrackPoint point)
        {
            branch=null;point=null;
            foreach(var b in document.branches)
            {
                if(b.points.Count==0)continue;
                if(b.points[0].id==pointId)point=b.points[0]; else if(b.points[b.points.Count-1].id==pointId)point=b.points[b.points.Count-1];
                if(point!=null){branch=b;return true;}
            }
            return false;
        }

        /// <summary>
        /// A first-point endpoint takes the first count points, any other the last count; e.g. 10
        /// points and count 4 at the end give points 6 to 9.
        /// </summary>
        private static List<TrackPoint> EndpointWindow(TrackBranch branch,TrackPoint endpoint,int count)
        {
            return endpoint.id==branch.points[0].id ? branch.points.Take(count).ToList() : branch.points.Skip(Math.Max(0,branch.points.Count-count)).ToList();
        }

        private static byte[] GetKeyframeImage(string map,int keyframeId)
        {
            // Images are cached per map name and keyframe id, and only after their length has been
            // checked.
            var cacheKey=map+":"+keyframeId;
            lock(Sync) if(ImageCache.TryGetValue(cacheKey,out var cached)) return cached;
            var url=DetourBaseUrl.TrimEnd('/')+"/api/agent/telvodor/kf.raw?name="+E(map)+"&id="+keyframeId;
            var bytes=Http.GetByteArrayAsync(url).GetAwaiter().GetResult();
            // A wrong-sized download throws, which Join reports through Fail, and nothing is
            // cached.
            if(bytes==null||bytes.Length!=AlgoSize*AlgoSize) throw new InvalidDataException(string.Format("Detour returned {0} bytes for TelvoDor KF {1}; expected {2}",bytes!=null?bytes.Length:0,keyframeId,AlgoSize*AlgoSize));
            lock(Sync) ImageCache[cacheKey]=bytes;
            return bytes;
        }

        /// <summary>
        /// Falls back to the first branch when the active id is unknown, creating a "Main track"
        /// branch if there are none; callers must hold Sync.
        /// </summary>
        private static TrackBranch EnsureActiveBranch()
        {
            var branch=document.branches.FirstOrDefault(b=>b.id==activeBranchId);
            if(branch!=null) return branch;
            if(document.branches.Count==0) { branch=new TrackBranch{id=NewId("b"),name="Main track",createdUtc=DateTime.UtcNow.ToString("o")}; document.branches.Add(branch); }
            activeBranchId=document.branches[0].id;
            return document.branches[0];
        }
        private static string Validate(TrackDocument doc)
        { if(doc==null) return "invalid JSON track document"; if(doc.schema!=Schema) return "unsupported schema '"+doc.schema+"', expected '"+Schema+"'"; if(string.IsNullOrWhiteSpace(doc.detourMapName)) return "detourMapName is missing"; if(string.IsNullOrWhiteSpace(doc.detourMapFile)) return "detourMapFile is missing"; if(doc.branches==null||doc.branches.Count==0) return "track has no branches"; if(doc.joins==null) doc.joins=new List<TrackJoin>(); foreach(var b in doc.branches) if(b.points==null) b.points=new List<TrackPoint>(); return null; }
        /// <summary>
        /// Non-success HTTP status and timeouts throw from GetStringAsync; the callers catch them.
        /// </summary>
        private static string DetourGet(string path){ return Http.GetStringAsync(DetourBaseUrl.TrimEnd('/')+path).GetAwaiter().GetResult(); }
        private static string E(string value){ return Uri.EscapeDataString(value??""); }
        /// <summary>
        /// Fails on an error field, which becomes the message, on success false or a non-JSON
        /// reply, where the whole response becomes the message. A reply with neither field counts
        /// as success.
        /// </summary>
        private static bool DetourSucceeded(string response, out string error)
        {
            error = null;
            try
            {
                var root = JToken.Parse(response);
                if (root["error"] != null) { error = (string)root["error"]; return false; }
                if (root["success"] != null && !(bool)root["success"]) { error = response; return false; }
                return true;
            }
            catch { error = response; return false; }
        }
        /// <summary>
        /// Text that is not JSON becomes a JSON string value, so Detour replies can always be
        /// embedded in a response.
        /// </summary>
        private static JToken ParseJson(string value) { try { return JToken.Parse(value); } catch { return new JValue(value); } }
        private static string Fail(string error)
        {
            // The error stays visible in status until a later success clears it.
            lock(Sync) lastError=error;
            return Json(new{error,version=Version});
        }
        /// <summary>
        /// The full path of a track file, which must lie inside the working directory.
        /// </summary>
        private static string WorkingPath(string filename)
        {
            // The trailing separator keeps a sibling such as "work2" from passing the prefix check
            // for "work". GetFullPath resolves "..", and an absolute filename replaces the base in
            // Combine, so both are caught by the ordinal check.
            var baseDir=Path.GetFullPath(Directory.GetCurrentDirectory()).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            var path=Path.GetFullPath(Path.Combine(baseDir, filename));
            if(!path.StartsWith(baseDir, StringComparison.Ordinal)) throw new UnauthorizedAccessException("path outside of working directory: "+filename);
            return path;
        }
        private static string SafeFilename(string value)
        {
            // Null becomes "track", and each character invalid in file names on this platform
            // becomes '_'.
            char[] invalid=Path.GetInvalidFileNameChars(); return new string((value??"track").Select(c=>invalid.Contains(c)?'_':c).ToArray());
        }
        private static double Dist(double x1,double y1,double x2,double y2)
        {
            // Straight-line distance in the pose units, used for both track lengths and
            // nearest-point search.
            double dx=x2-x1,dy=y2-y1; return Math.Sqrt(dx*dx+dy*dy);
        }
    }
}
