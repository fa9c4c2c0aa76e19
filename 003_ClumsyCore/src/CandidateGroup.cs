using System.Collections.Generic;
using System.Numerics;

/// <summary>
/// One candidate group of FibonacciSampler: its key, the direction cell's point and the indices of
/// the points in it.
/// </summary>
public class CandidateGroup<TKey, TVp, TLs>
{
    public TKey key;
    public TVp vp;
    public TLs ls;

    public CandidateGroup(TKey key, TVp vp, TLs ls)
    {
        this.key = key;
        this.vp = vp;
        this.ls = ls;
    }
}
