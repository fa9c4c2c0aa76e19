/*
 * Marks a polygon region as triggered when enough 3D lidar points fall inside it. Calling capture
 * checks the listed lidars and adds the region to a static set shared by all regions. A background
 * thread starts the first time the status type is used. About every 50 ms it copies that set,
 * moves each lidar's last frame into layout coordinates, and counts the points inside each
 * region's height band and contour. The region's triggered flag is set from that count.
 * GetGroupLidar3DSSC then reads those flags to list the groups of the triggered regions.
 */
using ClumsyCore;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors;
using ClumsyCore.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace ClumsyDance.Sensors
{
    [ComponentType(Name = "3D雷达触边")]
    public class Lidar3DSSC : ClumsyCore.Sensors.Region
    {
        /// <summary>
        /// Gathers the group names of every triggered region whose groups share at least one name
        /// with the filter. Regions with a null group are skipped.
        /// </summary>
        public static string[] GetGroupLidar3DSSC(string[] filter = null)
        {
            // A null or empty filter matches every group.
            if (filter == null)
                filter = new string[0];
            // Converting to an immutable hash set removes names repeated across regions. For
            // example, groups {A,B} and {B} give A and B once each.
            return ClumsyCore.Configuration.conf.layout
               .components.OfType<Lidar3DSSC>()
               .Where(p => p.stat.triggered && p.@group != null && (filter.Length == 0 || p.@group.Intersect(filter).Any()))
               .SelectMany(p => p.@group).ToImmutableHashSet().ToArray();
        }
        /// <summary>
        /// Comma-separated names of Lidar3D components. Names are split but not trimmed, so each
        /// must match a layout name exactly.
        /// </summary>
        public string usingLidars = "";
        /// <summary>
        /// Inclusive height band for points, in the same units as the frame's Z values.
        /// </summary>
        public float detectMinZ = -300, detectMaxZ = 1000;
        /// <summary>
        /// Minimum number of in-contour points, counted across all listed lidars together, that
        /// sets triggered.
        /// </summary>
        public int thresDot = 10;
        private Lidar3DSSCStat stat = new Lidar3DSSCStat();
        /// <summary>
        /// 测试用，不要手动执行
        /// </summary>
        public void SetStatTriggered(bool flag)
        {
            stat.triggered = flag;
        }
        [MethodMember(name = "重置状态")]
        public void reset()
        {
            // Only clears the flag. For a captured region, the tester thread writes the flag again
            // on its next pass.
            stat.triggered = false;
        }
        [MethodMember(name = "捕捉")]
        public void capture()
        {
            // Nothing in the shown code sets status back to its initial value, so a region can be
            // captured only once.
            if (stat.status != "未开始捕获")
            {
                Console.WriteLine("Already detecting...");
                return;
            }
            // Every listed name must be a 3D lidar before the region joins the tester thread.
            foreach (var us in usingLidars.Split(','))
                if (ClumsyCore.Configuration.conf.layout.FindByName<Lidar3D>(us) == null)
                    throw new Exception("No lidar3d " + us);
            // After this the tester thread evaluates the region on every pass.
            stat.AddSCC(this);
            stat.status = "正在检测";
        }
        public override object getStatus()
        {
            return stat;
        }
    }
    public class Lidar3DSSCStat
    {
        [SensorStatusMember(name = "状态")]
        public string status = "未开始捕获";
        [SensorStatusMember(name = "已触发")]
        public bool triggered = false;
        /// <summary>
        /// Shared between capture callers and the tester thread, so every access locks on the set
        /// itself.
        /// </summary>
        internal static HashSet<Lidar3DSSC> sccDetectors = new HashSet<Lidar3DSSC>();
        internal void AddSCC(Lidar3DSSC ssc)
        {
            lock (Lidar3DSSCStat.sccDetectors)
            {
                Lidar3DSSCStat.sccDetectors.Add(ssc);
            }
        }
        /// <summary>
        /// Runs once per process, so only one tester thread exists no matter how many regions are
        /// created.
        /// </summary>
        static Lidar3DSSCStat()
        {
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(50);
                    List<Lidar3DSSC> detc;
                    lock (Lidar3DSSCStat.sccDetectors)
                    {
                        // Iterating a copy lets capture add regions without waiting for a whole
                        // pass.
                        detc = Lidar3DSSCStat.sccDetectors.ToList();
                    }
                    // Each lidar is transformed once per pass, even when several regions use it.
                    var dlist = detc.Select(f => f.usingLidars.Split(',')).SelectMany(n => n).Distinct().ToList();
                    Dictionary<string, List<System.Numerics.Vector3>> dcs = new Dictionary<string, List<System.Numerics.Vector3>>();
                    foreach(string i in dlist)
                    {
                        Lidar3D lidar = ClumsyCore.Configuration.conf.layout.FindByName<Lidar3D>(i);
                        // A lidar gone from a reloaded layout gives no points, as one without a frame.
                        Lidar3D.Lidar3DFrame frame = ((Lidar3D.Lidar3DStat)lidar?.getStatus())?.lastCapture;
                        // An empty list keeps the later lookup in dcs from throwing for regions
                        // that use this lidar.
                        if(frame == null)
                        {
                            dcs[i] = new List<System.Numerics.Vector3>();
                        }
                        else
                        {
                            // Each point's x and y are passed with the lidar's x, y and th to
                            // Transform2D. Z is kept unchanged.
                            var lidarTup = Tuple.Create(lidar.x, lidar.y, lidar.th);
                            dcs[i] = frame.rawXYZ.Select(p => 
                            {
                                var transed = LessMath.Transform2D(lidarTup, Tuple.Create(p.X, p.Y, 0f));
                                return new System.Numerics.Vector3(transed.Item1, transed.Item2, p.Z);
                            }).ToList();
                        }
                    }
                    foreach (Lidar3DSSC ssc in detc)
                    {
                        var lidars = ssc.usingLidars.Split(',');
                        PointF[] cnt = ssc.getContour();
                        int i = 0;
                        bool stat = false;
                        // The contour's bounding box filters points cheaply before the polygon
                        // test.
                        float sscMinX = cnt.Min(p => p.X), sscMinY = cnt.Min(p => p.Y),
                            sscMaxX = cnt.Max(p => p.X), sscMaxY = cnt.Max(p => p.Y);
                        foreach (string lidar in lidars)
                        {
                            var lidarPoint = dcs[lidar].Where(pt => ssc.detectMinZ <= pt.Z && pt.Z <= ssc.detectMaxZ
                                && sscMinX <= pt.X && pt.X <= sscMaxX
                                && sscMinY <= pt.Y && pt.Y <= sscMaxY).ToList();
                            // Points are visited in shuffled order, so the count of points in the
                            // contour, and the result, do not depend on the frame's point order.
                            Func<int, int> sscCC = GetShuffleFunc(lidarPoint.Count);
                            for(int shufflei = 0; shufflei < lidarPoint.Count; shufflei++)
                            {
                                var pindex = sscCC(shufflei);
                                var pt = lidarPoint[pindex];
                                if(LessMath.IsPointInPolygon4(cnt, pt.X, pt.Y))
                                {
                                    i++;
                                    if (i >= ssc.thresDot)
                                    {
                                        stat = true;
                                        // Jumps past any remaining lidars as soon as the threshold
                                        // is reached.
                                        goto brk;
                                    }
                                }
                            }
                        }
                        brk:
                        ssc.SetStatTriggered(stat);
                    }
                }
            }){Name = "Lidar3DSSC Tester" }
            .Start();
        }
        /// <summary>
        /// Picks the first listed prime that does not divide number, with offset 11. If all of them
        /// divide it, the result is the identity map.
        /// </summary>
        private static void gefuncp(int number, out int a, out int b)
        {
            a = 1;
            b = 0;
            int[] primes = new int[] { 13, 17, 19, 23, 29, 31 };
            foreach (var p in primes)
            {
                if (number % p != 0)
                {
                    a = p;
                    b = 11;
                    return;
                }
            }
            return;
        }
        private static Func<int, int> GetShuffleFunc(int length)
        {
            gefuncp(length, out var a, out var b);
            // Because a is prime and does not divide length, the map is a permutation. For length
            // 26, a is 17 and b is 11, so 0 maps to 11 and 1 maps to 2. A length of 0 is never
            // used, because the loop does not run.
            return ii => (ii * a + b) % length;
        }
    }
}
