using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The 7 hotbar slots, persisted per character. Deliberately placed — learning fills the first
/// empty slot, but a placed slot is never overwritten.
/// </summary>
public static class HotbarLayout
{
    public const int Slots = 7;
    private static readonly string[] _ids = new string[Slots];
    private static readonly HashSet<string> _seen = new HashSet<string>();
    private static string _character;

    public static event Action Changed;

    public static string At(int slot)
    {
        return slot >= 0 && slot < Slots ? _ids[slot] : null;
    }

    /// <summary>Binds to a character: loads its layout and seen-set, drops placed ids no longer known, places newly learned ones.</summary>
    public static void Sync(string character, List<string> known)
    {
        if (character != _character)
        {
            // Loading happens only when the character changes; later calls with the same character
            // only reconcile the known list.
            _character = character;
            _seen.Clear();
            string[] placed = Get("hotbar." + character).Split(',');
            // Empty entries and missing trailing entries become empty slots.
            for (int i = 0; i < Slots; i++) _ids[i] = i < placed.Length && placed[i].Length > 0 ? placed[i] : null;
            foreach (string id in Get("hotbar.seen." + character).Split(',')) if (id.Length > 0) _seen.Add(id);
        }
        bool dirty = false;
        // Clears placed ids the character no longer knows.
        for (int i = 0; i < Slots; i++) if (_ids[i] != null && !known.Contains(_ids[i])) { _ids[i] = null; dirty = true; }
        foreach (string id in known)
        {
            // Each id is placed only the first time it is seen, so an ability the player cleared
            // off the bar is not put back.
            if (!_seen.Add(id)) continue;
            dirty = true;
            if (Array.IndexOf(_ids, id) >= 0) continue;
            int free = Array.IndexOf(_ids, null);
            // With no free slot the id is still marked seen and stays off the bar.
            if (free >= 0) _ids[free] = id;
        }
        if (dirty) Save();
    }

    /// <summary>Moves an id to a slot. Dragging from another slot swaps with the destination so nothing ever vanishes.</summary>
    public static void Place(int slot, string abilityId, int fromSlot = -1)
    {
        if (slot < 0 || slot >= Slots) return;
        // The source slot takes whatever was in the destination, making it a swap; dropping on its
        // own slot leaves it unchanged.
        if (fromSlot >= 0 && fromSlot < Slots) _ids[fromSlot] = _ids[slot];
        else { int old = Array.IndexOf(_ids, abilityId); if (old >= 0) _ids[old] = null; }
        _ids[slot] = abilityId;
        Save();
    }

    public static void Clear(int slot)
    {
        if (slot < 0 || slot >= Slots || _ids[slot] == null) return;
        _ids[slot] = null;
        Save();
    }

    private static void Save()
    {
        // With no bound character nothing is stored, but listeners are still told.
        if (_character != null)
        {
            Set("hotbar." + _character, string.Join(",", Array.ConvertAll(_ids, id => id ?? "")));
            Set("hotbar.seen." + _character, string.Join(",", _seen));
        }
        Changed?.Invoke();
    }

    private static string Get(string key)
    {
        // Storage failures read as an empty layout rather than throwing.
        try { return PlayerPrefs.GetString(key, ""); } catch { return ""; }
    }

    private static void Set(string key, string value)
    {
        try { PlayerPrefs.SetString(key, value); } catch { }
    }
}
