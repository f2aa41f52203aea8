/*
 * Keeps every character record in one in-memory list, loaded from a JSON file at construction and
 * rewritten whole through Flush after each change that persists. Records are found by Id.
 * Account-scoped reads and deletes also require the owning account name to match
 * case-insensitively, so one account cannot reach another's characters by Id. Creation enforces a
 * per-account cap, the checks in AccountRules and a name that is unique across all accounts.
 * Position updates can either flush at once or collect in memory until a later Flush.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Server-owned character roster. One file, keyed by an auto-assigned Id so a
// character can be renamed or deleted without orphaning its saves.
public interface ICharacterStore
{
    IReadOnlyList<CharacterRecord> All { get; }

    List<CharacterRecord> ListForAccount(string accountName);

    CharacterRecord Get(string accountName, string characterId);

    bool TryCreate(string accountName, string characterName, int classIndex, int colorIndex, string appearance, out CharacterRecord record, out string error);

    void SetChickenName(string characterId, string chickenName);

    bool Delete(string accountName, string characterId);

    void SavePosition(string characterId, Vector3 position);

    /// <summary>Like SavePosition, but only into the in-memory record; a later
    /// Flush is what writes it to disk.</summary>
    bool SetPosition(string characterId, Vector3 position);

    void Flush();
}

public class JsonCharacterStore : ICharacterStore
{
    private readonly string _path;
    private CharacterFile _data;

    public JsonCharacterStore(string path)
    {
        _path = path;
        // A missing file starts an empty roster, and a file that parses to null is treated the
        // same way.
        if (System.IO.File.Exists(_path))
        {
            _data = JsonUtility.FromJson<CharacterFile>(System.IO.File.ReadAllText(_path)) ?? new CharacterFile();
            Debug.Log($"[CharacterStore] Loaded {_data.Characters.Count} character(s) from {_path}");
        }
        else { _data = new CharacterFile(); Debug.Log("[CharacterStore] No character file yet; will create " + _path); }

        // Records without an Id get one here. The file is rewritten only when at least one Id was
        // assigned, so a normal start does not write.
        var given = 0;
        foreach (var c in _data.Characters)
        {
            if (string.IsNullOrEmpty(c.Id)) { c.Id = NewId(); given++; }
        }
        if (given > 0) { Flush(); Debug.Log($"[CharacterStore] Gave {given} older character(s) an Id."); }
    }

    /// <summary>
    /// Exposes the live list itself, so it reflects later creates and deletes.
    /// </summary>
    public IReadOnlyList<CharacterRecord> All => _data.Characters;

    public List<CharacterRecord> ListForAccount(string accountName)
        => _data.Characters.FindAll(c => SameName(c.AccountName, accountName));

    /// <summary>
    /// Returns null unless both the Id and the owning account match.
    /// </summary>
    public CharacterRecord Get(string accountName, string characterId)
        => _data.Characters.Find(c => c.Id == characterId && SameName(c.AccountName, accountName));

    public bool TryCreate(string accountName, string characterName, int classIndex, int colorIndex, string appearance, out CharacterRecord record, out string error)
    {
        record = null;
        characterName = characterName?.Trim();

        // The cap is checked before name validation, so an account at the limit gets this error
        // even for an invalid name.
        if (ListForAccount(accountName).Count >= CharacterOptions.MaxCharactersPerAccount)
        {
            error = "You already have 3 characters. Delete one to make another.";
            return false;
        }
        if (!AccountRules.IsValidNewCharacter(characterName, classIndex, colorIndex, out error)) return false;
        // Uniqueness spans every account and ignores case after trimming, so " Ann " is refused
        // when "ann" exists.
        if (_data.Characters.Exists(c => SameName(c.CharacterName, characterName)))
        {
            error = "That character name is already taken.";
            return false;
        }

        // CreatedUtc uses the round-trip "o" format, and a null appearance is stored as empty.
        record = new CharacterRecord
        {
            Id = NewId(),
            AccountName = accountName,
            CharacterName = characterName,
            ClassIndex = classIndex,
            ColorIndex = colorIndex,
            CreatedUtc = DateTime.UtcNow.ToString("o"),
            Appearance = appearance ?? string.Empty,
        };
        _data.Characters.Add(record);
        Flush();
        return true;
    }

    public void SetChickenName(string characterId, string chickenName)
    {
        // Matches on Id alone, with no account check. An unknown Id is ignored without writing.
        var found = _data.Characters.Find(r => r.Id == characterId);
        if (found == null) return;
        found.ChickenName = chickenName ?? string.Empty;
        Flush();
    }

    public bool Delete(string accountName, string characterId)
    {
        // Both Id and account must match, and the file is written only when something was removed.
        var removed = _data.Characters.RemoveAll(c => c.Id == characterId && SameName(c.AccountName, accountName));
        if (removed > 0) Flush();
        return removed > 0;
    }

    public void SavePosition(string characterId, Vector3 position)
    {
        // Flushes only when SetPosition found the record.
        if (SetPosition(characterId, position)) Flush();
    }

    public bool SetPosition(string characterId, Vector3 position)
    {
        var found = _data.Characters.Find(c => c.Id == characterId);
        if (found == null) return false;
        // HasPosition is set along with Position, so a saved position can be told apart from the
        // default Vector3.
        found.HasPosition = true;
        found.Position = position;
        return true;
    }

    /// <summary>Write to disk without any other change -- lets the host close a
    /// batch of SetPosition calls with one flush.</summary>
    public void Flush()
        => ServerFiles.WriteAtomic(_path, JsonUtility.ToJson(_data, true));

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>Names compare case-insensitively, ordinal.</summary>
    private static bool SameName(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// JsonUtility cannot serialise a bare list at the top level, so the roster is wrapped in this
    /// class.
    /// </summary>
    [Serializable]
    private class CharacterFile
    {
        public List<CharacterRecord> Characters = new List<CharacterRecord>();
    }
}
