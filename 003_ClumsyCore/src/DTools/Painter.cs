using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Threading.Tasks;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors;
using ClumsyCore.Utilities;

namespace ClumsyCore.DTools
{
    /// <summary>
    /// A named layer of debug graphs in mm. Global painters hold world coordinates; others hold
    /// robot-frame coordinates (placed by the robot pose, composed with rtpos), unless
    /// CustomTransform is set. A front end hooks onGraphAdded and onClear to show them.
    /// </summary>
    public class Painter
    {
        /// <summary>
        /// Static hooks shared by every painter. They run on the calling thread after the lock is
        /// released.
        /// </summary>
        public static Action<Painter, Graph> onGraphAdded;
        public static Action<Painter> onClear;

        public string name;
        public bool global = true;
        public Tuple<double, double, double> rtpos;
        public Tuple<double, double, double> CustomTransform;
        public List<Graph> graphs = new List<Graph>();

        public abstract class Graph
        {
        }

        public class Dot : Graph
        {
            public Color color;
            public float x, y, z;
            public float size = 1;

            public Color Color => color;
            public float Size => size;
            public Vector3 Vector3 => new Vector3(x, y, z);
        }

        public class Line : Graph
        {
            public Color color;
            public float width = 1;
            public bool startArrow, endArrow;
            public float2[] xy;
            /// <summary>
            /// Only the 3D and vector draws set these. Plain DrawLine leaves both at 0.
            /// </summary>
            public float srcZ, dstZ;
            public int dashDensity;
            /// <summary>
            /// Non-zero for a vector: drawn from Src along VectorDir, VectorPixelNum pixels long.
            /// </summary>
            public Vector3 vectorDir;
            public int vectorPixelNum;

            public Color Color => color;
            public float Width => width;
            public bool StartArrow => startArrow;
            public bool EndArrow => endArrow;
            public int DashDensity => dashDensity;
            /// <summary>
            /// Needs xy to hold at least one point. A vector has only one, so Src and Dst are the
            /// same point.
            /// </summary>
            public Vector3 Src => new Vector3(xy[0].x, xy[0].y, srcZ);
            public Vector3 Dst => new Vector3(xy[xy.Length - 1].x, xy[xy.Length - 1].y, dstZ);
            public Vector3 VectorDir => vectorDir;
            public int VectorPixelNum => vectorPixelNum;
        }

        public class Text : Graph
        {
            public Color color;
            public string text;
            public float x, y;

            public Utilities.Vector Position => new Utilities.Vector(x, y);
        }

        public void Add(Graph graph)
        {
            // The lock is held because WorkspaceRenderer copies graphs under it while other
            // threads may be adding.
            lock (graphs)
                graphs.Add(graph);
            onGraphAdded?.Invoke(this, graph);
        }

        public void Clear()
        {
            lock (graphs)
                graphs.Clear();
            onClear?.Invoke(this);
        }

        /// <summary>
        /// Clears the painter ms milliseconds from now, so what is drawn stays that long.
        /// </summary>
        public void Clear(int ms)
        {
            // Runs on the thread pool and removes everything present by then, including graphs
            // added after this call.
            Task.Delay(ms).ContinueWith(_ => Clear());
        }

        public void DrawDot(Color color, double x, double y, float size = 1) =>
            Add(new Dot { color = color, x = (float)x, y = (float)y, size = size });

        public void DrawDot(Color color, Vector2 p, float size = 1) => DrawDot(color, p.X, p.Y, size);

        public void DrawDot3D(Color color, Vector3 p, float size = 1) => Add(new Dot { color = color, x = p.X, y = p.Y, z = p.Z, size = size });

        public void DrawLine(Color color, double x1, double y1, double x2, double y2, bool startArrow = false, bool endArrow = false, float thickness = 1, bool dash = false) =>
            Add(new Line
            {
                color = color, width = thickness, startArrow = startArrow, endArrow = endArrow, dashDensity = dash ? 10 : 0,
                xy = new[] { new float2 { x = (float)x1, y = (float)y1 }, new float2 { x = (float)x2, y = (float)y2 } }
            });

        public void DrawLine(Color color, Vector2 src, Vector2 dst, float thickness = 1) =>
            DrawLine(color, src.X, src.Y, dst.X, dst.Y, thickness: thickness);

        /// <summary>
        /// With absolute false and followRobot true the segment is in the robot frame and is placed
        /// by the current robot pose.
        /// </summary>
        public void DrawLine(Color color, LineSegment segment, bool absolute = true, bool followRobot = false)
        {
            Vector2 src = segment.Src, dst = segment.Dst;
            // The pose is read once at draw time, so the segment does not follow later motion.
            // With absolute false and followRobot false, the points are drawn as given.
            if (!absolute && followRobot)
            {
                var loc = DetourInterface.lastLocation;
                var pose = Tuple.Create(loc.x, loc.y, loc.th);
                var s = LessMath.Transform2D(pose, Tuple.Create((double)src.X, (double)src.Y, 0.0));
                var d = LessMath.Transform2D(pose, Tuple.Create((double)dst.X, (double)dst.Y, 0.0));
                src = new Vector2((float)s.Item1, (float)s.Item2);
                dst = new Vector2((float)d.Item1, (float)d.Item2);
            }
            DrawLine(color, src, dst);
        }

        public void DrawLine3D(Color color, Vector3 src, Vector3 dst) =>
            Add(new Line { color = color, xy = new[] { new float2 { x = src.X, y = src.Y }, new float2 { x = dst.X, y = dst.Y } }, srcZ = src.Z, dstZ = dst.Z });

        /// <summary>
        /// xy holds only the origin, so WorkspaceRenderer draws a vector as a single dot of radius
        /// width/2.
        /// </summary>
        public void DrawVector(Color color, Vector3 origin, Vector3 direction, float width, int pixels) =>
            Add(new Line { color = color, width = width, xy = new[] { new float2 { x = origin.X, y = origin.Y } }, srcZ = origin.Z, dstZ = origin.Z, vectorDir = direction, vectorPixelNum = pixels });

        public void DrawText(Color color, string text, double x, double y) =>
            Add(new Text { color = color, text = text, x = (float)x, y = (float)y });

        public void DrawText(Color color, string text, Vector2 p) => DrawText(color, text, p.X, p.Y);
    }
}
