using System;
using System.Collections.Generic;

/// <summary>What this player's home chest holds, by server decree. Mirrors ClientInventory:
/// empty and unknown until the server says otherwise, wiped when you log out.</summary>
public static class ClientStorage
{
    private static readonly Dictionary<string, int> _items = new();

    public static IReadOnlyDictionary<string, int> Items => _items;
    public static bool Known { get; private set; }
    public static event Action Changed;

    public static int Count(string itemId)
    {
        return itemId != null && _items.TryGetValue(itemId, out int quantity) ? quantity : 0;
    }

    /// <summary>
    /// Storage may arrive over several batches: only the one marked First wipes what came before,
    /// and later ones add to or overwrite it.
    /// </summary>
    public static void Apply(StorageBroadcast batch)
    {
        if (batch.First)
        {
            _items.Clear();
        }

        for (int i = 0; batch.ItemIds != null && batch.Quantities != null
                        && i < batch.ItemIds.Length && i < batch.Quantities.Length; i++)
        {
            // Zero or negative quantities are skipped, but that does not remove an entry an
            // earlier batch set.
            if (batch.Quantities[i] > 0)
            {
                _items[batch.ItemIds[i]] = batch.Quantities[i];
            }
        }

        // Known turns true even for an empty batch, telling "the chest is empty" apart from "not
        // heard yet".
        Known = true;
        Changed?.Invoke();
    }

    public static void Clear()
    {
        _items.Clear();
        Known = false;
        Changed?.Invoke();
    }
}
