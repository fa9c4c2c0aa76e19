/*
 * Sets up shared runtime helpers and the cart layout model. The static constructor of G starts a
 * stopwatch, loads helper support and probes for an optional ClumsyDance assembly. G holds one
 * instance each of three cart drivers, which send motion commands to the first registered writer
 * of the matching type in PilotBase.driveWriters. It also defines metadata attributes for fields
 * and methods. CartLayout keeps a chassis and a list of Component objects. Each Component has a
 * pose plus two interactive calibration routines that read coordinates from UI prompts and poses
 * from DetourInterface.lastLocation.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using ClumsyCore.Interfaces;
using ClumsyCore.Interfaces.Drivers;
using ClumsyCore.Pilot;
using CalvanexWeaver.MagicAttributes;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ClumsyCore.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;



namespace ClumsyCore
{
    public class SensorStatusMember : Attribute
    {
        public string name;
    }
    /// <summary>
    /// General functions
    /// </summary>
    public class G
    {
        [ReplaceWithCompileInfo]
        public static string CompileInfo => "builder@2026-10-17T17:48:56+08|";
        /// <summary>
        /// Runs once, before G is first used, so the stopwatch measures from type initialisation.
        /// Both probes catch every exception and only print it, so a missing helper or a missing
        /// ClumsyDance assembly never makes G unusable.
        /// </summary>
        static G()
        {
            watch.Start();
            try
            {
                CalvanexWeaverUtilities.Utilities.Enssentials.Load(Assembly.GetExecutingAssembly());
            }
            catch (Exception e)
            {
                Console.WriteLine("ClumsyCore enssentials unavailable: " + e.Message);
            };

            Console.WriteLine("ClumsyCore CompileInfo-"+G.CompileInfo);
            try
            {
                // Any failure is treated as ClumsyDance being absent: a failed Assembly.Load, a
                // type or property that isn't found (the next call then hits null), or a throwing
                // getter. CompileInfo is static, so GetValue is given a null target.
                var p = Assembly.Load("ClumsyDance").GetType("ClumsyDance.DanceInfo").GetProperty("CompileInfo");
                var x = p.GetValue(null);// invoke its static property, get the value

                Console.WriteLine($"ClumsyDance found, CI={x}");
            }
            catch (Exception)
            {
                Console.WriteLine("No ClumsyDance found, advanced features not available.");
            }
        }
        public static Random rnd = new Random();

        public static Stopwatch watch = new Stopwatch();
        public static LeftRightWheelDriver lrDriver = new LRDriver();
        public static SteeringDriver swDriver = new SDriver();
        public static OmniDriver oDriver = new ODriver();
        public class LRDriver : LeftRightWheelDriver
        {
            public override void SendMoveCartCommand(float left, float right)
            {
                Drive<DifferentialWriterClass>().MoveLR(left, right);
            }
        }
        public class SDriver : SteeringDriver
        {
            public override void SendMoveCartCommand(double speed, double steering)
            {
                // The writer takes steering first and speed second, which is the reverse of this
                // method's parameter order.
                Drive<SteeringWriterClass>().MoveSteering((float)steering, (float)speed);
            }
            public override SDStat GetStat()
            {
                // When steeringFeedbackReversed is set, the reported angle is negated, so 12
                // degrees from the writer comes back as -12. Velocity is passed through unchanged.
                var stat = Drive<SteeringWriterClass>().GetSteeringStat();
                return new SDStat()
                {
                    angle = Configuration.conf.steeringFeedbackReversed ? -stat.angle : stat.angle,
                    velocity = stat.velocity
                };
            }
        }
        public class ODriver : OmniDriver
        {
            public override void SendMoveCartCommand(double speedx, double speedy, double rotation)
            {
                Drive<OmniWriterClass>().MoveOmni((float)speedx, (float)speedy, (float)rotation);
            }
        }
        /// <summary>
        /// Returns the first registered writer that implements T. First throws
        /// InvalidOperationException when none is registered, so every driver call above fails
        /// until a matching writer exists.
        /// </summary>
        public static T Drive<T>() where T : IDriveWriter => PilotBase.driveWriters.OfType<T>().First();
    }
    public class FieldMember : Attribute
    {
        public bool locked;
        public bool upload;
        public string desc;
    }
    /// <summary>
    /// Attached to parameterless methods such as DriveTask.ShowTasks and the calibration routines,
    /// giving each a display name and a description.
    /// </summary>
    public class MethodMember : Attribute
    {
        public string name;
        public string desc;
    }

    namespace LayoutDefinition
    {

        public class ComponentType : CalvanexWeaverUtilities.Utilities.I18N.DocumentAttribute
        {
        }

        public class CartLayout
        {
            [LayoutDefinition.ComponentType(Name = "底盘")]
            public class Base { public float width, length; public float[] contour; }
            public Base chassis;
            public List<Component> components;
            /// <summary>
            /// Returns null when no component has that name. FindByName also returns null when the
            /// name matches but the component is not a T.
            /// </summary>
            public Component Get(string name) => components.FirstOrDefault(p => p.name == name);
            public T FindByName<T>(string name) where T : Component => Get(name) as T;
            public Component Add(string typename)
            {
                // Searches G's assembly for a subclass of Component, excluding Component itself,
                // whose simple name matches case-insensitively; "steeringwheel" finds
                // SteeringWheel. The type needs a public parameterless constructor. If no type
                // matches, the list is left unchanged.
                Type foundType = typeof(G).Assembly.GetTypes().FirstOrDefault(t => typeof(Component).IsAssignableFrom(t) && t != typeof(Component) && t.Name.ToLower() == typename.ToLower());
                if (foundType == null) return null;
                var ins = (Component)foundType.GetConstructor(Type.EmptyTypes).Invoke([]);
                components.Add(ins);
                return ins;
            }
            public void Remove(string name)
            {
                // If no component has that name, null is passed to List.Remove, which finds
                // nothing and removes nothing.
                components.Remove(components.FirstOrDefault(p => p.name == name));
            }
        }
        [JsonConverter(typeof(JSONLoader<Component>))]
        public class Component
        {
            public string[] group;
            public string name;
            [FieldMember(desc = "2D坐标")]
            public float x, y, yaw;
            [FieldMember(desc = "3D位姿")]
            public float z, pitch, roll;
            /// <summary>
            /// Each new instance draws a pseudo-random id from the shared G.rnd.
            /// </summary>
            public int id = G.rnd.Next();
            /// <summary>
            /// th and alt are aliases that read and write yaw and pitch, so the calibration results
            /// assigned to th land in yaw.
            /// </summary>
            public float th { get => yaw; set => yaw = value; }
            public float alt { get => pitch; set => pitch = value; }
            public Tuple<float, float, float> get2DPose => Tuple.Create(x, y, th);
            /// <summary>
            /// Change the car body parameters in the editor (th in degrees), then drive in a straight line (or arc) for a certain distance, then select a reference object in the auxiliary sensor, enter the coordinates, and click OK. The program will automatically calculate the fixed offset of the direction angle of the auxiliary sensor relative to the vehicle body and save it
            /// </summary>
            [MethodMember(desc = "小车移动但保持角度，进行辅助传感器角度标定", name = "标定传感器角度")]
            public void CaliberateSensorTh()
            {
                UI.ShowMessage("标定辅助传感器的角度的方法：按程序提示，让小车移动一段距离，但保持角度。然后在辅助传感器中找到固定的参考物。过程中根据提示输入相关信息。点击确定开始标定。");

                // The reply "X,Y" is split on commas, and its first two parts are bound to a and b
                // as strings; they are parsed only when the direction is computed.
                var (a, (b, _)) = UI.GetInput("打开车体编辑器窗口，请找一个环境中的固定参照物，并输入它的坐标：X,Y=?").Split(',');
                var beginPos = DetourInterface.lastLocation;

                string c, d;
                Location endPos;
                // Repeats the prompt until the heading changed by at most 0.3 degrees and the cart
                // moved at least 2000 mm, measured from beginPos. Both checks use the pose read
                // right after each reply.
                while (true)
                {
                    (c, (d, _)) = UI.GetInput("请让小车多移动一段距离(>2m)，但保持角度(<0.3度)。在辅助传感器中找到之前选择的参考物，并输入它的坐标：X,Y=?").Split(',');
                    endPos = DetourInterface.lastLocation;
                    if (Math.Abs(LessMath.thDiff((float)beginPos.th, (float)endPos.th)) > 0.3) UI.ShowMessage($"角度有误差，原始角度{beginPos.th:0.00}度，后续角度{endPos.th:0.00}度，不可标定，请重试");
                    else if (LessMath.dist(beginPos.x, beginPos.y, endPos.x, endPos.y) < 2000) UI.ShowMessage($"移动距离太短，只有:{LessMath.dist(beginPos.x, beginPos.y, endPos.x, endPos.y)}mm，请重试");
                    else break;
                }
                // Both vectors run from the end point to the begin point. The cart moved while
                // keeping its heading, so the angle between its own displacement and the
                // reference's apparent displacement is the sensor's yaw offset.
                System.Numerics.Vector2 moveDirection = new System.Numerics.Vector2((float)(beginPos.x-endPos.x), (float)(beginPos.y-endPos.y)); //get movement direction
                System.Numerics.Vector2 refDirection = new System.Numerics.Vector2(float.Parse(a) - float.Parse(c), float.Parse(b) - float.Parse(d));
                // The cross product divided by both lengths gives the sine of the signed angle, so
                // the result lies in -90..90 degrees. For example, move (1,0) and ref (0,1) give
                // asin(1) = 90 degrees.
                double dth2 = Math.Asin((moveDirection.X * refDirection.Y - refDirection.X * moveDirection.Y) / moveDirection.Length() / refDirection.Length()) / Math.PI * 180;
                Console.WriteLine($" th fix={dth2}");
                UI.ShowMessage($"需要补偿th={dth2:0.0}度");

                th = (float)dth2; //submit calc result
            }
            /// <summary>
            /// Calibrate the auxiliary sensor displacement based on the displacement situation, that is, find any position in the auxiliary sensor, enter this coordinate, and click OK. Manually drive the movement to another position, find the road in the auxiliary sensor, and enter the coordinates. The program will automatically calculate the placement.
            /// </summary>
            [MethodMember(desc = "角度标定的前提下，标定位移", name = "标定传感器位移")]
            public void CaliberateSensorXY()
            {
                // Needs th to be calibrated already, because both sensor readings are rotated by
                // th before the offset is solved.
                UI.ShowMessage("标定辅助传感器的位移的方法：按程序提示，让小车旋转一个不小的角度。然后在辅助传感器中找到固定的参考物。过程中根据提示输入相关信息。点击确定开始标定。");
                var (a, (b, _)) = UI.GetInput("打开车体编辑器窗口，请找一个环境中的固定参照物，并输入它的坐标：X,Y=?").Split(',');
                var beginPos = DetourInterface.lastLocation;

                var (c, (d, _)) = UI.GetInput("请让小车旋转一个角度。在辅助传感器中找到之前选择的参考物，并输入它的坐标：X,Y=?").Split(',');
                var endPos = DetourInterface.lastLocation;
                // (a,b)是在车体坐标系看到的点，记作V，Vcar
                // (c,d)是在辅助坐标系看到的点，记作V，Vsen


                float x = float.Parse(a), y = float.Parse(b), x1 = float.Parse(c), y1 = float.Parse(d);
                //在观察角度被旋转了th之后，xy变为xx和yy
                double cos = Math.Cos(th / 180f * Math.PI), sin = Math.Sin(th / 180f * Math.PI);
                // Rotates each sensor reading by the sensor yaw th, in degrees. With th = 90, the
                // reading (1,0) becomes (0,1).
                double xx = x * cos - y * sin, yy = x * sin + y * cos, xx1 = x1 * cos - y1 * sin, yy1 = x1 * sin + y1 * cos;

                //旋转角度为beginPos.th
                double c0 = Math.Cos(beginPos.th / 180d * Math.PI), s0 = Math.Sin(beginPos.th / 180d * Math.PI), c1 = Math.Cos(endPos.th / 180d * Math.PI), s1 = Math.Sin(endPos.th / 180d * Math.PI);

                //solve the linear equations:
                double A1 = c0 - c1, B1 = s1 - s0;
                // The equations require the fixed reference to map to the same world point at both
                // cart headings. Only the headings from the two poses enter the equations, and the
                // unknown is the sensor offset (tx, ty).
                double C1 = s0 * yy + c1 * xx1 - s1 * yy1 - c0 * xx;
                double A2 = s0 - s1, B2 = c0 - c1;
                double C2 = s1 * xx1 + c1 * yy1 - xx * s0 - c0 * yy;

                // det holds the reciprocal of the determinant, which Cramer's rule below uses. If
                // the begin and end headings are equal, A1, B1, A2 and B2 are all zero, which is
                // why the cart must rotate between the two readings.
                double det = 1 / (A1 * B2 - B1 * A2);
                double tx = B2 * det * C1 - B1 * det * C2;
                double ty = -A2 * det * C1 + A1 * det * C2;
                Console.WriteLine($"> translation : x={tx:0.0},y={ty:0.0}");
                UI.ShowMessage($"需要补偿位移(x,y)=({tx:0.0},{ty:0.0})");
                // The solved offset replaces this component's x and y.
                this.x = (float)tx;
                this.y = (float)ty;
            }



            /// <summary>
            /// Default hooks: subclasses override these to report status, draw themselves, or
            /// accept a mouse selection. The base class has no status, draws nothing and is never
            /// selected.
            /// </summary>
            public virtual object getStatus() => null;
            public virtual void OnDraw(Graphics e, float scale, bool selected)
            {
            }

            public virtual bool ToSelect(float mouseX, float mouseY, float pixSz) => false;
        }
        [ComponentType(Name = "轮子")]
        public class Wheel : Component
        {
            public int platform;
            public float scale;
            public float radius = 200;
        }
        [ComponentType(Name = "舵轮")]
        public class SteeringWheel : Wheel
        {
            [FieldMember(desc = "舵轮当前转角")]
            public float steeringAngle;//current angle of the wheel, (0=looking forward, steering clockwize positive, counterclockwise negative)
            [FieldMember(desc = "最大转角")]
            public float maxSteeringAngle = 90; //max steer that the wheel could steer, to prevent steering saturation
            [FieldMember(desc = "轮子宽度")]
            public float wheelWidth = 60; //width of the wheel, useful for drawing
            [FieldMember(desc = "是否为驱动轮")]
            public bool isDrive = true;         //if false, this sw is used to support this vehicle only
        }
    

        [ComponentType(Name = "旋转台")]
        public class Rotator : Component
        {
            [FieldMember(desc = "长度")]
            public float length = 200;
            [FieldMember(desc = "宽度")]
            public float width = 200;
        }
    }
}
