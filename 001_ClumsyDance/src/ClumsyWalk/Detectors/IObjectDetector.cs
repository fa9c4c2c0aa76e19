/*
 * Contract for sensor detectors: one method refines a guess segment, the other returns all
 * segments, each with coordinate-system choices and optional filters.
 */
using ClumsyCore.Utilities;
using System.Collections.Generic;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    public interface IObjectDetector
    {
        LineSegment DetectWithGuess(string sensorName, LineSegment guess, CoordinateSystem inCoordsSystem = CoordinateSystem.GLOBAL, CoordinateSystem outCoordinateSystem = CoordinateSystem.GLOBAL, List<DetectFilter> filters = null);

        List<LineSegment> DetectAll(string sensorName, CoordinateSystem outCoordinateSystem = CoordinateSystem.GLOBAL, List<DetectFilter> filters = null);
    }
}
