/*
 * Starts a pilot and links it to two shared-memory channels and a local UDP command port.
 * PilotActivator.Init builds the pilot by reflection, sets its static conf, creates one drive
 * writer per CanDrive attribute and runs the pilot's Init. It then starts two endless threads: one
 * reads framed JSON into the pilot's AsLowerIO fields, the other frames the AsUpperIO fields the
 * same way, runs SecurityCheck and posts them. Writers call Driving to stamp lastMove, and
 * SecurityCheck calls DriveStop once that stamp is older than DriveTaskTimeout.
 */
using ClumsyCore.DrivePlans;
using ClumsyCore.Pilot.Drivers;
using ClumsyCore.Utilities;
using FundamentalLib;
using FundamentalLib.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace ClumsyCore.Pilot
{
    public class PilotActivator
    {
        /// <summary>
        /// Shared by Driving and both IO threads; Driving dereferences it, so Init must have run
        /// first.
        /// </summary>
        static PilotBase pilot;
        /// <summary>
        /// Writers' Move methods call this before writing; the fresh lastMove is what keeps
        /// SecurityCheck from calling DriveStop.
        /// </summary>
        public static void Driving(string name)
        {
            PilotBase.driveStatus = name;
            pilot.lastMove = DateTime.Now;
        }
        public static void Init(Type defType, object conf, string soTag = "")
        {
            IDriveWriter wr;
            Console.WriteLine("Start initializing Clumsy Pilot: " + defType.Name);
            // defType needs a public parameterless constructor and must derive from PilotBase; its
            // public static conf field, found on base classes too, receives conf.
            PilotBase tmpPilot = (PilotBase)defType.GetConstructor(new Type[0]).Invoke(new object[0]);
            defType.GetField("conf", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).SetValue(null, conf);
            ClumsyLib.pilot = pilot = tmpPilot;
            foreach (Attribute attribute in (defType.GetCustomAttributes()))
            {
                Type type;
                // Each attribute deriving from CanDrive<T> adds one writer of type T, or of the
                // type in its non-null type field, to the shared driveWriters set.
                if (attribute.GetType().IsSubclassOfRawGeneric(typeof(CanDrive<>), out type))
                {
                    Type ptype = type.GenericTypeArguments[0];
                    FieldInfo typeField = attribute.GetType().GetField("type");
                    if (typeField?.GetValue(attribute) != null)
                    {
                        //override interface though attribute
                        ptype = (Type)typeField.GetValue(attribute);
                    }
                    //ctor wr
                    DLog.Log(defType.Name + " has driving ability:" + ptype.Name);
                    wr = (IDriveWriter)Activator.CreateInstance(ptype);
                    PilotBase.driveWriters.Add(wr);
                }
            }
            Console.WriteLine("Invoke Pilot initialization method");
            var isReady = TimeoutResetter.Register(() => Console.WriteLine("Plugin pilot initialization stucked..."), 5000);
            pilot.Init();
            isReady.Stop();
            //start socket daemon
            DObject upperSo = new DObject("MedullaCartUpperIO" + soTag, 1024 * 10);
            DObject lowerSo = new DObject("MedullaCartLowerIO" + soTag, 1024 * 10);
            DObject.ReadDelegate read = lowerSo.Reader(0, 1024 * 10);
            Thread lowerIO = new Thread(new ThreadStart(() =>
            {
                Dictionary<string, FieldInfo> lowerIOs = new Dictionary<string, FieldInfo>();
                foreach (var p in pilot.GetType().GetFields().Where(p => p.IsDefined(typeof(AsLowerIO))))
                {
                    lowerIOs[p.Name] = p;
                }
                while (true)
                {
                    DateTime t0 = DateTime.Now;
                    if (!lowerSo.Wait(1000)) { PilotBase.medullaLo = $"{t0:hh:mm:ss.fff}:M未公告"; continue; }
                    // Up to 10 frames are read per signal; a failed read only updates medullaLo
                    // and moves on to the next.
                    for (int i = 0; i < 10; i++)
                    {
                        try
                        {
                            byte[] bytes = read();
                            int length = BitConverter.ToInt32(bytes, 0);
                            // Length prefix at offset 0, UTF-8 JSON from offset 4; a length of 0
                            // or at least 10240 skips the frame without a status update.
                            if (length < 1024 * 10 && length > 0)
                            {
                                string jso = Encoding.UTF8.GetString(bytes, 4, length);
                                // The checksum is computed over the decoded string and sits right
                                // after the JSON bytes; the check runs only when IOCheckIntegrity
                                // is on.
                                if (Configuration.conf.IOCheckIntegrity && Checksum(jso) != BitConverter.ToInt32(bytes, 4 + length))
                                {
                                    PilotBase.medullaLo = $"{t0:hh:mm:ss.fff}:校验失败";
                                    Thread.Sleep(0);
                                    continue;
                                }
                                int outputs = 0;
                                var ioJson = JObject.Parse(jso);
                                foreach (var p in lowerIOs)
                                {
                                    if (ioJson.ContainsKey(p.Key))
                                    {
                                        // Only keys present in the JSON overwrite fields, others
                                        // keep their last values; ToObject converts to the field's
                                        // type, and a failed conversion lands in the catch below.
                                        p.Value.SetValue(pilot, ioJson[p.Key].ToObject(p.Value.FieldType));
                                        outputs++;
                                    }
                                }
                                PilotBase.medullaLo = $"{t0:hh:mm:ss.fff}:读取{outputs}变量";
                            }
                        }
                        catch (Exception e)
                        {
                            PilotBase.medullaLo = $"{t0:hh:mm:ss.fff}:读取变量失败";
                            Thread.Sleep(0);
                        }
                    }
                    // Sleeps for the rest of DriveTaskInterval measured from t0; an overrun cycle
                    // starts the next one at once.
                    int sleep = (int)(Configuration.conf.DriveTaskInterval - (DateTime.Now - t0).TotalMilliseconds);
                    if (sleep > 0) Thread.Sleep(sleep);
                }
            }))
            { Name = "Clumsy_LowerIO" };
            lowerIO.Start();
            Thread upperIO = new Thread(new ThreadStart(() =>
            {
                FieldInfo[] upperIOs = pilot.GetType().GetFields().Where(p => p.IsDefined(typeof(AsUpperIO))).ToArray();
                Func<Dictionary<string, object>> getStatus = () => upperIOs.ToDictionary(p => p.Name, p => p.GetValue(pilot));
                int ips = 0;
                int ipsTmp = 0;
                while (true)
                {
                    DateTime t0 = DateTime.Now;
                    // The drive timeout is checked here, once per upper cycle.
                    pilot.SecurityCheck();
                    string data = JsonConvert.SerializeObject(getStatus());
                    var jbytes = Encoding.UTF8.GetBytes(data);
                    // Frame = little-endian Int32 byte count + UTF-8 JSON + Int32 checksum of the
                    // string, the same layout the lower reader expects.
                    byte[] toMedulla = BitConverter.GetBytes(jbytes.Length).Concat(jbytes).Concat(BitConverter.GetBytes(Checksum(data))).ToArray();
                    upperSo.Post(toMedulla, false);
                    PilotBase.medullaUp = $"{t0:hh:mm:ss.fff}:发送变量{jbytes.Length}B";
                    // Counts cycles per wall-clock second; the cycle that starts a new second is
                    // the first one of it.
                    if (DateTime.Now.Second != ips)
                    {
                        ips = DateTime.Now.Second;
                        pilot.IPS = ipsTmp;
                        ipsTmp = 1;
                    }
                    else
                        ipsTmp++;
                    int sleep = (int)(Configuration.conf.DriveTaskInterval - (DateTime.Now - t0).TotalMilliseconds);
                    if (sleep > 0) Thread.Sleep(sleep);
                }
            }))
            { Name = "Clumsy_UpperIO" };
            upperIO.Start();
            Console.WriteLine("Pilot initialized.");
        }
        /// <summary>
        /// Mixes each char into a 32-bit value, wrapping on overflow in the default unchecked
        /// context; e.g. "A" (65): 0 ^ 65 = 65, then 65 + 65·65 − 65 = 4225. An empty string gives
        /// 0.
        /// </summary>
        internal static int Checksum(string input)
        {
            int hashCode = 0;
            foreach (char c in input)
            {
                hashCode ^= hashCode * 31 + c;
                hashCode += c * c - c;
            }
            return hashCode;
        }
    }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class ConfigTag : Attribute
    {
        public string tag;
        public ConfigTag()
        {
        }
    }
    public class PilotConfig { }
    public abstract class PilotBase
    {
        [FieldMember(desc = "诊断信息", upload = true)]
        public static string diagnosis = "/";

        [FieldMember(desc = "行驶状态", upload = true)]
        public static string driveStatus = "/";

        [FieldMember(desc = "脚本运行状态", upload = true)]
        public static string runningScript = "/";

        [FieldMember(desc ="每秒指令数量")]
        public int IPS = 0;

        [FieldMember(desc = "开机以来行驶里程(mm)")]
        public static float Odometer = 0;

        [FieldMember(desc = "Medulla下行状态")]
        public static string medullaLo = "/";
        [FieldMember(desc = "Medulla上行状态")]
        public static string medullaUp = "/";

        [FieldMember(desc = "欲获取的锁")]
        public static int aquiringLock = -1;
        [FieldMember(desc = "最新锁")]
        public static int latestLock = -1;
        [FieldMember(desc = "锁错误")]
        public static string lockError = "";
        [FieldMember(desc = "释放锁列表")]
        public static int[] leaves = new int[0];
        /// <summary>
        /// Stays DateTime.MinValue until Driving runs, so SecurityCheck treats the pilot as idle
        /// from the start.
        /// </summary>
        public DateTime lastMove;

        public static HashSet<IDriveWriter> driveWriters = new HashSet<IDriveWriter>();

        static Socket udpClient;
        static EndPoint serverPoint;

        /// <summary>
        /// One UDP socket per process, aimed at the local port set here; Call sends through it.
        /// </summary>
        static PilotBase()
        {
            serverPoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 3680);
            udpClient = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            Console.WriteLine("Medulla command ready");
        }
        public abstract void Init();
        public abstract void DriveStop();
        public static void Call(string cmd)
        {
            try
            {
                // Null sends an empty datagram and Encoding.ASCII turns non-ASCII characters into
                // '?'; send errors are printed, not thrown.
                var data = Encoding.ASCII.GetBytes(cmd??"");
                udpClient.SendTo(data, serverPoint);
            }
            catch(Exception e)
            {
                Console.WriteLine("IOService send command failed:"+e.Message);
            }
        }
        DateTime lcLastMove = DateTime.MinValue;
        /// <summary>
        /// Once lastMove is older than DriveTaskTimeout, DriveStop runs on every check, but
        /// lcLastMove limits the log to once per new lastMove. Example: timeout 500 and a last move
        /// 600 ms ago stop and log; later checks stop silently until Driving moves lastMove
        /// forward.
        /// </summary>
        public virtual void SecurityCheck()
        {
            if (lastMove.AddMilliseconds(Configuration.conf.DriveTaskTimeout) < DateTime.Now)
            {
                //move stop
                if (lcLastMove < lastMove)
                    DLog.Log($"* DriveStop, last move is {(DateTime.Now-lastMove).TotalMilliseconds:0.0}ms before");
                lcLastMove = lastMove;
                driveStatus = $"DriveStop@{lastMove}";
                DriveStop();
            }
        }
    }
    /// <summary>
    /// Each construction stores the instance in self, typed as the concrete pilot R, so the last
    /// one constructed wins.
    /// </summary>
    public abstract class PilotDefinition<T, R> : PilotDefinition<T> where T : PilotConfig where R : PilotDefinition<T, R>
    {
        public static R self;
        public PilotDefinition()
        {
            self = (R)this;
        }
    }
    public abstract class PilotDefinition<T> : PilotBase where T : PilotConfig
    {
        public static T conf;
        public static TDrivePlan LoadParams<TDrivePlan>(params string[] postfixes) where TDrivePlan : new()
        {
            var obj = new TDrivePlan();
            return LoadParams(obj, postfixes);
        }

        /// <summary>
        /// For each public field of the plan type, tries the public field of T named field +
        /// postfix for each postfix in order, then the bare name, and copies the first match from
        /// conf; unmatched fields keep their value. Example: plan field speed with postfixes
        /// "_slow", "_fast" takes speed_slow, else speed_fast, else speed.
        /// </summary>
        public static TDrivePlan LoadParams<TDrivePlan>(TDrivePlan tobj, params string[] postfixes)
        {
            foreach (FieldInfo field in typeof(TDrivePlan).GetFields())
            {
                FieldInfo load = null;
                foreach (var postfix in postfixes)
                {
                    load = typeof(T).GetField(field.Name + postfix);
                    if (load != null) break;
                }
                if (load == null)
                {
                    load = typeof(T).GetField(field.Name);
                }
                if (load != null)
                    field.SetValue(tobj, load.GetValue(conf));
            }
            return tobj;
        }
    }

    public class AsUpperIO : FieldMember
    {
        public bool timeOutReset = false;
    }
    public class AsLowerIO : FieldMember
    {
    }
}
