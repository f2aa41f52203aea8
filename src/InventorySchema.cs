using FishNet.Broadcast;

/// <summary>Which kind of thing an item is.</summary>
public enum ItemKind { Reagent, Consumable, Crafted, MonsterPart, KeyItem, Gear }

/// <summary>Where a worn item sits on the body.</summary>
public enum GearSlot { None = -1, Weapon = 0, Head = 1, Body = 2, Trinket = 3 }

/// <summary>Whether a resource can be gathered right now.</summary>
internal enum ResourceState { Available, Depleted }

/// <summary>A client request: act on this interactable.</summary>
public struct InteractBroadcast : IBroadcast { public string Id; }

/// <summary>Server reply to an InteractBroadcast.</summary>
public struct InteractResultBroadcast : IBroadcast
{
    /// <summary>
    /// Echoes the Id of the request this reply answers.
    /// </summary>
    public string Id;
    public bool Passed;
    public string Message;
}

/// <summary>A client request: craft this recipe at this station.</summary>
public struct CraftBroadcast : IBroadcast
{
    public string StationId;
    public string RecipeId;
}

/// <summary>A client request: use an item from the inventory.</summary>
public struct UseItemBroadcast : IBroadcast { public string ItemId; }

/// <summary>The full inventory. Parallel arrays; an equipped slot is carried as gear-slot index plus item id.</summary>
public struct InventoryBroadcast : IBroadcast
{
    /// <summary>
    /// ItemIds and Quantities must stay the same length. Entry i is one stack.
    /// </summary>
    public string[] ItemIds;
    public int[] Quantities;
    /// <summary>
    /// Each value is a GearSlot cast to int. EquippedItems must line up with it index-for-index.
    /// </summary>
    public int[] EquippedSlots;
    public string[] EquippedItems;
}

/// <summary>A client request: wear this gear.</summary>
public struct EquipBroadcast : IBroadcast { public string ItemId; }

/// <summary>A client request: take a worn item off.</summary>
public struct UnequipBroadcast : IBroadcast { public int Slot; }

/// <summary>Which interactables a client can currently act on.</summary>
public struct InteractableStateBroadcast : IBroadcast
{
    public string[] Ids;
    /// <summary>
    /// Must line up with Ids index-for-index.
    /// </summary>
    public bool[] Available;
}
