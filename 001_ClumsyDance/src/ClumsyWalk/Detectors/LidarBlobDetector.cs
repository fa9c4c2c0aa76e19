/*
 * Finds compact clusters of 2D lidar points whose nearest point lies at the cluster's anchor, and
 * returns each as a cBlob. SearchAllBlobs reads the last frame of one named lidar. It sorts the
 * points by angle, drops those with d of 10 or less, and maps them through the lidar's mounting
 * pose. Each point that is the nearest within a local angular window is handed to Blob as a pivot.
 * Blob grows a cluster outward from that pivot in both index directions and rejects the candidate
 * if any member is nearer than the pivot. The tuning fields padding, blobDist, blobSz and
 * BlobPtCount are shared by both methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClumsyCore;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    public class LidarBlobDetector
    {
        /// <summary>
        /// ls holds the accepted points, pivot first, then forward members, then backward members.
        /// end is one past the last index accepted going forward, and st is one before the last
        /// index accepted going backward, so with no members either way they are pivot+1 and
        /// pivot-1.
        /// </summary>
        public class cBlob
        {
            public LidarPoint2D[] ls;
            public int st, end;
        }
        /// <summary>
        /// return null if not found.
        /// </summary>
        public cBlob Blob(LidarPoint2D[] ls, int pivot, bool fixCenter = false)
        {
            // ls is expected in angular order, because the walks below treat index neighbours as
            // scan neighbours.
            UI.getPainter("tray-detector").Clear();
            var pts = new List<LidarPoint2D>();
            var cp = ls[pivot];
            pts.Add(cp);
            int epoint = pivot + 1;
            int m = pivot, n= pivot;
            // Walks forward from pivot+1 until the array ends or padding consecutive points are
            // rejected. Each accepted point resets the miss count, so with padding 5 the walk
            // survives four misses in a row and stops at the fifth.
            for (int patience_left = 0; epoint != ls.Length && patience_left < padding; epoint++)
            {

                var relative_dist = LessMath.dist(ls[epoint].x, ls[epoint].y, cp.x, cp.y);
                var absolute_dist = LessMath.dist(ls[epoint].x, ls[epoint].y, ls[pivot].x, ls[pivot].y);


                // A point joins only if it lies within blobDist of the moving centre cp and within
                // blobSz of the pivot itself. The second bound caps the blob's radius even while
                // cp drifts along a chain of points.
                if (relative_dist < blobDist && absolute_dist < blobSz)
                {
                    // Without fixCenter the centre follows the last accepted point, so the blob
                    // can trace a curved surface. With fixCenter every test is made against the
                    // pivot.
                    if (!fixCenter) cp = ls[epoint];

                    if (absolute_dist < blobSz)
                    {
                        // Any member nearer to the sensor than the pivot cancels the whole blob,
                        // so a blob is only reported from its nearest point.
                        if (ls[epoint].d < ls[pivot].d)
                        {
                            return null;
                        }
                        pts.Add(ls[epoint]);
                        m = epoint;
                    }
                    patience_left = 0;
                }
                else
                {
                    patience_left++;
                }

            }

            // The backward walk must restart from the pivot rather than from where the forward
            // walk left cp.
            cp = ls[pivot];
            for (int epoint_rev = pivot - 1, patience_left = 0; epoint_rev >= 0 && patience_left < padding; epoint_rev--)
            {
                var relative_dist = LessMath.dist(ls[epoint_rev].x, ls[epoint_rev].y, cp.x, cp.y);
                var absolute_dist = LessMath.dist(ls[epoint_rev].x, ls[epoint_rev].y, ls[pivot].x, ls[pivot].y);


                if (relative_dist < blobDist && absolute_dist < blobSz)
                {
                    if (!fixCenter) cp = ls[epoint_rev];
                    if (absolute_dist < blobSz)
                    {
                        if (ls[epoint_rev].d < ls[pivot].d)
                        {
                            return null;
                        }
                        pts.Add(ls[epoint_rev]);
                        n = epoint_rev;
                    }
                    patience_left = 0;
                }
                else
                {
                    patience_left++;
                }

            }

            // The pivot counts toward BlobPtCount, so the default of 5 needs at least four
            // accepted neighbours.
            if (pts.Count() < BlobPtCount) return null;
            return new cBlob()
            {
                ls = pts.ToArray(),
                end = m + 1,
                st = n - 1,
            };
        }
        /// <summary>
        /// padding is the allowed run of consecutive misses, blobDist is the step distance between
        /// neighbouring members, blobSz is the radius from the pivot, and BlobPtCount is the
        /// minimum blob size.
        /// </summary>
        public int padding = 5;
        public float blobDist = 100;
        public int BlobPtCount = 5;
        public float blobSz = 200;
        public cBlob[] SearchAllBlobs(string lidarName, int PillarFindingScope = 5, double wndDist = 100)
        {
            var l = ClumsyCore.Configuration.conf.layout.FindByName<Lidar2D>(lidarName);

            if(l ==null)
            {
                throw new Exception($"No lidar {lidarName}");
            }
            var status = (Lidar2DStat)l.getStatus();
            LidarPoint2D[] p2ls = status.lastFrame;
            List<cBlob> blobs = new List<cBlob>();
            var lpos = Tuple.Create(l.x +0.0, l.y +0.0, l.th+0.0);
            // The transformed points keep the original d but not th, so later nearest-point tests
            // still use the raw range.
            p2ls = p2ls.OrderBy((p) => p.th).Where(p => p.d > 10).Select((p) =>
            {
                var tp = LessMath.Transform2D(lpos, Tuple.Create(p.x + 0.0, p.y + 0.0, 0.0));
                return new LidarPoint2D()
                {
                    x = (float)(tp.Item1),
                    y = (float)(tp.Item2),
                    d = p.d,
                };
            }).ToArray();

            // The loop bounds keep the window Skip(i-scope).Take(2*scope) fully inside the array.
            // Point i lies in its own window and is within wndDist of itself, so inner always has
            // an element when wndDist is positive.
            for (int i = PillarFindingScope; i < p2ls.Length - PillarFindingScope; i++)
            {
                if (p2ls[i].d < 10) continue;
                var inner = p2ls.Skip(i - PillarFindingScope).Take(PillarFindingScope * 2).Where((p)=>LessMath.dist(p.x,p.y,p2ls[i].x,p2ls[i].y) < wndDist).OrderBy((p) => p.d).ToArray();
                // Only a local range minimum among window points within wndDist becomes a pivot.
                if (p2ls[i].d == inner[0].d)
                {
                    var bs = Blob(p2ls,i);
                    if (bs != null)
                    {
                        blobs.Add(bs);
                    }
                }
            }


            return blobs.ToArray();
        }
    }
}
