/*
 * Turns frames from a 3D camera into 2D lidar-style obstacle points. InitReadLidar must run first:
 * it parses one frame from a 10 MiB shared region to learn the frame size, then narrows the reader
 * to that size. ReadLidar bins each frame's points into square XY cells. Each cell with enough
 * points and a large spread in height becomes one point, given as distance and angle in degrees,
 * at the mean XY of its middle band of heights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors.Lidar;
using FundamentalLib;
using static ClumsyCore.Sensors.Lidar.Lidar2D;
using Vector3 = System.Numerics.Vector3;

namespace ClumsyDance.Sensors
{
    [ComponentType(Name = "3D相机作避障雷达")]
    public unsafe class Camera3DDodger :Lidar2D
    {
        public override void InitReadLidar()
        {
            // The first read spans the whole 10 MiB region because the frame size is not known
            // until the header has been parsed.
            so = new DObject(name, 1024 * 1024 * 10);
            read = so.Reader(0, 1024 * 1024 * 10);
            //确定长度
            CameraOutput3D.deserialize(read());
            // The call above set deserializePtr to 12 + width*height*sizeof(CameraPoint3D), so
            // later frames are read at exactly that length.
            read = so.Reader(0, CameraOutput3D.deserializePtr);
            DLog.Log(name + " generated deserializer");
        }
        public static int toId(int x,int y)
        {
            // Packs a cell's two indices into one dictionary key, e.g. x=2, y=3 gives 2*65535+3 =
            // 131073.
            return x * UInt16.MaxValue + y;
        }
        
        /// <summary>
        /// Minimum number of points a cell needs before it is tested (see the Count check in
        /// ReadLidar).
        /// </summary>
        public double numGrid = 5;
        [FieldMember(desc = "栅格大小")] public double gridSz = 80;
        [FieldMember(desc = "检测高度阈值")] public double heightDiff = 130;

        private class minmax
        {
            public List<Vector3> list = new List<Vector3>();
        }

        public override LidarOutput ReadLidar()
        {
         so.Wait();
            CameraOutput3D o = CameraOutput3D.deserialize(read());
            var points = o.points.Select(p => new Vector3(p.X, p.Y, p.Z)).ToArray();
            Dictionary<int, minmax> grids = new Dictionary<int, minmax>();
            List<RawLidar> ls = new List<RawLidar>();
            foreach (var p in points)
            {
                // Cell indices are X/gridSz and Y/gridSz truncated toward zero, e.g. X=250 with
                // gridSz=80 gives cell 3.
                var v = toId((int) (p.X / gridSz), (int) (p.Y / gridSz));
                if (grids.TryGetValue(v, out var l))
                {
                    l.list.Add(p);
                }
                else
                {
                    grids[v] = new minmax();
                    grids[v].list.Add(p);
                }
            }

            foreach (var grid in grids.Values)
            {
                float min;
                float max;
                var list = grid.list.OrderBy(p => p.Z).ToArray();
                if(grid.list.Count < numGrid) continue;
                // The 20th and 80th percentile heights of the sorted cell, e.g. 10 points give
                // indices 2 and 8.
                min = list[(int) (grid.list.Count * 0.2 )].Z;
                max = list[(int) (grid.list.Count * 0.8 )].Z;

                // Only cells whose middle-band height spread exceeds heightDiff are reported as
                // obstacles.
                if (max - min > heightDiff)
                {
                    
                    var nlist = list.Where(p => p.Z >= min && p.Z <= max).ToArray();
                    var x = nlist.Average(p => p.X);
                    var y = nlist.Average(p => p.Y);
                    
                    // d is the distance from the origin, and th is atan2 in degrees, so th lies in
                    // -180..180.
                    ls.Add(new RawLidar()
                    {
                        d = (float) Math.Sqrt(x * x + y * y),
                        th = (float) (Math.Atan2(y, x) / Math.PI * 180)
                    });
                }
            }
            return new LidarOutput()
            {
                 points = ls.ToArray(),
                 tick =  o.tick
            };
        }
        
        /// <summary>
        /// Frame layout: int width at 0, int height at 4 and int tick at 8, then width*height raw
        /// CameraPoint3D records starting at byte 12.
        /// </summary>
        public unsafe class CameraOutput3D
        {
            public CameraPoint3D[] points;
            public int tick;
            public int width;
            public int height;
            /// <summary>
            /// Static, so all instances share it, and every deserialize call overwrites it.
            /// </summary>
            public static int deserializePtr;
            public static unsafe CameraOutput3D deserialize(byte[] buf)
            {
                CameraOutput3D o = new CameraOutput3D();
                o.width = BitConverter.ToInt32(buf, 0);
                o.height = BitConverter.ToInt32(buf, 4);
                deserializePtr = 12 + o.width * o.height * sizeof(CameraPoint3D);
                
                o.tick = BitConverter.ToInt32(buf, 8);
                o.points = new CameraPoint3D[o.width * o.height];
                var len = o.points.Length * sizeof(CameraPoint3D);
                // Raw copy of the point bytes, so CameraPoint3D's in-memory layout must match the
                // producer's byte layout exactly.
                fixed (byte* p = buf)
                fixed (void* p2 = o.points)
                    Buffer.MemoryCopy(p + 12, p2, len, len);
                return o;
            }
        }
        /// <summary>
        /// Sequential layout: three floats (12 bytes), four bytes (4) and one float (4) make 20
        /// bytes per point, with no padding.
        /// </summary>
        public struct CameraPoint3D
        {
            public float X;
            public float Y;
            public float Z;
            public byte intensity;
            public byte r;
            public byte g;
            public byte b;
            public float depth;
        }
    }
}
