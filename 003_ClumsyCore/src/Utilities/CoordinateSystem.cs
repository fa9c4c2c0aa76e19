namespace ClumsyCore.Utilities
{
    /// <summary>
    /// The frame that coordinates are given in. Names of one frame share a value.
    /// </summary>
    public enum CoordinateSystem
    {
        /// <summary>The map frame.</summary>
        World = 0,
        GLOBAL = World,
        Global = World,
        WorldSpace = World,
        GlobalCoordinate = World,

        /// <summary>The robot's frame: sensor readings with the sensor's mount pose applied.</summary>
        Local = 1,
        CarSpace = Local,
        Car = Local,
        RobotCoordinate = Local,
        Corrected = Local,

        /// <summary>The sensor's own frame, as it reads.</summary>
        Sensor = 2,
        Raw = Sensor,
        LidarCoordinate = Sensor,

        LocalFromRobot = 3
    }
}
