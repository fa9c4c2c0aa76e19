// Stand-in for CycleGUI.API (see GUI.cs): the settings a program sends to a terminal, the props it
// puts in the workspace, and the operations that take a point, line or pose from the user.
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;

namespace CycleGUI.API
{
    public abstract class TerminalSetting
    {
        internal abstract string Key { get; }
        internal abstract string Value { get; }

        public void IssueToTerminal(Terminal terminal) => (terminal ?? GUI.defaultTerminal).Set(Key, Value);
        public void IssueToDefault() => IssueToTerminal(GUI.defaultTerminal);

        internal static string V(Vector3 v) => $"({v.X:0.###}, {v.Y:0.###}, {v.Z:0.###})";
    }

    public class SetCamera : TerminalSetting
    {
        public enum ProjectionMode
        {
            Perspective,
            Orthographic
        }

        public Vector3? lookAt, pan_range;
        public float? altitude, azimuth, distance;
        public ProjectionMode? projectionMode;

        internal override string Key => "camera" + (projectionMode != null ? " projection" : "");
        internal override string Value => projectionMode?.ToString() ?? string.Join(", ", new[]
        {
            lookAt == null ? null : "lookAt " + V(lookAt.Value),
            altitude == null ? null : $"altitude {altitude:0.##}",
            azimuth == null ? null : $"azimuth {azimuth:0.##}",
            distance == null ? null : $"distance {distance:0.##}"
        }.Where(s => s != null));
    }

    public class SetObjectApperance : TerminalSetting
    {
        public string namePattern;
        public float transparency;

        internal override string Key => "appearance " + namePattern;
        internal override string Value => $"transparency {transparency}";
    }

    public class SetWorkspacePropDisplayMode : TerminalSetting
    {
        public enum PropDisplayMode
        {
            AllButSpecified,
            NoneButSpecified
        }

        public PropDisplayMode mode;
        /// <summary>A regular expression; namePattern is the same as a wildcard pattern.</summary>
        public string nameRegex;
        public string namePattern;

        internal override string Key => "props shown";
        internal override string Value =>
            (mode == PropDisplayMode.AllButSpecified ? "all but " : "none but ") +
            (nameRegex ?? "^" + Regex.Escape(namePattern ?? "").Replace("\\*", ".*") + "$");
    }

    public class SetGridAppearance : TerminalSetting
    {
        public Vector3 pivot, unitX, unitY;

        internal override string Key => "grid";
        internal override string Value => $"pivot {V(pivot)}, unitX {V(unitX)}, unitY {V(unitY)}";
    }

    public abstract class WorkspaceProp
    {
        internal abstract void Apply();
    }

    public class SetObjectMoonTo : WorkspaceProp
    {
        public string earth, name;

        internal override void Apply() => Workspace.Set(name, string.IsNullOrEmpty(earth) ? "free" : "moon of " + earth);
    }

    public class TransformObject : WorkspaceProp
    {
        public enum Coord
        {
            Absolute,
            Relative
        }

        public string name;
        public Coord coord;
        public Vector3 pos;
        public Quaternion quat = Quaternion.Identity;

        internal override void Apply() => Workspace.Set(name, "at " + TerminalSetting.V(pos) + $", heading {Heading(quat):0.#} deg");

        internal static double Heading(Quaternion q) =>
            Math.Atan2(2 * (q.W * q.Z + q.X * q.Y), 1 - 2 * (q.Y * q.Y + q.Z * q.Z)) / Math.PI * 180;
    }

    public class LoadModel : WorkspaceProp
    {
        public Workspace.ModelDetail detail;
        public string name;

        internal override void Apply() => Workspace.Set(name, $"model of {detail.bytes.Length} bytes");
    }

    public class PutModelObject : WorkspaceProp
    {
        public string clsName, name;
        public Vector3 newPosition;
        public Quaternion newQuaternion = Quaternion.Identity;

        internal override void Apply() =>
            Workspace.Set(name, $"{clsName} at {TerminalSetting.V(newPosition)}, heading {TransformObject.Heading(newQuaternion):0.#} deg");
    }

    internal interface IOperation
    {
        string Prompt { get; }
        void Input(string line);
        void Stop(bool terminate);
    }

    /// <summary>
    /// Something the user does in a terminal's workspace: each typed point is fed back, and "end"
    /// stops it (terminated). One that is not realtime finishes after its first result.
    /// </summary>
    public abstract class Operation<T, TSelf> : IOperation where TSelf : Operation<T, TSelf>
    {
        public Terminal terminal;
        public Action<T, TSelf> feedback;
        public Action finished, terminated;
        internal bool realtimeFeedback;

        public abstract string Prompt { get; }
        internal abstract T Parse(Vector3[] points);

        /// <summary>
        /// The i-th typed point: x and y are needed, z is 0 when left out.
        /// </summary>
        internal virtual Vector3 Point(float[] v, int i) => new Vector3(v[0], v[1], v.Length > 2 ? v[2] : 0);

        public void StartOnTerminal(Terminal t)
        {
            terminal = t ?? GUI.defaultTerminal;
            lock (terminal.operations) terminal.operations.Add(this);
            terminal.Write($"[{GetType().Name}] {Prompt}");
        }

        /// <summary>
        /// Ends the operation as finished.
        /// </summary>
        public void End() => Stop(false);

        public void Stop(bool terminate)
        {
            bool removed;
            lock (terminal.operations) removed = terminal.operations.Remove(this);
            if (!removed) return;
            (terminate ? terminated : finished)?.Invoke();
        }

        void IOperation.Input(string line)
        {
            if (line == "end")
            {
                Stop(true);
                return;
            }
            try
            {
                var points = line.Split(';').Select((p, i) =>
                    Point(p.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray(), i)).ToArray();
                feedback?.Invoke(Parse(points), (TSelf)this);
            }
            catch (FormatException)
            {
                terminal.Write(Prompt);
                return;
            }
            catch (IndexOutOfRangeException)
            {
                terminal.Write(Prompt);
                return;
            }
            if (!realtimeFeedback) Stop(false);
        }
    }

    public class GetPosition : Operation<GetPosition.Result, GetPosition>
    {
        public class Result
        {
            public Vector3 mouse_pos;
        }

        public override string Prompt => "type a point x,y[,z] in m (end cancels)";
        internal override Result Parse(Vector3[] p) => new Result { mouse_pos = p[0] };
    }

    public class FollowMouse : Operation<FollowMouse.Result, FollowMouse>
    {
        public enum FollowingMethod
        {
            LineOnGrid,
            PointOnGrid
        }

        public class Result
        {
            public Vector3 mouse_start_XYZ, mouse_end_XYZ;
        }

        public FollowingMethod method;
        public bool allow_same_place;
        public bool realtime { get => realtimeFeedback; set => realtimeFeedback = value; }

        public override string Prompt => (realtime ? "type points" : "type a line") + " x1,y1;x2,y2 or a point x,y in m (end stops)";
        internal override Result Parse(Vector3[] p) => new Result { mouse_start_XYZ = p[0], mouse_end_XYZ = p[p.Length - 1] };
    }

    public class GuizmoAction : Operation<(string, Vector3, Quaternion)[], GuizmoAction>
    {
        public enum GuizmoType
        {
            MoveXYZ,
            RotateXYZ
        }

        public GuizmoType type;
        public bool realtimeResult { get => realtimeFeedback; set => realtimeFeedback = value; }

        public override string Prompt => "type a pose x,y,z in m" + (type == GuizmoType.RotateXYZ ? ";yaw[,pitch,roll] (deg)" : "") + " (end stops)";

        internal override (string, Vector3, Quaternion)[] Parse(Vector3[] p)
        {
            var r = p.Length > 1 ? p[1] / 180 * MathF.PI : Vector3.Zero;
            return new[] { ("selected", p[0], Quaternion.CreateFromAxisAngle(Vector3.UnitZ, r.X) * Quaternion.CreateFromAxisAngle(Vector3.UnitY, r.Y) * Quaternion.CreateFromAxisAngle(Vector3.UnitX, r.Z)) };
        }

        // The rotation's pitch and roll are 0 when left out: a yaw alone is taken.
        internal override Vector3 Point(float[] v, int i) =>
            i > 0 && v.Length == 1 ? new Vector3(v[0], 0, 0) : base.Point(v, i);

    }
}
