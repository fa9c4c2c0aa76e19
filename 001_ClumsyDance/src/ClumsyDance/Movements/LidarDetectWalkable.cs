/*
 * Finds the widest obstacle-free bearing ahead of the car from one 2D lidar and returns a goal
 * segment toward it in the car frame, or null. Static per-degree range bins carry over between
 * calls and are reset after a pause of over a second. Each call moves the newest frame into the
 * car frame and updates the bins. It then takes the longest clear run, drops narrow or off-axis
 * gaps, eases the stored goal toward the run and shifts it away from a side cutting the corridor
 * margins. An optional painter draws each stage in world coordinates.
 */
using static ClumsyCore.Configuration;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using FundamentalLib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
namespace ClumsyDance.ClumsyDance.Movements {
    public class LidarDetectWalkable {
        /// <summary>
        /// Starts two seconds in the past so the first call takes the reset branch.
        /// </summary>
        private static DateTime _lastInvoke = DateTime.Now - TimeSpan.FromSeconds(2);
        /// <summary>
        /// One range per whole degree, 181 bins spanning -90 to +90 around the forward axis. 999999
        /// marks a bin with no reading yet.
        /// </summary>
        private static float[] _radar = Enumerable.Repeat(999999f, 181).ToArray();
        /// <summary>
        /// Time each bin last received a point; bins unhit for over 0.3 s are decayed upward below.
        /// </summary>
        private static DateTime[] _radarTime = Enumerable.Repeat(DateTime.Now, 181).ToArray();
        /// <summary>
        /// Smoothed goal point in the car frame, starting 5000 straight ahead.
        /// </summary>
        private static Vector2 _dst = new Vector2(5000f, 0f);

        public static LineSegment GetWalkable(
            string lidarName
            , float safetyDist
            , float leftMargin = 1000
            , float rightMargin = 1000
            , Painter painter = null) {


            // A gap of more than one second between calls discards all history, so stale ranges
            // and goals are not reused.
            var ts = DateTime.Now - _lastInvoke;
            if (ts.TotalSeconds > 1) {
                _radar = Enumerable.Repeat(999999f, 181).ToArray();
                _radarTime = Enumerable.Repeat(DateTime.Now, 181).ToArray();
                _dst = new Vector2(5000f, 0f);
            }
            _lastInvoke = DateTime.Now;



            painter?.Clear();


            var lidar = conf.layout.FindByName<Lidar2D>(lidarName);
            var carLocation = DetourInterface.lastLocation;
            // Composing the lidar mount pose onto the identity gives the lidar-to-car transform
            // reused for every point.
            var tLidar2Centre = LessMath.Transform2D(Tuple.Create(0d, 0d, 0d), Tuple.Create(lidar.x + 0d, lidar.y + 0d, lidar.th + 0d));


            //Get lidar pointdetail
            var lidarStat = lidar.getStatus() as Lidar2DStat;
            var lidarPoints = lidarStat.lastFrame.ToList();
            var frontPoints = new List<Vector2>();
            // Points are moved into the car frame, and only those with a bearing within ±90° of
            // forward are kept.
            lidarPoints.ForEach(p => {
                var tp = LessMath.Transform2D(
                    tLidar2Centre,
                    Tuple.Create(p.x + 0d, p.y + 0d, 0d));
                var rad = Math.Atan2(tp.Item2, tp.Item1);
                if ((-Math.PI / 2) <= rad && rad <= (Math.PI / 2)) {
                    frontPoints.Add(
                        new Vector2((float)tp.Item1, (float)tp.Item2));
                }
            });
            frontPoints.ForEach(p => {
                // The bearing, rounded to whole degrees and shifted by 90, gives the bin: -90°
                // maps to 0, forward to 90 and +90° to 180, so the index stays in 0..180.
                var rad = (int)(Math.Round(Math.Atan2(p.Y, p.X) / Math.PI * 180) + 90);
                _radarTime[rad] = DateTime.Now;
                var dst = p.Length();
                // A closer return replaces the bin at once, while a farther one only nudges it by
                // 0.1%. For example, a stored 1000 with a new 2000 becomes 1001.
                if (dst < _radar[rad]) {
                    _radar[rad] = dst;
                } else {
                    _radar[rad] = _radar[rad] * 0.999f + dst * 0.001f;
                } //By negetive feedback of 0.001
            });
            var now = DateTime.Now;
            for (var i = 0; i <= 180; i++) {
                ts = now - _radarTime[i];
                // Bins without a fresh point for 0.3 s grow 1% per call, capped at 99999, so
                // ranges to vanished obstacles slowly open up again.
                if (ts.TotalSeconds > 0.3) {
                    _radar[i] *= 1.01f;
                    _radar[i] = Math.Min(99999, _radar[i]);
                }
            }

            //Calculate in 180 deg area. 90 deg at car forward axis, 0 deg at car right side, range from 0 to 180;
            int start = -1, end = -1, wid = -1, amid = -1, wmid = -1;
            // Scans for the longest run of consecutive bins farther than safetyDist; amid and wmid
            // end as its first and last index. A run closes on a blocked bin or at bin 180. Only a
            // strictly longer run replaces the best, so the first of equal runs wins.
            for (var i = 0; i <= 180; i++) {
                if (_radar[i] > safetyDist) {
                    if (start == -1) {
                        start = i;
                    }

                    end = i;
                }

                if (_radar[i] <= safetyDist || end == 180) {
                    if (end != -1 && end - start + 1 > wid) {
                        wid = end - start + 1;
                        amid = start;
                        wmid = end;
                    }
                    start = -1;
                    end = -1;
                }
            }
            var points = new List<Vector2>();
            // Each bin becomes a car-frame point at its range and a bearing of (i - 90) degrees.
            for (var i = 0; i <= 180; i++) {
                var x = _radar[i] * Math.Cos((i - 90) / 180f * Math.PI);
                var y = _radar[i] * Math.Sin((i - 90) / 180f * Math.PI);
                points.Add(new Vector2((float)x, (float)y));
            }


            //Painter
            if (painter != null) {
                // Corners of a corridor 5000 long, bounded by leftMargin on the +Y side and
                // rightMargin on the -Y side, placed in the world by the car pose.
                var bgPoint1 = LessMath.Transform2D(
                    Tuple.Create(carLocation.x, carLocation.y, carLocation.th),
                    Tuple.Create(0d, (double)leftMargin, 0d));
                var bgPoint2 = LessMath.Transform2D(
                    Tuple.Create(carLocation.x, carLocation.y, carLocation.th),
                    Tuple.Create(5000d, (double)leftMargin, 0d));
                var bgPoint3 = LessMath.Transform2D(
                    Tuple.Create(carLocation.x, carLocation.y, carLocation.th),
                    Tuple.Create(0d, (double)-rightMargin, 0d));
                var bgPoint4 = LessMath.Transform2D(
                    Tuple.Create(carLocation.x, carLocation.y, carLocation.th),
                    Tuple.Create(5000d, (double)-rightMargin, 0d));

                painter.Add(new Painter.Line() {
                    color = Color.Brown,
                    xy = new float2[] {
                        new float2{x=(float)bgPoint1.Item1,y=(float)bgPoint1.Item2},
                        new float2{x=(float)bgPoint2.Item1,y=(float)bgPoint2.Item2},
                        new float2{x=(float)bgPoint4.Item1,y=(float)bgPoint4.Item2},
                        new float2{x=(float)bgPoint3.Item1,y=(float)bgPoint3.Item2}
                    }
                });

                // Raw front points are drawn gray and the bin profile blue. Clear bearings appear
                // as orange-red dots at radius 3000, and bearings of the chosen gap as
                // green-yellow dots at 2500.
                frontPoints.ForEach(p => {
                    var tp = LessMath.Transform2D(
                        Tuple.Create(carLocation.x, carLocation.y, carLocation.th),
                        Tuple.Create(p.X + 0d, p.Y + 0d, 0d));

                    painter.Add(new Painter.Dot {
                        color = Color.DarkGray,
                        x = (float)tp.Item1,
                        y = (float)tp.Item2
                    });
                });
                for (var i = 0; i < points.Count; i++) {
                    var tx = (double)points[i].X;
                    var ty = (double)points[i].Y;
                    var tp = LessMath.Transform2D(
                        Tuple.Create(carLocation.x, carLocation.y, carLocation.th),
                        Tuple.Create(tx, ty, 0d));

                    painter.Add(new Painter.Dot {
                        color = Color.DeepSkyBlue,
                        x = (float)tp.Item1,
                        y = (float)tp.Item2
                    });
                    if (_radar[i] > safetyDist) {
                        tx = 3000 * Math.Cos((i - 90) / 180f * Math.PI);
                        ty = 3000 * Math.Sin((i - 90) / 180f * Math.PI);
                        tp = LessMath.Transform2D(
                            Tuple.Create(carLocation.x, carLocation.y, carLocation.th),
                            Tuple.Create(tx, ty, 0d));

                        painter.Add(new Painter.Dot {
                            color = Color.OrangeRed,
                            x = (float)tp.Item1,
                            y = (float)tp.Item2
                        });
                        if (amid <= i && i <= wmid) {
                            tx = 2500 * Math.Cos((i - 90) / 180f * Math.PI);
                            ty = 2500 * Math.Sin((i - 90) / 180f * Math.PI);
                            tp = LessMath.Transform2D(
                                Tuple.Create(carLocation.x, carLocation.y, carLocation.th),
                                Tuple.Create(tx, ty, 0d));

                            painter.Add(new Painter.Dot {
                                color = Color.GreenYellow,
                                x = (float)tp.Item1,
                                y = (float)tp.Item2
                            });
                        }
                    }
                }
            }



            // A run under 10 bins returns null. This includes the case of no clear bin, where both
            // indices stay -1 and the width is 1.
            if (wmid - amid + 1 < 10) {
                Console.WriteLine("Walkable too narrow!!!");
                return null;
            }
            int mid = (amid + wmid) / 2;
            Color color = Color.Cyan;
            // A gap reaching from 80 or below to 100 or above aims straight ahead; otherwise it
            // aims at its integer centre, so 85..120 gives 102. A gap lying wholly on one side of
            // 90 is rejected.
            if (amid < 81 && wmid > 99) {
                mid = 90;
                color = Color.DeepPink;
            } else if ((amid < 90 && wmid < 90) || (amid > 90 && wmid > 90)) {
                return null;
            }


            // Nearest lateral clearance on each side among profile points less than 5000 ahead:
            // the smallest positive Y on the left, and the negative Y closest to zero on the
            // right.
            var cutLeft = Math.Abs(points.Where(p => p.Y > 0 && p.X < 5000).Min(p => p.Y));
            var cutRight = Math.Abs(points.Where(p => p.Y < 0 && p.X < 5000).Max(p => p.Y));
            var intrude = (float)0;


            // Since both sides cutting their margins returns here, at most one of the two offsets
            // below is set.
            if (cutLeft < leftMargin && cutRight < rightMargin) {
                Console.WriteLine("both sides blocked");
                return null;
            }
            if (cutLeft < leftMargin) {
                // A left intrusion gives a negative offset clamped at a third of the margin:
                // leftMargin 1000 and cutLeft 600 give max(-400, -333.3) = -333.3. The right side
                // mirrors this with a positive value.
                intrude = (float)Math.Max(cutLeft - leftMargin, -leftMargin / 3);
            }
            if (cutRight < rightMargin) {
                intrude = (float)Math.Min(rightMargin - cutRight, rightMargin / 3);
            }
            Console.WriteLine($"cutLeft:{cutLeft}|intrude:{intrude}");
            // The stored goal moves 5% per call toward a point 5000 away along bearing mid,
            // damping jumps when the chosen gap changes.
            _dst = _dst * 0.95f + 0.05f * new Vector2(
                5000 * (float)Math.Cos((mid - 90) / 180f * Math.PI),
                5000 * (float)Math.Sin((mid - 90) / 180f * Math.PI));

            // The sideways correction is tripled and added only to the returned point, not stored
            // in _dst. An intrude of -333.3 shifts the goal 1000 toward -Y.
            var dst = _dst + new Vector2(0, intrude * 3);

            //Painter
            if (painter != null) {
                // Draws the smoothed goal from the car in the gap colour (pink when aiming
                // straight ahead), plus a gold segment to the shifted goal when a margin is cut.
                var tmid = LessMath.Transform2D(
                    Tuple.Create(carLocation.x, carLocation.y, carLocation.th),
                    Tuple.Create(_dst.X + 0d, _dst.Y + 0d, 0d));
                var tintrudeMid = LessMath.Transform2D(
                    Tuple.Create(carLocation.x, carLocation.y, carLocation.th),
                    Tuple.Create(dst.X + 0d, dst.Y + 0d, 0d));

                painter.Add(new Painter.Line() {
                    color = color,
                    xy = new float2[] {
                        new float2{x=(float)carLocation.x,y=(float)carLocation.y},
                        new float2{x=(float)tmid.Item1,y=(float)tmid.Item2}
                    }
                });

                if (intrude != 0) {
                    painter.Add(new Painter.Line() {
                        color = Color.Gold,
                        xy = new float2[] {
                            new float2{x=(float)tmid.Item1,y=(float)tmid.Item2},
                            new float2{x=(float)tintrudeMid.Item1,y=(float)tintrudeMid.Item2}
                        }
                    });
                }
            }



            // Both ends are in the car frame, so the segment starts at the car itself.
            return new LineSegment(Vector2.Zero, dst);
        }
    }
}
