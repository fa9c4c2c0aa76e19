/*
 * Turns a 3D lidar's scans into a 2D scan by keeping points whose height lies inside a Z band and
 * folding them into fixed azimuth bins. InitReadLidar must run first: it finds the named 3D lidar
 * in the layout and keeps its status, which ReadLidar then waits on for each new capture. Each bin
 * keeps the nearest horizontal distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClumsyCore;
using static ClumsyCore.Configuration;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using FundamentalLib;
namespace ClumsyDance.Sensors
{
    [ComponentType(Name = "Z选择3D雷达二向化")]
    public class Plannar3DLidarZRange : Lidar2D {
        [FieldMember(desc = "Zmin")]
        public float zmin = -50;
        [FieldMember(desc = "Zmax")]
        public float zmax = 50;
        [FieldMember(desc = "useAbsolute?")]
        public bool useAbsolute = true;
        [FieldMember(desc = "采样数量")]
        public int samples = 1024;
        [FieldMember(desc = "实际雷达名称")]
        public string lidar3dName = "noname";
        public class Planar3DLidarStat : Lidar2DStat
        {
            [FieldMember(desc = "二向化时间")]
            public double planarTime;
        }
        Lidar3D.Lidar3DStat copy;
        public override void InitReadLidar()
        {
            OverideStat();
            var l3d = conf.layout.FindByName<Lidar3D>(lidar3dName);
            if (l3d != null && !(l3d is Lidar3D))
            {
                throw new Exception("layout contains " + lidar3dName + " but is not a 3d lidar");
            }
            if (l3d == null)
            {
                throw new Exception(("plannar 3d lidar " + name) + " depends on " + lidar3dName + " but it doesn't exist");
            }
            // This status supplies both the notify lock and the latest capture that ReadLidar
            // reads.
            copy = (Lidar3D.Lidar3DStat)l3d.getStatus();
        }
        void OverideStat()
        {
            // Swaps in the planar stat type, so getStatus always returns a Planar3DLidarStat.
            if (!(stat is Planar3DLidarStat))
            {
                stat = new Planar3DLidarStat();
                Console.WriteLine("<" + name + "> replace with new Planar3DLidarStat");
            }
        }
        public override object getStatus()
        {
            OverideStat();
            return stat;
        }
        public override Lidar2D.LidarOutput ReadLidar()
        {
            long id = 0;
            lock (copy.notify)
            {
                // Blocks with no timeout until the 3D lidar pulses notify for a new capture.
                System.Threading.Monitor.Wait(copy.notify);
            }
            var cdata = copy.lastCapture;
            id = cdata.counter;
            var points = new List<Lidar2D.RawLidar>();
            // 999999 marks a bin with no hit; such bins end up as 0 unless that value is below
            // maxDist.
            var dists = Enumerable.Repeat((float)999999, samples).ToArray();
            for (int i = 0; i < cdata.rawXYZ.Length; i++)
            {
                if (cdata.rawAZD[i].d <= this.ignoreDist)
                    continue;
                // useAbsolute picks the Z from rawXYZ2Cart; otherwise it uses rawXYZ. Both bounds
                // are exclusive.
                if ((!this.useAbsolute && this.zmin < cdata.rawXYZ[i].Z && cdata.rawXYZ[i].Z < this.zmax)
                    || (this.useAbsolute && this.zmin < cdata.rawXYZ2Cart[i].Z && cdata.rawXYZ2Cart[i].Z < this.zmax))
                {
                    var th = cdata.rawAZD[i].azimuth;
                    // Wraps any azimuth into [0,1) of a turn before binning. With 1024 samples,
                    // -90 gives 0.75 and bin 768, while 359.9 rounds to 1024 and the modulo turns
                    // it into bin 0.
                    var k = (int)Math.Round((th / 360 - Math.Floor(th / 360)) * this.samples) % this.samples;
                    // Projects the range onto the horizontal plane using the altitude angle.
                    var x = (double)cdata.rawAZD[i].d * Math.Cos(cdata.rawAZD[i].altitude / 180 * Math.PI);
                    if (x < dists[k])
                        dists[k] = (float)x;
                }
            }
            for (int i = 0; i < samples; i++)
            {
                points.Add(new Lidar2D.RawLidar()
                {
                    d = dists[i] < maxDist ? dists[i] : 0,
                    th = 360.0f * i / samples,
                });
            }
            return new Lidar2D.LidarOutput()
            {
                points = points.ToArray(),
                tick = (int)id,
            };
        }
    }

}
