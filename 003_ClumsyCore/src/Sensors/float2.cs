namespace ClumsyCore.Sensors
{
    /// <summary>
    /// A mutable x, y pair, used for painter line points and lidar frame coordinates.
    /// </summary>
    public struct float2
    {
        public float x, y;
    }

    public struct float3
    {
        public float x, y, z;
    }
}
