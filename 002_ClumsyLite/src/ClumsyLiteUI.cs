/*
 * Runs the application's main GUI. The static constructor loads the icon and the robot model. It
 * hooks core painter callbacks that draw into CycleGUI painters, converting millimetres to scene
 * units and robot-relative graphs to world positions. It also starts a thread that repaints the
 * robot pose, chassis contour and 2DLM backdrop every 50 ms. StartLocal or StartRemote then
 * declare the main panel, plus fields, status and actions panels built by reflection once a pilot
 * exists. The main panel opens the layout editor, loads a 2DLM backdrop and runs movement tests.
 * Backdrop data passes from the UI to the update thread through _detourBackdropSync and a dirty
 * flag. Checkbox states persist in checkbox_status.json.
 */
using System.Drawing;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using ClumsyCore.Interfaces;
using CycleGUI;
using CycleGUI.API;
using CycleGUI.Terminals;
using FundamentalLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClumsyLite;

public partial class ClumsyLiteUI
{
    /// <summary>
    /// Shown in the window title after V=.
    /// </summary>
    internal const string BuildMnemonic = "spud";
    /// <summary>
    /// Guards the backdrop point list, count and path between the panel and the update thread.
    /// </summary>
    private static readonly object _detourBackdropSync = new object();
    /// <summary>
    /// Stored in scene units, already divided by 1000 when loaded.
    /// </summary>
    private static readonly List<Vector3> _detourBackdropPoints = new List<Vector3>();
    /// <summary>
    /// Set by the panel and cleared by the update thread after it redraws; volatile because the two
    /// threads share it.
    /// </summary>
    private static volatile bool _detourBackdropDirty = false;
    private static string _detourBackdropMapPath = "";
    private static int _detourBackdropPointCount = 0;
    /// <summary>
    /// While true, the main panel marks the backdrop dirty on every build.
    /// </summary>
    private static bool _showDetourBackdrop = true;

    /// <summary>
    /// Makes StartRemote run only once.
    /// </summary>
    private static bool remoteStarted = false;


    private static bool followRobot = false;
    public static bool FollowRobot
    {
        get { return followRobot; }
        // Following attaches the camera to CarInWorld and limits panning to 1; not following
        // detaches it by passing an empty name and centres on the robot's last location converted
        // from millimetres.
        set
        {
            followRobot = value;
            Workspace.Prop(new SetObjectMoonTo
            {
                earth = FollowRobot ? "CarInWorld" : "",
                name = "me::camera"
            });
            new SetCamera
            {
                lookAt = followRobot ? Vector3.Zero : new Vector3((float)DetourInterface.lastOriginalLocation.x,
                    (float)DetourInterface.lastOriginalLocation.y, 0) / 1000,
                pan_range = new Vector3(FollowRobot ? 1 : float.MaxValue)
            }.IssueToTerminal(GUI.defaultTerminal);
        }
    }

    /// <summary>
    /// Read by the update thread each pass; when false, CarInWorld joins the hidden-prop pattern.
    /// </summary>
    public static bool ShowRobot3dModel = true;
    /// <summary>
    /// When false, the update thread clears the main painter without drawing the heading arrow.
    /// </summary>
    public static bool ShowRobotArrow = true;

    // Windows Console Things
    // 定义导入函数
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();

    /// <summary>
    /// Used with the SW_HIDE and SW_SHOW values below to hide or show this process's console
    /// window.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    // 窗口和进程状态枚举
    private const int SW_HIDE = 0;
    /// <summary>
    /// Command values passed to ShowWindow.
    /// </summary>
    private const int SW_SHOW = 5;

    #region GUI Definition

    /// <summary>
    /// Bytes of the first embedded resource whose name contains ".ico", used for the tray and the
    /// web terminal icon.
    /// </summary>
    internal static byte[] IcoBytes;

    // 为什么还要引用一份 GUI 而不直接使用 ClumsyLib 在创建的 GUI？
    // 比起 ClumsyLib 持有 GUI 控件库的引用，应该是 GUI 控件库持有一个 ClumsyLib 的引用并且具备开关控制。
    // 这样设计有一个附带好处，GUI 可以按需动态加载而不必与主行为强行绑定。
    internal static ConsoleConfig ConsoleConfig;
    /// <summary>
    /// Declared once by PrepareMainPanel and reused by both local and remote start.
    /// </summary>
    internal static Panel MainPanel;
    /// <summary>
    /// The last started movement test, which the Stop row calls TestStop on; each Execute replaces
    /// it.
    /// </summary>
    private static ClumsyCore.Pilot.MovementTest _testMovement = null;

    /// <summary>
    /// One shared store used by the main panel, the layout table and the render threads.
    /// </summary>
    internal static CheckBoxStatusRecord CheckBoxStatus = new CheckBoxStatusRecord();
    /// <summary>
    /// Keeps named checkbox states in a concurrent dictionary loaded from checkbox_status.json in
    /// the working directory. A missing file gives an empty store. Any read or parse failure also
    /// gives an empty store and shows a toast. Each Update rewrites the whole file.
    /// </summary>
    internal class CheckBoxStatusRecord {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _status;
        public CheckBoxStatusRecord() {
            try {
                lock (this) {
                    if (File.Exists("checkbox_status.json")) {
                        string json = File.ReadAllText("checkbox_status.json");
                        // A file holding JSON null leaves _status null, so the Count call throws
                        // and the catch installs an empty dictionary.
                        _status = JsonConvert.DeserializeObject<System.Collections.Concurrent.ConcurrentDictionary<string, bool>>(json);
                        Console.WriteLine(_status.Count);
                    } else {
                        _status = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();
                    }
                }
            } catch (Exception ex) {
                _status = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();
                FundamentalLib.Hedingben.ToastText(ClumsyCore.Utilities.ExceptionFormatter.FormatEx(ex), "checkbox_status");
            }
        }

        /// <summary>
        /// Returns false for a name never stored, and check is then false.
        /// </summary>
        public bool TryGetValue(string name, out bool check) {
            return _status.TryGetValue(name, out check);
        }

        /// <summary>
        /// The in-memory value is set first; the lock serializes the full-file writes that come
        /// from several threads.
        /// </summary>
        public void Update(string name, bool check) {
            _status[name] = check;
            lock (this) {
                File.WriteAllText("checkbox_status.json", JsonConvert.SerializeObject(_status, Newtonsoft.Json.Formatting.Indented));
            }
        }
    }

    /// <summary>
    /// The steps run in a fixed order: the model file is copied out before LoadModel reads it, and
    /// the painter hooks are set before the update thread starts drawing.
    /// </summary>
    static ClumsyLiteUI()
    {
        var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .First(p => p.Contains(".ico")))!;
        IcoBytes = new BinaryReader(s).ReadBytes((int)s.Length);
        // Writes the embedded model to assets/ under the working directory, where the next
        // statement reads it back.
        CopyFileFromEmbeddedResources("ClumsyLite.Assets", "kiva.glb", "assets");
        // The robot model, placed as "CarInWorld" by the update thread and as "layout_car" in the
        // layout editor.
        Workspace.AddProp(new LoadModel
        {
            detail = new Workspace.ModelDetail(File.ReadAllBytes("assets/kiva.glb"))
            {
                Rotate = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)Math.PI / 2) * Quaternion.CreateFromAxisAngle(Vector3.UnitX, (float)Math.PI / 2),
                Scale = 1f
            },
            name = "basic_car"
        });

        // Forwards each graph to the CycleGUI painter of the same name. A CustomTransform takes
        // priority. Otherwise non-global graphs are mapped through the robot's last location,
        // composed with rtpos when it is set, and global graphs are left as they are. Coordinates
        // are divided by 1000 last, so a global dot at (1500, −200) is drawn at (1.5, −0.2).
        ClumsyCore.DTools.Painter.onGraphAdded = (pp, graph) =>
        {
            var painter = CycleGUI.Painter.GetPainter(pp.name);
            // The robot pose is read once per graph, so every point of one line uses the same
            // pose.
            var baseTransform = DetourInterface.lastOriginalLocation;
            var transform = Tuple.Create(baseTransform.x, baseTransform.y, baseTransform.th);
            if (!pp.global)
            {
                if (pp.rtpos != null)
                {
                    // rtpos is an offset relative to the robot pose, applied before the graph's
                    // own points.
                    transform = ClumsyCore.Utilities.LessMath.Transform2D(transform, pp.rtpos);
                }
            }
            if (graph is ClumsyCore.DTools.Painter.Dot dot)
            {
                var vec = dot.Vector3;
                if (pp.CustomTransform != null)
                {
                    // A CustomTransform replaces the robot pose entirely, even for non-global
                    // painters.
                    var mapped = ClumsyCore.Utilities.LessMath.Transform2D(pp.CustomTransform,
                        Tuple.Create((double)vec.X + 0, (double)vec.Y + 0, 0.0));
                    vec.X = (float)mapped.Item1;
                    vec.Y = (float)mapped.Item2;
                }
                else if (!pp.global)
                {
                    var mapped = ClumsyCore.Utilities.LessMath.Transform2D(transform,
                        Tuple.Create((double)vec.X + 0, (double)vec.Y + 0, 0.0));
                    vec.X = (float)mapped.Item1;
                    vec.Y = (float)mapped.Item2;
                }
                // Only X and Y are transformed; Z is only scaled.
                painter.DrawDot(dot.Color, vec / 1000, dot.Size);
            }
            else if (graph is ClumsyCore.DTools.Painter.Line line)
            {
                var src = line.Src;
                var dst = line.Dst;
                if (pp.CustomTransform != null)
                {
                    var mappedSrc = ClumsyCore.Utilities.LessMath.Transform2D(pp.CustomTransform,
                        Tuple.Create((double)src.X + 0, (double)src.Y + 0, 0.0));
                    src.X = (float)mappedSrc.Item1;
                    src.Y = (float)mappedSrc.Item2;
                    var mappedDst = ClumsyCore.Utilities.LessMath.Transform2D(pp.CustomTransform,
                        Tuple.Create((double)dst.X + 0, (double)dst.Y + 0, 0.0));
                    dst.X = (float)mappedDst.Item1;
                    dst.Y = (float)mappedDst.Item2;
                }
                else if (!pp.global)
                {
                    var mappedSrc = ClumsyCore.Utilities.LessMath.Transform2D(transform,
                        Tuple.Create((double)src.X + 0, (double)src.Y + 0, 0.0));
                    src.X = (float)mappedSrc.Item1;
                    src.Y = (float)mappedSrc.Item2;
                    var mappedDst = ClumsyCore.Utilities.LessMath.Transform2D(transform,
                        Tuple.Create((double)dst.X + 0, (double)dst.Y + 0, 0.0));
                    dst.X = (float)mappedDst.Item1;
                    dst.Y = (float)mappedDst.Item2;
                }
                // Arrow flags are combined: a start arrow gives Head, an end arrow gives Tail,
                // both give Head|Tail, and neither gives 0.
                painter.DrawLine(line.Color, src / 1000, dst / 1000, line.Width, (CycleGUI.Painter.ArrowType)((line.StartArrow ? (int)CycleGUI.Painter.ArrowType.Head : 0)
                     | (line.EndArrow ? (int)CycleGUI.Painter.ArrowType.Tail : 0)), line.DashDensity);
            }
            else if (graph is ClumsyCore.DTools.Painter.Text text)
            {
                var position = text.Position;
                if (pp.CustomTransform != null)
                {
                    var mapped = ClumsyCore.Utilities.LessMath.Transform2D(pp.CustomTransform,
                        Tuple.Create((double)position.X + 0, (double)position.Y + 0, 0.0));
                    // Z is kept while X and Y are remapped.
                    position = new ClumsyCore.Utilities.Vector((float)mapped.Item1, (float)mapped.Item2, position.Z);
                }
                else if (!pp.global)
                {
                    var mapped = ClumsyCore.Utilities.LessMath.Transform2D(transform,
                        Tuple.Create((double)position.X + 0, (double)position.Y + 0, 0.0));
                    position = new ClumsyCore.Utilities.Vector((float)mapped.Item1, (float)mapped.Item2, position.Z);
                }
                // Scaled first, then converted to Vector3 for CycleGUI.
                painter.DrawText(text.color, (Vector3)(position / 1000), text.text);
            }
        };
        // A core painter clear empties the CycleGUI painter of the same name.
        ClumsyCore.DTools.Painter.onClear = painter =>
        {
            CycleGUI.Painter.GetPainter(painter.name).Clear();
        };

        // Restore last view states.
        if (CheckBoxStatus.TryGetValue("cart-location-trace", out var lc)) {
            // Restores the trail setting saved under "cart-location-trace"; it stays at its
            // default if the key was never saved.
            ClumsyCore.DTools.CartTrail.Enabled = lc;
        }

        // Runs for the life of the process, updating the robot's view about every 50 ms from
        // DetourInterface.lastOriginalLocation.
        new Thread(() =>
            {
                var cp = CycleGUI.Painter.GetPainter("main");
                var contourPainter = CycleGUI.Painter.GetPainter("clumsy_vehicle_contour");
                while (true)
                {
                    Thread.Sleep(50);
                    // The location is read once per pass; x and y are millimetres divided by 1000
                    // below, and th is in degrees.
                    var l = DetourInterface.lastOriginalLocation;
                    if (_detourBackdropDirty)
                    {
                        // The backdrop is redrawn only when the panel or a load marked it dirty.
                        RedrawDetourBackdrop();
                        _detourBackdropDirty = false;
                    }

                    // The heading arrow uses the cosine and sine of th in radians, so th = 90
                    // points along +Y.
                    cp.Clear();
                    var robotPos = new Vector3((float)l.x / 1000, (float)l.y / 1000, 0);
                    if (ShowRobotArrow)
                        cp.DrawVector(robotPos, new Vector3((float)Math.Cos(l.th / 180 * Math.PI), (float)Math.Sin(l.th / 180 * Math.PI), 0),
                        Color.Red, 3, 30);

                    // The contour is drawn around the origin; the TransformObject below places
                    // every prop matching the contour painter's name at the robot pose.
                    contourPainter.Clear();
                    DrawContourMM(contourPainter, ClumsyCore.Configuration.conf.layout?.chassis?.contour, Color.White, 2f);

                    Workspace.Prop(new TransformObject
                    {
                        name = "clumsy_vehicle_contour*",
                        coord = TransformObject.Coord.Absolute,
                        pos = robotPos,
                        quat = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)(l.th / 180 * Math.PI))
                    });
                    // The model is placed again each pass at the same pose and heading as the
                    // contour.
                    Workspace.AddProp(new PutModelObject
                    {
                        clsName = "basic_car",
                        name = "CarInWorld",
                        newPosition = robotPos,
                        newQuaternion = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)(l.th / 180 * Math.PI))
                    });
                    // The robot model is drawn semi-transparent so the contour and points under it
                    // stay visible.
                    new SetObjectApperance{ namePattern = "CarInWorld", transparency = 0.2f }.IssueToDefault();
                    // Hides every prop whose name starts with "layout_" from this view. The layout
                    // viewport uses the same regex with NoneButSpecified, so those props appear
                    // only there. The robot model is hidden too unless it is to be shown.
                    new SetWorkspacePropDisplayMode
                    {
                        // When the 3D model is turned off, the pattern also hides CarInWorld in
                        // this view.
                        mode = SetWorkspacePropDisplayMode.PropDisplayMode.AllButSpecified,
                        nameRegex = ShowRobot3dModel ? @"^(layout_).*" : @"^(layout_|CarInWorld).*"
                    }.IssueToDefault();
                }
            })
            {
                // Named so the update thread can be identified while debugging.
                Name = "UpdateClumsyCarPos"
            }
            .Start();
    }

    #region StartLocal
    /// <summary>
    /// Shows or hides the console per configuration, adds a tray icon and menu, and starts the
    /// local window. In headless mode it returns before any panel is declared. The fields, status
    /// and actions panels are added only when a pilot is already loaded. Every exception, for
    /// example a missing native render library, is only logged.
    /// </summary>
    public static void StartLocal()
    {
        try
        {
            // Windows Console Things
            ShowWindow(GetConsoleWindow(), ConsoleConfig.HideConsoleOnStart ? SW_HIDE : SW_SHOW);


            // 终端：有窗口，标题栏右上角最小化，底部任务栏把这个窗口仅仅取下去，并且放到系统托盘处，双击可以把窗口取出来。
            // 不调用下面这个函数的话，最小化会按照正常流程表现：直接把窗口折叠到底部任务栏上。
            LocalTerminal.SetIcon(IcoBytes, "Clumsy");
            // The tray menu's Exit ends the local terminal.
            LocalTerminal.AddMenuItem("Exit", LocalTerminal.Terminate);
            LocalTerminal.AddMenuItem("Show Console"
                , () => ShowWindow(GetConsoleWindow(), SW_SHOW));
            LocalTerminal.AddMenuItem("Hide Console"
                , () => ShowWindow(GetConsoleWindow(), SW_HIDE));

            // The title shows x86 when pointers are 4 bytes and x64 otherwise.
            LocalTerminal.SetTitle($"ClumsyLite-{(IntPtr.Size == 4 ? "x86" : "x64")}, CI={ClumsyCore.G.CompileInfo}, V={BuildMnemonic}");
            // The MinimizeToTray setting decides whether minimizing hides the window into the
            // tray.
            LocalTerminal.Start(ConsoleConfig.MinimizeToTray);

            if (LocalTerminal.Headless)
            {
                return;
            }

            PrepareMainPanel();

            // The basic panels are built by reflection over the pilot, so they wait until one
            // exists.
            if (ClumsyCore.ClumsyLib.pilot != null) {
                PrepareBasicPanels();
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("ClumsyLite not launching local terminal (check libVRender.dll): " + e.GetType().Name +
                              ": " + e.Message);
        }
    }

    #endregion

    #region StartRemote
    /// <summary>
    /// Declares the panels, then gives every remote connection a welcome panel. START makes that
    /// connection the default terminal, moves the four panels onto it and closes the welcome panel.
    /// The web server uses the configured port, and the fallback proxy uses that port + 10000, e.g.
    /// 8081 → 18081.
    /// </summary>
    public static void StartRemote()
    {
        if (remoteStarted)
        {
            return;
        }

        remoteStarted = true;
        PrepareMainPanel();

        if (ClumsyCore.ClumsyLib.pilot != null) {
            PrepareBasicPanels();
        }

        Terminal.RegisterRemotePanel(
            (_) =>
            {
                return (pb) =>
                {
                    // Set on every build of the welcome panel as well as on START.
                    GUI.defaultTerminal = pb.Panel.Terminal;
                    pb.Panel.ShowTitle("Clumsy WebUI");
                    pb.Label("Welcome to Clumsy WebUI");
                    if (pb.Button("START"))
                    {
                        GUI.defaultTerminal = pb.Panel.Terminal;
                        
                        // Null-conditional calls, because the three basic panels exist only once a
                        // pilot is loaded.
                        MainPanel?.SwitchTerminal(pb.Panel.Terminal);
                        FieldsPanel?.SwitchTerminal(pb.Panel.Terminal);
                        StatusPanel?.SwitchTerminal(pb.Panel.Terminal);
                        ActionsPanel?.SwitchTerminal(pb.Panel.Terminal);
                        pb.Panel.Exit();
                    }
                };
            });
        WebTerminal.Use(ConsoleConfig.port, iconBytes: IcoBytes);
        LeastServer.SetFallbackProxy(ConsoleConfig.port + 10000);
    }
    #endregion

    #region Panel 裂开啦，继续分离代码

    /// <summary>
    /// Declares the main panel only once. When its terminal quits, for example a remote client
    /// leaving, it moves back to the local terminal.
    /// </summary>
    private static void PrepareMainPanel()
    {
        if (MainPanel != null)
        {
            return;
        }

        MainPanel = GUI.DeclarePanel().SetDefaultDocking(Panel.Docking.Left).InitSize(420, 760);
        MainPanel.Define(MainPanelHandler());
        MainPanel.IfTerminalQuit(() =>
        {
            MainPanel.SwitchTerminal(GUI.localTerminal);
        });
    }

    /// <summary>
    /// The returned handler rebuilds the main panel each pass. Without a pilot it offers only DLL
    /// selection; with one it adds the layout editor buttons, backdrop controls, cart trail toggle
    /// and a movement test table.
    /// </summary>
    private static CycleGUI.PanelBuilder.CycleGUIHandler MainPanelHandler()
    {
        return pb =>
        {
            pb.Panel.ShowTitle("Clumsy");

            pb.MenuBar(
                new List<MenuItem>()
                {
                    new MenuItem("View", subMenuItems:
                        new List<MenuItem>()
                        {
                            new MenuItem("Show 3D Model", () => ShowRobot3dModel = !ShowRobot3dModel
                                , isChecked: ShowRobot3dModel),
                            new MenuItem("Show Arrow", () => ShowRobotArrow = !ShowRobotArrow
                                , isChecked: ShowRobotArrow),
                            new MenuItem("Follow Robot", () => { FollowRobot = !FollowRobot; }
                                , isChecked: FollowRobot),
                            new MenuItem("Reset Camera",
                                () =>
                                {
                                    // Follow mode is turned off first, so the reset view is not
                                    // pinned to the robot with a pan range of 1.
                                    FollowRobot = false;

                                    new SetCamera
                                    {
                                        lookAt = Vector3.Zero,
                                        altitude = (float)(Math.PI / 2),
                                        azimuth = (float)(-Math.PI / 2),
                                        distance = 10
                                    }.IssueToDefault();
                                }),
                        }),
                });
            

            if (ClumsyCore.ClumsyLib.pilot != null) {
                pb.Label(ClumsyCore.ClumsyLib.pilot.GetType().Assembly.GetName().Name + " Loaded");
            } else {
                if (pb.Button("Choose Pilot DLL")) {
                    if (UITools.FileBrowser("Choose Pilot DLL", out string path)) {
                        // The DLL is copied into the working directory under its file name, and
                        // copy errors are ignored. The configuration script is then set to that
                        // name, saved, and everything is restarted.
                        string newF = Path.GetFileName(path);
                        try {
                            File.Copy(path, newF, true);
                        } catch {
                        }
                        ClumsyCore.Configuration.conf.script = newF;
                        SaveClumsyJson();
                        ClumsyCore.ClumsyLib.StartAll();
                        // StartAll may still leave no pilot, and then the panels stay undeclared.
                        if (ClumsyCore.ClumsyLib.pilot != null) {
                            PrepareBasicPanels();
                        }
                    }
                }
            }

            // Without a pilot the rest is skipped, and Repaint keeps the panel building until one
            // is loaded.
            if (ClumsyCore.ClumsyLib.pilot == null)
            {
                pb.Panel.Repaint();
                return;
            }

            // Only one of the two buttons appears, depending on whether the layout viewport
            // exists.
            if (_layoutViewport == null && pb.Button("\uF2D2 Open Layout Editor")) {
                OpenLayoutEditor();
            }
            if (_layoutViewport != null && pb.Button("\uF2D3 Close Layout Editor")) {
                CloseLayoutEditor();
            }

            if (pb.Button("\uF278 Load Detour 2DLM Backplate"))
            {
                // The file dialog filters for .2dlm files; a false return from the loader shows an
                // alert with the path.
                if (UITools.FileBrowser("Load Detour 2D Lidar map", out string path2DLM, "2D Lidar Map|*.2dlm"))
                {
                    if (!LoadDetourBackdrop(path2DLM))
                    {
                        UITools.Alert("Failed to load map: " + path2DLM, "2DLM");
                    }
                }
            }
            pb.SameLine();
            if (pb.Button("\uF014 Clear Backplate"))
            {
                ClearDetourBackdrop();
            }
            // Hiding marks it dirty too, so the update thread clears the dots.
            if (pb.CheckBox("Show Detour Backplate", ref _showDetourBackdrop) || _showDetourBackdrop)
            {
                _detourBackdropDirty = true;
            }
            // Shows the loaded path and point count, or a placeholder after a clear.
            pb.Label(string.IsNullOrWhiteSpace(_detourBackdropMapPath)
                ? "No 2DLM loaded."
                : $"2DLM: {_detourBackdropMapPath} ({_detourBackdropPointCount} points)");

            bool traceCartLocation = ClumsyCore.DTools.CartTrail.Enabled;
            // Changes are applied to the trail and persisted under the key the static constructor
            // reads back.
            if (pb.CheckBox("Trace Cart Location (10m)", ref traceCartLocation)) {
                ClumsyCore.DTools.CartTrail.Enabled = traceCartLocation;
                CheckBoxStatus.Update("cart-location-trace", traceCartLocation);
            }

            // Collects MovementTest types from the pilot's assembly; types without
            // MovementTestAttribute are logged and left out.
            var testList = ClumsyCore.ClumsyLib.pilot.GetType().Assembly.GetTypes()
                .Where(t => typeof(ClumsyCore.Pilot.MovementTest).IsAssignableFrom(t))
                .Where(mt =>
                {
                    if (mt.GetCustomAttribute<ClumsyCore.Pilot.MovementTestAttribute>() == null)
                    {
                        DLog.Log("MovementTest " + mt.Name + " didn't define MovementTestAttribute!");
                        return false;
                    }

                    return true;
                })
                .ToArray();

            // Row 0 is the Stop row, so test rows are shifted by one.
            pb.Table("TestButtons", new[] { "Name", "Execute", "Description" }, testList.Length + 1, (row, i) =>
            {
                if (i == 0)
                {
                    row.Label("Stop");
                    if (row.ButtonGroup(new[] { "\uF28D" }) == 0)
                    {
                        // Errors from TestStop are swallowed, and the alert is shown in every
                        // case.
                        try
                        {
                            _testMovement?.TestStop();
                        }
                        catch
                        {
                        }
                        finally
                        {
                            UITools.Alert("Movement Terminated.", "Stop Button", rfs: true);
                        }
                    }
                    row.Label("Terminate current movement test.");
                    return;
                }

                var i_testList = i - 1;
                var mta = testList[i_testList].GetCustomAttribute<ClumsyCore.Pilot.MovementTestAttribute>();
                row.Label(mta.name);

                if (row.ButtonGroup(new[] { "\uF144" }, new[] { "Execute" }) == 0)
                {
                    // Each Execute needs a public parameterless constructor and runs a new
                    // instance on its own thread, replacing the one Stop targets. Errors are shown
                    // in a rich-text dialog.
                    var mtc = (ClumsyCore.Pilot.MovementTest)testList[i_testList].GetConstructor(Type.EmptyTypes).Invoke(null);
                    _testMovement = mtc;

                    new Thread(() =>
                    {
                        try
                        {
                            mtc.Test();
                        }
                        catch (Exception e)
                        {
                            UITools.RichText("Movement test " + mta.name + " error",
                                $": {ClumsyCore.Utilities.ExceptionFormatter.FormatEx(e)}");
                        }
                    }).Start();
                }

                row.Label(mta.desc);
            }, 0, false, "Test Buttons");


            pb.Panel.Repaint();
        };
    }

    /// <summary>
    /// Opens a separate viewport that shows only props whose names start with "layout_". It places
    /// a transparent robot model and a red +X arrow at the origin, declares the editor panel and
    /// starts the visualisation thread. It returns at once if the editor is already open.
    /// </summary>
    internal static void OpenLayoutEditor()
    {
        if (_layoutViewport != null) {
            return;
        }

        // The viewport must exist before the panel, because the gizmo and contour redraw need it.
        _layoutViewport = GUI.PromptWorkspaceViewport(panel =>
        {
            panel.ShowTitle("Layout Viewport");
        });

        new SetWorkspacePropDisplayMode
        {
            // NoneButSpecified is the inverse of the main view's AllButSpecified with the same
            // pattern.
            mode = SetWorkspacePropDisplayMode.PropDisplayMode.NoneButSpecified,
            nameRegex = @"^(layout_).*"
        }.IssueToTerminal(_layoutViewport);
        
        Workspace.AddProp(new PutModelObject
        {
            clsName = "basic_car",
            name = "layout_car",
            newPosition = Vector3.Zero
        });
        new SetObjectApperance
        {
            namePattern = "layout_car", 
            transparency = 0.2f,
        }.IssueToTerminal(_layoutViewport);

        var cp = CycleGUI.Painter.GetPainter("layout_arrow");
        // A fixed arrow along +X marks the robot's forward direction in the layout frame.
        cp.DrawVector(
            Vector3.Zero, Vector3.UnitX,
            Color.Red, 3, 30);

        _layoutPanel = GUI.DeclarePanel().InitPos(false, -20, 64, 1, 0, 1, 0).InitSize(460, 760);
        _layoutPanel.Define(LayoutEditorHandler());

        // The loop flag is set before the thread starts, so the first check already sees true.
        _layoutRendering = true;
        _layoutVisThread = new Thread(LayoutVisualize);
        _layoutVisThread.Start();
    }

    /// <summary>
    /// Contour redraw is stopped first because its operation runs on the viewport closed below.
    /// Clearing _layoutRendering ends the visualisation loop on its next check. Does nothing if the
    /// editor is not open.
    /// </summary>
    internal static void CloseLayoutEditor()
    {
        if (_layoutViewport == null) {
            return;
        }
        try {
            StopContourRedraw();
        } catch {
            // ignore cleanup failure
        }
        _layoutRendering = false;
        _layoutViewport.Exit();
        _layoutViewport = null;
        _layoutPanel.Exit();
        _layoutPanel = null;
        // Selection is cleared so the editor opens with nothing selected next time.
        _selectedComponents.Clear();
    }

    #endregion

    /// <summary>
    /// Writes clumsy.json and clumsyconsole.json. When the pilot has a conf field, its value is
    /// first stored as JSON in msConf.
    /// </summary>
    private static void SaveClumsyJson()
    {
        if (ClumsyCore.ClumsyLib.pilot != null)
        {
            var conf = getConf();
            object conf_obj = null;
            if (conf != null)
            {
                // Passing the pilot as the target also works for a static field, since the target
                // is then ignored.
                conf_obj = conf.GetValue(ClumsyCore.ClumsyLib.pilot);
                ClumsyCore.Configuration.conf.msConf = JObject.FromObject(conf_obj);
            }

        }

        ClumsyCore.Configuration.ToFile("clumsy.json");
        File.WriteAllText("clumsyconsole.json", JsonConvert.SerializeObject(ConsoleConfig, Formatting.Indented));
    }

    /// <summary>
    /// GetField(name) with its default flags finds public instance or static fields. The fallback
    /// adds FlattenHierarchy so that public static fields from base classes are found too. The
    /// result is null if neither search finds one.
    /// </summary>
    private static System.Reflection.FieldInfo getConf()
    {
        var conf = ClumsyCore.ClumsyLib.pilot.GetType().GetField("conf");
        if (conf == null)
        {
            conf = ClumsyCore.ClumsyLib.pilot.GetType().GetField("conf",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.FlattenHierarchy);
        }

        return conf;
    }

    /// <summary>
    /// The resource name is the directory and file name joined by a dot. The file is written under
    /// the working directory plus relativePath, overwriting any existing copy. Every failure is
    /// logged, not thrown.
    /// </summary>
    private static void CopyFileFromEmbeddedResources(string resourceDirectory, string fileName
        , string relativePath = "")
    {
        try
        {
            string resourcePath = resourceDirectory + "." + fileName;
            
            using (Stream resourceStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
            {
                if (resourceStream == null)
                {
                    throw new Exception($"Embedded resource {resourcePath} not found");
                }

                string destinationPath = Path.Combine(Directory.GetCurrentDirectory(), relativePath, fileName);
                string directoryPath = Path.GetDirectoryName(destinationPath);

                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                using (FileStream fileStream = new FileStream(destinationPath, FileMode.Create))
                {
                    resourceStream.CopyTo(fileStream);
                    Console.WriteLine($"Successfully copied {fileName}");
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"Failed to copy {fileName}. {ClumsyCore.Utilities.ExceptionFormatter.FormatEx(e)}");
        }
    }

    #endregion

    /// <summary>
    /// Returns null while the layout editor is closed.
    /// </summary>
    public static CycleGUI.Viewport GetLayoutViewport() {
        return _layoutViewport;
    }

    // 主线程调用，编辑 GUI。
    private static bool LoadDetourBackdrop(string fileName)
    {
        try
        {
            // A null or empty result returns false and leaves the current backdrop unchanged.
            var points = TwoDlmReader.LoadPointsMm(fileName, 200000);
            if (points == null || points.Count == 0)
            {
                return false;
            }

            var converted = new List<Vector3>(points.Count);
            foreach (var p in points)
            {
                // Millimetres become scene units here: (2500, −1200) becomes (2.5, −1.2, 0).
                converted.Add(new Vector3(p.X / 1000f, p.Y / 1000f, 0f));
            }

            // Conversion happens before taking the lock, so the update thread waits only for the
            // list swap.
            lock (_detourBackdropSync)
            {
                _detourBackdropPoints.Clear();
                _detourBackdropPoints.AddRange(converted);
                _detourBackdropPointCount = _detourBackdropPoints.Count;
                _detourBackdropMapPath = fileName;
                // Loading turns the backdrop on and marks it dirty for the next update pass.
                _showDetourBackdrop = true;
                _detourBackdropDirty = true;
            }

            Console.WriteLine($"Loaded detour backdrop map {fileName}, sampled points={_detourBackdropPointCount}");
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine("Load detour backdrop failed: " + ClumsyCore.Utilities.ExceptionFormatter.FormatEx(e));
            return false;
        }
    }

    // 主线程调用，编辑 GUI。
    private static void ClearDetourBackdrop()
    {
        // Marking it dirty lets the update thread clear it again, on top of the direct clear
        // below.
        lock (_detourBackdropSync)
        {
            _detourBackdropPoints.Clear();
            _detourBackdropPointCount = 0;
            _detourBackdropMapPath = "";
            _detourBackdropDirty = true;
        }

        var backdropPainter = CycleGUI.Painter.GetPainter("clumsy_detour_backplate");
        backdropPainter.Clear();
    }

    /// <summary>
    /// Called from the update thread. The painter is cleared first, so a hidden or emptied backdrop
    /// leaves no dots.
    /// </summary>
    private static void RedrawDetourBackdrop()
    {
        var backdropPainter = CycleGUI.Painter.GetPainter("clumsy_detour_backplate");
        backdropPainter.Clear();
        if (!_showDetourBackdrop)
        {
            return;
        }

        lock (_detourBackdropSync)
        {
            // Drawn under the lock so a concurrent load or clear cannot change the list during the
            // loop.
            for (var i = 0; i < _detourBackdropPoints.Count; i++)
            {
                backdropPainter.DrawDot(Color.FromArgb(140, 170, 220, 170), _detourBackdropPoints[i], 1);
            }
        }
    }

    /// <summary>
    /// contourMm is a flat x,y list in millimetres, and an odd last value is ignored. Fewer than
    /// two points draws nothing and two points draw one segment. Three or more draw a translucent
    /// fill and a closed outline, so [0,0, 1000,0, 1000,500] gives three vertices and three lines.
    /// </summary>
    private static void DrawContourMM(CycleGUI.Painter painter, float[] contourMm, Color color, float width)
    {
        if (contourMm == null)
        {
            return;
        }

        int n = contourMm.Length / 2;
        if (n < 2)
        {
            return;
        }

        if (n >= 3) {
            var polygon = new Vector2[n];
            for (int i = 0; i < n; i++) {
                polygon[i] = new Vector2(contourMm[i * 2] / 1000f, contourMm[i * 2 + 1] / 1000f);
            }

            painter.DrawPolygonFilled(
                polygon,
                Vector3.Zero,
                Quaternion.Identity,
                color,
                Color.FromArgb(60, color), 0);
        }

        var first = new Vector3(contourMm[0] / 1000f, contourMm[1] / 1000f, 0);
        Vector3 last = first;
        for (int i = 1; i < n; i++) {
            var cur = new Vector3(contourMm[i * 2] / 1000f, contourMm[i * 2 + 1] / 1000f, 0);
            painter.DrawLine(color, last, cur, width);
            last = cur;
        }

        // The closing edge back to the first point is drawn only for a polygon.
        if (n >= 3) {
            painter.DrawLine(color, last, first, width);
        }
    }

    #region PreparePanels

    /// <summary>
    /// Declares the fields, status and actions panels once, using FieldsPanel as the guard. Their
    /// rows come from reflection over the configuration, the pilot and exported types, and use
    /// closures so values are read live. If the pilot has no conf field, it returns before any
    /// panel is declared, so a later call tries again.
    /// </summary>
    private static void PrepareBasicPanels()
    {
        if (FieldsPanel != null)
        {
            return;
        }
        
        List<(string Name, Func<string> GetValue, string Desc, Action<string> Edit)> fieldsList = new();
        {
            foreach (var fi in ClumsyCore.Configuration.conf.GetType().GetFields())
            {
                if (fi.IsDefined(typeof(ClumsyCore.FieldMember)))
                {
                    var fm = (ClumsyCore.FieldMember)fi.GetCustomAttribute(typeof(ClumsyCore.FieldMember));
                    // Edits go through Convert.ChangeType from the typed string, so "3.5" fills a
                    // double field; failures are thrown to the table's catch.
                    fieldsList.Add((fi.Name, () => fi.GetValue(ClumsyCore.Configuration.conf)?.ToString(), fm.desc,
                        (str) => fi.SetValue(ClumsyCore.Configuration.conf, Convert.ChangeType(str, fi.FieldType))));
                }
            }

            var conf = getConf();
            if (conf == null)
            {
                return;
            }

            var conf_obj = conf.GetValue(ClumsyCore.ClumsyLib.pilot);
            foreach (var fi in conf_obj.GetType().GetFields())
            {
                if (fi.IsDefined(typeof(ClumsyCore.FieldMember)))
                {
                    var fm = (ClumsyCore.FieldMember)fi.GetCustomAttribute(typeof(ClumsyCore.FieldMember));
                    // Pilot configuration fields are read from and written to the conf object
                    // fetched once here.
                    fieldsList.Add((fi.Name, () => fi.GetValue(conf_obj)?.ToString(), fm.desc,
                        (str) => fi.SetValue(conf_obj, Convert.ChangeType(str, fi.FieldType))));
                }
            }

            FieldsPanel = GUI.DeclarePanel().SetDefaultDocking(Panel.Docking.Right).InitSize(420, 420);
            FieldsPanel.Define(pb =>
            {
                pb.Panel.ShowTitle("\uF1DE Fields");
                pb.MenuBar(
                    new List<MenuItem>() {
                    new MenuItem("Save", () => {
                        // Same conversion as SaveClumsyJson, but it writes only clumsy.json and
                        // reports the result in an alert.
                        if (ClumsyCore.ClumsyLib.pilot != null) {
                            var conf = getConf();
                            object conf_obj = null;
                            if (conf != null)
                            {
                                conf_obj = conf.GetValue(ClumsyCore.ClumsyLib.pilot);
                                ClumsyCore.Configuration.conf.msConf = JObject.FromObject(conf_obj);
                            }

                            ClumsyCore.Configuration.ToFile("clumsy.json");
                            UITools.Alert("Fields saved to clumsy.json", "Fields Panel");
                        } else {
                            UITools.Alert("No Pilot loaded! Nothing to Save.", "Alert");
                        }
                    })
                });
                pb.Table("fieldsTable", new[] { "Name", "Value", "Description" }, fieldsList.Count, (row, i) =>
                {
                    var content = fieldsList[i].GetValue();
                    row.Label(fieldsList[i].Name);
                    // Clicking the value label opens an input box prefilled with the current
                    // value.
                    if (row.Label(content))
                    {
                        if (UITools.Input("Edit " + fieldsList[i].Name, content, out string result,
                                "Edit " + fieldsList[i].Name))
                        {
                            try
                            {
                                fieldsList[i].Edit(result);
                            }
                            catch (Exception e)
                            {
                                UITools.RichText("Edit " + fieldsList[i].Name + " Error",
                                    ((ClumsyCore.Utilities.ExceptionFormatter.FormatEx(e))));
                            }
                        }
                    }

                    row.Label(fieldsList[i].Desc);
                });
                pb.Panel.Repaint();
            });
        }

        {
            var pilotObj = ClumsyCore.ClumsyLib.pilot;

            // The first call returns public instance and declared static fields; the second adds
            // public static fields inherited from base classes.
            var fis0 = ClumsyCore.ClumsyLib.pilot.GetType().GetFields();
            var fis1 = ClumsyCore.ClumsyLib.pilot.GetType().GetFields(System.Reflection.BindingFlags.Static |
                                                                      System.Reflection.BindingFlags.Public |
                                                                      System.Reflection.BindingFlags.FlattenHierarchy);

            List<(string Name, Func<string> GetValue, string Desc)> statusList = new();
            foreach (var fi in fis0.Concat(fis1))
            {
                if (!fi.IsDefined(typeof(ClumsyCore.FieldMember)))
                    continue;

                var fm = (ClumsyCore.FieldMember)fi.GetCustomAttribute(typeof(ClumsyCore.FieldMember));
                Func<string> getter;
                // Collection fields are joined with commas, so a list of 1, 2, 3 shows as "1,2,3";
                // dynamic chooses the Join overload at run time.
                if (fi.FieldType.GetInterfaces().Any(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ICollection<>)))
                {
                    // Simple collection of basic values.
                    getter = () =>
                    {
                        dynamic fv = fi.GetValue(pilotObj);
                        return string.Join(",", fv);
                    };
                }
                else
                {
                    // Other fields show their ToString value, or null when the field value is
                    // null.
                    getter = () => fi.GetValue(pilotObj)?.ToString();
                }
                statusList.Add((fi.Name, getter, fm.desc));
            }

            StatusPanel = GUI.DeclarePanel().SetDefaultDocking(Panel.Docking.Right, true).InitSize(420, 420);
            StatusPanel.Define(pb =>
            {
                pb.Panel.ShowTitle("\uF080 Status");
                pb.Table("statusTable", new[] { "Name", "Value", "Description" }, statusList.Count, (row, i) =>
                {
                    var content = statusList[i].GetValue();
                    row.Label(statusList[i].Name);
                    row.Label(content);
                    row.Label(statusList[i].Desc);
                });
                pb.Panel.Repaint();
            });
        }

        List<(string Name, Action Action, string Desc)> actionsList = new();
        {
            // Only parameterless pilot methods marked MethodMember are listed, and they are called
            // on the current pilot.
            foreach (var mi in ClumsyCore.ClumsyLib.pilot.GetType().GetMethods())
            {
                if (mi.IsDefined(typeof(ClumsyCore.MethodMember)) && mi.GetParameters().Length == 0)
                {
                    var mm = (ClumsyCore.MethodMember)mi.GetCustomAttribute(typeof(ClumsyCore.MethodMember));
                    actionsList.Add((mm.name, () => { mi.Invoke(ClumsyCore.ClumsyLib.pilot, null); }, mm.desc));
                }
            }

            // Static methods are taken from every exported type; the pilot argument is ignored for
            // static calls, and exceptions are caught so the panel keeps running.
            foreach (var t in ClumsyCore.Utilities.ReflectionUtils.GetExportedTypes())
            {
                foreach (var mi in t.GetMethods(System.Reflection.BindingFlags.Static |
                                                System.Reflection.BindingFlags.Public))
                {
                    if (mi.IsDefined(typeof(ClumsyCore.MethodMember)) && mi.GetParameters().Length == 0)
                    {
                        var mm = (ClumsyCore.MethodMember)mi.GetCustomAttribute(typeof(ClumsyCore.MethodMember));
                        actionsList.Add((mm.name, () =>
                        {
                            try
                            {
                                mi.Invoke(ClumsyCore.ClumsyLib.pilot, null);
                            }
                            catch (Exception e)
                            {
                                ClumsyCore.Utilities.ExceptionFormatter.FormatEx(e);
                            }
                        }, mm.desc));
                    }
                }
            }

            // The actions panel is docked at the bottom and sized wider than the side panels.
            ActionsPanel = GUI.DeclarePanel().SetDefaultDocking(Panel.Docking.Bottom).InitSize(920, 180);
            ActionsPanel.Define(pb =>
            {
                pb.Panel.ShowTitle("\uF0AD Actions");

                pb.Table("actionsTable", new[] { "Name", "Execute", "Description" }, actionsList.Count, (row, i) =>
                {
                    row.Label(actionsList[i].Name);
                    if (row.ButtonGroup(new[] { "\uF144" }) == 0)
                    {
                        actionsList[i].Action();
                    }

                    row.Label(actionsList[i].Desc);
                });
                pb.Panel.Repaint();
            });
        }
    }

    #endregion
}
