/*
 * Boots the console host: it loads helper assemblies, reads or creates clumsyconsole.json, and
 * waits while another process of the same name runs. It then starts ClumsyLib and binds its
 * callback delegates to CycleGUI dialogs and viewport operations, starts the local and remote UIs
 * and finally tries to load an optional WinUI plugin. Order matters: the config must be read
 * before soTag and the WebAPI port are handed to ClumsyLib and StartAll runs, and the plugin is
 * attempted last so that its failures only change WinUiLoader.Status.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using CycleGUI;
using CycleGUI.API;
using CalvanexWeaverUtilities.Utilities;
using Newtonsoft.Json;

namespace ClumsyLite
{
    /// <summary>
    /// Settings serialized with Newtonsoft.Json to and from clumsyconsole.json; keys absent from
    /// the file keep the initializer values below.
    /// </summary>
    class ConsoleConfig
    {
        public bool HideConsoleOnStart = true;
        public bool FollowCarOnStart = true;
        public bool ShowRobot3dModel = true;
        public bool ShowRobotArrow = true;
        public bool MinimizeToTray;
        public bool ShowLayoutWindowOnStart;
        /// <summary>
        /// ClumsyLib's WebAPI listens on this value plus 10000, so the default 8008 gives 18008 on
        /// 127.0.0.1.
        /// </summary>
        public int port = 8008;
        public int webPort = 8009;
        public bool allowMultiple = false;
        public bool enableWeb = false;
        public bool disableLocal = false;
        public string soTag = "";
    }

    public class Program
    {

        public static Type[] AllTypes;

        /// <summary>
        /// TryLoadEnssentials runs once before and once after the optional dependency attach, and a
        /// failure in either call is only logged.
        /// </summary>
        public static void Main(string[] args)
        {
            TryLoadEnssentials(Assembly.GetAssembly(typeof(Program)));

            // Passing false to GetType returns null instead of throwing when the type is absent,
            // so Attach is invoked only when that type and its public static method exist.
            var alc = Assembly.GetAssembly(typeof(Program)).GetType("Costura.AssemblyLoader", false)?.GetMethod("Attach", BindingFlags.Static | BindingFlags.Public);
            if (alc != null)
            {
                Console.WriteLine("Attach dependencies");
                alc.Invoke(null, Array.Empty<object>());
            }
            
            TryLoadEnssentials(Assembly.GetExecutingAssembly());
            Startup.EntryPoint(args);
        }

        /// <summary>
        /// Catches every exception from Enssentials.Load and prints its message, so startup
        /// continues without it.
        /// </summary>
        static void TryLoadEnssentials(Assembly assembly)
        {
            try
            {
                Enssentials.Load(assembly);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ClumsyLite enssentials unavailable: {ex.Message}");
            }
        }
    }

    class Startup
    {
        public static void EntryPoint(string[] args)
        {
            // Relative path, so the file is read from or created in the current working directory,
            // and a default file is written on first run.
            var configPath = "clumsyconsole.json";
            if (File.Exists(configPath))
                ClumsyLiteUI.ConsoleConfig = JsonConvert.DeserializeObject<ConsoleConfig>(File.ReadAllText(configPath));
            else
            {
                ClumsyLiteUI.ConsoleConfig = new ConsoleConfig();
                var str = JsonConvert.SerializeObject(ClumsyLiteUI.ConsoleConfig, Formatting.Indented);
                File.WriteAllText(configPath, str);
            }

            ClumsyLib.soTag = ClumsyLiteUI.ConsoleConfig.soTag;

            // Polls once a second while more than one process shares this process name, unless
            // allowMultiple is set; with exactly two it keeps waiting, with three or more it exits
            // with -1, and waited only feeds the log line.
            var waited = 0;
            while (true)
            {
                var procs = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                if (procs.Length <= 1 || ClumsyLiteUI.ConsoleConfig.allowMultiple)
                    break;
                Console.WriteLine($"* running {string.Join(",", procs.Select(p => $"{p.ProcessName}:{p.Id}"))}, waited for {waited} iters.");
                if (procs.Length > 2)
                {
                    Console.WriteLine("* too many running processes, exit...");
                    Environment.Exit(-1);
                }
                Thread.Sleep(1000);
                waited++;
            }
            // The restarting flag lets RestartAction act only once: it starts a copy of this
            // executable with the same arguments and kills the current process after one second on
            // a separate thread, so the new instance waits in the loop above until the old one is
            // gone.
            bool restarting = false;
            ClumsyLib.RestartAction = new Action(() =>
            {
                if (restarting)
                    return;
                restarting = true;
                new Thread(() =>
                {
                    Thread.Sleep(1000);
                    Process.GetCurrentProcess().Kill();
                }).Start();
                var psi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName);
                foreach (var arg in args)
                    psi.ArgumentList.Add(arg);
                Process.Start(psi);
            });

            Console.WriteLine("ClumsyLib initialized, starting up...");

            WebAPI.port = ClumsyLiteUI.ConsoleConfig.port + 10000;
            WebAPI.listenHost = "127.0.0.1";
            ClumsyLib.StartAll();

            // Mouse action registration is not supported here; both delegates throw whenever
            // ClumsyLib calls them.
            ClumsyLib.RegisterMouseAction = (_, _, _, _, _) => { throw new Exception("ClumsyLib.RegisterMouseAction not implemented!"); };
            ClumsyLib.ClearMouseAction = () => { throw new Exception($"ClumsyLib.ClearMouseAction not implemented!"); };

            // Returns at once; the dialog runs on the thread pool and its answer reaches ClumsyLib
            // later through UI.FeedInput, or UI.CancelUI when the input is not confirmed.
            ClumsyLib.InputBoxAction = (hint, defaultValue) =>
            {
                _ = Task.Run(() =>
                {
                    if (UITools.Input("Clumsy Input", defaultValue, out var ret, hint))
                        UI.FeedInput(ret);
                    else
                        UI.CancelUI();
                });
            };
            // Also non-blocking; flag selects a plain alert or a rich-text window, and once that
            // call returns a "/" is fed as input.
            ClumsyLib.MessageBoxAction = (str, flag) =>
            {
                _ = Task.Run(() =>
                {
                    if (!flag)
                        UITools.Alert(str, "Clumsy Message");
                    else
                        UITools.RichText("Clumsy Rich Text", str);
                    UI.FeedInput("/");
                });
            };

            // The pivot is divided by 1000 while unitX and unitY pass through unchanged, so a
            // pivot component of 2500 becomes 2.5; Layout targets the layout viewport and every
            // other window type the main panel terminal.
            ClumsyLib.SetOperationGrid = (windowType, pivot, unitX, unitY) =>
            {
                new SetGridAppearance
                {
                    pivot = pivot / 1000,
                    unitX = unitX,
                    unitY = unitY
                }.IssueToTerminal(windowType == ClumsyWindowType.Layout ? ClumsyLiteUI.GetLayoutViewport() : ClumsyLiteUI.MainPanel.Terminal);
            };
            // Blocks the calling thread on promise.Task.Result until the first position feedback;
            // coordinates are multiplied by 1000, so a mouse X of 1.25 returns 1250, and if the
            // operation terminates first the task is cancelled and Result throws.
            ClumsyLib.DefineGetPoint = windowType =>
            {
                var promise = new TaskCompletionSource<Vector>();
                new GetPosition()
                {
                    feedback = (ret, a) =>
                    {
                        var p_m = new Vector
                        {
                            X = ret.mouse_pos.X * 1000,
                            Y = ret.mouse_pos.Y * 1000,
                            Z = ret.mouse_pos.Z * 1000
                        };
                        promise.SetResult(p_m);
                    },
                    terminated = () =>
                    {
                        promise.SetCanceled();
                    }
                }.StartOnTerminal(windowType == ClumsyWindowType.Layout ? ClumsyLiteUI.GetLayoutViewport() : ClumsyLiteUI.MainPanel.Terminal);
                return promise.Task.Result;
            };
            // Blocks the caller until the first line feedback arrives. Both ends are scaled by
            // 1000, as for single points. If the operation terminates first the task is cancelled
            // and .Result throws.
            ClumsyLib.DefineGetLine = (windowType, color) =>
            {
                var promise = new TaskCompletionSource<(Vector, Vector)>();
                new FollowMouse()
                {
                    feedback = (feedback, _) =>
                    {
                        Console.WriteLine($"mouse feedback: {feedback.mouse_end_XYZ}");
                        promise.SetResult(((Vector)(feedback.mouse_start_XYZ * 1000), (Vector)(feedback.mouse_end_XYZ * 1000)));
                    },
                    terminated = () =>
                    {
                        promise.SetCanceled();
                    }
                }.StartOnTerminal(windowType == ClumsyWindowType.Layout ? ClumsyLiteUI.GetLayoutViewport() : ClumsyLiteUI.MainPanel.Terminal);
                return promise.Task.Result;
            };
            // Layout editor open and close requests go straight to ClumsyLiteUI.
            ClumsyLib.DefineOpenLayoutEditor = ClumsyLiteUI.OpenLayoutEditor;
            ClumsyLib.DefineCloseLayoutEditor = ClumsyLiteUI.CloseLayoutEditor;

            // disableLocal skips only the local UI; the remote UI is started in every case.
            if (!ClumsyLiteUI.ConsoleConfig.disableLocal)
                ClumsyLiteUI.StartLocal();
            ClumsyLiteUI.StartRemote();
            ClumsyLiteUI.FollowRobot = ClumsyLiteUI.ConsoleConfig.FollowCarOnStart;
            ClumsyLiteUI.ShowRobot3dModel = ClumsyLiteUI.ConsoleConfig.ShowRobot3dModel;
            ClumsyLiteUI.ShowRobotArrow = ClumsyLiteUI.ConsoleConfig.ShowRobotArrow;
            if (ClumsyLiteUI.ConsoleConfig.ShowLayoutWindowOnStart)
                ClumsyLiteUI.OpenLayoutEditor();
            // Runs after all ClumsyLib wiring, so a missing or failing plugin leaves the console
            // app fully working.
            WinUiLoader.TryStart();
        }
    }

    /// <summary>
    /// Loads ClumsyWinUI.dll from the application directory into its own non-collectible
    /// AssemblyLoadContext, resolving its dependencies from the installed WindowsDesktop runtime
    /// folder and then the application directory, and records the outcome in Loaded and Status.
    /// </summary>
    public static class WinUiLoader
    {
        public const string AssemblyFile = "ClumsyWinUI.dll";
        public const string HostType = "ClumsyWinUI.WinUiHost";

        public static bool Loaded { get; private set; }
        public static string Status { get; private set; } = "not attempted";

        static AssemblyLoadContext alc;
        static bool defaultHooked;

        /// <summary>
        /// Names that the plugin context declines to load, so the default context supplies them and
        /// host and plugin share one copy of each.
        /// </summary>
        static readonly string[] SharedWithHost =
        {
            "System.Drawing.Common",
        };

        sealed class DesktopAlc : AssemblyLoadContext
        {
            readonly string desktopDir;
            readonly string pluginDir;

            public DesktopAlc(string desktopDir, string pluginDir) : base("ClumsyWinUI", isCollectible: false)
            {
                this.desktopDir = desktopDir;
                this.pluginDir = pluginDir;
            }

            /// <summary>
            /// Resolution order is shared name (null, falling back to the default context), then
            /// the desktop runtime folder, then the plugin folder, else null.
            /// </summary>
            protected override Assembly Load(AssemblyName name)
            {
                if (IsSharedWithHost(name.Name))
                {
                    return null;
                }
                var fromDesktop = Path.Combine(desktopDir, name.Name + ".dll");
                if (File.Exists(fromDesktop))
                {
                    return LoadFromAssemblyPath(fromDesktop);
                }
                var fromPlugin = Path.Combine(pluginDir, name.Name + ".dll");
                return File.Exists(fromPlugin) ? LoadFromAssemblyPath(fromPlugin) : null;
            }
        }

        static bool IsSharedWithHost(string name)
        {
            return SharedWithHost.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Derives the shared-framework root from the location of the core library: two directory
        /// levels up from it, then Microsoft.WindowsDesktop.App, choosing the highest version
        /// folder whose major matches the running runtime; Version compares numerically, so x.0.10
        /// outranks x.0.2.
        /// </summary>
        static string FindDesktopRuntime()
        {
            var selfDir = Path.GetDirectoryName(typeof(object).Assembly.Location);
            // An empty assembly location gives no directory, so no runtime folder can be derived.
            if (string.IsNullOrEmpty(selfDir))
            {
                return null;
            }
            var sharedRoot = Path.GetDirectoryName(Path.GetDirectoryName(selfDir));
            var desktopRoot = Path.Combine(sharedRoot ?? "", "Microsoft.WindowsDesktop.App");
            if (!Directory.Exists(desktopRoot))
            {
                Console.WriteLine("WinUI: no WindowsDesktop runtime at " + desktopRoot);
                return null;
            }
            var major = Environment.Version.Major;
            var result = Directory.GetDirectories(desktopRoot)
                .Select(p => new { p, name = Path.GetFileName(p) })
                .Where(x => Version.TryParse(x.name, out var v) && v.Major == major)
                .OrderByDescending(x => Version.Parse(x.name))
                .Select(x => x.p)
                .FirstOrDefault();
            if (result == null)
            {
                Console.WriteLine($"WinUI: no WindowsDesktop v{major}.x under " + desktopRoot);
            }
            return result;
        }

        /// <summary>
        /// Hooks the default context once per process so that assemblies it cannot find are tried
        /// from the desktop folder; shared names and missing files are declined, and load errors
        /// are logged and turned into null.
        /// </summary>
        static void HookDefaultFallback(string desktopDir)
        {
            if (defaultHooked)
            {
                return;
            }
            defaultHooked = true;
            AssemblyLoadContext.Default.Resolving += (ctx, name) =>
            {
                if (IsSharedWithHost(name.Name))
                {
                    return null;
                }
                var candidate = Path.Combine(desktopDir, name.Name + ".dll");
                if (!File.Exists(candidate))
                {
                    return null;
                }
                try
                {
                    return ctx.LoadFromAssemblyPath(candidate);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("WinUI: default-ALC fallback skipped " + name.Name + ": " + ex.GetType().Name);
                    return null;
                }
            };
        }

        /// <summary>
        /// Same two checks TryStart makes first, without touching the runtime folders.
        /// </summary>
        public static bool WillLoad =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) &&
            File.Exists(Path.Combine(AppContext.BaseDirectory, AssemblyFile));

        /// <summary>
        /// Skips on non-Windows or a missing DLL, fails without a desktop runtime or host type, and
        /// otherwise calls the host's Probe and Start; missing methods are skipped by the
        /// null-conditional calls, so Loaded can be true with an empty probe text, and any
        /// exception becomes a failed Status.
        /// </summary>
        public static void TryStart()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Status = "skipped: not windows";
                Console.WriteLine("WinUI: " + Status);
                return;
            }
            try
            {
                var winuiPath = Path.Combine(AppContext.BaseDirectory, AssemblyFile);
                if (!File.Exists(winuiPath))
                {
                    Status = "skipped: ClumsyWinUI.dll not found";
                    Console.WriteLine("WinUI: " + Status);
                    return;
                }
                var desktopDir = FindDesktopRuntime();
                if (desktopDir == null)
                {
                    Status = "failed: no WindowsDesktop runtime (install .NET Desktop Runtime 8)";
                    Console.WriteLine("WinUI: " + Status);
                    return;
                }
                Console.WriteLine("WinUI: resolving desktop assemblies from " + desktopDir);
                // The default-context hook is installed before the plugin loads, so desktop
                // assemblies requested through the default context can already resolve while the
                // plugin starts.
                HookDefaultFallback(desktopDir);
                alc = new DesktopAlc(desktopDir, AppContext.BaseDirectory);
                var asm = alc.LoadFromAssemblyPath(winuiPath);
                var host = asm.GetType(HostType);
                if (host == null)
                {
                    Status = "failed: " + HostType + " missing";
                    Console.WriteLine("WinUI: " + Status);
                    return;
                }
                var probe = host
                    .GetMethod("Probe", BindingFlags.Public | BindingFlags.Static)
                    ?.Invoke(null, null) as string;
                host
                    .GetMethod("Start", BindingFlags.Public | BindingFlags.Static)
                    ?.Invoke(null, null);
                Loaded = true;
                Status = "loaded: " + probe;
                Console.WriteLine("WinUI: " + Status);
            }
            catch (Exception ex)
            {
                Status = "failed: " + ex.GetType().Name + ": " + ex.Message;
                Console.WriteLine("WinUI: " + Status);
            }
        }
    }
}
