// Stand-in for CycleGUI, the GUI library and renderer, which is not to be had here: a plain text
// GUI with no drawing. Panels keep their handlers and run them on one GUI thread. A terminal (the
// console, a web client) takes these commands:
//   show            every panel of the terminal with its widgets and their state, tables row by row,
//                   menus; each painter with its counts; props, camera and other settings
//   click <label>   a button, checkbox or menu item; a table cell as <row>:<column or button>,
//                   where <row> is the text of an earlier cell of that row (or its index)
// Dialogs print their prompt and take the next line; operations (picking a point, a line or a
// pose) take typed points in m, and "end" stops them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading;
using CycleGUI.API;

namespace CycleGUI
{
    public static class GUI
    {
        public static Terminal localTerminal = new Terminal("local");
        public static Terminal defaultTerminal { get; set; } = localTerminal;

        public static Panel DeclarePanel() => new Panel(defaultTerminal);

        public static Panel PromptPanel(PanelBuilder.CycleGUIHandler handler)
        {
            var panel = DeclarePanel();
            panel.Define(handler);
            return panel;
        }

        public static Viewport PromptWorkspaceViewport(Action<Panel> init)
        {
            var viewport = new Viewport(defaultTerminal);
            init?.Invoke(new Panel(viewport));
            return viewport;
        }

        static readonly BlockingCollection<Action> queue = new();

        static GUI()
        {
            new Thread(() =>
            {
                foreach (var a in queue.GetConsumingEnumerable())
                    a();
            }) { Name = "CycleGUI", IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs action on the GUI thread.
        /// </summary>
        internal static void Run(Action action) => queue.Add(action);

        [ThreadStatic] internal static Terminal current;

        /// <summary>
        /// The terminal a dialog goes to: the one whose panel runs now, else the default one.
        /// </summary>
        internal static Terminal DialogTerminal => (current ?? defaultTerminal).Root;

        /// <summary>
        /// Text as shown: without icon-font glyphs (the private use area).
        /// </summary>
        internal static string Text(string s) =>
            string.Join(" ", new string((s ?? "").Where(c => c < '\uE000' || c > '\uF8FF').ToArray())
                .Split(' ', StringSplitOptions.RemoveEmptyEntries));

        internal static string Norm(string s) => Text(s).ToLowerInvariant();
    }

    /// <summary>
    /// Where panels are shown: the local console, or one web client. A viewport is a terminal
    /// shown inside its parent's.
    /// </summary>
    public class Terminal
    {
        internal readonly string name;
        internal readonly Terminal parent;
        internal readonly List<Panel> panels = new();
        internal readonly List<Terminal> children = new();
        internal readonly Dictionary<string, string> settings = new();
        internal readonly List<IOperation> operations = new();
        readonly Queue<(string prompt, string[] answer, ManualResetEventSlim done)> prompts = new();
        internal Action<string> output = s => Console.WriteLine(s);
        internal Action prompted = () => { };
        internal int runningCommands;

        internal Terminal(string name, Terminal parent = null)
        {
            this.name = name;
            this.parent = parent;
            parent?.children.Add(this);
        }

        internal Terminal Root => parent?.Root ?? this;
        internal IEnumerable<Terminal> Tree => new[] { this }.Concat(children.ToArray().SelectMany(c => c.Tree));

        public static void RegisterRemotePanel(Func<Terminal, PanelBuilder.CycleGUIHandler> welcome) => Terminals.WebTerminal.welcome = welcome;

        internal void Write(string text) => Root.output(text);

        internal void Set(string key, string value)
        {
            lock (settings) settings[key] = value;
        }

        /// <summary>
        /// Prints prompt and waits for the next line typed to this terminal.
        /// </summary>
        internal string Ask(string prompt)
        {
            var root = Root;
            var entry = (prompt, new string[1], new ManualResetEventSlim());
            lock (root.prompts) root.prompts.Enqueue(entry);
            root.Write(prompt);
            root.prompted();
            entry.Item3.Wait();
            return entry.Item2[0];
        }

        /// <summary>
        /// One typed line: the answer to a waiting dialog, else a command, else input to a running
        /// operation. done is called when what the line started has finished.
        /// </summary>
        internal void Line(string line, Action done)
        {
            line = line?.Trim() ?? "";
            lock (prompts)
                if (prompts.Count > 0)
                {
                    var p = prompts.Dequeue();
                    p.answer[0] = line;
                    p.done.Set();
                    done();
                    return;
                }
            var word = line.Split(' ')[0].ToLowerInvariant();
            if (word == "show" || word == "click" || word == "help")
            {
                Interlocked.Increment(ref runningCommands);
                GUI.Run(() =>
                {
                    try { Command(word, line.Substring(word.Length).Trim()); }
                    catch (Exception e) { Write("error: " + e.Message); }
                    finally { Interlocked.Decrement(ref runningCommands); done(); }
                });
                return;
            }
            var op = Tree.SelectMany(t => t.operations.ToArray()).LastOrDefault();
            if (op != null) op.Input(line);
            else if (line.Length > 0) Write("unknown command: " + line + " (try help)");
            done();
        }

        void Command(string word, string arg)
        {
            if (word == "help")
            {
                Write("show | click <label> | click <row>:<column or button> | a dialog takes the next line | points: x,y[,z] in m, x1,y1;x2,y2 for a line, end to stop");
                return;
            }
            var sb = new StringBuilder();
            var clicked = false;
            foreach (var t in Tree)
                foreach (var p in t.panels.ToArray())
                {
                    var pb = new PanelBuilder(p, word == "click" ? GUI.Norm(arg) : null);
                    pb.Run();
                    clicked |= pb.clicked;
                    if (word == "show") sb.Append(pb.text);
                }
            if (word == "click")
            {
                Write(clicked ? "clicked " + arg : "no such widget: " + arg);
                return;
            }
            foreach (var t in Tree.Where(t => t.settings.Count > 0))
                lock (t.settings)
                    sb.AppendLine($"settings ({t.name}): " + string.Join("; ", t.settings.Select(kv => kv.Key + " " + kv.Value)));
            sb.Append(Painter.Describe());
            sb.Append(Workspace.Describe());
            foreach (var op in Tree.SelectMany(t => t.operations.ToArray()))
                sb.AppendLine("operation running: " + op.Prompt);
            Write(sb.ToString().TrimEnd());
        }
    }

    public class Viewport : Terminal
    {
        static int count;

        internal Viewport(Terminal parent) : base("viewport" + ++count, parent)
        {
        }

        public void Exit()
        {
            parent.children.Remove(this);
            foreach (var op in operations.ToArray()) op.Stop(false);
        }
    }

    public class Panel
    {
        public enum Docking
        {
            Left,
            Right,
            Bottom
        }

        internal string title = "";
        internal PanelBuilder.CycleGUIHandler handler;
        Action terminalQuit;

        public Terminal Terminal { get; private set; }

        internal Panel(Terminal terminal)
        {
            Terminal = terminal;
            terminal.panels.Add(this);
        }

        public Panel SetDefaultDocking(Docking docking, bool split = false) => this;
        public Panel InitSize(int w, int h) => this;
        public Panel InitPos(bool relative, int x, int y, float pivotX = 0, float pivotY = 0, float anchorX = 0, float anchorY = 0) => this;
        public void Define(PanelBuilder.CycleGUIHandler handler) => this.handler = handler;
        public void IfTerminalQuit(Action action) => terminalQuit = action;
        public void ShowTitle(string title) => this.title = title;
        public void Repaint(int max_frame_rate = 60) { }

        public void SwitchTerminal(Terminal terminal)
        {
            Terminal.panels.Remove(this);
            Terminal = terminal;
            terminal.panels.Add(this);
        }

        public void Exit() => Terminal.panels.Remove(this);
    }

    public class MenuItem
    {
        internal readonly string label;
        internal readonly Action action;
        internal readonly bool isChecked;
        internal readonly List<MenuItem> items;

        public MenuItem(string label, Action action, bool isChecked = false)
        {
            this.label = label;
            this.action = action;
            this.isChecked = isChecked;
        }

        public MenuItem(string label, List<MenuItem> subMenuItems)
        {
            this.label = label;
            items = subMenuItems;
        }

        public MenuItem(string label, MenuItem[] subitems) : this(label, subitems.ToList())
        {
        }

        internal string Text => items != null
            ? label + " > " + string.Join(", ", items.Select(i => i.Text))
            : (isChecked ? "[x] " : "") + "[" + label + "]";
    }

    /// <summary>
    /// Builds one panel's frame: the handler calls its members in order. Showing, it writes each
    /// widget; clicking, the widget that answers to the label acts (a button returns true).
    /// </summary>
    public class PanelBuilder
    {
        public delegate void CycleGUIHandler(PanelBuilder pb);

        public Panel Panel { get; }
        readonly string click;
        internal bool clicked;
        internal readonly StringBuilder text = new();
        readonly StringBuilder body = new();

        internal PanelBuilder(Panel panel, string click)
        {
            Panel = panel;
            this.click = click;
        }

        internal void Run()
        {
            var previous = GUI.current;
            GUI.current = Panel.Terminal;
            try { Panel.handler?.Invoke(this); }
            catch (Exception e) { body.AppendLine("  ! " + e.GetType().Name + ": " + e.Message); }
            finally { GUI.current = previous; }
            text.AppendLine($"== {GUI.Text(Panel.title)} ({Panel.Terminal.name}) ==");
            text.Append(body);
        }

        internal bool Hit(params string[] names)
        {
            if (click == null || clicked || !names.Any(n => GUI.Norm(n) == click)) return false;
            clicked = true;
            return true;
        }

        void Line(string s) => body.AppendLine("  " + GUI.Text(s));

        public void Label(string text) => Line(text);
        public void SameLine() { }
        public void Separator() => Line("----");

        public bool Button(string label)
        {
            Line("[" + GUI.Text(label) + "]");
            return Hit(label);
        }

        public bool CheckBox(string label, ref bool value)
        {
            if (Hit(label))
            {
                value = !value;
                Line((value ? "[x] " : "[ ] ") + label);
                return true;
            }
            Line((value ? "[x] " : "[ ] ") + label);
            return false;
        }

        public void MenuBar(List<MenuItem> items)
        {
            Line("menu: " + string.Join("  ", items.Select(i => i.Text)));
            void Search(IEnumerable<MenuItem> list, string path)
            {
                foreach (var i in list)
                {
                    if (i.items != null) Search(i.items, path + i.label + "/");
                    else if (Hit(i.label, path + i.label)) i.action?.Invoke();
                }
            }
            Search(items, "");
        }

        public void Table(string prompt, string[] header, int rows, Action<Row, int> content, int height = 0, bool enumerable = false, string name = null)
        {
            Line($"table {name ?? prompt}: {string.Join(" | ", header)}");
            for (int i = 0; i < rows; i++)
            {
                var row = new Row(this, header, i);
                content(row, i);
                body.AppendLine("    " + string.Join(" | ", row.cells.Select(GUI.Text)));
            }
        }

        /// <summary>
        /// One table row: its cells, left to right.
        /// </summary>
        public class Row
        {
            readonly PanelBuilder pb;
            readonly string[] header;
            readonly int index;
            internal readonly List<string> cells = new();

            internal Row(PanelBuilder pb, string[] header, int index)
            {
                this.pb = pb;
                this.header = header;
                this.index = index;
            }

            string Column => cells.Count < header.Length ? header[cells.Count] : cells.Count.ToString();

            bool Hit(params string[] names) =>
                pb.Hit(cells.Append(index.ToString()).SelectMany(key => names.Select(n => key + ":" + n)).ToArray());

            /// <summary>
            /// A cell of text; true when clicked.
            /// </summary>
            public bool Label(string text)
            {
                var hit = Hit(Column);
                cells.Add(text);
                return hit;
            }

            public int ButtonGroup(string[] buttons, string[] hints = null)
            {
                var result = -1;
                for (int i = 0; i < buttons.Length && result < 0; i++)
                {
                    var names = new List<string> { buttons[i] };
                    if (hints != null && i < hints.Length) names.Add(hints[i]);
                    if (buttons.Length == 1) names.Add(Column);
                    if (Hit(names.ToArray())) result = i;
                }
                cells.Add(string.Join(" ", buttons.Select((b, i) => "[" + (hints != null && i < hints.Length ? hints[i] : GUI.Norm(b) == "" ? Column : b) + "]")));
                return result;
            }

            public bool Checkbox(ref bool value, string label)
            {
                var hit = Hit(label, Column);
                if (hit) value = !value;
                cells.Add((value ? "[x] " : "[ ] ") + label);
                return hit;
            }

            public void SetColor(Color color) { }
        }
    }

    /// <summary>
    /// Dialogs: each prints its prompt on the terminal and takes the next line typed there.
    /// </summary>
    public static class UITools
    {
        /// <summary>
        /// The typed line is the value; an empty line keeps the default; "end" cancels.
        /// </summary>
        public static bool Input(string prompt, string defaultValue, out string result, string hint = "", string title = "")
        {
            var line = GUI.DialogTerminal.Ask($"[Input] {prompt} {hint} (default: {defaultValue}; end cancels)");
            result = line == "" ? defaultValue : line;
            return line != "end";
        }

        public static void Alert(string text, string title = "", bool rfs = false) =>
            GUI.DialogTerminal.Ask($"[Alert] {title}: {text} (press Enter)");

        public static void RichText(string title, string text) =>
            GUI.DialogTerminal.Ask($"[RichText] {title}:\n{text}\n(press Enter)");

        /// <summary>
        /// The typed line is the file's path; an empty line or "end" cancels.
        /// </summary>
        public static bool FileBrowser(string title, out string path, string filter = "")
        {
            var line = GUI.DialogTerminal.Ask($"[FileBrowser] {title} {filter} (type a path; end cancels)");
            path = line;
            return line != "" && line != "end";
        }

        public static bool Confirmation(string text, string title = "")
        {
            var line = GUI.DialogTerminal.Ask($"[Confirmation] {title} {text} (y/n)");
            return line.StartsWith("y", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A named layer of drawings in the workspace; only counted.
    /// </summary>
    public class Painter
    {
        [Flags]
        public enum ArrowType
        {
            None = 0,
            Head = 1,
            Tail = 2,
            Positive = Head,
            Negative = Tail
        }

        static readonly ConcurrentDictionary<string, Painter> painters = new();
        readonly string name;
        int dots, lines, texts, polygons;

        Painter(string name) => this.name = name;

        public static Painter GetPainter(string name) => painters.GetOrAdd(name, n => new Painter(n));

        public void Clear() => dots = lines = texts = polygons = 0;
        public void DrawDot(Color color, Vector3 position, float size) => Interlocked.Increment(ref dots);
        public void DrawLine(Color color, Vector3 start, Vector3 end, float width, ArrowType arrow = ArrowType.None, int dash = 0) => Interlocked.Increment(ref lines);
        public void DrawVector(Vector3 start, Vector3 direction, Color color, float width, int pixels) => Interlocked.Increment(ref lines);
        public void DrawText(Color color, Vector3 position, string text) => Interlocked.Increment(ref texts);
        public void DrawPolygonFilled(Vector2[] points, Vector3 translation, Quaternion rotation, Color edge, Color fill, int flags) => Interlocked.Increment(ref polygons);

        internal static string Describe()
        {
            var sb = new StringBuilder();
            foreach (var p in painters.Values.OrderBy(p => p.name).Where(p => p.dots + p.lines + p.texts + p.polygons > 0))
                sb.AppendLine($"painter {p.name}: {p.dots} dots, {p.lines} lines, {p.texts} texts{(p.polygons > 0 ? $", {p.polygons} polygons" : "")}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// The 3D workspace's props (models and placed objects), shared by every terminal.
    /// </summary>
    public static class Workspace
    {
        public class ModelDetail
        {
            public readonly byte[] bytes;
            public Quaternion Rotate = Quaternion.Identity;
            public float Scale = 1;

            public ModelDetail(byte[] bytes) => this.bytes = bytes;
        }

        static readonly ConcurrentDictionary<string, string> props = new();

        internal static void Set(string name, string value) => props[name] = value;

        public static void Prop(API.WorkspaceProp prop) => prop.Apply();
        public static void AddProp(API.WorkspaceProp prop) => prop.Apply();

        internal static string Describe() =>
            string.Concat(props.OrderBy(p => p.Key).Select(p => $"prop {p.Key}: {p.Value}\n"));
    }
}
