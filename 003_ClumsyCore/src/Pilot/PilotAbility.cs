using System;

namespace ClumsyCore.Pilot
{
    /// <summary>
    /// Generic parameter T picks the writer class Init instantiates; the obsolete type field, when
    /// present, overrides it.
    /// </summary>
    public class CanDrive<T> : Attribute where T:IDriveWriter
    {
        [Obsolete]
        public Type type;
    }
    public abstract class DriveWriter<T> : IDriveWriter where T : DriveWriter<T>
    {
        public static T I;
        public abstract string DriveFunction { get; }
    }
    public class CanOmniDrive : CanDrive<OmniWriterClass>
    {

    }
    /// <summary>
    /// Plug-ins implement WriteOmni; callers should use MoveOmni so the drive timestamp is
    /// refreshed.
    /// </summary>
    public abstract class OmniWriterClass : DriveWriter<OmniWriterClass>
    {
        //speedX: mm/s speedY: mm/s rotation: (1000ms for one rolling 360) uri/s
        //  rotation>0: spin LEFT
        public abstract void WriteOmni(float speedX, float speedY, float rotation);

        public override string DriveFunction { get { return "WriteOmni"; } }

        //speedX: mm/s speedY: mm/s rotation: (1000ms for one rolling 360) uri/s
        //  rotation>0: spin LEFT
        public void MoveOmni(float speedX, float speedY, float rotation)
        {
            //recored drive command invoked
            PilotActivator.Driving(DriveFunction);
            WriteOmni(speedX, speedY, rotation);
        }
    }
    public class CanSteeringDrive : CanDrive<SteeringWriterClass>
    {

    }
    public abstract class SteeringWriterClass : DriveWriter<SteeringWriterClass>
    {
        /// <summary>
        /// 写入当前时刻的转角和速度
        /// </summary>
        /// <param name="angle">中立位置为0，顺时针为正数，范围通常为 ±90°（取决于车辆机构）（安全兜底 ±127 uri）</param>
        /// <param name="velocity">速度，0=停止，正值=前进 (uri/s)（安全兜底 ±127 uri）. 车辆速度可能受到舵机机械和控制方式等影响.</param>
        public abstract void WriteSteering(float angle, float velocity);
        public abstract ClumsyCore.Interfaces.Drivers.SteeringDriver.SDStat GetSteeringStat();
        /// <summary>
        /// This value goes into driveStatus through Driving; it differs from the abstract method's
        /// name.
        /// </summary>
        public override string DriveFunction { get { return "MoveSteering"; } }

        /// <summary>
        /// Calling WriteSteering directly skips Driving, so SecurityCheck would stop the vehicle
        /// after the timeout.
        /// </summary>
        public void MoveSteering(float angle, float velocity)
        {
            //recored drive command invoked
            PilotActivator.Driving(DriveFunction);
            WriteSteering(angle, velocity);
        }
    }
    public class CanDifferentialDrive : CanDrive<DifferentialWriterClass>
    {

    }
    public abstract class DifferentialWriterClass : DriveWriter<DifferentialWriterClass>
    {
        public abstract void WriteLR(float left, float right);

        public override string DriveFunction { get { return "WriteLR"; } }

        /// <summary>
        /// Calling WriteLR directly skips Driving, so SecurityCheck would stop the vehicle after
        /// the timeout.
        /// </summary>
        public void MoveLR(float left, float right)
        {
            //recored drive command invoked
            PilotActivator.Driving(DriveFunction);
            WriteLR(left, right);
        }
    }
}
