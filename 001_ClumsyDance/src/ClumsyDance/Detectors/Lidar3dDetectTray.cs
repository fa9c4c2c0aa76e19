/*
 * Fuses several Livox 3D lidar frames into one point set, levelled by the sensor's pitch and roll,
 * and passes it with a guessed segment to Cam3dDetectTray.ActualDetect to find a tray.
 * DetectWithGuess first copies this class's static tuning values into Cam3dDetectTray's static
 * fields, because ActualDetect is not given them as arguments; the fused points, a per-point
 * colour array and the sensor pose are passed in directly. FuseLivoxData blocks, polling the
 * sensor status, until the requested number of distinct frames has arrived.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using ClumsyDance.Sensors;
using CalvanexProtect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ClumsyDance.ClumsyDance.Detectors
{
    public partial class Lidar3dDetectTray : IObjectDetector
    {
        [LicenseDetail(trialMinutes = 60)]
        public LineSegment DetectWithGuess(string sensorName,
            LineSegment guess, CoordinateSystem guessCoordinateSystem = CoordinateSystem.World,
            CoordinateSystem outCoordinateSystem = CoordinateSystem.World,
            List<DetectFilter>? filters = null)
        {
            var painter = ClumsyCore.UI.GetPainter("Cam3dDetectTray-DetectWithGuess-painter");
            painter.Clear();

            var lidarSens = Configuration.conf.layout.FindByName<Lidar3D>(sensorName);

            // Intensity, the W of each Vector4, is dropped here; only the rotated XYZ reaches the
            // detector. LivoxFrameFuseCount frames are fused, 30 by default.
            var tPts = FuseLivoxData(sensorName, LivoxFrameFuseCount)
                .Select(pp => new Vector3(pp.X, pp.Y, pp.Z)).ToArray();
            // Every point gets the same colour tuple, one entry per point so the array lines up
            // with tPts.
            var tPtsC = Enumerable.Repeat((255, 122, 122), tPts.Length).ToArray();

            // These assignments are static, so they apply to every later Cam3dDetectTray use until
            // reassigned.
            Cam3dDetectTray.zMin = zMin;
            Cam3dDetectTray.zMax = zMax;
            Cam3dDetectTray.trayWidthErr = trayWidthErr;
            Cam3dDetectTray.trayType = trayType;
            Cam3dDetectTray.VisPointStep = VisPointStep;


            var found = Cam3dDetectTray.ActualDetect(
                Tuple.Create(lidarSens.x, lidarSens.y, lidarSens.th),
                tPts, tPtsC, filters, painter, guess);

            return found;
        }

        /// <summary>
        /// Throws if the sensor name is unknown; otherwise returns the points of nFrames distinct
        /// captures, each rotated by the sensor's pitch and roll, with intensity in W.
        /// </summary>
        private static List<Vector4> FuseLivoxData(string lidar3dName, int nFrames = 10)
        {
            List<Vector4> res = new();
            var lidarSens = Configuration.conf.layout.FindByName<Lidar3D>(lidar3dName);
            if (lidarSens == null)
            {
                throw new Exception("No Lidar3D: " + lidar3dName);
            }
            var stat = lidarSens.getStatus() as Lidar3D.Lidar3DStat;
            long lastCnt = -1;
            int nFramesCollected = 0;

            // Yaw is fixed at 0 (cos 1, sin 0), so only pitch and roll are corrected and the
            // sensor heading is not applied here.
            float cosYaw = (float)Math.Cos(0);
            float sinYaw = (float)Math.Sin(0);
            float cosPitch = (float)Math.Cos(lidarSens.pitch / 180 * Math.PI);
            float sinPitch = (float)Math.Sin(lidarSens.pitch / 180 * Math.PI);
            float cosRoll = (float)Math.Cos(lidarSens.roll / 180 * Math.PI);
            float sinRoll = (float)Math.Sin(lidarSens.roll / 180 * Math.PI);

            // Row-major Rz(yaw)·Ry(pitch)·Rx(roll); with yaw 0 it reduces to Ry(pitch)·Rx(roll).
            // Pitch 0 and roll 0 give the identity, leaving points unchanged.
            float[] RotationMatrix = [
                cosYaw * cosPitch,
                cosYaw * sinPitch * sinRoll - sinYaw * cosRoll,
                cosYaw * sinPitch * cosRoll + sinYaw * sinRoll,
                sinYaw * cosPitch,
                sinYaw * sinPitch * sinRoll + cosYaw * cosRoll,
                sinYaw * sinPitch * cosRoll - cosYaw * sinRoll,
                -sinPitch, cosPitch * sinRoll,
                cosPitch * cosRoll
                ];

            List<long> capturedCount = new();

            while (nFramesCollected < nFrames)
            {
                // Polls every 20 ms; a capture counts only when its counter differs from the last
                // one seen, so captures that replace each other within one interval are not all
                // collected.
                System.Threading.Thread.Sleep(20);
                var frame = stat.lastCapture;
                if (frame.counter != lastCnt)
                {
                    lastCnt = frame.counter;
                    capturedCount.Add(lastCnt);
                    // rawAZD is read by the same index i as rawXYZ, so the two arrays of a capture
                    // must line up point for point.
                    res.AddRange(frame.rawXYZ.Select(p => new Vector3
                    {
                        X = RotationMatrix[0] * p.X + RotationMatrix[1] * p.Y + RotationMatrix[2] * p.Z,
                        Y = RotationMatrix[3] * p.X + RotationMatrix[4] * p.Y + RotationMatrix[5] * p.Z,
                        Z = RotationMatrix[6] * p.X + RotationMatrix[7] * p.Y + RotationMatrix[8] * p.Z
                    }).Select((p, i) => new Vector4(p, frame.rawAZD[i].intensity)));
                    nFramesCollected++;
                }
            }
            // Prints the counters of the captures that were fused.
            Console.WriteLine(string.Join(",", capturedCount) ?? "");
            return res;
        }
        /// <summary>
        /// Static tuning values shared by all instances; zMin, zMax, trayWidthErr, trayType and
        /// VisPointStep are forwarded to Cam3dDetectTray in DetectWithGuess.
        /// </summary>
        public static bool enableRefine = true;
        public static TrayType trayType = TrayType.Any3D;
        public static double zMin = -100;
        public static double zMax = 200;
        public static double xFilterRange = 1200;
        public static double trayWidthErr = 50;
        public static double SearchAngle = 20;
        public static double SearchWidth = 1250;
        public static double SearchDepth = 1000;
        public static int PillarFindingScope = 3;

        public static float BlobDist = 100f;
        public static int BlobPtCount = 5;

        public static int Padding = 5;
        public static double lineHeightInterval = 25;
        public static int planeGridSize = 50;
        public static int LivoxFrameFuseCount = 30;

        public static int VisPointStep = 1;
    }
}
