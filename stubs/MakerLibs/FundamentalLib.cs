// Stand-in for FundamentalLib, the maker's utility library, which is not to be had here.
// Only the members that the project calls: logging, toasts, named shared memory with a signal
// (DObject), a watchdog timer and a few extension methods. PicoHttpServer is in its own file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace FundamentalLib
{
    public static class DLog
    {
        public static void Log(string msg) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {msg}");
        public static void Critical(string msg) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [CRITICAL] {msg}");
    }

    /// <summary>
    /// Toast notification: printed on the console, at most once a second per tag.
    /// </summary>
    public static class Hedingben
    {
        static readonly Dictionary<string, DateTime> lastShown = new();
        public static void ToastText(string text, string tag = null)
        {
            lock (lastShown)
            {
                var key = tag ?? text;
                if (lastShown.TryGetValue(key, out var t) && (DateTime.Now - t).TotalMilliseconds < 1000) return;
                lastShown[key] = DateTime.Now;
            }
            Console.WriteLine($"[Toast{(tag == null ? "" : ":" + tag)}] {text}");
        }
    }

    public static class Zalsazo
    {
        public static void ToastText(string text, string tag = null) => Hedingben.ToastText(text, tag);
    }

    /// <summary>
    /// Named shared memory with a signal, across processes: a file in the system's shared-memory
    /// folder holding an Int64 sequence number (odd while a post is being written) and the data.
    /// </summary>
    public class DObject
    {
        public delegate byte[] ReadDelegate();
        const int Header = 8;
        readonly MemoryMappedViewAccessor view;
        readonly int size;
        long seen;

        /// <summary>
        /// Where the memory files are: CLUMSY_SHM when set, else the system's shared-memory folder.
        /// </summary>
        public static string Folder = Environment.GetEnvironmentVariable("CLUMSY_SHM") ?? (Directory.Exists("/dev/shm") ? "/dev/shm" : Path.GetTempPath());

        public DObject(string name, int size)
        {
            this.size = size;
            var path = Path.Combine(Folder, "clumsy_" + name);
            var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            if (fs.Length < Header + size) fs.SetLength(Header + size);
            var mmf = MemoryMappedFile.CreateFromFile(fs, null, 0, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
            view = mmf.CreateViewAccessor(0, Header + size);
            seen = view.ReadInt64(0);
        }

        public ReadDelegate Reader(int offset, int length) => () =>
        {
            var buf = new byte[length];
            while (true)
            {
                long s0 = view.ReadInt64(0);
                if ((s0 & 1) != 0) { Thread.Yield(); continue; }
                view.ReadArray(Header + offset, buf, 0, length);
                if (view.ReadInt64(0) == s0) return buf;
            }
        };

        public void Post(byte[] data, bool flush)
        {
            var n = Math.Min(data.Length, size);
            lock (this)
            {
                long s = view.ReadInt64(0);
                view.Write(0, s | 1);
                view.WriteArray(Header, data, 0, n);
                view.Write(0, (s | 1) + 1);
                if (flush) view.Flush();
            }
        }

        /// <summary>
        /// True when a post came since this object last saw one, waiting up to ms for it.
        /// </summary>
        public bool Wait(int ms = -1)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (true)
            {
                long s = view.ReadInt64(0);
                if (s != seen && (s & 1) == 0) { seen = s; return true; }
                if (ms >= 0 && DateTime.Now >= until) return false;
                Thread.Sleep(1);
            }
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// The object's settings as JSON; callbacks (delegates) are left out.
        /// </summary>
        public static string DepackObject(this object obj) =>
            JsonConvert.SerializeObject(obj, Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, Error = (_, e) => e.ErrorContext.Handled = true, ContractResolver = new SettingsOnly() });

        class SettingsOnly : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Ignored |= typeof(Delegate).IsAssignableFrom(property.PropertyType);
                return property;
            }
        }

        /// <summary>
        /// Every ordered choice of k distinct elements.
        /// </summary>
        public static IEnumerable<List<T>> GetPermutations<T>(this List<T> list, int k)
        {
            if (k == 0) { yield return new List<T>(); yield break; }
            for (int i = 0; i < list.Count; i++)
            {
                var rest = list.Where((_, j) => j != i).ToList();
                foreach (var tail in rest.GetPermutations(k - 1))
                {
                    tail.Insert(0, list[i]);
                    yield return tail;
                }
            }
        }
    }
}

namespace FundamentalLib.Utilities
{
    /// <summary>
    /// Calls action once after ms unless stopped first: a watchdog.
    /// </summary>
    public class TimeoutResetter
    {
        readonly Timer timer;
        TimeoutResetter(Action action, int ms) => timer = new Timer(_ => action(), null, ms, Timeout.Infinite);
        public static TimeoutResetter Register(Action action, int ms) => new(action, ms);
        public void Stop() => timer.Dispose();
    }
}
