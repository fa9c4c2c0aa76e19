using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;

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

        /// <summary>
        /// Loads clumsy.json from the working folder (when there is one) and starts the core web
        /// API once.
        /// </summary>
        public static void StartAll()
        {
            if (File.Exists("clumsy.json"))
                Configuration.FromFile("clumsy.json");
            WebAPI.Start();
        }
    }
}
