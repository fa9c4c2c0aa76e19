/*
 * Builds the desktop UI for a loaded robot pilot. The static constructor extracts the embedded
 * icon and car model and hooks the core Painter callbacks, so pilot drawings are forwarded to
 * CycleGUI painters of the same name. It also starts a thread that redraws the robot pose every 50
 * ms. StartLocal opens the local terminal, then the main panel, and, when a pilot is already
 * loaded, the Fields, Status and Actions panels; their rows are found by reflection over
 * FieldMember and MethodMember attributes. The main panel picks a pilot DLL, runs movement tests
 * and opens a layout editor whose viewport, panel and drawing thread share static fields. Checkbox
 * choices from the editor are kept in a JSON file that the drawing thread also reads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using CycleGUI;
using CycleGUI.API;
using CycleGUI.Terminals;
using FundamentalLib;
using CalvanexWeaverUtilities;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

using ClumsyCore;
using ClumsyCore.Pilot;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;

using MenuItem = CycleGUI.MenuItem;
using Painter = ClumsyCore.DTools.Painter;
using FieldMember = ClumsyCore.FieldMember;
using Vector3 = System.Numerics.Vector3;
using PropDisplayMode = CycleGUI.API.SetWorkspacePropDisplayMode.PropDisplayMode;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Utilities;
using ClumsyDance.Sensors;
using LayoutDesc = ClumsyCore.LayoutDefinition;

namespace ClumsyLite;

public class ClumsyUI
{
    /// <summary>
    /// Bytes of the first embedded resource whose name contains ".ico"; the static constructor
    /// fills this and StartLocal hands it to the local terminal as its icon.
    /// </summary>
    internal static byte[] IcoBytes;
    /// <summary>
    /// Read by StartLocal for console visibility and tray behaviour, and serialized by
    /// SaveClumsyJson; StartLocal dereferences it, so it has to be assigned before StartLocal is
    /// called.
    /// </summary>
    internal static ConsoleConfig ConsoleConfig;

    /// <summary>
    /// Built by PrepareBasicPanels; all three dock on the right by default.
    /// </summary>
    public static Panel FieldsPanel;
    public static Panel StatusPanel;
    public static Panel ActionsPanel;

    /// <summary>
    /// Backing value for FollowRobot, also read by the main panel menu to show the checked state of
    /// "Follow Robot".
    /// </summary>
    private static bool followRobot = false;

    /// <summary>
    /// Win32 console handle, used with ShowWindow for the start-up visibility and the tray menu's
    /// Show/Hide Console items.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// nCmdShow values passed to ShowWindow.
    /// </summary>
    const int SW_HIDE = 0;
    const int SW_SHOW = 5;

    /// <summary>
    /// Reads its rows by reflection once, when called, and needs a loaded pilot because it
    /// dereferences ClumsyLib.pilot. Each table reads live values through closures on every frame,
    /// so the shown values follow the objects and are not a copy taken at build time.
    /// </summary>
    private static void PrepareBasicPanels()
    {
        // Each entry pairs a field name and description with a getter and a setter that work on
        // the live object through reflection.
        var fieldsList = new List<(string name,Func<string> getvalue,string desc,Action<string> setvalue)>();
        //the basic config
        var fields = ClumsyCore.Configuration.conf.GetType().GetFields();
        foreach (var field in fields)
        {
            // Only fields marked with FieldMember become rows; all other public fields are
            // ignored.
            if (!Attribute.IsDefined(field, typeof(FieldMember)))
                continue;
            FieldMember fm = (FieldMember)Attribute.GetCustomAttribute(field, typeof(FieldMember));
            var locked = fm.locked;
            fieldsList.Add((field.Name, () => field.GetValue(ClumsyCore.Configuration.conf)?.ToString(), fm.desc,
                str =>
                {
                    // Convert.ChangeType turns the typed text into the field's type: for example,
                    // "12" entered for an int field stores 12. Text that cannot be converted
                    // throws, and the table's catch shows that error.
                    field.SetValue(ClumsyCore.Configuration.conf, Convert.ChangeType(str, field.FieldType));
                }));
        }
        
        //other fields
        var fConf = getConf();
        // When the pilot has no conf field, the method returns here, so none of the Fields, Status
        // or Actions panels are created.
        if (fConf == null)
            return;

        // For a static conf field, FieldInfo.GetValue ignores the pilot instance passed here.
        var pilotConf = fConf.GetValue(ClumsyCore.ClumsyLib.pilot);
        fields = pilotConf.GetType().GetFields();       //only use public fields for now
        foreach (var field in fields)
        {
            if (!Attribute.IsDefined(field, typeof(FieldMember)))
                continue;
            FieldMember fm = (FieldMember)Attribute.GetCustomAttribute(field, typeof(FieldMember));
            var locked = fm.locked;
            fieldsList.Add((field.Name, () => field.GetValue(pilotConf)?.ToString(), fm.desc,str =>
            {
                // The closure captures the conf object read above, so edits are written into that
                // instance.
                field.SetValue(pilotConf, Convert.ChangeType(str, field.FieldType));
            }));
        }

        FieldsPanel = GUI.DeclarePanel().SetDefaultDocking(Panel.Docking.Right);
        FieldsPanel.Define(pb =>
        {
            pb.Panel.ShowTitle("Fields");

            // Save serializes the pilot's current conf object into msConf before writing
            // clumsy.json, so values edited in the table end up in the file. Without a pilot it
            // only shows an alert.
            pb.MenuBar([
                new MenuItem("Save",
                    () =>
                    {
                        if (ClumsyCore.ClumsyLib.pilot != null)
                        {
                            var fConf = getConf();
                            object pilotConf = null;
                            if (fConf != null)
                            {
                                pilotConf = fConf.GetValue(ClumsyCore.ClumsyLib.pilot);
                                ClumsyCore.Configuration.conf.msConf = JObject.FromObject(pilotConf);
                            }
                            ClumsyCore.Configuration.ToFile("clumsy.json");
                            UITools.Alert("Fields saved to clumsy.json", "Fields Panel");
                            return;
                        }
                        UITools.Alert("No Pilot loaded! Nothing to Save.", "Alert");
                    }),
            ]);
            // The row callback calls each getter again on every frame.
            pb.Table("fieldsTable", ["Name", "Value", "Description"], fieldsList.Count,
                (row, i) =>
                {
                    var value = fieldsList[i].getvalue();
                    row.Label(fieldsList[i].name);

                    //Lets you edit field's value!
                    if (row.Label(value))
                    {
                        // Clicking a value label opens an input prompt prefilled with the current
                        // text. A confirmed value goes through the setter, and the repaint shows
                        // the new value.
                        if (UITools.Input("Edit " + fieldsList[i].name, value, out var newV,"Edit " + fieldsList[i].name,"Input Required"))
                        {
                            try
                            {
                                fieldsList[i].setvalue(newV);
                                pb.Panel.Repaint(max_frame_rate: 30);
                            }
                            catch (Exception e)
                            {
                                // A failed conversion or assignment is shown as a rich-text window
                                // instead of leaving the panel handler as an exception.
                                UITools.RichText("Edit " + fieldsList[i].name + " Error", e.FormatEx());
                            }
                        }
                    }

                    row.Label(fieldsList[i].desc);
                });
        });

        object pilot = ClumsyCore.ClumsyLib.pilot;
        // GetFields() without flags already returns public static fields declared on the pilot's
        // own type, so such a field is listed twice after the Concat. The flattened lookup adds
        // public statics inherited from base types.
        FieldInfo[] fieldsPub = ClumsyCore.ClumsyLib.pilot.GetType().GetFields();
        FieldInfo[] fieldsStatic =
            ClumsyCore.ClumsyLib.pilot.GetType().GetFields(BindingFlags.Static | BindingFlags.Public |
                                                           BindingFlags.FlattenHierarchy);

        List<(string name, Func<string>, string desc)> statusList = new List<(string, Func<string>, string)>();
        foreach (var field in fieldsPub.Concat(fieldsStatic))
        {
            if (!Attribute.IsDefined(field, typeof(FieldMember)))
                continue;
            FieldMember fm = (FieldMember)Attribute.GetCustomAttribute(field, typeof(FieldMember));
            Func<string> conversion;

            // Fields whose type implements ICollection<T> are joined with commas. The dynamic cast
            // lets string.Join bind its IEnumerable<T> overload at run time: for example, a
            // List<int> holding 1, 2, 3 shows "1,2,3".
            if (field.FieldType.GetInterfaces()
                .Any(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ICollection<>)))
                conversion = () => string.Join(",", (dynamic)field.GetValue(pilot));
            else
                conversion = () => field.GetValue(pilot)?.ToString();

            statusList.Add((field.Name, conversion, fm.desc));
        }

        // The repaint at up to 30 frames per second keeps the status values current while the
        // panel is open.
        StatusPanel = GUI.DeclarePanel().SetDefaultDocking(Panel.Docking.Right);
        StatusPanel.Define(pb =>
        {
            pb.Panel.ShowTitle("Status");
            pb.Table("statusTable", ["Name", "Value", "Description"], statusList.Count,
                (row, i) =>
                {
                    var value = statusList[i].Item2();
                    row.Label(statusList[i].name);
                    row.Label(value);
                    row.Label(statusList[i].desc);
                });
            pb.Panel.Repaint(max_frame_rate: 30);
        });

        // Action rows are the pilot's own MethodMember methods, followed by public static
        // MethodMember methods of the exported types.
        List<(string name, Action, string desc)> actionsList = new List<(string, Action, string)>();

        {
            var methods = ClumsyCore.ClumsyLib.pilot.GetType().GetMethods();

            foreach (var mi in methods)
            {
                if (!Attribute.IsDefined(mi, typeof(MethodMember)))
                    continue;

                // Methods with parameters are skipped because the Execute button has no way to
                // pass arguments.
                if (mi.GetParameters().Length > 0)
                    continue;

                MethodMember mm = (MethodMember)Attribute.GetCustomAttribute(mi, typeof(MethodMember));
                // Exceptions thrown by these pilot methods are not caught in this closure, so they
                // leave the row callback.
                actionsList.Add((mm.name, () => mi.Invoke(ClumsyCore.ClumsyLib.pilot, null),
                    mm.desc));
            }

            //other methods
            foreach (var type in ReflectionUtils.GetExportedTypes())
            {
                // Only public static methods are taken here; MethodInfo.Invoke ignores the pilot
                // target passed for a static method.
                methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static);
                foreach (var mi in methods)
                {
                    if (!Attribute.IsDefined(mi, typeof(MethodMember)))
                        continue;

                    if (mi.GetParameters().Length > 0)
                        continue;

                    MethodMember mm = (MethodMember)Attribute.GetCustomAttribute(mi, typeof(MethodMember));
                    actionsList.Add((mm.name, () =>
                    {
                        try
                        {
                            mi.Invoke(ClumsyCore.ClumsyLib.pilot, null);
                        }
                        catch (Exception e)
                        {
                            e.FormatEx();
                        }
                    }, mm.desc));
                }
            }

            ActionsPanel = GUI.DeclarePanel().SetDefaultDocking(Panel.Docking.Right);
            ActionsPanel.Define(pb =>
            {
                pb.Panel.ShowTitle("Actions");
                pb.Table("actionsTable", ["Name", "Execute", "Description"], actionsList.Count,
                    (row, i) =>
                    {
                        row.Label(actionsList[i].Item1);
                        // ButtonGroup returns the index of the clicked button; with a single
                        // button, 0 means it was pressed on this frame.
                        if (row.ButtonGroup(["\uF144"]) == 0)
                        {
                            actionsList[i].Item2.Invoke();
                        }

                        row.Label(actionsList[i].desc);
                    });
                pb.Panel.Repaint(max_frame_rate: 30);
            });
        }
    }

    /// <summary>
    /// Runs once before the first use of ClumsyUI, so everything set up here is ready before
    /// StartLocal builds any panel.
    /// </summary>
    static ClumsyUI()
    {
        // First throws when no resource name contains ".ico", and the type then fails to
        // initialize.
        Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream((Assembly.GetExecutingAssembly().GetManifestResourceNames().First(p => p.Contains(".ico"))));
        IcoBytes = new BinaryReader(stream).ReadBytes((int)stream.Length);

        // A failed copy is only logged; the ReadAllBytes below then throws unless an
        // assets/kiva.glb from an earlier run is still present.
        CopyFileFromEmbeddedResources("ClumsyLite.Assets","kiva.glb","assets");
        // Registers the model class "basic_car" as a combination of quarter turns about Z and X.
        // The main view and the layout editor later place instances of it by this name.
        CycleGUI.Workspace.AddProp(new LoadModel()
        {
            detail = new Workspace.ModelDetail(File.ReadAllBytes("assets/kiva.glb"))
            {
                Rotate = System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitZ,(float)Math.PI/2)*
                         System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitX,(float)Math.PI/2),
                Scale = 1f
            },
            name = "basic_car"
        });

        //UI's visualize stuff
        Painter.onGraphAdded = (p, graph) =>
        {
            //simple add a local-to-global transition
            //Painter自动计算出来全局地图并Render时不用关注
            var robotPose = DetourInterface.lastOriginalLocation;
            // The robot pose is read once for each added graph, so local graphs are placed with
            // the pose that holds at the moment they are added.
            Tuple<double, double, double> robotPoseTuple =
                new Tuple<double, double, double>(robotPose.x, robotPose.y, robotPose.th);

            // Each core painter is mapped to the CycleGUI painter with the same name.
            CycleGUI.Painter painter = CycleGUI.Painter.GetPainter(p.name);

            switch (graph)
            {
                case Painter.Dot dot:
                {
                    var dPos = dot.Vector3;
                    if (!p.global)
                    {
                        // For a painter that is not global, the point counts as relative to the
                        // robot; Transform2D with the pose (x, y, th) gives world x and y, and z
                        // is dropped. The "+ 0d" widens the floats to double.
                        var glPos = LessMath.Transform2D(robotPoseTuple, Tuple.Create(dPos.X + 0d, dPos.Y + 0d, 0d));
                        dPos.X = (float)glPos.Item1;
                        dPos.Y = (float)glPos.Item2;
                    }

                    // Positions are divided by 1000 for the workspace: for example, a dot at
                    // (1500, -200) is drawn at (1.5, -0.2).
                    painter.DrawDot(dot.Color, dPos/1000f, dot.Size);
                    break;
                }
                case Painter.Line line:
                {
                    Vector3 src = line.Src;
                    Vector3 dst = line.Dst;
                    // A nonzero VectorDir turns the line into a vector drawn from Src. It returns
                    // before the local-to-global transform, so only Src is scaled.
                    if (line.VectorDir != Vector3.Zero)
                    {
                        painter.DrawVector(src/1000f, line.VectorDir, line.Color, line.Width, line.VectorPixelNum);
                        break;
                    }
                    if (!p.global)
                    {
                        var glSrc = LessMath.Transform2D(robotPoseTuple, Tuple.Create(src.X + 0d, src.Y + 0d, 0d));
                        src.X = (float)glSrc.Item1;
                        src.Y = (float)glSrc.Item2;
                        var glDst = LessMath.Transform2D(robotPoseTuple, Tuple.Create(dst.X + 0d, dst.Y + 0d, 0d));
                        dst.X = (float)glDst.Item1;
                        dst.Y = (float)glDst.Item2;
                    }
                    // Arrow flags are ORed: StartArrow sets Positive and EndArrow sets Negative,
                    // so a line with both arrows carries both flags.
                    painter.DrawLine(line.Color, src/1000f, dst/1000f, line.Width,
                        (line.StartArrow ? CycleGUI.Painter.ArrowType.Positive : 0) |
                        (line.EndArrow ? CycleGUI.Painter.ArrowType.Negative : 0),
                        line.DashDensity);
                    break;
                }
                case Painter.Text text:
                {
                    // Text positions are only scaled and are never moved into world coordinates,
                    // even for local painters.
                    painter.DrawText(text.color, text.Position/1000f, text.text);
                    break;
                }
            }
        };
        // Clearing a core painter clears the CycleGUI painter with the same name.
        Painter.onClear = (Painter painter) =>
        {
            CycleGUI.Painter.GetPainter(painter.name).Clear();
        };
        // This loop never ends. Every 50 ms it redraws the heading arrow on painter "main", moves
        // the "CarInWorld" instance of basic_car to the current pose, and re-issues its
        // transparency and the display mode.
        Thread t1 = new Thread(() =>
        {
            var mapper = UI.GetPainter("main");

            while (true)
            {
                Thread.Sleep(50);
                var robotPose = DetourInterface.lastOriginalLocation;

                mapper.Clear();
                var pos = new Vector3((float)robotPose.x, (float)(robotPose.y), 0);
                // The heading th is in degrees and is converted to radians: for example, th = 90
                // gives the direction (0, 1, 0).
                mapper.DrawVector(Color.Red, pos,
                    new Vector3((float)Math.Cos(robotPose.th / 180 * Math.PI),
                        (float)Math.Sin(robotPose.th / 180 * Math.PI), 0), 3, 30);

                Workspace.AddProp(new PutModelObject()
                {
                    clsName = "basic_car", name = "CarInWorld",
                    newPosition = pos / 1000,
                    newQuaternion = System.Numerics.Quaternion.CreateFromAxisAngle(
                        System.Numerics.Vector3.UnitZ,
                        (float)(robotPose.th / 180 * Math.PI)
                    )
                });

                new SetObjectApperance() { namePattern = "CarInWorld", transparency = 0.2f }.IssueToDefault();

                // Props named layout_* are hidden from the default view on every tick, so the
                // layout editor's car and drawings show only in its own viewport.
                new SetWorkspacePropDisplayMode()
                    { mode = PropDisplayMode.AllButSpecified, namePattern = "layout_*" }.IssueToDefault();
            }
        }) { Name = "UpdateClumsyCarPos" };
        t1.Start();
    }

    public static void StartLocal()
    {
        // The console window is hidden or shown at start, as ConsoleConfig says.
        ShowWindow(GetConsoleWindow(), ConsoleConfig.HideConsoleOnStart ? SW_HIDE : SW_SHOW);
        LocalTerminal.SetIcon(IcoBytes, "Clumsy");
        LocalTerminal.AddMenuItem("Exit", LocalTerminal.Terminate);
        LocalTerminal.AddMenuItem("Show Console", () => { ShowWindow(GetConsoleWindow(), SW_SHOW); });
        LocalTerminal.AddMenuItem("Hide Console", () => { ShowWindow(GetConsoleWindow(), SW_HIDE); });
        LocalTerminal.SetTitle(
            "ClumsyLite-" + (IntPtr.Size == 4 ? "x86" : "x64") + ", CI=" +
            G.CompileInfo);
        // In headless mode no panels are built.
        LocalTerminal.Start(ConsoleConfig.MinimizeToTray);
        if (LocalTerminal.Headless)
            return;

        PrepareMainPanel();
        // In this class the basic panels are built only here, so a pilot that is loaded later from
        // the main panel's DLL button gets no Fields, Status or Actions panels.
        if (ClumsyCore.ClumsyLib.pilot != null)
            PrepareBasicPanels();
    }

    public static void StartRemote()
    {
    }

    /// <summary>
    /// Set once by PrepareMainPanel; the null check there stops the main panel from being prompted
    /// a second time.
    /// </summary>
    private static Panel _mainPanel;

    private static void PrepareMainPanel()
    {
        if (_mainPanel != null)
            return;
        
        _mainPanel = GUI.PromptPanel(MainPanelHandler());
        // When the terminal that shows the main panel quits, the panel is moved back to the local
        // terminal.
        _mainPanel.IfTerminalQuit(() => { _mainPanel.SwitchTerminal(GUI.localTerminal); });
    }

    /// <summary>
    /// Setting this attaches the camera to CarInWorld (an empty earth detaches it). When following,
    /// the camera looks at the zero offset and the pan range is 1. Otherwise it looks at the
    /// robot's current position divided by 1000, and panning has no limit.
    /// </summary>
    public static bool FollowRobot
    {
        get => followRobot;
        set
        {
            followRobot = value;
            Workspace.Prop(new SetObjectMoonTo() { earth = FollowRobot ? "CarInWorld" : "", name = "me::camera" });
            new SetCamera()
            {
                lookAt = followRobot ? System.Numerics.Vector3.Zero : new System.Numerics.Vector3(
                    (float)DetourInterface.lastOriginalLocation.x,
                    (float)DetourInterface.lastOriginalLocation.y,
                    0) / 1000,
                pan_range = new System.Numerics.Vector3(FollowRobot ? 1 : float.MaxValue)
            }.IssueToTerminal(GUI.defaultTerminal);
        }
    }

    /// <summary>
    /// The test most recently started from the main panel; the Stop row calls TestStop on it.
    /// </summary>
    private static ClumsyCore.Pilot.MovementTest _testMovement = null;

    /// <summary>
    /// The returned handler runs on every frame of the main panel, so the reflection scans below
    /// are repeated each frame.
    /// </summary>
    private static PanelBuilder.CycleGUIHandler MainPanelHandler()
    {
        return pb =>
        {
            pb.Panel.ShowTitle("Clumsy");
            pb.MenuBar([
                new MenuItem("View", subitems: [
                        new MenuItem("Follow Robot", () => { FollowRobot = !FollowRobot; }, isChecked: FollowRobot),
                        new MenuItem("Reset Camera", () =>
                        {
                            FollowRobot = false;
                            new SetCamera()
                            {
                                lookAt = System.Numerics.Vector3.Zero,
                                altitude = (float)Math.PI / 2,
                                azimuth = -(float)Math.PI / 2,
                                distance = 10
                            }.IssueToDefault();
                        }),
                    ]),
            ]);

            if (ClumsyCore.ClumsyLib.pilot != null)
            {
                pb.Label(ClumsyCore.ClumsyLib.pilot.GetType().Assembly.GetName().Name + " Loaded");
            }
            else
            {
                // The chosen DLL is copied into the working directory under its own file name, and
                // copy errors are ignored. The name is then stored as the script, both config
                // files are saved, and ClumsyLib.StartAll is called.
                if (pb.Button("Choose Pilot DLL") && UITools.FileBrowser("Choose Pilot DLL", out var result))
                {
                    var file = Path.GetFileName(result);
                    try
                    {
                        File.Copy(result, file, true);
                    }
                    catch { }
                    ClumsyCore.Configuration.conf.script = file;
                    SaveClumsyJson();

                    ClumsyCore.ClumsyLib.StartAll();
                }
            }

            // Without a pilot nothing more is drawn, and the repaint keeps polling until one is
            // loaded.
            if (ClumsyCore.ClumsyLib.pilot == null)
            {
                pb.Panel.Repaint(max_frame_rate: 30);
                return;
            }

            // Open and Close are exclusive because both test whether _layoutViewport is null.
            if (_layoutViewport == null && pb.Button("\uF2D2 Open Layout Editor"))
            {
                OpenLayoutEditor();
            }

            if (_layoutViewport != null && pb.Button("\uF2D3 Close Layout Editor"))
            {
                // The drawing loop's flag is cleared first so the thread stops after its current
                // pass. The viewport and panel are then closed, and the selection is cleared.
                _layoutRendering = false;
                _layoutViewport.Exit();
                _layoutViewport = null;
                _layoutPanel.Exit();
                _layoutPanel = null;
                _selectedComponents.Clear();
            }
            
            // Only types in the pilot's assembly that derive from MovementTest and carry
            // MovementTestAttribute are listed; types without the attribute are logged and
            // skipped.
            Type[] testList = Assembly.GetAssembly(ClumsyCore.ClumsyLib.pilot.GetType()).GetTypes().Where(t => typeof(ClumsyCore.Pilot.MovementTest).IsAssignableFrom(t))
                .Where(mt =>
                {
                    if (mt.GetCustomAttribute<MovementTestAttribute>() == null)
                    {
                        // Log or debug output for further investigation
                        DLog.Log("MovementTest " + mt.Name + " didn't define MovementTestAttribute!");
                        return false;
                    }

                    return true;
                }).ToArray();
            
            // Row 0 is the Stop row and row i shows testList[i - 1]: for example, two tests give
            // three rows.
            pb.Table("TestButtons", ["Name", "Execute", "Description"], testList.Length + 1, (row, i) =>
            {
                if (i == 0)
                {
                    row.Label("Stop");
                    if (row.ButtonGroup(["\uF28D"]) == 0)
                    {
                        try
                        {
                            // Errors from TestStop are ignored, and the alert is shown even when
                            // no test has been started.
                            _testMovement?.TestStop();
                        }
                        catch
                        {
                        }
                        finally
                        {
                            UITools.Alert("Movement Terminated.", "Stop Button");
                        }
                    }

                    row.Label("Terminate current movement test.");
                    return;
                }

                var mt = testList[i - 1];
                var ma = mt.GetCustomAttribute<MovementTestAttribute>();
                row.Label(ma.name);
                if (row.ButtonGroup(["\uF144"], ["Execute"]) == 0)
                {
                    // The test type needs a public parameterless constructor. _testMovement is
                    // replaced even if an earlier test is still running on its thread.
                    var test = (ClumsyCore.Pilot.MovementTest)mt.GetConstructor(Type.EmptyTypes).Invoke(null);
                    _testMovement = test;

                    // Each test runs on its own thread so the panel keeps drawing, and errors from
                    // the test appear as rich text.
                    new Thread(() =>
                    {
                        try
                        {
                            test.Test();
                        }
                        catch (Exception e)
                        {
                            UITools.RichText("Movement test " + ma.name + " error", ": " + e.FormatEx());
                        }
                    }).Start();
                }
                row.Label(ma.desc);
            }, enumerable: false, name:"Test Buttons");
            pb.Panel.Repaint(max_frame_rate: 30);
        };
    }

    /// <summary>
    /// Keeps checkbox states by key in a ConcurrentDictionary loaded from checkbox_status.json. The
    /// editor table writes to it and the drawing thread reads from it.
    /// </summary>
    internal class CheckBoxStatusRecord
    {
        readonly ConcurrentDictionary<string, bool> _status;

        public CheckBoxStatusRecord()
        {
            try
            {
                lock (this)
                {
                    if (File.Exists("checkbox_status.json"))
                    {
                        var json = File.ReadAllText("checkbox_status.json");
                        // An empty file or a literal null deserializes to null; the Count call
                        // then throws, and the catch starts with an empty dictionary.
                        _status =
                            JsonConvert.DeserializeObject<ConcurrentDictionary<string, bool>>(json);
                        Console.WriteLine(_status.Count);
                    }
                    else
                    {
                        _status = new ConcurrentDictionary<string, bool>();
                    }
                }
            }
            catch (Exception e)
            {
                _status = new ConcurrentDictionary<string, bool>();
                // On any load failure the formatted exception goes to Zalsazo.ToastText, and the
                // record starts empty.
                Zalsazo.ToastText(ClumsyCore.Utilities.ExceptionFormatter.FormatEx(e), "checkbox_status");
            }
        }

        public bool TryGetValue(string name, out bool check)
        {
            return _status.TryGetValue(name, out check);
        }

        /// <summary>
        /// Each call rewrites the whole file, and the components table calls it for every row on
        /// every frame. The lock serializes the file writes, while the concurrent dictionary lets
        /// the drawing thread read without locking.
        /// </summary>
        public void Update(string name, bool check)
        {
            _status[name] = check;
            //saves to file
            lock (this)
            {
                var json = JsonConvert.SerializeObject(_status, Formatting.Indented);
                File.WriteAllText("checkbox_status.json", json);
            }
        }
    }

    /// <summary>
    /// Created when the type is initialized, which is when checkbox_status.json is read.
    /// </summary>
    internal static CheckBoxStatusRecord CheckBoxStatus = new();

    private static Viewport _layoutViewport = null;
    private static Panel _layoutPanel = null;
    private static Thread _layoutVisThread = null;

    /// <summary>
    /// Opens a workspace viewport that shows only layout_* props, places layout_car at the origin
    /// with a red X-axis arrow on painter layout_arrow, opens the editor panel and starts
    /// LayoutVisualize. The layout_ prefix is what the main view hides.
    /// </summary>
    internal static void OpenLayoutEditor()
    {
        _layoutViewport = GUI.PromptWorkspaceViewport((panel) =>
        {
            panel.ShowTitle("Layout Viewport");
        });
        Workspace.AddProp(new PutModelObject()
        {
            clsName = "basic_car", name = "layout_car",
            newPosition = Vector3.Zero
        });
        new SetWorkspacePropDisplayMode()
        {
            mode = PropDisplayMode.NoneButSpecified,
            namePattern = "layout_*"
        }.IssueToTerminal(_layoutViewport);
        new SetObjectApperance() { namePattern = "layout_car", transparency = 0.2f }.IssueToTerminal(_layoutViewport);

        UI.GetPainter("layout_arrow").DrawVector(Color.Red, Vector3.Zero, Vector3.UnitX, 3, 30);
        _layoutPanel = GUI.PromptPanel(LayoutEditorHandler());

        // The flag is set before the thread starts so that a Close issued at once can clear it.
        _layoutRendering = true;
        _layoutVisThread = new Thread(LayoutVisualize);
        _layoutVisThread.Start();
    }

    /// <summary>
    /// Saves like the Fields panel's Save, and also writes ConsoleConfig to clumsyconsole.json;
    /// clumsy.json is written even when no pilot is loaded.
    /// </summary>
    private static void SaveClumsyJson()
    {
        if (ClumsyCore.ClumsyLib.pilot != null)
        {
            var fConf = getConf();
            object pilotConf = null;
            if (fConf != null)
            {
                pilotConf = fConf.GetValue(ClumsyCore.ClumsyLib.pilot);
                ClumsyCore.Configuration.conf.msConf = JObject.FromObject(pilotConf);
            }
        }

        ClumsyCore.Configuration.ToFile("clumsy.json");
        File.WriteAllText("clumsyconsole.json", JsonConvert.SerializeObject(ConsoleConfig, Formatting.Indented));
    }

    /// <summary>
    /// The plain lookup finds public fields named conf on the pilot type; the fallback with
    /// FlattenHierarchy also finds a public static conf declared on a base type. It returns null
    /// when neither exists.
    /// </summary>
    private static FieldInfo getConf()
    {
        var fConf = ClumsyCore.ClumsyLib.pilot.GetType().GetField("conf");
        if (fConf == null)
        {
            fConf = ClumsyCore.ClumsyLib.pilot.GetType().GetField("conf", BindingFlags.Static | BindingFlags.Public |
                                                                          BindingFlags.FlattenHierarchy);
        }

        return fConf;
    }
    
    /// <summary>
    /// The resource name is the directory and file name joined by a dot: for example,
    /// "ClumsyLite.Assets" and "kiva.glb" give "ClumsyLite.Assets.kiva.glb", written to
    /// assets/kiva.glb under the current directory. An existing file is overwritten, and every
    /// failure is only logged.
    /// </summary>
    private static void CopyFileFromEmbeddedResources(string resourceDirectory, string fileName, string relativePath = "")
    {
        try
        {
            string resourcePath = resourceDirectory + "." + fileName;
            using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
            {
                if (resourceStream == null)
                {
                    throw new Exception("Embedded resource " + resourcePath + " not found");
                }

                string outputFilePath = Path.Combine(Directory.GetCurrentDirectory(), relativePath, fileName);

                string outputDirectory = Path.GetDirectoryName(outputFilePath);
                if (!Directory.Exists(outputDirectory))
                {
                    Directory.CreateDirectory(outputDirectory);
                }

                using (FileStream outputStream = new FileStream(outputFilePath, FileMode.Create))
                {
                    resourceStream.CopyTo(outputStream);
                    Console.WriteLine("Successfully copied " + fileName);
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Failed to copy " + fileName + ". " + e.FormatEx());
        }
    }
    public static Viewport GetLayoutViewport() => _layoutViewport;

    /// <summary>
    /// Components picked with Edit; LayoutVisualize draws these in red.
    /// </summary>
    private static List<Component> _selectedComponents = new List<Component>();
    /// <summary>
    /// Runs on every frame: it lists the layout components, then shows fields, status and actions
    /// only when exactly one component is selected.
    /// </summary>
    private static PanelBuilder.CycleGUIHandler LayoutEditorHandler()
    {
        return pb =>
        {
            pb.Panel.ShowTitle("Editor");
            pb.MenuBar([
                new MenuItem("Reset Camera", () =>
                {
                    new SetCamera()
                    {
                        lookAt = Vector3.Zero,
                        altitude = (float)Math.PI / 2,
                        azimuth = -(float)Math.PI / 2,
                        distance = 10
                    }.IssueToTerminal(_layoutViewport);
                }),
            ]);
            // A copy of the list is taken per frame, so a Remove made while the table is drawn
            // does not change the rows being drawn.
            List<Component> components = Configuration.conf.layout.components.ToList();
            
            pb.Table("components-table", ["Type", "Name", "Action", "Visualize"], components.Count, (row, i) =>
            {
                Component c = components[i];
                string componentName = CalvanexWeaverUtilities.Utilities.I18N.GetDocument(c.GetType()).Name;
                row.Label(componentName);
                row.Label(c.name);
                int operate = row.ButtonGroup(["\uF040", "\uF047", "\uF1F8"], ["Edit", "Move", "Delete"]);
                if (operate == 0) // edit
                {
                    _selectedComponents = [c];
                }
                else if (operate == 1) // move
                {

                }
                else if (operate == 2) // delete
                {
                    if (UITools.Confirmation($"Delete {componentName}-{c.name}?", "Confirmation"))
                    {
                        // The component leaves the configuration list, and later rows move up one
                        // index; their checkbox keys include the index, so they then read the keys
                        // of the rows above them.
                        Configuration.conf.layout.components.Remove(c);
                    }
                }

                bool check;
                // A key is built from the name and row index, for example
                // "components-table-lidar-2"; an unseen key starts as false. LayoutVisualize
                // builds the same key because it walks the same list in the same order.
                if (!CheckBoxStatus.TryGetValue($"components-table-{c.name}-{i}", out check))
                {
                    CheckBoxStatus.Update($"components-table-{c.name}-{i}", false);
                    check = false;
                }
                row.Checkbox(ref check, "To Visualize");
                CheckBoxStatus.Update($"components-table-{c.name}-{i}", check);
            }, enumerable: false, name:"Components List");

            if (_selectedComponents.Count == 0)
            {
                pb.Label("No component selected.");
                return;
            }
            if (_selectedComponents.Count > 1)
            {
                pb.Label("Multiple components selected.");
                return;
            }

            // The selection holds exactly one component at this point.
            Component selected = _selectedComponents.ToArray()[0];
            var fields = selected.GetType().GetFields();

            //edit status
            pb.Table("component-fields-table", ["Field", "Value"], fields.Length, (row, i) =>
            {
                row.Label(fields[i].Name);

                // Values are shown as JSON, and edits are parsed as JSON into the field's type:
                // for example, a double field accepts 1.5, while a string needs quotes. Invalid
                // JSON throws from DeserializeObject, and this handler does not catch it.
                string value = JsonConvert.SerializeObject(fields[i].GetValue(selected));
                bool editable = true;
                // The id field is shown in gray and cannot be edited.
                if (fields[i].Name == "id")
                {
                    row.SetColor(Color.DarkGray);
                    editable = false;
                }
                if (row.Label(value) && editable)
                {
                    // edit
                    if (UITools.Input($"Enter value for {fields[i].Name}", value, out var newV, "", "Input Required"))
                    {
                        fields[i].SetValue(selected, JsonConvert.DeserializeObject(newV, fields[i].FieldType));
                    }
                }
            }, 10, true, "Fields");

            // The Status table appears only when getStatus returns non-null, and shows only
            // SensorStatusMember fields under their attribute names.
            var stat = selected.getStatus();
            if (stat != null)
            {
                var stats = stat.GetType()
                    .GetFields().Where(f => Attribute.IsDefined(f, typeof(SensorStatusMember)))
                    .Select(f => ((SensorStatusMember)Attribute.GetCustomAttribute(f, typeof(SensorStatusMember)),
                        f))
                    .Select(value => (value.Item1.name, value.f.GetValue(stat)?.ToString())).ToList();
                pb.Table("component-status-table", ["Status", "Value"], stats.Count, (row, i) =>
                {
                    row.Label(stats[i].Item1);
                    row.Label(stats[i].Item2);
                }, 10, true, "Status");
            }

            //edit actions
            
            var actions = selected.GetType().GetMethods()
                .Where(info => Attribute.IsDefined(info, typeof(MethodMember)))
                .Select(mi => ((MethodMember)Attribute.GetCustomAttribute(mi, typeof(MethodMember)), mi))
                .Select(value => (value.Item1.name, new Action(() => value.mi.Invoke(selected, null)))).ToList();

            // Each Execute calls the method on the selected component with no arguments.
            pb.Table("component-action-table", ["Action", "Execute"], actions.Count, (row, i) =>
            {
                row.Label(actions[i].Item1);
                if (row.ButtonGroup(["\uF144"], ["Execute"]) == 0)
                {
                    actions[i].Item2.Invoke();
                }
            }, 10, true, "Actions");

            pb.Panel.Repaint(max_frame_rate: 30);
        };
    }

    /// <summary>
    /// Loop flag for LayoutVisualize; Close Layout Editor clears it, and the loop ends after its
    /// current sleep.
    /// </summary>
    private static bool _layoutRendering = false;
    /// <summary>
    /// The last lidar tick drawn for each component, so an unchanged frame is not drawn again.
    /// </summary>
    private static Dictionary<Component, long> _componentTick = new Dictionary<Component, long>();

    /// <summary>
    /// Runs on its own thread until _layoutRendering is cleared, drawing each checked component on
    /// its own layout_ painter.
    /// </summary>
    private static void LayoutVisualize()
    {
        _layoutRendering = true;
        while (_layoutRendering)
        {
            var comps = Configuration.conf.layout.components.ToList();
            for (var ci = 0; ci < comps.Count; ci++)
            {
                var comp = comps[ci];
                var key = $"layout_{comp.name}";
                var painter = UI.GetPainter(key);
                // A component with a missing or unchecked key has its painter cleared and is
                // skipped.
                if (!CheckBoxStatus.TryGetValue($"components-table-{comp.name}-{ci}", out var check)
                    || !check)
                {
                    painter.Clear();
                    continue;
                }

                var clr = _selectedComponents.Contains(comp) ? Color.Red : Color.LightCyan;
                if (comp is Lidar3D lidar)
                {
                    var status = (Lidar3D.Lidar3DStat)lidar.getStatus();
                    // When the tick has not changed, the painter keeps its previous points.
                    if (_componentTick.TryGetValue(comp, out var tick))
                    {
                        if (tick == status.lidar_tick)
                            continue;
                    }

                    _componentTick[comp] = status.lidar_tick;
                    // The computed frame is preferred over the raw capture; with neither there is
                    // nothing to draw.
                    Lidar3D.Lidar3DFrame frame = status.lastComputed ?? status.lastCapture;
                    if (frame == null)
                        continue;

                    painter.Clear();
                    foreach (var cart in frame.rawXYZ2Cart)
                    {
                        var c = clr;
                        // Colour by height: Z below -50 is sandy brown, Z from -50 to 50 is dark
                        // cyan, and higher points keep the selection colour. For example, -80
                        // gives sandy brown, 20 gives dark cyan and 200 gives red or light cyan.
                        if (cart.Z < -50)
                        {
                            c = Color.SandyBrown;
                        }
                        else if (Math.Abs(cart.Z) <= 50)
                        {
                            c = Color.DarkCyan;
                        }
                        painter.DrawDot3D(c, cart, 1);
                    }
                }
            }

            // One pass over all components every 50 ms.
            Thread.Sleep(50);
        }
    }
}
