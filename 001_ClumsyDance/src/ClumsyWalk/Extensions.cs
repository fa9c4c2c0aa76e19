/*
 * Draws live sensor data onto a painter as world-space dots. Each method looks up a sensor by
 * name, composes the car's last location with the sensor's mount pose, maps the points through
 * that pose keeping only X and Y, and adds one dot per point. Any exception, such as a missing
 * sensor or a status of another type nulling the as-cast, is caught and printed. A failed draw
 * therefore keeps whatever dots were already added.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using System;
using System.Drawing;

namespace ClumsyDance.ClumsyWalk
{
    public static class Extensions
    {
        public static void ShowLidar(this Painter pp, string lidarName)
        {
            try
            {

                Lidar2D lidar = Configuration.conf.layout.FindByName<Lidar2D>(lidarName);
                Location location = DetourInterface.lastLocation;

                var lidarPos = LessMath.Transform2D(Tuple.Create(location.x, location.y, location.th), Tuple.Create(lidar.x + 0.0, lidar.y + 0.0, lidar.th + 0.0));
                foreach (var t in (lidar.getStatus() as Lidar2DStat).lastFrame)
                {
                    var trans = LessMath.Transform2D(lidarPos, Tuple.Create(t.x + 0.0, t.y + 0.0, 0.0));
                    pp.Add(new Painter.Dot()
                    {
                        color = Color.Purple,
                        x = (float)trans.Item1,
                        y = (float)trans.Item2
                    });
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ShowLidar Ex:" + ExceptionFormatter.FormatEx(e));
            }
        }

        public static void ShowLidar3D(this Painter pp, string lidarName)
        {
            try
            {

                var lidar = Configuration.conf.layout.FindByName<Sensors.Lidar3D>(lidarName);
                Location location = DetourInterface.lastLocation;

                var lidarPos = LessMath.Transform2D(Tuple.Create<double, double, double>(location.x, location.y, location.th), Tuple.Create(lidar.x + 0.0, lidar.y + 0.0, lidar.th + 0.0));
                // Uses the raw XYZ points of the last capture; their Z is discarded, so the 3D
                // cloud is drawn flattened onto the plane.
                foreach (var t in (lidar.getStatus() as Sensors.Lidar3D.Lidar3DStat).lastCapture.rawXYZ)
                {
                    var trans = LessMath.Transform2D(lidarPos, Tuple.Create(t.X + 0.0, t.Y + 0.0, 0.0));
                    pp.Add(new Painter.Dot()
                    {
                        color = Color.Purple,
                        x = (float)trans.Item1,
                        y = (float)trans.Item2
                    });
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ShowLidar Ex:" + ExceptionFormatter.FormatEx(e));
            }
        }

        public static void ShowCamera3D(this Painter pp, string camName)
        {
            try
            {
                var cam = Configuration.conf.layout.FindByName<Sensors.Camera3D>(camName);
                // Unlike the lidar methods, a missing camera becomes an explicit exception
                // carrying its name, which the catch below prints.
                if (cam == null)
                {
                    throw new Exception("No camera " + camName);
                }
                var colorAndXYZs = (cam.getStatus() as Sensors.Camera3D.Camera3DStat).lastCapture;
                var colors = colorAndXYZs.colors; var XYZs = colorAndXYZs.XYZs;
                Location location = DetourInterface.lastLocation;

                var lidarPos = LessMath.Transform2D(Tuple.Create((float)location.x, (float)location.y, (float)location.th),
                    Tuple.Create(cam.x, cam.y, cam.th));
                // Draws only every 19th point, so 1900 points give 100 dots. colors is indexed
                // with the same i, so it must be at least as long as XYZs, and each dot takes that
                // point's RGB with full alpha.
                for (int i = 0; i < XYZs.Length; i += 19)
                {
                    var trans = LessMath.Transform2D(lidarPos, Tuple.Create(XYZs[i].X + 0f, XYZs[i].Y + 0f, 0f));
                    pp.DrawDot(Color.FromArgb(255, colors[i].Item1, colors[i].Item2, colors[i].Item3), trans.Item1, trans.Item2, 1);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ShowLidar Ex:" + ExceptionFormatter.FormatEx(e));
            }
        }
    }
}
