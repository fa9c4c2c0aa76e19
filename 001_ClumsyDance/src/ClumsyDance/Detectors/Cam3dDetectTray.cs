/*
 * Finds a tray edge in a 3D camera's point cloud near a guessed line and returns it as a
 * world-frame line segment. DetectWithGuess reads the named camera's last capture and passes its
 * points and mounting pose to ActualDetect. ActualDetect composes that pose with the vehicle's
 * last location to move camera-frame points into the world. It filters points and keeps the
 * surface nearest in X, then finds long horizontal runs as candidate top edges. Under each top it
 * looks for vertical leg blobs and builds three-leg or two-leg tray lines, optionally refined by a
 * 2D blob-pair detector run on a synthetic contour. Tuning values are public static fields shared
 * by every call, and the result is the line closest to the guess after overlapping shorter lines
 * are dropped.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using ClumsyDance.Sensors;
using FundamentalLib;
using CalvanexProtect;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Color = System.Drawing.Color;

namespace ClumsyDance.ClumsyDance.Detectors
{
    /// <summary>
    /// Object detector that only works from a guess; all detection work is in the static
    /// ActualDetect, so instances carry no state it reads.
    /// </summary>
    public class Cam3dDetectTray : IObjectDetector
    {
        /// <summary>
        /// A 256-entry colour ramp filled once by the static constructor, with each component in
        /// the range 0..1.
        /// </summary>
        public static Vector3[] ColorsList;
        /// <summary>
        /// Fills four blocks of 64 entries, each varying one component linearly; for example, index
        /// 0 is (0,0,1), 64 is (0,1,1), 128 is (0,1,0), 192 is (1,1,0) and 255 is (1,1/64,0).
        /// </summary>
        static Cam3dDetectTray()
        {
            ColorsList = new Vector3[256];
            int cnt = 0;
            for (int i = 0; i < 64; i++)
            {
                ColorsList[cnt++] = new Vector3(0, (float)i / 64, 1);
            }
            for (int i = 0; i < 64; i++)
            {
                ColorsList[cnt++] = new Vector3(0, 1, (64 - (float)i) / 64);
            }
            for (int i = 0; i < 64; i++)
            {
                ColorsList[cnt++] = new Vector3((float)i / 64, 1, 0);
            }
            for (int i = 0; i < 64; i++)
            {
                ColorsList[cnt++] = new Vector3(1, (64 - (float)i) / 64, 0);
            }
        }

        /// <summary>
        /// When true, a three-leg line is kept only if the pair detector confirms it, while a
        /// two-leg line is kept either way and is replaced by a confirmed pair.
        /// </summary>
        public static bool enableRefine = true;
        /// <summary>
        /// Selects which tray models ActualDetect runs; Any3D runs both the three-leg and the
        /// two-leg model for every candidate top.
        /// </summary>
        public static TrayType trayType = TrayType.Any3D;

        /// <summary>
        /// Camera-frame Z window; points outside it are neither drawn nor used for detection.
        /// </summary>
        public static double zMin = -100;
        public static double zMax = 200;
        /// <summary>
        /// Passed as the pair detector's width tolerance; the two-leg model adds 50 to it.
        /// </summary>
        public static double trayWidthErr = 200;

        /// <summary>
        /// scope of angle for the chosen guess
        /// </summary>
        public static double SearchAngle = 20;
        /// <summary>
        /// scope of width for the chosen guess
        /// </summary>
        public static double SearchWidth = 1250;
        /// <summary>
        /// scope of depth for the chosen guess
        /// </summary>
        public static double SearchDepth = 1000;
        /// <summary>
        /// These four values are handed unchanged to LidarBlobPairDetector and LidarBlobDetector
        /// during refinement.
        /// </summary>
        public static int PillarFindingScope = 9;
        public static float BlobDist = 100;
        public static int BlobPtCount = 10;
        public static int Padding = 5;

        /// <summary>
        /// The virtual height interval
        /// </summary>
        public static double lineHeightInterval = 25;
        /// <summary>
        /// XY cell size for the leg search under a top edge; with 50, a point at X=-30 falls in
        /// cell -1 and one at X=120 in cell 2.
        /// </summary>
        public static int planeGridSize = 50;

        public bool isDebug = true;

        /// <summary>
        /// Offsets for the eight surrounding cells, so the leg flood fill joins diagonal cells as
        /// well as edge-adjacent ones.
        /// </summary>
        static (int, int)[] neighbors = new[]
        {
            (0, 1),
            (0, -1),
            (1, 0),

            (1, 1),
            (1, -1),

            (-1, 0),
            (-1, 1),
            (-1, -1),
        };
        [LicenseDetail(trialMinutes = 60)]
        public LineSegment DetectWithGuess(string sensorName, LineSegment guess, CoordinateSystem guessCoordinateSystem = CoordinateSystem.World, CoordinateSystem outCoordinateSystem = CoordinateSystem.World, List<DetectFilter> filters = null)
        {
            // Runs the attribute's entry hook explicitly before any other work in the method.
            new LicenseDetailAttribute { trialMinutes = 60 }.OnEntry();
            // The painter is cleared on each call and handed to ActualDetect, which draws the
            // cloud, the blobs and the chosen lines on it.
            var painter = ClumsyCore.UI.GetPainter("Cam3dDetectTray-DetectWithGuess-painter");
            painter.Clear();
            // The camera is looked up by name in the configured layout, and an unknown name throws
            // instead of returning null.
            var cam = ClumsyCore.Configuration.conf.layout.FindByName<Camera3D>(sensorName);
            if (cam == null)
            {
                throw new Exception("No camera " + sensorName);
            }

            // The status is cast to Camera3DStat; a missing capture is logged and yields null
            // rather than an exception.
            var lastCapture = (cam.getStatus() as Camera3D.Camera3DStat).lastCapture;
            if (lastCapture == null)
            {
                DLog.Log("null cam lastCapture");
                return null;
            }

            var colorAry = lastCapture.colors;

            var XYZs = lastCapture.XYZs;
            // The camera's x, y and th are its pose on the vehicle; ActualDetect combines them
            // with the vehicle's world pose.
            return ActualDetect(Tuple.Create(cam.x, cam.y, cam.th), XYZs, colorAry, filters, painter, guess);
        }

        /// <summary>
        /// A tray is picked by its nearness to a guess, so there is nothing to detect without one.
        /// </summary>
        [LicenseOrBlock]
        public List<LineSegment> DetectAll(string sensorName, CoordinateSystem outCoordinateSystem = CoordinateSystem.World, List<DetectFilter> filters = null)
        {
            // The entry hook still runs first, then the method always throws
            // NotSupportedException.
            new LicenseOrBlockAttribute().OnEntry();
            throw new NotSupportedException();
        }

        /// <summary>
        /// Colours cycled per blob by VisBlobPair, indexed by a running blob count modulo five.
        /// </summary>
        private static Color[] blobColors = new[]
        {
            Color.Chocolate, Color.CornflowerBlue, Color.OliveDrab, Color.Brown, Color.DarkCyan
        };
        private const bool DebugLayer = false;
        private const bool DebugBlob = false;
        public static int RefineBlobPtCount = 12;
        public static int RefinePivotMinPointsN = 12;
        public static float RefineBlobSize = 100;
        public static int VisPointStep = 29;

        /// <summary>
        /// Both bounds are exclusive: IsBetween(-50, -50, 100) is false, and IsBetween(-49.9, -50,
        /// 100) is true.
        /// </summary>
        internal static bool IsBetween(double x, double l, double r)
        {
            return x > l && x < r;
        }

        [LicenseDetail(trialMinutes = 60)]
        public static LineSegment ActualDetect(Tuple<float, float, float> sensorPosTup, Vector3[] xyzs, (int, int, int)[] colors,
            List<DetectFilter> filters, Painter painter, LineSegment guess)
        {
            // Runs the attribute's entry hook explicitly before any other work in the method.
            new LicenseDetailAttribute { trialMinutes = 60 }.OnEntry();
            var allVis = ClumsyCore.UI.GetPainter("3dDetectTray-ActualDetect-allVis");
            allVis.Clear();
            // posT is the camera pose composed with the vehicle pose, so posT.Transform2D takes a
            // camera-frame XY straight to world coordinates.
            var carPos = DetourInterface.lastLocation;
            var carPose = Tuple.Create((float)carPos.x, (float)carPos.y, (float)carPos.th);
            var posT = LessMath.Transform2D(carPose, sensorPosTup);

            // Indexed by position in the original xyzs array, so it must be used before that array
            // is compacted.
            bool[] discarded = new bool[xyzs.Length];
            if (filters != null)
            {
                for (int i = 0; i < xyzs.Length; i++)
                {
                    var p = xyzs[i];

                    // Each point is taken to the vehicle frame (pLocal) and then to the world
                    // (pWorld), so a filter can test whichever frame it declares.
                    var pLocal = sensorPosTup.Transform2D(Tuple.Create(p.X, p.Y, 0f));
                    // 0422 规划地图不是车体坐标系，应该算一下

                    var pWorld = carPose.Transform2D(pLocal);
                    // A point survives only if every Raw, Corrected or World filter returns true
                    // for it, and the first refusal stops the loop; a filter with no testFunction
                    // counts as a refusal, and filters in any other coordinate system are skipped.
                    foreach (var filter in filters)
                    {
                        if (filter.coordinateSystem == CoordinateSystem.Raw)
                        {
                            if (filter.testFunction?.Invoke(new Vector2(p.X, p.Y)) ?? false)
                                continue;
                            discarded[i] = true;
                            break;
                        }
                        if (filter.coordinateSystem == CoordinateSystem.Corrected)
                        {
                            if (filter.testFunction?.Invoke(new Vector2(pLocal.Item1, pLocal.Item2)) ?? false)
                                continue;
                            discarded[i] = true;
                            break;
                        }
                        if (filter.coordinateSystem == CoordinateSystem.World)
                        {
                            // Same rule as the two branches above, written as a negation: a false
                            // or missing result discards the point.
                            if (!(filter.testFunction?.Invoke(new Vector2(pWorld.Item1, pWorld.Item2)) ?? false))
                            {
                                discarded[i] = true;
                                break;
                            }
                        }
                    }
                }
            }

            // Draws a sparse preview of every VisPointStep-th original index, so with 29 only
            // indices 0, 29, 58 and so on are candidates, and discarded or out-of-window points
            // among them are skipped.
            for (int i = 0; i < xyzs.Length; i += VisPointStep)
            {
                if (discarded[i])
                    continue;
                if (xyzs[i].Z < zMin || xyzs[i].Z > zMax)
                    continue;
                var p = xyzs[i];
                var pLocal = posT.Transform2D(Tuple.Create(p.X, p.Y, 0f));
                painter.DrawDot(Color.Gray, pLocal.Item1, pLocal.Item2);
                painter.DrawDot3D(Color.Gray, new Vector3(pLocal.Item1, pLocal.Item2, p.Z));
            }

            // Compaction happens only after the preview, because both the discarded mask and the
            // preview step refer to the original indices.
            xyzs = xyzs.Where((a, i) => !discarded[i]).ToArray();

            var validPts = xyzs.Where(p => p.Z >= zMin && p.Z <= zMax).ToList();
            if (validPts.Count == 0)
            {
                // Logs and returns null when no point is left inside the Z window.
                DLog.Log("指定范围内没有点云 Cam3dDetectTray");
                return null;
            }

            // 找出上沿
            var heightGrids = new Dictionary<(int, int), List<Vector3>>();// slice y&z

            // Buckets points by Y and Z in steps of 20 using an int cast, which truncates toward
            // zero; so Y=-15 and Y=15 both land in cell 0, which is 40 wide, while Y=25 goes to
            // cell 1.
            for (int i = 0; i < validPts.Count; i++)
            {
                var p = validPts[i];

                var slicedY = (int)(p.Y / 20);
                var slicedZ = (int)(p.Z / 20);

                if (heightGrids.TryGetValue((slicedY, slicedZ), out var l))
                    l.Add(p);
                else
                {
                    heightGrids.Add((slicedY, slicedZ),
                        new List<Vector3>() { p });
                }
            }

            var filledPoints = new List<Vector3>();
            // In each Y/Z cell only points within 30 of the cell's smallest X are kept; with a
            // minimum of 1000, points from 1000 up to but not including 1030 stay.
            foreach (var kvp in heightGrids)
            {
                var minx = kvp.Value.Min(p => p.X);
                foreach (var p in kvp.Value)
                {
                    if (p.X - minx < 30)
                        filledPoints.Add(p);
                }
            }

            var possibleTops = new List<LineSegment>();

            var fp = filledPoints;
            // Shared across all tops: once a top yields lines, its candidate points are marked
            // here and excluded from every later top's candidates.
            var fpTaken = new bool[fp.Count]; // to avoid fp contribute to more than one line

            // filledPoints is never empty here, because each non-empty cell keeps at least its
            // minimum-X point.
            var minZ = fp.Min(p => p.Z);
            var maxZ = fp.Max(p => p.Z);

            // Bands are lineHeightInterval (25) tall but start every 10, so they overlap: a point
            // at Z=22 lies in the bands starting at 0, 10 and 20, and one edge can give tops at
            // several nearby heights.
            for (var z = minZ; z < maxZ; z += 10)
            {
                var ps = fp.Where(p => p.Z >= z && p.Z < z + lineHeightInterval).ToList();
                // A band with more than 10000 points is skipped entirely and contributes no tops.
                if (ps.Count <= 10000)
                {
                    // 同一平面上的所有点，然后，排序。
                    ps = ps.OrderBy(p => Math.Atan2(p.Y, p.X)).ToList();

                    var q = 0;
                    // rid is the first index of the current run and lid its latest index.
                    int rid = 0, lid = 0;

                    // A run becomes a candidate top only if it holds more than 250 points and its
                    // end points are over 500 apart; Src is the last point in angle order, Dst the
                    // first, and both take the band's lower bound z as height.
                    void AddTop()
                    {
                        if (lid - rid + 1 > 250)
                        {
                            var ls = new LineSegment(new Vector3(ps[lid].X, ps[lid].Y, z),
                                new Vector3(ps[rid].X, ps[rid].Y, z));

                            if (ls.Length() > 500)
                                possibleTops.Add(ls);
                        }
                    }

                    // Points are walked in angle order, and a jump of more than 75 between
                    // neighbours ends the current run; for example, if point 301 is 80 from point
                    // 300, the run 0..300 of 301 points is tested and a new run starts at 301.
                    for (int i = 1; i < ps.Count; i++)
                    {
                        var dd = Vector3.Distance(ps[i], ps[i - 1]);
                        if (dd > 75)
                        {
                            AddTop();
                            q++;
                            rid = lid = i;
                        }

                        lid = i;
                    }

                    // Flushes the final run, which no gap closes.
                    AddTop();
                }
            }

            // Turns polar points into a contour with one point per 0.1-degree bin, each at the
            // smallest distance seen in that bin; th is in degrees and the input is re-sorted, so
            // the caller's order does not matter.
            List<LidarPoint2D> GetContourPoints(List<LidarPoint2D> rawPts)
            {
                rawPts = rawPts.OrderBy(pp => pp.th).ToList();
                var lastTh = rawPts[0].th;
                var lastFDist = 99999f;
                var sceneThreshold = 0.1f;
                List<LidarPoint2D> ret = new List<LidarPoint2D>();
                foreach (var p1 in rawPts)
                {
                    // A point beyond the current bin closes it, emitting a point at the bin centre
                    // with the bin's minimum distance, and then starts the next bin with this
                    // point's distance.
                    if (p1.th > lastTh + sceneThreshold)
                    {
                        // The bin centre is in degrees and is converted to radians only for the
                        // cos and sin that place the emitted point.
                        var th = (lastTh + sceneThreshold * 0.5f) / 180 * Math.PI;

                        ret.Add(new LidarPoint2D()
                        {
                            d = lastFDist,
                            th = lastTh + sceneThreshold * 0.5f,
                            x = (float)Math.Cos(th) * lastFDist,
                            y = (float)Math.Sin(th) * lastFDist,
                        });

                        lastFDist = p1.d;
                        // The bin start advances by whole 0.1 steps, so bins stay aligned to the
                        // first angle; for a bin starting at 10.0 and a point at 10.35, the point
                        // at 10.05 is emitted and the next bin starts at 10.3.
                        lastTh += sceneThreshold * (int)Math.Floor((p1.th - lastTh) / sceneThreshold);
                    }
                    else
                    {
                        // Points inside the current bin only lower its distance, so the nearest
                        // return in each bin wins.
                        lastFDist = Math.Min(lastFDist, p1.d);
                    }
                }

                return ret;
            }
            ;
            // World-frame tray lines gathered from all tops before duplicates are removed.
            var ls2s = new List<LineSegment>();

            foreach (var topLine in possibleTops)
            {
                var topLen = topLine.Length();
                // Candidates are untaken filled points from 20 to 70 below the top (for a top at
                // z=300, Z in [230, 280)), within 100 of the top line in XY, and projecting
                // between -50 and the top's length plus 50 along it; each keeps its filledPoints
                // index for fpTaken.
                var candidatePoints = filledPoints.Select((p, i) => (p, i)).Where(pi => !fpTaken[pi.Item2] &&
                        pi.Item1.Z >= topLine.Src3D.Z - 70 &&
                        pi.Item1.Z < topLine.Src3D.Z - 20
                       && LessMath.Point2LineDist(new Vector2(pi.Item1.X, pi.Item1.Y), topLine) < 100
                       && IsBetween(LessMath.PerpendicularPosition(pi.Item1.X, pi.Item1.Y, topLine.Src.X, topLine.Src.Y,
                           topLine.Dst.X, topLine.Dst.Y), -50, topLen + 50)
                       )
                    .ToList();

                // planegrid 
                var planeGrid = new Dictionary<(int, int), List<int>>(); // 每一个点贡献给哪个grid，grid坐标在此
                // Unlike the earlier truncating cast, Math.Floor is used here, so negative
                // coordinates fall into their own cells, for example -1 into cell -1.
                for (int i = 0; i < candidatePoints.Count; i++)
                {
                    var candidate = candidatePoints[i];
                    int gridX = (int)Math.Floor(candidate.Item1.X / planeGridSize);
                    int gridY = (int)Math.Floor(candidate.Item1.Y / planeGridSize);


                    if (planeGrid.TryGetValue((gridX, gridY), out var gridAry))
                    {
                        gridAry.Add(i); // 记录点索引
                    }
                    else
                        planeGrid.Add((gridX, gridY), new List<int>()
                        {
                            i
                        });
                }

                // Keeps only cells whose points occupy at least three distinct 10-unit height
                // slices; Z values 231, 245 and 262 give slices 23, 24 and 26 and pass, while a
                // flat patch in one or two slices is dropped.
                var hGrids = planeGrid.Where(kvp =>
                {
                    var slices = new SortedDictionary<int, int>();
                    foreach (var pIndex in kvp.Value)
                    {
                        var heightIndex = (int)Math.Floor(candidatePoints[pIndex].Item1.Z / 10f);
                        if (slices.ContainsKey(heightIndex))
                        {
                            slices[heightIndex]++;
                        }
                        else slices[heightIndex] = 1;
                    }

                    var fSlices = slices.Where(pair => pair.Value > 0).Select(pair => pair.Key).ToList();
                    var heightDelta = fSlices.Count;
                    return heightDelta >= 3;
                }).ToList();
                // visited and the DFS use positions in hGrids, not grid keys.
                var visited = new bool[hGrids.Count];
                var blobs = new List<List<int>>();
                for (int i = 0; i < hGrids.Count; i++)
                {
                    var ids = new List<int>();

                    // Recursive flood fill that gathers the point indices of every 8-connected
                    // hGrids cell; each neighbour is found by a linear FindIndex over hGrids.
                    void dfs(int bIndex)
                    {
                        if (visited[bIndex])
                            return; // 已经是一个分支上的点了
                        visited[bIndex] = true;
                        ids.AddRange(hGrids[bIndex].Value); // the points

                        foreach (var (nx, ny) in neighbors)
                        {
                            var (keyX, keyY) = (
                                hGrids[bIndex].Key.Item1 + nx,
                                hGrids[bIndex].Key.Item2 + ny
                            );

                            var tgt = hGrids.FindIndex(pair => pair.Key.Item1 == keyX && pair.Key.Item2 == keyY);
                            if (tgt >= 0 && !visited[tgt])
                                dfs(tgt);
                        }
                    }
                    ;

                    dfs(i);
                    // dfs on a cell that is already visited adds nothing, so each connected group
                    // of cells becomes exactly one blob.
                    if (ids.Count > 0)
                        blobs.Add(ids);
                }

                var gridInBlobs = new List<List<int>>();
                // Every group holds a single blob index, so each blob key point below stands for
                // one blob.
                for (int i = 0; i < blobs.Count; i++)
                {
                    gridInBlobs.Add(new List<int>() { i });
                }

                // Pairs each group's XY centroid with the group; cnt is never zero here, because
                // every blob holds at least one point.
                var blobKeyPoints =
                gridInBlobs.Select(cc =>
                    {
                        Vector2 sum = default;
                        int cnt = 0;
                        foreach (var gridIndex in cc)
                            foreach (int vv in blobs[gridIndex])
                            {
                                sum += new Vector2(candidatePoints[vv].Item1.X, candidatePoints[vv].Item1.Y);
                                cnt++;
                            }

                        return (sum / cnt, cc);
                    })
                    .ToList();


                // Points marked here are left out of the raw points and thickness and are drawn
                // dim grey; all entries start false.
                var isBlur = new bool[candidatePoints.Count];
                var visBlobCnt = 0;

                // Draws the points of the given blobs in world coordinates, using one blob colour
                // per call and advancing the colour counter afterwards.
                void VisBlobPair(List<int> blobIndices)
                {
                    foreach (var j in blobIndices)
                    {
                        foreach (var ptCandidateIndex in blobs[j])
                        {
                            var p = candidatePoints[ptCandidateIndex];
                            var pEgo = posT.Transform2D(Tuple.Create(p.Item1.X, p.Item1.Y, 0f));
                            var c = blobColors[visBlobCnt % blobColors.Length];
                            if (isBlur[ptCandidateIndex])
                                c = Color.DimGray;
                            painter.DrawDot(c, pEgo.Item1, pEgo.Item2);
                            painter.DrawDot3D(c, new Vector3(pEgo.Item1, pEgo.Item2, p.Item1.Z));
                        }
                    }
                    visBlobCnt++;
                }

                // Converts blob points into polar LidarPoint2D values in the camera frame; the
                // transform by a zero pose leaves x and y as they are, d is the range, and th is
                // in degrees to match GetContourPoints.
                List<LidarPoint2D> GetRawPoints(List<int> blobIndices)
                {
                    var l = new List<LidarPoint2D>();
                    foreach (var j in blobIndices)
                    {
                        foreach (var ptCandidateIndex in blobs[j])
                        {
                            if (isBlur[ptCandidateIndex]) continue;
                            // transform to lidar FoR
                            var p = candidatePoints[ptCandidateIndex];
                            var pEgo = Tuple.Create(0f, 0f, 0f).Transform2D(Tuple.Create(p.Item1.X, p.Item1.Y, 0f));

                            l.Add(new LidarPoint2D()
                            {
                                x = pEgo.Item1,
                                y = pEgo.Item2,
                                d = (float)Math.Sqrt(pEgo.Item1 * pEgo.Item1 + pEgo.Item2 * pEgo.Item2),
                                th = (float)(Math.Atan2(pEgo.Item2, pEgo.Item1) / Math.PI * 180),
                            });
                        }
                    }
                    return l;
                }
                ;

                // Thickness is the spread of the blobs' points along the given line; projections
                // from 100 to 180 give 80.
                double CalcThickness(List<int> indices, LineSegment ls)
                {
                    // 计算一簇blob的厚度 
                    var minP = 999999999d;
                    var maxP = -999999999d;
                    foreach (var j in indices)
                    {
                        foreach (var ptCandidateIndex in blobs[j])
                        {
                            if (isBlur[ptCandidateIndex]) continue;
                            var p = candidatePoints[ptCandidateIndex];
                            var perpPos = LessMath.PerpendicularPosition(
                                p.Item1.X, p.Item1.Y, ls.Src.X, ls.Src.Y,
                                ls.Dst.X, ls.Dst.Y);
                            minP = Math.Min(perpPos, minP);
                            maxP = Math.Max(perpPos, maxP);
                        }
                    }

                    return maxP - minP;
                }
                ;

                var lines = new List<LineSegment>();
                
                // Three-leg model: three blobs in a row, with the middle one between the outer two
                // as seen from the camera origin.
                if (trayType == TrayType.ThreeLeg3D ||
                    trayType == TrayType.Any3D)
                {
                    // GetPermutations(3) yields ordered triples, and each item is ((centroid,
                    // group), blob index).
                    foreach (var tri in blobKeyPoints.Select((bc, i) => (bc, i)).ToList().GetPermutations(3))
                    {
                        var a = tri[0].Item1.Item1;
                        var b = tri[1].Item1.Item1;
                        var c = tri[2].Item1.Item1;
                        // The two tests put a and c on opposite sides of the ray from the camera
                        // origin through b, making b the middle leg in view.
                        if (LessMath.IsAtLeft(Vector2.Zero, b, a))
                            if (!LessMath.IsAtLeft(Vector2.Zero, b, c))
                            {
                                // Each neighbouring leg gap must be between 200 and 700 inclusive.
                                var d1 = Vector2.Distance(a, b);
                                if (d1 < 200 || d1 > 700) continue;
                                var d2 = Vector2.Distance(b, c);
                                if (d2 < 200 || d2 > 700) continue;

                                var ll1 = new LineSegment(a, b);
                                var ll2 = new LineSegment(b, c);
                                // The a–b and b–c directions must agree within 10, which keeps the
                                // three legs close to collinear.
                                var a1 = ll1.Angle();
                                var a2 = ll2.Angle();
                                if (Math.Abs(a1.ThDiff(a2)) > 10)
                                    continue;


                                // Rejects the triple if another blob's centroid projects strictly
                                // between a and c and any of that blob's points lies within 30 of
                                // line a–c.
                                var isLineObstructed = false;
                                for (int k = 0; k < blobKeyPoints.Count; k++)
                                {
                                    if (tri[0].Item2 != k
                                        && tri[1].Item2 != k
                                        && tri[2].Item2 != k)
                                    {
                                        var e = blobKeyPoints[k].Item1;
                                        var perpPos = LessMath.PerpendicularPosition(e.X, e.Y, a.X, a.Y, c.X, c.Y);
                                        if (0 < perpPos && perpPos < Vector2.Distance(a, c))
                                        {
                                            foreach (var blobIndex in blobKeyPoints[k].Item2)
                                            {
                                                foreach (var ptCandidateIndex in blobs[blobIndex])
                                                {
                                                    var pt = candidatePoints[ptCandidateIndex].Item1;
                                                    if (LessMath.Point2LineDist(pt.X, pt.Y, a.X, a.Y, c.X, c.Y) < 30)
                                                    {
                                                        isLineObstructed = true;
                                                        break;
                                                    }
                                                }
                                                if (isLineObstructed)
                                                    break;
                                            }
                                        }
                                    }
                                }

                                if (isLineObstructed) continue;
                                // Fits one line through the three centroids, and the thickness
                                // checks below measure along that fitted line.
                                var fitted = LessMath.FitLineSegment(tri.Select(bi => bi.Item1.Item1).ToList());
                                var fitOk = fitted.Item1;
                                var ls = fitted.Item2;
                                if (fitOk)
                                {
                                    {
                                        // 检查薄厚度比

                                        var sumThicks = 0d;
                                        var maxThick = -999999d;
                                        var minThick = 999999d;
                                        // Legs must be alike and slim: thicknesses of 100, 150 and
                                        // 200 give a ratio of 2 (three or less passes), and their
                                        // sum of 450 over a 1200 top is 0.375 (0.5 or less
                                        // passes).
                                        for (int j = 0; j < 3; j++)
                                        {
                                            var thick = CalcThickness(tri[j].Item1.Item2, ls);
                                            maxThick = Math.Max(maxThick, thick);
                                            minThick = Math.Min(minThick, thick);
                                            sumThicks += thick;

                                        }

                                        if (maxThick / minThick > 3) continue;

                                        var len = topLine.Length();
                                        if (sumThicks / len > 0.5) continue;
                                    }

                                    // Without refinement the tray line runs from centroid a to
                                    // centroid c.
                                    var ls20 = new LineSegment(a, c);
                                    var refined = false;

                                    if (enableRefine)
                                    {
                                        // Only the outer two blobs feed the contour given to the
                                        // pair detector; the middle blob is added afterwards and
                                        // its contour is used only for the red dots.
                                        var wholePts = GetRawPoints(tri[0].Item1.Item2);
                                        wholePts.AddRange(GetRawPoints(tri[2].Item1.Item2));

                                        var lss = GetContourPoints(wholePts);

                                        wholePts.AddRange(GetRawPoints(tri[1].Item1.Item2));
                                        foreach (var ll in GetContourPoints(wholePts))
                                        {
                                            var locObs = posT.Transform2D(Tuple.Create(ll.x, ll.y, 0f));
                                            painter.DrawDot(Color.Red, locObs.Item1, locObs.Item2,
                                                1);
                                        }

                                        // The expected pair width is the top length minus 100, and
                                        // among the pairs found the one whose line is nearest
                                        // guess.Src is taken.
                                        var found = new LidarBlobPairDetector()
                                            {
                                                width = (float)topLen - 100,
                                                width_error = (float)trayWidthErr,
                                                PillarFindingScope = PillarFindingScope
                                            }.ObtainPairs(
                                                new LidarBlobDetector()
                                                {
                                                    blobDist = BlobDist,
                                                    BlobPtCount = BlobPtCount,
                                                    padding = Padding,
                                                }, lss,
                                                null,
                                                null)
                                            .Select(bp => new LineSegment(bp.x1, bp.y1, bp.x2, bp.y2))
                                            .OrderBy(seg => LessMath.Point2LineDist(guess.Src.X, guess.Src.Y,
                                                seg.Src.X, seg.Src.Y, seg.Dst.X, seg.Dst.Y))
                                            .FirstOrDefault();
                                        if (found != null)
                                        {
                                            ls20 = found;
                                            refined = true;
                                        }
                                    }

                                    // With refinement on, only a pair found by the detector is
                                    // accepted; with it off, the a–c line is always used.
                                    if (enableRefine ? refined : true)
                                    {
                                        // The chosen line goes from the camera frame to world
                                        // coordinates through posT before it is drawn and stored.
                                        var src2 = posT.Transform2D(Tuple.Create(ls20.Src.X, ls20.Src.Y, 0f));
                                        var dst2 = posT.Transform2D(Tuple.Create(ls20.Dst.X, ls20.Dst.Y, 0f));
                                        painter.DrawLine(Color.Gray, new Vector2(src2.Item1,src2.Item2), new Vector2(dst2.Item1,dst2.Item2));
                                        lines.Add(new LineSegment(src2.Item1, src2.Item2, dst2.Item1, dst2.Item2));
                                    }

                                }
                            }
                    }
                }
                // two line model

                if (trayType == TrayType.TwoLeg3D ||
                    trayType == TrayType.Any3D)
                {
                    // Two-leg model: only tried when exactly two blobs stand under this top.
                    if (blobKeyPoints.Count == 2)
                    {
                        foreach (var tri in blobKeyPoints.Select((bc, i) => (bc, i)).ToList().GetPermutations(2))
                        {

                            var a = tri[0].Item1.Item1;
                            var b = tri[1].Item1.Item1;
                            // Both orders are tried, and a is kept only if it is within 100 of the
                            // top's Src and b within 100 of its Dst, which ties leg order to the
                            // top's ends.
                            if (Vector2.Distance(topLine.Src, a)>100||Vector2.Distance(topLine.Dst, b)>100) continue;
                            var isLineObstructed = false;
                            // An obstruction is any other blob whose centroid projects strictly
                            // between a and b.
                            for (int k = 0; k < blobKeyPoints.Count; k++)
                            {
                                if (tri[0].Item2 != k && tri[1].Item2 != k)
                                {
                                    var p = blobKeyPoints[k].Item1;
                                    var perpPos = LessMath.PerpendicularPosition(p.X, p.Y, a.X, a.Y, b.X, b.Y);
                                    if (0 < perpPos && perpPos < Vector2.Distance(a, b))
                                    {
                                        isLineObstructed = true;
                                        break;
                                    }

                                }
                            }

                            if (isLineObstructed) continue;
                            var ls3 = new LineSegment(a, b);

                            var refined = false;
                            if (enableRefine)
                            {
                                var wholePts = GetRawPoints(tri[0].Item1.Item2);
                                wholePts.AddRange(GetRawPoints(tri[1].Item1.Item2));
                                // GetContourPoints sorts by angle again itself, so this ordering
                                // does not change its result.
                                var lss =
                                    GetContourPoints(wholePts.OrderBy(pp => pp.th).ToList());

                                foreach (var ll in lss)
                                {
                                    var locObs = posT.Transform2D(Tuple.Create(ll.x, ll.y, 0f));
                                    painter.DrawDot(Color.Red, locObs.Item1, locObs.Item2,
                                        1);
                                }

                                // Pairs are moved into world coordinates with the camera's pose
                                // in the world, then filtered against the guess. The angle to the guess must
                                // exceed 90 - SearchAngle. Both ends must be within SearchWidth of
                                // the guess line. The guess start must be within SearchDepth of
                                // the pair line.
                                var found = new LidarBlobPairDetector()
                                    {
                                        width = (float)topLen - 100,
                                        width_error = (float)trayWidthErr + 50,
                                        PillarFindingScope = PillarFindingScope
                                    }.ObtainPairs(
                                        new LidarBlobDetector()
                                        {
                                            blobDist = BlobDist,
                                            BlobPtCount = BlobPtCount,
                                            padding = Padding,
                                        }, lss,
                                        null,
                                        null)
                                    .Select(bp =>
                                    {
                                        var pairSrc = posT.Transform2D(Tuple.Create((float)bp.x1, (float)bp.y1, 0f));
                                        var pairDst = posT.Transform2D(Tuple.Create((float)bp.x2, (float)bp.y2, 0f));
                                        return new LineSegment(pairSrc.Item1, pairSrc.Item2, pairDst.Item1, pairDst.Item2);
                                    })
                                    .Where(seg =>
                                        LessMath.AngleBetweenLines(seg.Src.X, seg.Src.Y, seg.Dst.X, seg.Dst.Y,
                                            guess.Src.X, guess.Src.Y, guess.Dst.X, guess.Dst.Y) > 90 - SearchAngle
                                        && LessMath.Point2LineDist(seg.Dst.X, seg.Dst.Y, guess.Src.X, guess.Src.Y,
                                            guess.Dst.X, guess.Dst.Y) < SearchWidth
                                        && LessMath.Point2LineDist(seg.Src.X, seg.Src.Y, guess.Src.X, guess.Src.Y,
                                            guess.Dst.X, guess.Dst.Y) < SearchWidth
                                        && LessMath.Point2LineDist(guess.Src.X, guess.Src.Y, seg.Src.X, seg.Src.Y,
                                            seg.Dst.X, seg.Dst.Y) < SearchDepth)
                                    .OrderBy(seg => LessMath.Point2LineDist(guess.Src.X, guess.Src.Y,
                                        seg.Src.X, seg.Src.Y, seg.Dst.X, seg.Dst.Y))
                                    .FirstOrDefault();
                                // A found pair sets refined, which selects the orange colour, and
                                // ls3 becomes the found pair, brought back into the camera frame.
                                if (found != null)
                                {
                                    // SolveTransform2D undoes posT, bringing the world-frame pair
                                    // back to the camera frame so the common transform below
                                    // applies to both the refined and the unrefined line.
                                    var solvedSrc = LessMath.SolveTransform2D(posT, Tuple.Create(found.Src.X, found.Src.Y, 0f));
                                    var solvedDst = LessMath.SolveTransform2D(posT, Tuple.Create(found.Dst.X, found.Dst.Y, 0f));
                                    ls3 = new LineSegment(solvedSrc.Item1, solvedSrc.Item2, solvedDst.Item1, solvedDst.Item2);
                                    refined = true;
                                }
                                else
                                {
                                    DLog.Log("fail to refine");
                                }
                            }

                            // Unlike the three-leg model, the two-leg line is added whether or not
                            // refinement found a pair.
                            var src3 = posT.Transform2D(Tuple.Create(ls3.Src.X, ls3.Src.Y, 0f));
                            var dst3 = posT.Transform2D(Tuple.Create(ls3.Dst.X, ls3.Dst.Y, 0f));
                            painter.DrawLine(refined ? Color.DarkOrange : Color.Gray, new Vector2(src3.Item1,src3.Item2), new Vector2(dst3.Item1,dst3.Item2));
                            lines.Add(new LineSegment(src3.Item1, src3.Item2, dst3.Item1, dst3.Item2));
                        }
                    }
                }

                if (lines.Count != 0)
                {
                    // Claims this top's candidate points only when it produced at least one line,
                    // so later tops at nearby heights cannot build lines from the same legs.
                    candidatePoints.ForEach(ps => fpTaken[ps
                        .Item2] = true);

                    ls2s.AddRange(lines);
                }
            }

                // Drops a line lying along a longer one: both its ends within 100 of the other
                // line, both projecting within 50 beyond its ends, and at least 150 shorter, so a
                // 1000-long line over a 1200-long one goes.
                var toRemove = new bool[ls2s.Count];
                for (int i = 0; i < ls2s.Count; i++)
                {
                    for (int j = 0; j < ls2s.Count; j++)
                    {
                        // Lines already marked for removal cannot remove others, and base lines
                        // whose Src3D.Z is more than 50 above line i are skipped.
                        if (j != i &&
                            !toRemove[j])
                        {
                            if (ls2s[j].Src3D.Z > ls2s[i].Src3D.Z + 50)
                                continue;
                            var p1 = ls2s[i].Src;
                            var p2 = ls2s[i].Dst;
                            if (LessMath.Point2LineDist(p1, ls2s[j]) <= 100
                                && LessMath.Point2LineDist(p2, ls2s[j]) <= 100)
                            {
                                var baseLine = ls2s[j];
                                var baseLen = baseLine.Length();
                                var perp1 = LessMath.PerpendicularPosition(p1.X, p1.Y, baseLine.Src.X, baseLine.Src.Y,
                                    baseLine.Dst.X, baseLine.Dst.Y);
                                var perp2 = LessMath.PerpendicularPosition(p2.X, p2.Y, baseLine.Src.X, baseLine.Src.Y,
                                    baseLine.Dst.X, baseLine.Dst.Y);
                                if (-50 <= perp1 && perp1 <= baseLen + 50 &&
                                    -50 <= perp2 && perp2 <= baseLen + 50
                                    && ls2s[i].Length() < baseLen - 150
                                    )
                                {
                                    toRemove[i] = true;
                                    // One covering line is enough, so the search for line i stops
                                    // at the first match.
                                    break;
                                }
                            }
                        }
                    }
                }

            ls2s = ls2s.Where((a, i) => !toRemove[i]).ToList();

            // Keeps lines at an angle over 70 to the guess and orders them by distance from the
            // guess's Dst end to each line.
            var ss = ls2s.Where(ll =>
                    LessMath.AngleBetweenLines(ll.Src.X, ll.Src.Y, ll.Dst.X, ll.Dst.Y, guess.Src.X, guess.Src.Y,
                                        guess.Dst.X, guess.Dst.Y)
                                > 70)
                .OrderBy(ll => LessMath.Point2LineDist(guess.Dst, ll)).ToList();

            // No line passing the angle test yields null.
            if (ss.Count == 0)
            {
                return null;
            }

            var ret = ss.First();

            // Position is read again from DetourInterface.lastLocation, and SetLeftRight takes the
            // result by ref, so it may modify the returned line using that position.
            carPos = DetourInterface.lastLocation;
            DetectorHelper.SetLeftRight(new Vector2((float)carPos.x, (float)carPos.y), ref ret);

            // Calls Clear with 1000 on the painter after drawing and before the line is returned.
            painter.Clear(1000);
            return ret;
        }
    }
}
