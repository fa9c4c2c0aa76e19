using System.Collections.Generic;
using System.IO;
using ClumsyCore.LayoutDefinition;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClumsyCore
{
    /// <summary>
    /// The robot's settings, kept in clumsy.json in the working folder: the pilot DLL, the pilot's
    /// own conf (msConf), the layout and the core's parameters. conf is never null.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// Starts with the defaults below, so code that reads conf before FromFile runs still gets
        /// usable values.
        /// </summary>
        public static Configuration conf = new Configuration();

        [FieldMember(desc = "驾驶脚本DLL")]
        public string script = "";
        public JObject msConf = new JObject();
        public CartLayout layout = new CartLayout { chassis = new CartLayout.Base(), components = new List<Component>() };

        [FieldMember(desc = "基础速度(mm/s)")]
        public float basicSpeed = 500;
        [FieldMember(desc = "DriveTask周期(ms)")]
        public int DriveTaskInterval = 50;
        [FieldMember(desc = "无驾驶指令停车超时(ms)")]
        public int DriveTaskTimeout = 500;
        [FieldMember(desc = "定位超时(ms)")]
        public int locationTimeout = 1000;
        [FieldMember(desc = "IO校验")]
        public bool IOCheckIntegrity = true;
        [FieldMember(desc = "舵轮反馈反向")]
        public bool steeringFeedbackReversed;
        [FieldMember(desc = "舵轮横向偏置(mm)")]
        public double wheel_offset;
        [FieldMember(desc = "舵轮轴距覆盖(mm, 0=不覆盖)")]
        public double steeringWheelbase;
        [FieldMember(desc = "舵轮前向曲率窗口(mm, 0=关闭)")]
        public double steeringForwardCurvatureWindow;

        public Guru guru = new Guru();

        public class Guru
        {
            public bool throwSAIError;
        }

        public static void FromFile(string fn)
        {
            // Replaces the whole object, so references to the old conf keep its values. Keys
            // missing from the file keep the defaults set here.
            conf = JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(fn));
        }

        public static void ToFile(string fn)
        {
            // Writes the static conf, so changes made to conf itself are what is saved.
            File.WriteAllText(fn, JsonConvert.SerializeObject(conf, Formatting.Indented));
        }
    }
}
