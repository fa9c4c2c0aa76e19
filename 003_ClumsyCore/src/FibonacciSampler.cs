/*
 * Reduces 3D points to representative points by binning their directions into cells of a spherical
 * Fibonacci point set and keeping only bins whose distances agree. SphericalFibbonaci maps an
 * index to a unit vector, and InverseSphericalFibbonaci maps a unit vector back to its nearest
 * index. Compress groups points per viewpoint by cell and distance shell, and consumes the
 * smallest groups first. Insert and Dump instead accumulate running sums per cell in dict, then
 * emit the mean vector and mean intensity of each tight cell.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
public class FibonacciSampler
{
    /// <summary>
    /// Running sums for one direction cell: E and E2 sum the distance and the squared distance,
    /// sumn counts points, and v3 and intensity are sums that are later divided by sumn.
    /// </summary>
    public class IFStat
    {
        public float E;
        public float E2;
        public float sumn;
        public float intensity;
        public Vector3 v3 = Vector3.Zero;
    }
    /// <summary>
    /// Keyed by the cell index from InverseSphericalFibbonaci; Insert fills it and Dump reads it.
    /// </summary>
    private Dictionary<int, IFStat> dict = new Dictionary<int, IFStat>();
    public int resolution = 200000;
    public float stdThres = 30.0f;
    /// <summary>
    /// Width of a distance shell in Compress; a point at distance 450 falls in shells 2 and 3.
    /// </summary>
    public float resBlock = 200.0f;
    /// <summary>
    /// Fewest unconsumed points a Compress group needs before it can be emitted.
    /// </summary>
    public int minZNumber = 7;
    public static int Floor(float val)
    {
        // Casting truncates toward zero, so negatives with a fraction are shifted down by one;
        // e.g. -2.5 gives -3, and -2.0 stays -2.
        return (int)(val - (val >= 0 || val == (int)val ? 0 : 1));
    }
    /// <summary>
    /// Rounds halves away from zero: 2.5 gives 3, and -2.5 gives -3.
    /// </summary>
    public static int Round(float what)
    {
        if (what >= 0)
            return (int)(what + 0.5f);
        else
            return (int)(what - 0.5f);
    }
    static float fast_logf_taylor(float x)
    {
        return ((((0.026337449f * x - 0.24691358f) * x + 0.98765431f) * x - 2.2222223f) * x + 3.3333333f) * x - 1.8778682f;
    }
    static float fast_log2f_taylor(float x)
    {
        return fast_logf_taylor(x) * 1.442695f;
    }
    /// <summary>
    /// Fractional part in [0,1) even for negatives, because Floor rounds down: -0.25 gives 0.75.
    /// </summary>
    static public float fract(float v)
    {
        return v - Floor(v);
    }
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    struct FloatIntUnion
    {
        [System.Runtime.InteropServices.FieldOffset(0)]
        public float f;

        [System.Runtime.InteropServices.FieldOffset(0)]
        public uint i;
    }
    /// <summary>
    /// Reads the float bits: the biased exponent minus 127 gives the integer part, and the 23
    /// mantissa bits form z in [1,2), whose log2 comes from the polynomial.
    /// </summary>
    private static float Log2(float x)
    {
        var vx = new FloatIntUnion() { f = x };
        uint exp = ((vx.i >> 23) & 255) - 127;
        uint sig = vx.i & 0x7FFFFF;
        const float div = 1.0f / 0x7FFFFF;
        float z = 1.0f + sig * div;
        return exp + fast_log2f_taylor(z);
    }

    public static float clamp(float val, float min, float max)
    {
        if (val < min) return min;
        if (val > max) return max;
        return val;
    }

    /// <summary>
    /// Approximates sqrt(x) from a bit-level estimate of 1/sqrt(x), refined by one Newton step and
    /// then multiplied by x.
    /// </summary>
    public static float SqrtHQ(float x)
    {
        FloatIntUnion u = new FloatIntUnion { f = x };
        u.i = 0x5f3759dfu - (u.i >> 1);
        return x * u.f * (1.5f - .5f * x * u.f * u.f);
    }

    /// <summary>
    /// Returns the index of the nearest of kNum points and the approximate distance to it; p should
    /// be unit length.
    /// </summary>
    public static (int, float) InverseSphericalFibbonaci(Vector3 p, int kNum = 150)//0~k-1
    {
        // Picks a level k from kNum and from how far p lies from the poles, never below 2; F then
        // holds two consecutive rounded values at that level.
        double k = System.Math.Max(2, (Floor(Log2(kNum * 6.2831855f * 0.5f * 2.236068f * (1 - p.Z * p.Z)) / Log2(2.618034f))));
        float Fk = (float)(System.Math.Pow(1.618034f, k) / 2.236068f);
        Vector2 F = new Vector2(Round(Fk), Round(Fk * 1.618034f));
        Vector2 b = 2f * F / kNum;
        var fracX = fract(((F.X + 1.0f) * 1.618034f)) - 0.618034f;
        var fracY = fract(((F.Y + 1.0f) * 1.618034f)) - 0.618034f;
        Vector2 bf = new Vector2((float)(2 * System.Math.PI) * (fracX), (float)(System.Math.PI * 2) * (fracY));
        // Inverting this 2x2 basis maps (longitude, shifted z) to the lattice coordinates u and v.
        var det = (b.Y * bf.X - b.X * bf.Y);
        //a b
        //c d
        float a = b.Y / det;
        float c = -b.X / det;

        var b1 = bf.Y / det;
        var d = -bf.X / det;

        var phi_s = (float)System.Math.Atan2(p.Y, (p.X));
        var z_s = p.Z - 1.0f + 1.0f / kNum;

        int u = Floor(a * phi_s + b1 * z_s);
        int v = Floor(c * phi_s + d * z_s);

        Vector2 ou = new Vector2(u, v);
        // Starting at 8 exceeds 4, the largest squared distance between unit vectors, so the first
        // corner always wins.
        int ith = 0; float distSqr = 8.0f;
        // Tests the four lattice corners (0,0), (1,0), (0,1) and (1,1) around (u,v), clamping each
        // index to 0..kNum-1.
        for (int x = 0; x < 4; x++)
        {
            Vector2 e = new Vector2(x & 1, x >> 1);
            int curi = (int)clamp(Vector2.Dot(F, e + ou), 0, kNum - 1);
            var (fx, fy, fz, _, _) = SphericalFibbonaci(curi, kNum);
            var newv = Vector3.DistanceSquared(new Vector3(fx, fy, fz), p);
            if (newv < distSqr)
            {
                distSqr = newv;
                ith = curi;
            }
        }
        return (ith, SqrtHQ(distSqr));
    }
    /// <summary>
    /// Point i of N on the unit sphere: z steps evenly from near 1 to near -1 (i=0 with N=4 gives
    /// z=0.75) while the angle advances by a fixed step. It also returns the longitude wrapped to
    /// about ±180 degrees and the latitude in degrees.
    /// </summary>
    public static (float, float, float, float, float) SphericalFibbonaci(int i, int N)
    {

        double psi = 3.883222077450933 * i;
        float z = 1 - 2 * (i + 0.5f) / N;
        double r = System.Math.Sqrt(1 - z * z);
        var x = System.Math.Cos(psi) * r;
        var y = System.Math.Sin(psi) * r;
        return ((float)x, (float)y, z, (float)((psi - System.Math.Round(psi / (System.Math.PI * 2.0)) * System.Math.PI * 2.0) / System.Math.PI * 180), (float)(System.Math.Asin(z) / System.Math.PI * 180.0));
    }

    /// <summary>
    /// Each output is the centroid of one group of rv3s together with the mean of their
    /// intensities.
    /// </summary>
    public (Vector3[], float[]) Compress(Vector3[] vps, Vector3[] rv3s, float[] intensities)
    {
        var ds = new Dictionary<(int, int), List<int>>[vps.Length];
        for (int j = 0; j < vps.Length; j++)
        {
            var vp = vps[j];
            ds[j] = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < rv3s.Length; i++)
            {
                var rv3 = rv3s[i] - vp;
                var dist = rv3.Length();
                var idx = InverseSphericalFibbonaci(rv3 / dist, resolution).Item1;

                // Each point goes into two shells, the ceiling and the floor of dist/resBlock, so
                // neighbours across a shell border still meet. At an exact multiple both keys
                // match, and the index is listed twice in one list.
                var ck = (idx, (int)System.Math.Ceiling(dist / resBlock));
                if (ds[j].TryGetValue(ck, out var ls)) ls.Add(i);
                else ds[j][ck] = new List<int>() { i };

                ck = (idx, (int)System.Math.Floor(dist / resBlock));
                if (ds[j].TryGetValue(ck, out ls)) ls.Add(i);
                else ds[j][ck] = new List<int>() { i };
            }
        }
        var cal = new bool[rv3s.Length];
        List<Vector3> outp = new List<Vector3>();
        List<float> outinten = new List<float>();
        // Groups from all viewpoints are ordered by size, smallest first, and each point is
        // consumed by the first group that accepts it.
        var xds = ds.SelectMany((p, i) => p.Select(z => new CandidateGroup<(int, int), Vector3, List<int>>(z.Key, vps[i], z.Value))).OrderBy(p => p.ls.Count);
        foreach (var cand in xds.ToArray())
        {
            var ls = cand.ls.Where(p => !cal[p]).ToArray();
            if (ls.Length == 0) continue;
            if (ls.Length < minZNumber) continue;
            var fvs = ls.Select(p => (rv3s[p] - cand.vp).Length()).ToArray();
            var Ef = fvs.Average();
            var Ef2 = fvs.Average(p => p * p);
            var aveIntensity = ls.Select(p => intensities[p]).Average();
            // Rejects groups whose distance standard deviation exceeds stdThres; their points stay
            // free for later groups.
            if (System.Math.Sqrt(Ef2 - Ef * Ef) > stdThres) continue;
            foreach (var x in ls) cal[x] = true;
            outp.Add(ls.Aggregate(Vector3.Zero, (z, p) => z + rv3s[p]) / ls.Length);
            outinten.Add(aveIntensity);
        }
        return (outp.ToArray(), outinten.ToArray());
    }

    /// <summary>
    /// Adds a point, taken relative to the origin, to the running sums of its direction cell.
    /// </summary>
    public void Insert(Vector3 rv3, float intensity)
    {
        var dist = rv3.Length();
        var (idx, _) = InverseSphericalFibbonaci(rv3 / dist, resolution);
        if (dict.TryGetValue(idx, out var val))
        {
            val.E += dist;
            val.E2 += dist * dist;
            val.v3 += rv3;
            val.intensity += intensity;
            val.sumn += 1;
        }
        else
        {
            dict[idx] = new IFStat() { E = dist, E2 = dist * dist, sumn = 1, v3 = rv3, intensity = intensity };
        }
    }

    public (Vector3[], float[]) Dump()
    {
        List<Vector3> l = new List<Vector3>();
        List<float> inten = new List<float>();
        // Variance is E2/n minus (E/n)^2. A cell is emitted only when its deviation is at most
        // stdThres, as its mean vector and mean intensity.
        foreach (var val in dict.Values)
            if (System.Math.Sqrt(val.E2 / val.sumn - val.E / val.sumn * val.E / val.sumn) <= stdThres)
            {
                var v3 = val.v3 / val.sumn;
                l.Add(v3);
                inten.Add(val.intensity / val.sumn);
            }
        return (l.ToArray(), inten.ToArray());
    }
}
