namespace ClumsyCore.Pilot.Drivers
{
    /// <summary>
    /// 德国-上海-V3车型
    /// </summary>
    public class AckermanDriver
    {
        /// <summary>
        /// Angle is clockwise-positive; velocity is in mm/s.
        /// </summary>
        public class AckermanDriverStat
        {
            /// <summary>
            /// 转角(顺时针正)
            /// </summary>
            public float angle;
            /// <summary>
            /// 速度(mm/s)
            /// </summary>
            public float velocity;
        }
    }
}
