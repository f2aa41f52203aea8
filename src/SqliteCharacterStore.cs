using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The character roster in SQLite's characters table, with the rules <see cref="JsonCharacterStore"/>
/// applies. A character row points at its account by id; callers name the account, so every
/// lookup joins accounts on the username (COLLATE NOCASE, like the JSON store's name match).
/// </summary>
public class SqliteCharacterStore : ICharacterStore
{
    private const string Select =
        @"SELECT c.id, a.username, c.name, c.class_index, c.color_index, c.has_position, c.pos_x, c.pos_y, c.pos_z,
                 c.appearance, c.created_utc, c.chicken_name
          FROM characters c JOIN accounts a ON a.id = c.account_id ";

    private readonly SqliteDatabase _db;

    public SqliteCharacterStore(SqliteDatabase db) => _db = db;

    /// <summary>Every character of every account, oldest first.</summary>
    public IReadOnlyList<CharacterRecord> All => Read("");

    /// <summary>The account's characters, oldest first.</summary>
    public List<CharacterRecord> ListForAccount(string accountName)
        => Read("WHERE a.username = $u", ("$u", accountName));

    /// <summary>
    /// Null unless the character exists and belongs to that account.
    /// </summary>
    public CharacterRecord Get(string accountName, string characterId)
    {
        var found = Read("WHERE c.id = $c AND a.username = $u", ("$c", characterId), ("$u", accountName));
        return found.Count > 0 ? found[0] : null;
    }

    /// <summary>
    /// Checks in JsonCharacterStore's order (the three-per-account cap, the name rules, a name
    /// free across every account), then inserts the row.
    /// </summary>
    public bool TryCreate(string accountName, string characterName, int classIndex, int colorIndex, string appearance, out CharacterRecord record, out string error)
    {
        record = null;
        characterName = characterName?.Trim();

        if (ListForAccount(accountName).Count >= 3)
        {
            error = "You already have 3 characters. Delete one to make another.";
            return false;
        }
        if (!AccountRules.IsValidNewCharacter(characterName, classIndex, colorIndex, out error)) return false;
        if (Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM characters WHERE name = $n;", ("$n", characterName))) > 0)
        {
            error = "That character name is already taken.";
            return false;
        }
        // The row needs the account's id (a foreign key); the JSON store has no such link, so an
        // account missing from the table is the one refusal it doesn't share.
        if (!(_db.Scalar("SELECT id FROM accounts WHERE username = $u;", ("$u", accountName)) is string accountId))
        {
            error = "That account doesn't exist.";
            return false;
        }

        record = new CharacterRecord
        {
            Id = JsonCharacterStore.NewId(),
            AccountName = accountName,
            CharacterName = characterName,
            ClassIndex = classIndex,
            ColorIndex = colorIndex,
            CreatedUtc = SqliteDatabase.Now(),
            Appearance = appearance ?? string.Empty,
        };
        _db.Execute(
            @"INSERT INTO characters (id, account_id, name, class_index, color_index, appearance, created_utc, updated_utc)
              VALUES ($id, $a, $n, $cl, $co, $ap, $t, $t);",
            ("$id", record.Id), ("$a", accountId), ("$n", characterName), ("$cl", classIndex), ("$co", colorIndex),
            ("$ap", record.Appearance), ("$t", record.CreatedUtc));
        return true;
    }

    /// <summary>Null is stored as empty; an unknown id changes nothing.</summary>
    public void SetChickenName(string characterId, string chickenName)
        => _db.Execute("UPDATE characters SET chicken_name = $n, updated_utc = $t WHERE id = $c;",
            ("$n", chickenName ?? string.Empty), ("$t", SqliteDatabase.Now()), ("$c", characterId));

    /// <summary>
    /// Both id and account must match. The schema's ON DELETE CASCADE removes the character's
    /// bag, gear, progress and farm with it.
    /// </summary>
    public bool Delete(string accountName, string characterId)
        => _db.Execute("DELETE FROM characters WHERE id = $c AND account_id = (SELECT id FROM accounts WHERE username = $u);",
            ("$c", characterId), ("$u", accountName)) > 0;

    /// <summary>An unknown id writes nothing.</summary>
    public void SavePosition(string characterId, Vector3 position) => SetPosition(characterId, position);

    /// <summary>
    /// Unlike the JSON store, this commits at once: a single-row UPDATE is cheap in SQLite, so
    /// there is no in-memory batch, and a later <see cref="Flush"/> has nothing left to write.
    /// False for an unknown id.
    /// </summary>
    public bool SetPosition(string characterId, Vector3 position)
        => _db.Execute(
            "UPDATE characters SET has_position = 1, pos_x = $x, pos_y = $y, pos_z = $z, updated_utc = $t WHERE id = $c;",
            ("$x", (double)position.x), ("$y", (double)position.y), ("$z", (double)position.z),
            ("$t", SqliteDatabase.Now()), ("$c", characterId)) > 0;

    /// <summary>Nothing to do: every change is already committed.</summary>
    public void Flush() { }

    private List<CharacterRecord> Read(string where, params (string name, object value)[] parameters)
    {
        var list = new List<CharacterRecord>();
        using var cmd = _db.Command(Select + where + " ORDER BY c.rowid;", null, parameters);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new CharacterRecord
            {
                Id = reader.GetString(0),
                AccountName = reader.GetString(1),
                CharacterName = reader.GetString(2),
                ClassIndex = reader.GetInt32(3),
                ColorIndex = reader.GetInt32(4),
                HasPosition = reader.GetInt32(5) != 0,
                Position = new Vector3(reader.GetFloat(6), reader.GetFloat(7), reader.GetFloat(8)),
                Appearance = reader.GetString(9),
                CreatedUtc = reader.GetString(10),
                ChickenName = reader.GetString(11),
            });
        return list;
    }
}
