using System.Collections.Generic;
using UnityEngine;

/// <summary>IInventoryStore in a JSON file.
///
/// The whole file is held in memory and rewritten on every change; writes are
/// a handful of times per session and the file is kilobytes. ServerFiles.WriteAtomic
/// lands each write, so there is nothing pending to lose.</summary>
public class JsonInventoryStore : IInventoryStore
{
    private readonly string _path;
    private readonly InventoryFile _data;

    public JsonInventoryStore(string path)
    {
        _path = path;
        // A missing file or one that parses to null starts empty.
        _data = System.IO.File.Exists(_path)
            ? JsonUtility.FromJson<InventoryFile>(System.IO.File.ReadAllText(_path)) ?? new InventoryFile()
            : new InventoryFile();

        // Files written before the chest existed have no Storage list; give them
        // one rather than null-checking at every use.
        _data.Storage ??= new List<Entry>();
    }

    public Dictionary<string, int> Load(string characterId)
    {
        var bag = new Dictionary<string, int>();
        foreach (var e in _data.Items)
            if (e.CharacterId == characterId && e.Quantity > 0) bag[e.ItemId] = e.Quantity;
        return bag;
    }

    public int Add(string characterId, string itemId, int amount)
    {
        var entry = _data.Items.Find(e => e.CharacterId == characterId && e.ItemId == itemId);
        if (entry == null) _data.Items.Add(entry = new Entry { CharacterId = characterId, ItemId = itemId });
        // Clamped at 0, so a removal larger than the stack empties it rather than going negative.
        // Example: 3 held, -5 applied gives 0.
        entry.Quantity = Mathf.Max(0, entry.Quantity + amount);
        ServerFiles.WriteAtomic(_path, JsonUtility.ToJson(_data, true));
        return entry.Quantity;
    }

    public bool TryExchange(string characterId, IReadOnlyList<ItemAmount> take, IReadOnlyList<ItemAmount> give)
    {
        var bag = Load(characterId);
        // Every cost is checked before anything changes, so a failed exchange leaves the bag
        // exactly as it was and writes nothing.
        foreach (var need in take)
            if (!bag.TryGetValue(need.ItemId, out var have) || have < need.Quantity) return false;

        foreach (var need in take)
            Find(characterId, need.ItemId).Quantity -= need.Quantity;
        foreach (var grant in give)
            Find(characterId, grant.ItemId).Quantity += grant.Quantity;

        ServerFiles.WriteAtomic(_path, JsonUtility.ToJson(_data, true));
        return true;
    }

    public Dictionary<GearSlot, string> LoadEquipment(string characterId)
    {
        var worn = new Dictionary<GearSlot, string>();
        foreach (var w in _data.Equipment)
            if (w.CharacterId == characterId) worn[(GearSlot)w.Slot] = w.ItemId;
        return worn;
    }

    /// <summary>Take one off the bag and put it on, handing back whatever was in
    /// that slot. The swap is a single write: scheduled as separate remove and add
    /// steps, an instance sweep landing between them would strand the displaced
    /// item, owned by no character at all.</summary>
    public bool TryEquip(string characterId, GearSlot slot, string itemId)
    {
        // An unheld item still gets a zero-quantity row from Find, and is then rejected by the
        // check below.
        var held = Find(characterId, itemId);
        if (held.Quantity < 1) return false;

        held.Quantity--;
        var worn = _data.Equipment.Find(w => w.CharacterId == characterId && w.Slot == (int)slot);
        // The item already in the slot goes back to the bag before the slot takes the new one.
        if (worn != null) Find(characterId, worn.ItemId).Quantity++;
        else _data.Equipment.Add(worn = new Worn { CharacterId = characterId, Slot = (int)slot });
        worn.ItemId = itemId;

        ServerFiles.WriteAtomic(_path, JsonUtility.ToJson(_data, true));
        return true;
    }

    public bool TryUnequip(string characterId, GearSlot slot)
    {
        var worn = _data.Equipment.Find(w => w.CharacterId == characterId && w.Slot == (int)slot);
        if (worn == null) return false;

        // The slot row is removed, and its item returns to the bag in the same write.
        _data.Equipment.Remove(worn);
        Find(characterId, worn.ItemId).Quantity++;
        ServerFiles.WriteAtomic(_path, JsonUtility.ToJson(_data, true));
        return true;
    }

    // ---- Storage chest ---------------------------------------------------

    public Dictionary<string, int> LoadStorage(string characterId)
    {
        var chest = new Dictionary<string, int>();
        foreach (var e in _data.Storage)
            if (e.CharacterId == characterId && e.Quantity > 0) chest[e.ItemId] = e.Quantity;
        return chest;
    }

    /// <summary>Both legs of a move in one write -- the same reason TryEquip is
    /// one write: a sweep landing between a separate remove and add would strand
    /// the item, owned by no character.</summary>
    public bool TryMoveStorage(string characterId, string itemId, int amount, bool toChest)
    {
        // Zero and negative amounts are refused; a negative amount would move items the other way.
        if (amount <= 0) return false;
        var from = toChest ? Find(characterId, itemId) : FindIn(_data.Storage, characterId, itemId);
        // The source is checked before either side changes, so a short stack moves nothing.
        if (from.Quantity < amount) return false;
        var to = toChest ? FindIn(_data.Storage, characterId, itemId) : Find(characterId, itemId);
        from.Quantity -= amount;
        to.Quantity += amount;
        ServerFiles.WriteAtomic(_path, JsonUtility.ToJson(_data, true));
        return true;
    }

    private static Entry FindIn(List<Entry> list, string characterId, string itemId)
    {
        var entry = list.Find(e => e.CharacterId == characterId && e.ItemId == itemId);
        if (entry == null) list.Add(entry = new Entry { CharacterId = characterId, ItemId = itemId });
        return entry;
    }

    private Entry Find(string characterId, string itemId)
        => FindIn(_data.Items, characterId, itemId);

    [System.Serializable]
    private class Entry
    {
        public string CharacterId;
        public string ItemId;
        public int Quantity;
    }

    [System.Serializable]
    private class Worn
    {
        public string CharacterId;
        public int Slot;
        public string ItemId;
    }

    [System.Serializable]
    private class InventoryFile
    {
        public List<Entry> Items = new();
        public List<Worn> Equipment = new();
        public List<Entry> Storage = new();
    }
}
