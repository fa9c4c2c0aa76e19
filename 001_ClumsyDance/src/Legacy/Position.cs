using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;

namespace ClumsyDance.Legacy
{
    /// <summary>
    /// Plain field holder: the source and destination coordinates, a width and a confidence value.
    /// </summary>
    public class Position
    {
        public double srcX;
        public double srcY;
        public double dstX;
        public double dstY;
        public double width;
        public double conf;
    }
}
