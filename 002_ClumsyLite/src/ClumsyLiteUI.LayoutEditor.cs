/*
 * Builds the layout editor panel and keeps the layout viewport repainted. The panel lists the
 * configured layout components. For one selected component it shows its fields, status and
 * actions, all found by reflection. It can also start a move or rotate gizmo, or a mouse-driven
 * redraw of the chassis contour. LayoutVisualize runs on its own thread and repaints the chassis
 * contour and sensor points every 50 ms. It reads two things written by the panel:
 * _selectedComponents, which sets the dot colour, and the CheckBoxStatus keys
 * "components-table-{name}-{index}". Gizmo and contour edits write into the live configuration
 * objects under _layoutEditSync. Both need _layoutViewport, which is set by OpenLayoutEditor;
 * without it they return at once.
 */
using System.Drawing;
using System.Numerics;
using System.Reflection;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Utilities;
using CycleGUI;
using CycleGUI.API;
using CycleGUI.Terminals;
using CalvanexWeaverUtilities.Utilities;
using Newtonsoft.Json;

namespace ClumsyLite;

public partial class ClumsyLiteUI
{
    /// <summary>
    /// Set by OpenLayoutEditor and cleared by CloseLayoutEditor, so null means the editor is
    /// closed.
    /// </summary>
    private static Viewport _layoutViewport = null;
    private static Panel _layoutPanel = null;
    /// <summary>
    /// Runs LayoutVisualize until _layoutRendering becomes false.
    /// </summary>
    private static Thread _layoutVisThread = null;

    /// <summary>
    /// Created by PrepareBasicPanels and still null until a pilot is loaded; StartRemote moves them
    /// to a remote terminal with null-conditional calls.
    /// </summary>
    public static Panel FieldsPanel;
    public static Panel StatusPanel;
    public static Panel ActionsPanel;

    /// <summary>
    /// Toggled by the editor menu and applied only to the layout viewport's projection.
    /// </summary>
    private static bool _orthographic = false;

    /// <summary>
    /// Non-null while a gizmo runs, and at most one runs at a time; the finished and terminated
    /// callbacks reset it under _layoutEditSync.
    /// </summary>
    private static GuizmoAction _layoutGuizmo;
    /// <summary>
    /// The running mouse-follow operation; StartContourRedraw replaces it each time the operation
    /// finishes while _contourRedrawActive is still true.
    /// </summary>
    private static FollowMouse _contourRedrawOp;
    /// <summary>
    /// Checked inside the callbacks, so clearing it stops both point collection and the automatic
    /// restart.
    /// </summary>
    private static bool _contourRedrawActive;
    /// <summary>
    /// Flat x,y pairs in configuration units (scene coordinates × 1000), copied into the chassis
    /// contour as they grow.
    /// </summary>
    private static readonly List<float> _contourRedrawPoints = new List<float>();

    /// <summary>
    /// Guards _layoutGuizmo and _contourRedrawPoints, which are touched both from panel code and
    /// from operation callbacks.
    /// </summary>
    private static readonly object _layoutEditSync = new object();
    /// <summary>
    /// The table replaces this list rather than changing it in place; the render thread only calls
    /// Contains on it.
    /// </summary>
    private static List<Component> _selectedComponents = new List<Component>();
    /// <summary>
    /// Loop flag for LayoutVisualize; it is set both here and by OpenLayoutEditor.
    /// </summary>
    private static bool _layoutRendering = false;
    /// <summary>
    /// Last lidar_tick drawn for each 3D lidar, so its point cloud is repainted only when a new
    /// frame arrives.
    /// </summary>
    private static Dictionary<Component, long> _componentTick = new Dictionary<Component, long>();

    /// <summary>
    /// The returned handler rebuilds the whole panel on every pass; the Repaint at its end asks for
    /// the next pass.
    /// </summary>
    private static CycleGUI.PanelBuilder.CycleGUIHandler LayoutEditorHandler()
    {
        return pb =>
        {
            pb.Panel.ShowTitle("Editor");

            pb.MenuBar(
                new List<MenuItem>()
                {
                    new MenuItem("Reset Camera",
                        () =>
                        {
                            // Uses the same camera values as the main panel's Reset Camera, but
                            // sends them only to the layout viewport.
                            new SetCamera
                            {
                                lookAt = Vector3.Zero,
                                altitude = (float)(Math.PI / 2),
                                azimuth = (float)(-Math.PI / 2),
                                distance = 10
                            }.IssueToTerminal(_layoutViewport);
                        }),
                    new MenuItem("Orthographic", () =>
                    {
                        // Flipped before the camera command, so the mode sent and the menu's check
                        // mark on the next build match.
                        _orthographic = !_orthographic;
                        new SetCamera
                        {
                            projectionMode = _orthographic ? SetCamera.ProjectionMode.Orthographic : SetCamera.ProjectionMode.Perspective
                        }.IssueToTerminal(_layoutViewport);
                    }, isChecked: _orthographic),
                });

            // A snapshot, so a Delete click inside a row callback removes from the configuration
            // without changing the list this table indexes.
            List<Component> components = ClumsyCore.Configuration.conf.layout.components.ToList();

            pb.Table("components-table",
                new[] { "Type", "Name", "Action", "Visualize" },
                components.Count,
                (row, i) =>
                {
                    var c = components[i];
                    // The Type column shows the name from the component type's document, not the
                    // CLR type name.
                    var type = c.GetType().GetDocument().Name;
                    row.Label(type);
                    row.Label(c.name);
                    // The result indexes the arrays in order: 0 Edit, 1 Move, 2 Rotate, 3 Delete.
                    var r = row.ButtonGroup(new[] { "\uF040", "\uF047", "\uF01E", "\uF1F8" },
                        new[] { "Edit", "Move", "Rotate", "Delete" });
                    // Edit only selects the component; the field, status and action tables below
                    // then show it.
                    if (r == 0)
                    {
                        _selectedComponents = new List<Component>() { c };
                    }
                    else if (r == 1)
                    {
                        _selectedComponents = new List<Component>() { c };
                        // StartLayoutGuizmo returns without effect if a gizmo is already running,
                        // so a second Move click only changes the selection.
                        StartLayoutGuizmo(c, GuizmoAction.GuizmoType.MoveXYZ);
                    }
                    else if (r == 2)
                    {
                        _selectedComponents = new List<Component>() { c };
                        StartLayoutGuizmo(c, GuizmoAction.GuizmoType.RotateXYZ);
                    } 
                    else if (r == 3)
                    {
                        // The component is removed only after the confirmation dialog returns
                        // true.
                        if (UITools.Confirmation($"Delete {type}-{c.name}?"))
                        {
                            ClumsyCore.Configuration.conf.layout.components.Remove(c);
                        }
                    }

                    // The key holds the row index as well as the name, exactly as LayoutVisualize
                    // builds it, so after a deletion later rows read the state stored for their
                    // new index.
                    if (!CheckBoxStatus.TryGetValue($"components-table-{c.name}-{i}", out bool check))
                    {
                        // A row seen for the first time starts unticked, and that state is stored
                        // at once.
                        CheckBoxStatus.Update($"components-table-{c.name}-{i}", false);
                        check = false;
                    }
                    row.Checkbox(ref check, "To Visualize");
                    // Update writes the state to checkbox_status.json, so ticks survive a restart.
                    CheckBoxStatus.Update($"components-table-{c.name}-{i}", check);
                },
                0, false, "Components List");

            // 判断 _selectedComponents 长度
            if (_selectedComponents.Count == 0)
            {
                pb.Label("No component selected.");
            }
            else if (_selectedComponents.Count > 1)
            {
                pb.Label("Multiple components selected.");
            }
            else
            {
                // Reached only with exactly one selected component.
                var selected = _selectedComponents.ToArray()[0];

                // 读取所有的字段
                var fields = selected.GetType().GetFields();
                // Lists every public field of the component, with values shown as JSON.
                pb.Table("component-fields-table",
                    new[] { "Field", "Value" },
                    fields.Length,
                    (row, i) =>
                    {
                        row.Label(fields[i].Name);
                        // Values are JSON, so edits must be valid JSON for the field type: a float
                        // field takes 1.5, and a string field needs its quotes, as in "front".
                        string v = JsonConvert.SerializeObject(fields[i].GetValue(selected));
                        bool canEdit = true;
                        // The id field is shown greyed out and cannot be edited.
                        if (fields[i].Name == "id")
                        {
                            row.SetColor(Color.DarkGray);
                            canEdit = false;
                        }
                        // Clicking the value label returns true, and only editable fields then
                        // open the input box.
                        if (row.Label(v) && canEdit) {
                            if (UITools.Input("Enter value for " + fields[i].Name, v, out string r))
                            {
                                try
                                {
                                    // A value that does not deserialize throws; the error is shown
                                    // and the field keeps its old value.
                                    fields[i].SetValue(selected, JsonConvert.DeserializeObject(r, fields[i].FieldType));
                                }
                                catch (Exception e)
                                {
                                    UITools.RichText("Edit " + fields[i].Name + " Error", ClumsyCore.Utilities.ExceptionFormatter.FormatEx(e));
                                }
                            }
                        }
                    },
                    10, true, "Fields");
                // 读取所有的状态
                {
                    // Components whose getStatus returns null get no status table.
                    var status = selected.getStatus();
                    if (status != null) {
                        // Only status fields marked SensorStatusMember are listed, labelled by the
                        // attribute name; a null value gives a null label.
                        var stats = status.GetType().GetFields()
                            .Where(f => f.IsDefined(typeof(ClumsyCore.SensorStatusMember)))
                            .Select(f => (
                                ((ClumsyCore.SensorStatusMember)f.GetCustomAttribute(typeof(ClumsyCore.SensorStatusMember))).name,
                                f.GetValue(status)?.ToString()))
                            .ToList();
                        pb.Table("component-status-table",
                            new[] { "Status", "Value" },
                            stats.Count,
                            (row, i) =>
                            {
                                row.Label(stats[i].Item1);
                                row.Label(stats[i].Item2);
                            },
                            10, true, "Status");
                    }
                }
                // 读取所有的方法
                var actions = selected.GetType().GetMethods()
                    .Where(info => info.IsDefined(typeof(ClumsyCore.MethodMember)))
                    .Select(mi =>
                    {
                        // Each method marked MethodMember becomes a closure that calls it on the
                        // selected component with no arguments.
                        return (((ClumsyCore.MethodMember)mi.GetCustomAttribute(typeof(ClumsyCore.MethodMember)))
                            .name, (Action)(() => { mi.Invoke(selected, null); }));
                    })
                    .ToList();
                pb.Table("component-action-table",
                    new[] { "Action", "Execute" },
                    actions.Count,
                    (row, i) =>
                    {
                        row.Label(actions[i].Item1);
                        // The action runs synchronously on the panel's build pass.
                        if (row.ButtonGroup(new[] { "\uF144" }, new[] { "Execute" }) == 0)
                        {
                            actions[i].Item2();
                        }
                    },
                    10, true, "Actions");
            }

            pb.Separator();
            // The contour button and its label swap on _contourRedrawActive, which the terminated
            // callback also clears.
            if (!_contourRedrawActive)
            {
                if (pb.Button("Redraw Chassis Contour"))
                {
                    StartContourRedraw();
                }
            }
            else
            {
                pb.Label("Contour redraw active. Left click to place points, right click to stop.");
                if (pb.Button("Stop Contour Redraw"))
                {
                    StopContourRedraw();
                }
            }
            // Asks for the next build, so the tables follow live field and status values.
            pb.Panel.Repaint();
        };
    }

    /// <summary>
    /// Each pass re-reads the component list, redraws the chassis contour, and then draws every
    /// ticked component into the painter named "layout_" plus its name. Unticked components have
    /// their painter cleared. The loop sleeps 50 ms between passes and ends after _layoutRendering
    /// is cleared.
    /// </summary>
    private static void LayoutVisualize()
    {
        _layoutRendering = true;

        while (_layoutRendering)
        {
            var components = ClumsyCore.Configuration.conf.layout.components.ToList();

            // Cleared and redrawn each pass; a null contour or one with fewer than two points
            // draws nothing.
            var chassisPainter = CycleGUI.Painter.GetPainter("layout_chassis");
            chassisPainter.Clear();
            DrawContourMM(chassisPainter, ClumsyCore.Configuration.conf.layout?.chassis?.contour, Color.White, 2f);

            for (var index = 0; index < components.Count; index++)
            {
                var comp = components[index];
                // The painter is looked up by name, so components with the same name share one
                // painter.
                var painter = ClumsyCore.UI.GetPainter("layout_" + comp.name);
                // Rows never ticked or now unticked are cleared here, so unticking removes their
                // dots on the next pass.
                if (!CheckBoxStatus.TryGetValue($"components-table-{comp.name}-{index}", out bool check) || !check) {
                    painter.Clear();
                    continue;
                }

                // The selected component is drawn red and all others light cyan.
                var color = _selectedComponents.Contains(comp) ? Color.Red : Color.LightCyan;
                // A 3D lidar's painter is cleared only when its frame is redrawn.
                if (!(comp is ClumsyDance.Sensors.Lidar3D)) painter.Clear();
                // 如果有点云的话，绘制点云
                if (comp is ClumsyDance.Sensors.Lidar3D) {
                    // The status is cast to the 3D lidar type; its tick decides when to repaint.
                    var stat = (comp.getStatus() as ClumsyDance.Sensors.Lidar3D.Lidar3DStat);
                    // 如果 GUI 在上一帧数据的线程和更新数据的线程之间就会重复更新绘图了。
                    if (!_componentTick.TryGetValue(comp, out var c) || c != stat.lidar_tick) {
                        // The first pass for a component always draws, because no tick has been
                        // stored yet.
                        _componentTick[comp] = stat.lidar_tick;
                        painter.Clear();

                        // The computed frame is used when present, otherwise the last capture.
                        var frame = stat.lastComputed ?? stat.lastCapture;
                        if (frame != null) {
                            var verticiesArray = frame.rawXYZ2Cart;
                            for (var j = 0; j < verticiesArray.Length; j++)
                            {
                                var c0 = color;
                                // Colours depend on Z: below −50 is sandy brown, −50 to 50
                                // inclusive is dark cyan, and above 50 keeps the selection colour;
                                // for example Z −80, 30 and 120 give those three cases.
                                if (verticiesArray[j].Z < -50) {
                                    c0 = Color.SandyBrown;
                                } else if (Math.Abs(verticiesArray[j].Z) <= 50) {
                                    c0 = Color.DarkCyan;
                                }
                                // These points are drawn as given, without the component's pose
                                // applied.
                                painter.DrawDot3D(c0, verticiesArray[j]);
                            }
                        }
                    }
                } else if (comp is ClumsyCore.Sensors.Lidar.Lidar2D) {
                    var stat = (comp.getStatus() as ClumsyCore.Sensors.Lidar.Lidar2DStat);
                    // Composing the identity pose with (x, y, th) yields the component pose in the
                    // form Transform2D takes, so each scan point can be mapped into the layout
                    // frame.
                    var mappedbase = LessMath.Transform2D(Tuple.Create(0f, 0f, 0f), Tuple.Create(comp.x, comp.y, comp.th));
                    var frame = stat.lastComputed ?? stat.lastCapture;
                    if (frame != null) {
                        // Corrected points are used when present; otherwise only the x and y of
                        // the original points are kept.
                        var verticiesArray = frame.corrected ??
                                             frame.original.Select(pt => new ClumsyCore.Sensors.float2
                                             {
                                                 x = pt.x,
                                                 y = pt.y
                                             }).ToArray();
                        foreach (var pt in verticiesArray)
                        {
                            var pt0 = LessMath.Transform2D(mappedbase, Tuple.Create(pt.x, pt.y, 0.0f));
                            // Every 2D scan point is drawn at Z = 0.
                            painter.DrawDot3D(color, new ClumsyCore.Utilities.Vector(pt0.Item1, pt0.Item2, 0));
                        }
                    }
                } else if (comp is ClumsyDance.Sensors.Plannar3DLidarZRange) {
                    // Same pose mapping as the 2D lidar branch, using the planar status type.
                    var stat = (comp.getStatus() as ClumsyDance.Sensors.Plannar3DLidarZRange.Planar3DLidarStat);
                    var mappedbase = LessMath.Transform2D(Tuple.Create(0f, 0f, 0f), Tuple.Create(comp.x, comp.y, comp.th));
                    var frame = stat.lastComputed ?? stat.lastCapture;
                    if (frame != null) {
                        var verticiesArray = frame.corrected ??
                                             frame.original.Select(pt => new ClumsyCore.Sensors.float2
                                             {
                                                 x = pt.x,
                                                 y = pt.y
                                             }).ToArray();
                        foreach (var pt in verticiesArray)
                        {
                            var pt0 = LessMath.Transform2D(mappedbase, Tuple.Create(pt.x, pt.y, 0.0f));
                            painter.DrawDot3D(color, new ClumsyCore.Utilities.Vector(pt0.Item1, pt0.Item2, 0));
                        }
                    }
                }
            }

            // Sets the 50 ms repaint period; a deselected or unticked component changes on the
            // next pass.
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Starts a gizmo on the layout viewport that writes the dragged pose back into the component
    /// while the drag goes on.
    /// </summary>
    private static void StartLayoutGuizmo(Component comp, GuizmoAction.GuizmoType type)
    {
        if (comp == null || _layoutViewport == null)
        {
            return;
        }

        lock (_layoutEditSync)
        {
            // Only one gizmo at a time; the check and the assignment share one lock, so two clicks
            // cannot both start one.
            if (_layoutGuizmo != null)
            {
                return;
            }

            // With realtimeResult set, the feedback fires during the drag, not only at the end.
            _layoutGuizmo = new GuizmoAction()
            {
                terminal = _layoutViewport,
                type = type,
                realtimeResult = true,
                feedback = (results, op) =>
                {
                    if (results == null || results.Length == 0)
                    {
                        return;
                    }

                    // Only the first result is used, since the gizmo acts on one component.
                    var first = results[0];
                    var pos = first.Item2;
                    var rot = first.Item3;

                    // Positions are multiplied by 1000 into component units, which the layout
                    // draws back at /1000; for example X 0.25 becomes 250.
                    comp.x = pos.X * 1000;
                    comp.y = pos.Y * 1000;
                    comp.z = pos.Z * 1000;
                    // Move mode updates position only. Rotate converts the quaternion's Z rotation
                    // to degrees: a 90° turn about Z (w = z ≈ 0.7071) gives atan2(1, 0) = 90.
                    if (type == GuizmoAction.GuizmoType.RotateXYZ)
                    {
                        float yaw = (float)(Math.Atan2(
                            2 * (rot.W * rot.Z + rot.Y * rot.X),
                            1 - 2 * (rot.Y * rot.Y + rot.Z * rot.Z)
                        ) / Math.PI * 180);
                        comp.th = yaw;
                    }
                },
                finished = () =>
                {
                    // Clearing under the lock lets the next Move or Rotate click start a new
                    // gizmo.
                    lock (_layoutEditSync)
                    {
                        _layoutGuizmo = null;
                    }
                },
                terminated = () =>
                {
                    lock (_layoutEditSync)
                    {
                        _layoutGuizmo = null;
                    }
                }
            };

            _layoutGuizmo.StartOnTerminal(_layoutViewport);
        }
    }

    /// <summary>
    /// Each call clears the collected points, ends any previous operation and starts a new
    /// mouse-follow on the grid. When that operation finishes while still active, it calls this
    /// method again, so collection restarts from an empty list.
    /// </summary>
    private static void StartContourRedraw()
    {
        if (_layoutViewport == null)
        {
            return;
        }

        _contourRedrawActive = true;
        lock (_layoutEditSync)
        {
            _contourRedrawPoints.Clear();
            // The previous operation is ended under the same lock that feedback uses for
            // appending.
            _contourRedrawOp?.End();
        }

        _contourRedrawOp = new FollowMouse()
        {
            terminal = _layoutViewport,
            method = FollowMouse.FollowingMethod.PointOnGrid,
            realtime = true,
            allow_same_place = true,
            feedback = (fb, _) =>
            {
                // Feedback that arrives after StopContourRedraw is ignored.
                if (!_contourRedrawActive)
                {
                    return;
                }
                lock (_layoutEditSync)
                {
                    // Each grid point adds an x,y pair × 1000; once there are two points the
                    // contour is written. For example (0.5, 0.2) and (−0.5, 0.2) give [500, 200,
                    // −500, 200].
                    _contourRedrawPoints.Add(fb.mouse_end_XYZ.X * 1000);
                    _contourRedrawPoints.Add(fb.mouse_end_XYZ.Y * 1000);
                    if (_contourRedrawPoints.Count >= 4)
                    {
                        ClumsyCore.Configuration.conf.layout.chassis.contour = _contourRedrawPoints.ToArray();
                    }
                }
            },
            finished = () =>
            {
                // The restart is chained only while redraw is still active; StopContourRedraw
                // clears the flag first to break the chain.
                if (_contourRedrawActive)
                {
                    StartContourRedraw();
                }
            },
            terminated = () =>
            {
                // Termination leaves the panel showing the start button again on its next build.
                _contourRedrawActive = false;
                _contourRedrawOp = null;
            }
        };

        _contourRedrawOp.StartOnTerminal(_layoutViewport);
    }

    /// <summary>
    /// The flag is cleared before End, so callbacks that End triggers neither add points nor
    /// restart.
    /// </summary>
    private static void StopContourRedraw()
    {
        _contourRedrawActive = false;
        try {
            _contourRedrawOp?.End();
        } catch {
            // ignore cleanup failure
        }
        _contourRedrawOp = null;
    }
}
