/*
 * Holds a coordinate frame together with a yes/no test on 2D points, both set once by the
 * constructor and kept in public fields.
 */
using ClumsyCore;
using System;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    public class DetectFilter
    {
        public CoordinateSystem coordinateSystem;
        public Func<System.Numerics.Vector2, bool> testFunction;

        public DetectFilter(CoordinateSystem coordinate, Func<System.Numerics.Vector2, bool> test)
        {
            this.coordinateSystem = coordinate;
            this.testFunction = test;
        }
    }
}
