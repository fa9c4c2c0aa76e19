using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Clumsy.Tests
{
    /// <summary>
    /// The built ClumsyLite apphost (or the stand-in robot), started in a folder of its own, typed to
    /// on standard input. Processes in one working folder share its memory folder (CLUMSY_SHM).
    /// </summary>
    sealed class Program : IDisposable
    {
        public static readonly string Dir = Metadata("ClumsyLiteDir");
        public static readonly string DemoPilotDll = Path.Combine(Metadata("DemoPilotDir"), "bin", Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(Dir))), "net10.0", "DemoPilot.dll");
        static string Metadata(string key) => typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;

        /// <summary>
        /// Puts DemoPilot.dll and its clumsy.json into the working folder.
        /// </summary>
        public static void WithDemoPilot(string folder)
        {
            File.Copy(DemoPilotDll, Path.Combine(folder, "DemoPilot.dll"));
            File.Copy(Path.Combine(Metadata("DemoPilotDir"), "clumsy.json"), Path.Combine(folder, "clumsy.json"));
        }
        public readonly string Folder;
        readonly ProcessStartInfo start;
        Process process;
        readonly StringBuilder output = new StringBuilder();

        public Program(Action<string> prepare = null, string folder = null) : this(Path.Combine(Dir, "ClumsyLite"), folder)
        {
            prepare?.Invoke(Folder);
            Start();
        }

        /// <summary>
        /// The stand-in robot with examples/scene.json, in the program's working folder.
        /// </summary>
        public static Program Robot(string folder, string sharedMemory = null)
        {
            var robot = new Program(Path.Combine(Metadata("RobotDir"), "Robot"), folder, Path.Combine(Metadata("DemoPilotDir"), "..", "scene.json"));
            if (sharedMemory != null) robot.start.Environment["CLUMSY_SHM"] = sharedMemory;
            robot.Start();
            try
            {
                robot.WaitFor("Robot: Detour on");
            }
            catch
            {
                robot.Dispose();
                throw;
            }
            return robot;
        }

        Program(string exe, string folder, params string[] args)
        {
            Folder = folder ?? Directory.CreateTempSubdirectory("clumsy-run-").FullName;
            start = new ProcessStartInfo(exe, args)
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // A memory folder of the working folder's own, apart from the test run's.
            start.Environment["CLUMSY_SHM"] = Directory.CreateDirectory(Path.Combine(Folder, "shm")).FullName;
        }

        void Start()
        {
            process = Process.Start(start);
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        int mark;

        public void Type(string line)
        {
            mark = Output.Length;
            process.StandardInput.WriteLine(line);
        }

        /// <summary>
        /// Waits until the output since the last line typed holds text, and returns the output.
        /// </summary>
        public string WaitFor(string text, int ms = 20000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (Output.IndexOf(text, mark, StringComparison.Ordinal) < 0)
            {
                if (DateTime.Now > until) throw new TimeoutException($"no \"{text}\" in:\n{Output}");
                Thread.Sleep(50);
            }
            return Output;
        }

        /// <summary>
        /// Types show until what it prints holds text, for what comes with a sensor's next frame.
        /// </summary>
        public string ShowUntil(string text, int tries = 20)
        {
            for (var i = 1; ; i++)
            {
                Type("show");
                try { return WaitFor(text, 1000); }
                catch (TimeoutException) when (i < tries) { }
            }
        }

        public void Dispose()
        {
            process.Kill(true);
            process.WaitForExit();
        }
    }
}
