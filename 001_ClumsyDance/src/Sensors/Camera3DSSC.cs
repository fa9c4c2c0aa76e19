/*
 * Region sensor that fires when enough 3D camera points fall inside its contour. capture() builds
 * one check per named camera, then registers a single combined action with a static background
 * thread that runs every registered detector about every 100 ms. Each check keeps the camera's
 * latest corrected points that lie in a configured height band, moves them by the camera pose, and
 * counts how many land in the contour. Results from all cameras are combined with OR, and the
 * strongest strength is kept, before the shared status is updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Drawing;
using System.Threading;
using ClumsyCore;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors;
using ClumsyCore.Utilities;

namespace ClumsyDance.Sensors
{
    [ComponentType(Name = "3D相机触边")]
    public class Camera3DSSC : ClumsyCore.Sensors.Region
    {
        /// <summary>
        /// Comma-separated camera names, and each must resolve to a Camera3D or capture throws.
        /// </summary>
        public string usingTofCams = "";
        /// <summary>
        /// Read as [low, high] pairs of Z bands, and a trailing unpaired value is ignored. With
        /// {100,1000}, Z=500 passes and Z=1200 fails.
        /// </summary>
        public float[] heightThreshold = { 100,1000};
        public float stopDist = 100f;
        public float directionX = 1f;
        public float directionY = 0f;
        /// <summary>
        /// A camera hits only when more than this many points fall in the region, so with 10 the
        /// 11th point triggers.
        /// </summary>
        public int thresDot = 10;
        [MethodMember(name = "捕捉")]
        public void capture()
        {
            // capture registers only once; after the first success the status changes, and later
            // calls print and return.
            if (stat.status != "未开始捕获")
            {
                Console.WriteLine("Already detecting...");
                return;
            }


            List<Action> als = new List<Action>();
            // A pass works on its own result, and the status takes it at the end of the pass.
            bool passTriggered = false;
            float passVal = 0;
            foreach (var camName in usingTofCams.Split(','))
            {
                Camera3D cam = Configuration.conf.layout.FindByName<Camera3D>(camName);
                if (cam == null)
                {
                    // Thrown before anything is registered, so a missing camera leaves no detector
                    // running.
                    throw new Exception("No camera " + camName);
                }

                var lstat = (Camera3D.Camera3DStat)cam.getStatus();
                als.Add(() =>
                {
                    // A camera with no capture yet adds nothing to the pass.
                    if (lstat.lastCapture == null) return;
                    // The contour is fetched again each pass, so region changes take effect.
                    var contour = this.getContour();
                    var hit = false;
                    var ls = lstat.lastCapture.correctXYZs.Where(p =>
                    {
                        for (int i = 0; i < heightThreshold.Length; i+=2 )
                        {
                            if (i + 1>= heightThreshold.Length) return false;
                            if (heightThreshold[i] <= p.Z && p.Z <= heightThreshold[i + 1])
                            {
                                return true;
                            }
                        }
                        return false;
                    }).ToArray();
                    var lsl = ls.Length;
                    int ofs = 1;
                    int ofs2 = 0;
                    // Picks a stride that is a prime not dividing the count, so ofs*i+ofs2 mod lsl
                    // visits every index once in a scattered order. For example, lsl=26 gives
                    // stride 17 and offset 11, so the visits go 11, 2, … If all five primes divide
                    // the count, the order stays sequential.
                    foreach (var prime in new[] {13, 17, 19, 23, 29})
                    {
                        if (lsl % prime != 0)
                        {
                            ofs = prime;
                            ofs2 = 11;
                            break;
                        }
                    }
                    int thres = 0;
                    for (int i = 0; i < lsl ; i++)
                    {
                        var p = ofs * i + ofs2;
                        p %= lsl;
                        
                        var p2 = ls[p];
                        // Moves the point from camera coordinates into layout coordinates using
                        // the camera's x, y and th, with Z dropped.
                        var rp2 = LessMath.Transform2D(Tuple.Create(cam.x, cam.y, cam.th),
                            Tuple.Create(p2.X, p2.Y, 0f));
                        if(LessMath.IsPointInPolygon4(contour, new PointF(rp2.Item1,rp2.Item2)))
                        {
                            thres++;
                            if (thres > thresDot) {
                                hit = true;
                                // Strength as LidarSSC's, from the point that passed thresDot.
                                passVal = Math.Max(passVal, Strength(contour, rp2.Item1, rp2.Item2, directionX, directionY, stopDist));
                                break;
                            }
                        }
                    }

                    // OR across cameras, so any one camera hitting triggers the whole pass.
                    passTriggered |= hit;
                }
                );
            }

            // Keyed by this instance, so registering again replaces the earlier action.
            stat.AddSSC(this,() =>
            { 
                passTriggered = false;
                passVal = 0;
                foreach (var al in als) al();
                // Status is written only after every camera has been checked, so readers never see
                // a half-done pass.
                stat.triggered = passTriggered;
                stat.triggeredVal = passVal;
            });
            stat.status = "正在检测";
        }

        

        public override object getStatus()
        {
            return stat;
        }
        
        /// <summary>
        /// One status per instance, although the detector map is static and shared.
        /// </summary>
        Camera3DSSCStat stat = new Camera3DSSCStat();
       
    }

    public class Camera3DSSCStat
    {
        [SensorStatusMember(name = "状态")] public string status = "未开始捕获";
        /// <summary>
        /// Keeps 1 until the first pass overwrites it.
        /// </summary>
        [SensorStatusMember(name = "触发力度")] public float triggeredVal = 1;
        [SensorStatusMember(name = "检测点数量")] public int dots;
        [SensorStatusMember(name = "已触发")] public bool triggered = false;
        /// <summary>
        /// Shared by every Camera3DSSCStat and guarded by locking on itself.
        /// </summary>
        static Dictionary<Camera3DSSC,Action> sccDetectors = new Dictionary<Camera3DSSC, Action>();

        public void AddSSC(Camera3DSSC ssc, Action act)
        {
            lock (sccDetectors)
            {

                sccDetectors[ssc] = act;
            }
        }
        /// <summary>
        /// Starts one endless background thread the first time the class is used.
        /// </summary>
        static Camera3DSSCStat()
        {
            new Thread(() => {
                while (true)
                {
                    Thread.Sleep(100);
                    Action[] sccs;
                    lock (sccDetectors)
                    {
                        // A snapshot is taken under the lock, and the actions run outside it, so
                        // AddSSC is not blocked while detectors run.
                        sccs = sccDetectors.Values.ToArray();
                    }
                    foreach (var action in sccs)
                    {
                        action();
                    }
                }
            })
            {Name = "CamSSCStat Tester"}.Start();
        }
    }
}
