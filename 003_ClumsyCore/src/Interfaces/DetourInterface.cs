/*
 * Keeps a current cart pose by parsing a 1024-byte shared region, optionally overridden by an
 * external getter, on a thread the static constructor starts that polls every 50 ms.
 * getCartLocation records the raw pose in lastOriginalLocation and offsets it by
 * biasX/biasY/biasTh through LessMath.Transform2D. It adds raw movement to
 * Pilot.PilotBase.Odometer and publishes the biased pose in lastLocation. When no fresh pose has
 * arrived for 200 ms, it logs, sets a diagnosis and blocks until the region signals or the getter
 * yields a new tick. CalibPosition sends the current pose back over HTTP.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;

using FundamentalLib;
using FundamentalLib.Utilities;

using ClumsyCore.Utilities;

namespace ClumsyCore.Interfaces
{
    public enum ControlMode { roaming, planning, calibrating, undefined, manual, external, planning_notstart, planning_suspending };

    /// <summary>
    /// 获取cart坐标的通用接口
    /// </summary>
    public class DetourInterface
    {
        /// <summary>
        /// Starts with a non-empty error, so any read before the first pose triggers the warning.
        /// </summary>
        private static Location _lastLocation=new Location { error = "not valid" };
        /// <summary>
        /// One flag is shared by both pose getters. After either one warns, both stay silent until
        /// either setter clears it, so a stale pose produces at most one toast per refresh.
        /// </summary>
        private static bool problem_issued = false;
        public static Location lastLocation
        {
            get
            {
                if (!problem_issued)
                {
                    // Ticks are 100 ns units, so 10_000_000 means the stored pose is over one
                    // second old. tick is compared with DateTime.Now, so it must be a local-time
                    // tick.
                    if (!string.IsNullOrEmpty(_lastLocation.error)
                        || DateTime.Now.Ticks - _lastLocation.tick > 10_000_000)
                    {
                        var st = new System.Diagnostics.StackTrace(true);
                        string caller = 
                            string.Join("\n",   st.ToString().Split('\n').Skip(1).Take(3));
                        Hedingben.ToastText("Caution: using obsolete lastlocation from " + caller + "\r\n....", "DetourInterface-usage");
                        problem_issued = true;
                    }
                }
                return _lastLocation;
            }
            private set
            {
                problem_issued = false;
                _lastLocation = value;
            }
        }
        /// <summary>
        /// Offset applied to each raw pose before it becomes lastLocation; lastOriginalLocation
        /// keeps the unbiased value.
        /// </summary>
        public static double biasX;
        public static double biasY;
        public static double biasTh;
        private static Location _lastOriginalLocation = new Location { error = "not valid" };
        public static Location lastOriginalLocation
        {
            get
            {
                if (!problem_issued)
                {
                    if (!string.IsNullOrEmpty(_lastOriginalLocation.error)
                        || DateTime.Now.Ticks - _lastOriginalLocation.tick > 10_000_000)
                    {
                        var st = new System.Diagnostics.StackTrace(true);
                        string caller =
                            string.Join("\n", st.ToString().Split('\n').Skip(1).Take(3));
                        Hedingben.ToastText("Caution: using obsolete lastOriginallocation from " + caller + "\r\n....", "DetourInterface-usage");
                        problem_issued = true;
                    }
                }
                return _lastOriginalLocation;
            }
            private set
            {
                problem_issued = false;
                _lastOriginalLocation = value;
            }

        }
        /// <summary>
        /// Optional second source. Its pose replaces the shared one only when its tick is newer,
        /// and it is also polled while waiting for the shared region.
        /// </summary>
        public static Func<Location> locationGetter = null;
        static DObject.ReadDelegate read;
        static DObject d2c;
        static DetourInterface()
        {
            d2c = new DObject("DetourPos", 1024);
            read = d2c.Reader(0, 1024);
            // Polls forever so that lastLocation and the odometer keep advancing even when no
            // caller asks for a pose.
            new Thread(new ThreadStart(() =>
            {
                while (true)
                {
                    getCartLocation();
                    System.Threading.Thread.Sleep(50);
                }
            })).Start();
        }

        public static Location getCartLocation()
        {
            Location loc = null;
            // Set to false only after the wait loop below got a new pose from locationGetter, so
            // the next pass uses that pose instead of re-reading the shared region.
            bool readShared = true;
            while (true)
            {
                if (readShared)
                {
                    loc = Location.FromByte(read());
                    if (locationGetter != null)
                    {
                        Location ext_loc = locationGetter();
                        if (ext_loc != null && ext_loc.tick > loc.tick)
                            loc = ext_loc;
                    }
                }
                readShared = true;

                lastOriginalLocation = loc;
                // Copied so that applying the bias leaves the raw pose just stored in
                // lastOriginalLocation unchanged.
                Location biased_loc = new Location
                {
                    error = loc.error,
                    l_step = loc.l_step,
                    th = loc.th,
                    tick = loc.tick,
                    x = loc.x,
                    y = loc.y,
                };
                Tuple<Double, Double, Double> bias_loc = LessMath.Transform2D(Tuple.Create(biased_loc.x, biased_loc.y, biased_loc.th), Tuple.Create(biasX, biasY, biasTh));
                biased_loc.x = bias_loc.Item1;
                biased_loc.y = bias_loc.Item2;
                biased_loc.th = bias_loc.Item3;
                // opos is a ref, so the assignments below write through to the stored reference
                // pose the odometer measures from. The initial Location from the lambda has tick 0
                // (year 1), so the first fresh pose is over 10 s later and resets opos to itself.
                ref Location opos = ref Statics<Location>.Declare(() => new Location());
                // Only a pose with a new tick that is under 500 ms old is published. The same tick
                // again, or an older pose, falls through to the staleness check.
                if (biased_loc.tick != lastLocation.tick)
                {
                    if (new DateTime(biased_loc.tick).AddMilliseconds(500) > DateTime.Now)
                    {
                        // After a gap of more than 10 s the reference is reset to the current raw
                        // pose, so the gap itself adds no distance.
                        if ((new DateTime(biased_loc.tick) - new DateTime(opos.tick)).TotalMilliseconds > 10000)
                        {
                            opos = loc;
                        }
                        // Distance is taken between raw poses, so bias changes never move the
                        // odometer. Example: lastOdom 500, opos (0,0) and loc (60,80) give 100, so
                        // Odometer is 600 with no rebase. A later loc (90,120) gives 150, so
                        // Odometer is 650, opos moves there and lastOdom becomes 650.
                        var deltaDist = LessMath.dist(opos.x, opos.y, loc.x, loc.y);
                        Pilot.PilotBase.Odometer = lastOdom + (float)deltaDist;
                        if (deltaDist > 100)
                        {
                            opos = loc;
                            lastOdom = Pilot.PilotBase.Odometer;
                        }
                        lastLocation = biased_loc;
                        return biased_loc;
                    }
                }

                // A repeated or late pose is still returned while lastLocation was updated within
                // the last 200 ms; lastLocation itself stays unchanged.
                if (!((DateTime.Now - new DateTime(lastLocation.tick)).TotalMilliseconds > 200))
                    return biased_loc;

                DLog.Critical(string.Format("No location in 200ms. nloc:{0}, lastloc:{1}, now:{2}",
                    biased_loc.tick, lastLocation.tick, DateTime.Now.Ticks));
                Pilot.PilotBase.diagnosis = string.Format("定位信息已过期{0:0.0}s",
                    (DateTime.Now - new DateTime(lastLocation.tick)).TotalSeconds);
                // Loops while Wait returns false. Once it returns true, the outer loop re-reads
                // the region. With a getter set, each timeout polls it and exits as soon as its
                // tick differs from lastLocation's.
                while (!d2c.Wait(Configuration.conf.locationTimeout))
                {
                    if (locationGetter != null)
                    {
                        loc = locationGetter();
                        if (loc != null && loc.tick != lastLocation.tick)
                        {
                            readShared = false;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Odometer total up to the point opos marks; the live Odometer adds the straight-line
        /// distance from opos.
        /// </summary>
        static float lastOdom = 0;

        public static HttpClient hc = new HttpClient();
        /// <summary>
        /// Pushes the current pose to the local localization service, retrying until it answers
        /// with success, also while it cannot be reached; the caller stays blocked meanwhile.
        /// </summary>
        public static void CalibPosition()
        {
            Thread.Sleep(200);
            Location tpos = getCartLocation();
            DLog.Log(string.Format("Write position, call:http://127.0.0.1:4321/setLocation?x={0}&y={1}&th={2}", tpos.x, tpos.y, tpos.th));
            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();
            // A non-success status is logged and retried at once; only a thrown
            // HttpRequestException waits 1 s before the next attempt.
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        var response = await hc.GetAsync($@"http://127.0.0.1:4321/setLocation?x={tpos.x}&y={tpos.y}&th={tpos.th}");
                        if (response.IsSuccessStatusCode)
                        {
                            tcs.SetResult(1);
                            return;
                        }
                        else
                        {
                            Console.WriteLine("WebException:" + await response.Content.ReadAsStringAsync());
                        }
                    }
                    catch (HttpRequestException e)
                    {
                        Console.WriteLine("WebException:" + e.Message);
                        await Task.Delay(1000);
                    }
                }
            });
            tcs.Task.Wait();
        }
    }
}
