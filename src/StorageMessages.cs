using FishNet.Broadcast;

/// <summary>A chest's contents. Parallel arrays, like <see cref="InventoryBroadcast"/>.</summary>
public struct StorageBroadcast : IBroadcast
{
    public bool First;
    public string[] ItemIds;
    public int[] Quantities;
}

/// <summary>A client request: move an amount of an item between the bags and a chest.</summary>
public struct StorageMoveBroadcast : IBroadcast
{
    public string ChestId;
    public string ItemId;
    public int Amount;
    /// <summary>
    /// True moves from the bags into the chest, false moves back out.
    /// </summary>
    public bool ToChest;
}
