/*
 * Stores a line segment as one set of endpoint coordinates that both 2D and 3D views read and
 * write. The 2D members (Src, Dst, Length, Angle) ignore Z. The 3D members (Src3D, Dst3D,
 * Length3D, Reverse) carry it. Mixing the two views on one instance keeps any Z already stored.
 */
using System;
using System.Numerics;

namespace ClumsyCore.Utilities
{
    public class LineSegment
    {
        /// <summary>
        /// The 2D and 3D properties share these fields, so Src and Src3D always show the same X and
        /// Y.
        /// </summary>
        private float _srcX;
        private float _srcY;
        private float _srcZ;

        private float _dstX;
        private float _dstY;
        private float _dstZ;

        public LineSegment()
        {
        }

        public LineSegment(Vector2 src, Vector2 dst)
        {
            Src = src;
            Dst = dst;
        }

        public LineSegment(Vector3 src, Vector3 dst)
        {
            Src3D = src;
            Dst3D = dst;
        }

        public LineSegment(double x1, double y1, double x2, double y2)
        {
            Src = new Vector2((float) x1, (float) y1);
            Dst = new Vector2((float) x2, (float) y2);
        }

        public LineSegment(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            Src3D = new Vector3((float)x1, (float)y1, (float)z1);
            Dst3D = new Vector3((float)x2, (float)y2, (float)z2);
        }

        /// <summary>
        /// Length ignores Z, so (0,0,0) to (3,4,5) gives 5, not about 7.07.
        /// </summary>
        public double Length()
        {
            return Vector2.Distance(Src, Dst);
        }

        public double Length3D()
        {
            return Vector3.Distance(Src3D, Dst3D);
        }

        /// <summary>
        /// Angle is in degrees in (-180, 180], measured from Src toward Dst; Src (0,0) to Dst (0,1)
        /// gives atan2(1, 0) = 90.
        /// </summary>
        public double Angle()
        {
            // https://math.stackexchange.com/questions/1596759/angle-between-two-line-segments
            return Math.Atan2(Dst.Y - Src.Y, Dst.X - Src.X) / Math.PI * 180.0;
        }

        /// <summary>
        /// Reverse goes through the 3D properties, so the swapped endpoints keep their Z values.
        /// </summary>
        public LineSegment Reverse()
        {
            return new LineSegment(Dst3D, Src3D);
        }

        /// <summary>
        /// Setting only X and Y leaves the stored Z as it was, which is 0 unless set through Src3D.
        /// </summary>
        public Vector2 Src
        {
            get { return new Vector2(_srcX, _srcY); }
            set
            {
                _srcX = value.X;
                _srcY = value.Y;
            }
        }

        public Vector2 Dst
        {
            get { return new Vector2(_dstX, _dstY); }
            set
            {
                _dstX = value.X;
                _dstY = value.Y;
            }
        }

        public Vector3 Src3D
        {
            get { return new Vector3(_srcX, _srcY, _srcZ); }
            set
            {
                _srcX = value.X;
                _srcY = value.Y;
                _srcZ = value.Z;
            }
        }

        public Vector3 Dst3D
        {
            get { return new Vector3(_dstX, _dstY, _dstZ); }
            set
            {
                _dstX = value.X;
                _dstY = value.Y;
                _dstZ = value.Z;
            }
        }
    }
}
