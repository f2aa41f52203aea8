using FishNet.Broadcast;

/// <summary>The farm's crops and hen. Parallel arrays, one entry per plot.</summary>
public struct FarmStateBroadcast : IBroadcast
{
    /// <summary>
    /// Crops, Growth and WetFor must each hold one entry per plot, in the same order.
    /// </summary>
    public string[] Crops;
    public float[] Growth;
    public float[] WetFor;
    public int Eggs;
    public float NextEggIn;
    public bool HenHome;
}
