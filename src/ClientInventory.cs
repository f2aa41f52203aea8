using System;
using System.Collections.Generic;

/// <summary>What this client is carrying, by server decree. Best-effort: if the server is
/// unreachable the set we last heard is what we show, and the server refuses anyway.</summary>
public static class ClientInventory
{
    /// <summary>
    /// Keyed by item id; only positive quantities are ever stored, so a missing key and a count of
    /// zero read the same through Count.
    /// </summary>
    private static readonly Dictionary<string, int> _items = new();
    private static readonly Dictionary<GearSlot, string> _equipped = new();

    public static IReadOnlyDictionary<string, int> Items => _items;
    public static IReadOnlyDictionary<GearSlot, string> Equipped => _equipped;
    public static event Action Changed;

    public static int Count(string itemId)
    {
        return itemId != null && _items.TryGetValue(itemId, out int quantity) ? quantity : 0;
    }

    /// <summary>
    /// Replaces the whole picture, not a delta. Mismatched array lengths are cut to the shorter
    /// one, and equipment is wiped whenever either equipped array is null.
    /// </summary>
    public static void Set(string[] ids, int[] quantities, int[] equippedSlots = null, string[] equippedItems = null)
    {
        _items.Clear();
        for (int i = 0; i < ids.Length && i < quantities.Length; i++)
        {
            if (quantities[i] > 0)
            {
                // A repeated id keeps its last quantity.
                _items[ids[i]] = quantities[i];
            }
        }

        _equipped.Clear();
        for (int i = 0; equippedSlots != null && equippedItems != null && i < equippedSlots.Length && i < equippedItems.Length; i++)
        {
            _equipped[(GearSlot)equippedSlots[i]] = equippedItems[i];
        }

        Changed?.Invoke();
    }

    public static void Clear()
    {
        _items.Clear();
        _equipped.Clear();
        Changed?.Invoke();
    }
}
