/*
 * Detects pairs of pillar-like blobs whose spacing matches an expected leg width, and reports each
 * pair's endpoints, width, midpoint and heading. ObtainPairs builds one point cloud from the
 * selected lidars, or takes a supplied one. It marks points rejected by the filters, sorts the
 * survivors by angle and picks local range minima as pivots for LidarBlobDetector.Blob. Each blob
 * centre is refined by a Gaussian-weighted mean. Every unordered pair of centres is then tested
 * against the widths within width_error. Results and intermediate steps are drawn on the
 * "pair-detector" painter. When centerChange is given, the work is done in that shifted frame and
 * the endpoints are mapped back at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using System.Drawing;
using ClumsyCore.DTools;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    public class LidarBlobPairDetector
    {
        /// <summary>
        /// Open interval test: inRange(650, 700, 70) is true because 630 &lt; 650 &lt; 770, and
        /// exactly 630 or 770 is false.
        /// </summary>
        private bool inRange(double compared, float target, float range)
        {
            return (target - range < compared && compared < target + range);
        }
        public enum SlotType { Standing, Reflex };
        /// <summary>
        /// x and y are the refined blob centre. Blobs created for pairs carry only the centre and
        /// leave ls null.
        /// </summary>
        public class SBlob
        {
            public LidarPoint2D[] ls;
            public float x, y;
        }
        /// <summary>
        /// Endpoint 1 is the one with the larger y. dstX/dstY is the midpoint, srcX/srcY is the
        /// midpoint projected onto the line through the origin along the pair's direction, and th
        /// is that direction in degrees.
        /// </summary>
        public class BlobPair
        {
            public double x1, x2, y1, y2, width, dstX, dstY, srcX, srcY, th;
        }
        /// <summary>
        /// PillarFindingScope is the half-width, in points, of the local-minimum window, and
        /// PillarFindingDist limits that window spatially.
        /// </summary>
        public int PillarFindingScope = 20;
        public float PillarFindingDist = 300f;
        public int sgnDir = 1;
        [Obsolete]
        public float width = 700;
        public float[] PotentialLegWidths = new float[0];
        public float width_error = 70;
        [Obsolete]
        public string LidarName = "";
        public string LidarNames = "";

        public SlotType slotType = SlotType.Standing;

        public BlobPair[] ObtainPairs(LidarBlobDetector bDetector, 
            List<LidarPoint2D> p2lst = null,
            List<DetectFilter> filters = null,
            Tuple<float,float,float> centerChange = null /* apply this after calculation*/)
        {



            // Stays index-aligned with p2lst: one flag is appended for every point added, and the
            // flags are used for drawing and for the Where filter below.
            List<bool> discarded = new List<bool>();

            // lastLocation supplies the pose used only by GlobalCoordinate filters.
            var currLoc = DetourInterface.lastLocation;

            var robotLoc = Tuple.Create((float)currLoc.x, (float)currLoc.y, (float)currLoc.th);


            if (p2lst == null)
            {
                p2lst = new List<LidarPoint2D>();
                //Construct point clouds
                foreach (var l in ClumsyCore.Configuration.conf.layout.components.OfType<Lidar2D>())
                {
                    if (LidarNames.Length > 0)
                    {
                        // This is a substring test on one string, so LidarNames "front,back"
                        // admits a lidar named "front". A non-empty LidarNames takes precedence
                        // over LidarName.
                        if (!LidarNames.Contains(l.name))
                        {
                            continue;
                        }
                    }else if (LidarName != "")
                    {
                        if (l.name != LidarName) continue;
                    }

                    var status = (Lidar2DStat)l.getStatus();
                    if (status.lastFrame == null)
                    {
                        continue;
                    }
                    foreach (var p_ in status.lastFrame)
                    {
                        // Returns with range under 10 are dropped before transforming and are
                        // never given a discard flag.
                        if (p_.d < 10)
                        {
                            continue;
                        }

                        bool discard = false;

                        // convertedLidar is the point moved by the lidar's mounting pose.
                        // convertedRobot is that result moved again by the robot pose.
                        var convertedLidar = LessMath.Transform2D(Tuple.Create(l.x,l.y,l.th), Tuple.Create(p_.x, p_.y, 0f));

                        var convertedRobot = LessMath.Transform2D(robotLoc, convertedLidar);

                        // Every filter must accept the point. The first one that fails marks it
                        // discarded and stops the loop. A null testFunction counts as a failure
                        // because of the ?? false.
                        if (filters != null)
                        {
                            foreach(var f in filters)
                            {

                                if(f.coordinateSystem == CoordinateSystem.LidarCoordinate)
                                {
                                    // LidarCoordinate filters see the raw point, RobotCoordinate
                                    // filters see convertedLidar, and GlobalCoordinate filters see
                                    // convertedRobot.
                                    if(f.testFunction?.Invoke(new Vector2(p_.x,p_.y)) ?? false )
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        discard = true;
                                        break;
                                    }
                                    
                                }else if (f.coordinateSystem == CoordinateSystem.GlobalCoordinate)
                                {

                                    if (f.testFunction?.Invoke(new Vector2(convertedRobot.Item1, convertedRobot.Item2)) ?? false)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        discard = true;
                                        break;
                                    }
                                }else if (f.coordinateSystem == CoordinateSystem.RobotCoordinate)
                                {
                                    if (f.testFunction?.Invoke(new Vector2(convertedLidar.Item1, convertedLidar.Item2)) ?? false)
                                    {

                                    }
                                    else
                                    {
                                        discard = true;
                                        break;
                                    }
                                }


                            }
                        }

                        // The point is re-expressed with LessMath.SolveTransform2D and
                        // centerChange, and pairs are later mapped back with LessMath.Transform2D
                        // and centerChange.
                        if(centerChange!= null)
                        {
                            convertedLidar = LessMath.SolveTransform2D(centerChange, convertedLidar);
                        }

                        // d and th are recomputed about the origin of the working frame, so the
                        // angular sort and the nearest-point tests refer to that origin rather
                        // than to each lidar.
                        var dist = Math.Sqrt(convertedLidar.Item1 * convertedLidar.Item1 + convertedLidar.Item2 * convertedLidar.Item2);
                        p2lst.Add(new LidarPoint2D()
                        {
                            d = (float)dist,
                            th = (float)(Math.Atan2(convertedLidar.Item2, convertedLidar.Item1) / Math.PI * 180),
                            x = convertedLidar.Item1,
                            y = convertedLidar.Item2,
                        });
                        discarded.Add(discard);
                    }
                }
            }
            else
            {
                // A caller-supplied cloud is used as given: no filtering, no transform and no
                // centerChange are applied to it.
                discarded = Enumerable.Repeat(false, p2lst.Count).ToList();
            }

            Tuple<double, double, double> ct = null;
            if (centerChange != null)
            {
                ct = Tuple.Create(centerChange.Item1 + 0.0, centerChange.Item2 + 0.0, centerChange.Item3 + 0.0);
            }
            var painter = UI.GetPainter("pair-detector", false,rtPos: ct);
            painter.Clear();
            painter.Clear(1000);
            for(int i=0;i<p2lst.Count;i++)
            {
                var l = p2lst[i];
                painter.DrawDot(discarded[i]? Color.DimGray:Color.LightGray, l.x, l.y,1);
            }

            LidarPoint2D[] p2ls;

            // Discarded points are drawn but excluded, and the remaining points are sorted by
            // angle so that Blob can walk index neighbours.
            p2ls = p2lst.Where((a, i) => !discarded[i]).OrderBy((p) => p.th).ToArray();

            List<SBlob> blobs = new List<SBlob>();
            //Extract candidates points
            if (slotType == SlotType.Standing)
            {
                for (int i = 0; i < p2ls.Length; i++)
                {
                    if (p2ls[i].d < 10) continue;
                    // Near the start the Skip count is negative, which skips nothing. The window
                    // then starts at index 0 but still contains point i, so Min has an element
                    // whenever PillarFindingDist is positive.
                    var inner = p2ls.Skip(i - PillarFindingScope).Take(PillarFindingScope * 2).Where((p) => LessMath.dist(p.x, p.y, p2ls[i].x, p2ls[i].y) < PillarFindingDist).Min((p) => p.d);
                    if (p2ls[i].d == inner)
                    {
                        // Blob is called with the detector's own padding, distance and size fields
                        // and with the default moving centre.
                        var bs = bDetector.Blob(p2ls, i);

                        var cpp = i;
                        if (bs != null)
                        {
                            foreach(var p in bs.ls)
                            {
                                painter.DrawLine(Color.Blue, p2ls[cpp].x, p2ls[cpp].y, p.x, p.y);
                            }

                            double rawX = p2ls[i].x;
                            double rawY = p2ls[i].y;
                            // Starting with gs at 1.0 makes the first centre the pivot point
                            // itself. Each of the three passes then re-centres on the
                            // gaussmf-weighted mean of the blob's points around the previous
                            // centre.
                            var gs = 1.0; //Simulated Gaussian Kernel
                            for (int i2 = 0; i2 < 3; i2++)
                            {
                                var avgX = rawX / gs;
                                var avgY = rawY / gs;
                                rawX = 0;
                                rawY = 0;
                                // The tiny seed weight avoids dividing by zero if every weight
                                // comes out as zero.
                                gs = 0.0001;
                                foreach (var l in bs.ls)
                                {
                                    var w = LessMath.gaussmf(LessMath.dist(avgX, avgY, l.x, l.y), 30, 0);
                                    rawX += w * l.x;
                                    rawY += w * l.y;
                                    gs += w;
                                }
                            }
                            {
                                var zs = new SBlob()
                                {
                                    x = (float)(rawX / gs),
                                    y = (float)(rawY / gs),
                                    ls = bs.ls
                                };
                                blobs.Add(zs);
                            }
                        }
                    }
                }
            }

            for (int i=0;i<blobs.Count;i++)
            {

                var l = blobs[i];
                painter.DrawDot(Color.GreenYellow, l.x, l.y,3);
                painter.DrawText(Color.GreenYellow, $"{i}", l.x+50, l.y);
            }

            List<Tuple<SBlob, SBlob>> pair = new List<Tuple<SBlob, SBlob>>();
            // Each unordered pair of blob centres is tested once, i2 > i.
            for (int i = 0; i < blobs.Count; i++)
            {
                for (int i2 = i + 1; i2 < blobs.Count; i2++)
                {
                    var a = blobs[i];
                    var b = blobs[i2];

                    LidarPoint2D p1 = new LidarPoint2D();
                    LidarPoint2D p2 = new LidarPoint2D();

                    p1 = new LidarPoint2D()
                    {
                        x = a.x,
                        y = a.y,
                    };

                    p2 = new LidarPoint2D()
                    {
                        x = b.x,
                        y = b.y,
                    };

                    var x1 = p1.x;
                    var y1 = p1.y;

                    var x2 = p2.x;
                    var y2 = p2.y;

                    var d2 = Math.Sqrt((x1 - x2) * (x1 - x2) + ((y1 - y2) * (y1 - y2)));
                    
                    // Without PotentialLegWidths the obsolete width field is the only target. A
                    // pair that matches several listed widths is added once per match.
                    if(PotentialLegWidths.Length != 0)
                    {
                        foreach (var w in PotentialLegWidths)
                        {
                            AddPairs(w);
                        }
                    }
                    else
                    {
                        AddPairs(width);
                    }
                    // Two bands around w apply: within five times width_error the pair is only
                    // drawn with its distance, and within width_error it is kept. With w=700 and
                    // width_error=70 these bands are 350..1050 and 630..770.
                    void AddPairs(float w)
                    {
                        //Comparison.
                        if (!inRange(d2, w, width_error*5))
                        {
                            return;
                        }

                        painter.DrawLine(Color.Green, p1.x, p1.y, p2.x, p2.y);
                        painter.DrawText(Color.Green, $"{d2:0.0}", (p1.x + p2.x) / 2, (p2.y + p1.y) / 2);

                        if (!inRange(d2, w, width_error))
                        {
                            return;
                        }

                        pair.Add(Tuple.Create(
                            new SBlob() { x = p1.x, y = p1.y },
                            new SBlob() { x = p2.x, y = p2.y }
                        ));
                    }
                }
            }


            // The blob with the greater y becomes endpoint 1. On equal y, Item2 becomes endpoint
            // 1.
            var pairs = pair.ToArray().Select((p) =>
            {
                double hiX, hiY, loX, loY;
                if (p.Item1.y > p.Item2.y)
                {
                    hiX = p.Item1.x;
                    hiY = p.Item1.y;
                    loX = p.Item2.x;
                    loY = p.Item2.y;
                }
                else
                {
                    hiX = p.Item2.x;
                    hiY = p.Item2.y;
                    loX = p.Item1.x;
                    loY = p.Item1.y;
                }

                var dx = hiX - loX;
                var dy = hiY - loY;

                var tx = p.Item1.x * 0.5 + p.Item2.x * 0.5;
                var ty = p.Item1.y * 0.5 + p.Item2.y * 0.5;

                // t2 = (t·d)d/|d|² projects the midpoint t onto direction d. For centres
                // (-350,1000) and (350,1000), d=(700,0) and t=(0,1000), so src=(0,0),
                // dst=(0,1000), width=700 and th=0.
                var t2x = (tx * dx + ty * dy) * dx / (dx*dx+dy*dy);
                var t2y = (tx * dx + ty * dy) * dy / (dx * dx + dy * dy);

                return new BlobPair()
                {
                    x1 = hiX,
                    x2 = loX,
                    y1 = hiY,
                    y2 = loY,
                    width = Math.Sqrt(Math.Pow(hiX - loX, 2) + Math.Pow(hiY - loY, 2)),
                    dstX = (p.Item1.x + p.Item2.x) / 2,
                    dstY = (p.Item1.y + p.Item2.y) / 2,
                    srcX = (float)t2x,
                    srcY = (float)t2y,
                    th = Math.Atan2(hiY - loY, hiX - loX) / Math.PI * 180,
                };
            }).Where((p) =>
            {
                return true;
            }).ToArray();

            //Mark if we have them on map.
            foreach (var p in pairs)
            {
                // Kept pairs are drawn in red over the green candidate lines.
                painter.DrawLine(Color.Red, (float)p.x1, (float)p.y1, (float)p.x2, (float)p.y2, thickness: 3);
                painter.DrawText(Color.Red, $"{p.width:0.0}", (float)((p.x1 + p.x2) / 2), (float)((p.y1 + p.y2) / 2));
            }
            // The mapped results carry only the endpoints and width. dst, src and th are left at
            // zero in this case.
            if (centerChange != null)
            {
                return pairs.Select((bp)=> {
                    Vector2 v1 = new Vector2((float)bp.x1, (float)bp.y1);
                    Vector2 v2 = new Vector2((float)bp.x2, (float)bp.y2);
                    var nv1 = LessMath.Transform2D(new Vector2(centerChange.Item1, centerChange.Item2), centerChange.Item3, v1);
                    var nv2 = LessMath.Transform2D(new Vector2(centerChange.Item1, centerChange.Item2), centerChange.Item3, v2);
                    return new BlobPair()
                    {
                        x1 = nv1.X,
                        y1 = nv1.Y,
                        x2 = nv2.X,
                        y2 = nv2.Y,
                        width = bp.width,
                    };
                }).ToArray();
            }
            return pairs;
        }
    }
}
