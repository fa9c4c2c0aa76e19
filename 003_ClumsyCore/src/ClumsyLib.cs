using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using Newtonsoft.Json.Linq;

namespace ClumsyCore
{
    public enum ClumsyWindowType
    {
        Main,
        Layout
    }

    /// <summary>
    /// The core's entry point for a host program: the loaded pilot, the hooks through which the
    /// core asks the host's UI for input, and StartAll, which loads clumsy.json and starts the web
    /// API.
    /// </summary>
    public static class ClumsyLib
    {
        public static PilotBase pilot;
        public static string soTag = "";
        public static Action RestartAction;

        public static Action<UI.UIMouseEvent, Action, UI.UIMouseEvent, UI.UIMouseEvent, UI.UIMouseEvent> RegisterMouseAction;
        public static Action ClearMouseAction;
        public static Action<string, bool> MessageBoxAction;
        public static Action<string, string> InputBoxAction;
        public static Action<ClumsyWindowType, Vector, Vector, Vector> SetOperationGrid;
        public static Func<ClumsyWindowType, Vector> DefineGetPoint;
        public static Func<ClumsyWindowType, Color, (Vector, Vector)> DefineGetLine;
        public static Action DefineOpenLayoutEditor;
        public static Action DefineCloseLayoutEditor;

        /// <summary>
        /// The pilot DLL's SimpleAgvInterface types, for scripts; null while no pilot is loaded.
        /// </summary>
        public static IEnumerable<Type> agvTypes;
        public static Assembly[] scriptAsm = new Assembly[0];
        public static string[] scriptNS = new string[0];
        public static string dllScriptName;

        public static bool occupied;
        public static string occupiedId;
        static int token;

        /// <summary>
        /// Runs action in the background unless another one still runs; returns whether it was
        /// accepted, with the ExecObject that it fills.
        /// </summary>
        public static (bool, WebAPI.ExecObject) DoTaskIfVoid(Action<WebAPI.ExecObject> action, string name)
        {
            WebAPI.ExecObject exec;
            lock (typeof(ClumsyLib))
            {
                if (occupied) return (false, null);
                occupied = true;
                occupiedId = name;
                exec = new WebAPI.ExecObject { token = ++token };
            }
            Task.Run(() =>
            {
                try
                {
                    action(exec);
                }
                finally
                {
                    occupied = false;
                }
            });
            return (true, exec);
        }

        static bool started;

        /// <summary>
        /// Loads clumsy.json from the working folder (when there is one), then the pilot DLL it
        /// names (when no pilot is loaded yet; one that cannot be loaded is logged and skipped), and
        /// starts the core web API once. Called again after a pilot DLL is chosen, it loads that pilot.
        /// </summary>
        public static void StartAll()
        {
            if (!started && File.Exists("clumsy.json"))
                Configuration.FromFile("clumsy.json");
            if (pilot == null && !string.IsNullOrEmpty(Configuration.conf.script))
            {
                try
                {
                    LoadPilot(Configuration.conf.script);
                }
                catch (Exception e)
                {
                    FundamentalLib.DLog.Log($"Pilot {Configuration.conf.script} not loaded: {e.Message}");
                }
            }
            if (!started) WebAPI.Start();
            started = true;
        }

        /// <summary>
        /// Loads the pilot DLL (relative to the working folder): its PilotDefinition type runs
        /// with its conf read from conf.msConf, defaults where absent.
        /// </summary>
        static void LoadPilot(string script)
        {
            var asm = Assembly.LoadFrom(Path.GetFullPath(script));
            var types = asm.GetTypes();
            Type definition = null;
            var defType = types.First(t => !t.IsAbstract && t.IsSubclassOfRawGeneric(typeof(PilotDefinition<>), out definition));
            var conf = (Configuration.conf.msConf ?? new JObject()).ToObject(definition.GenericTypeArguments[0]);
            PilotActivator.Init(defType, conf, soTag);
            agvTypes = types.Where(t => typeof(SimpleAgvInterface).IsAssignableFrom(t) && !t.IsAbstract).ToArray();
            scriptAsm = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location != "").ToArray();
            scriptNS = new[] { "System", "System.Linq", "System.Threading", "System.Threading.Tasks", "ClumsyCore", "ClumsyCore.Interfaces", "ClumsyCore.Pilot", "ClumsyCore.DrivePlans" }
                .Concat(types.Where(t => t.IsPublic && t.Namespace != null).Select(t => t.Namespace)).Distinct().ToArray();
            dllScriptName = script;
        }
    }
}
