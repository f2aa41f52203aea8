using System.Collections.Generic;
using Microsoft.Data.Sqlite;

/// <summary>
/// The server's inventory, in SQLite, keyed by item id.
///
/// Writes are "increment and clamp" statements executed against the connection,
/// so concurrent changes read-modify-write at the SQL level instead of
/// overwriting each other, and no bag row can ever drop below zero.
/// </summary>
public class SqliteInventoryStore : IInventoryStore
{
    private readonly SqliteDatabase _db;

    public SqliteInventoryStore(SqliteDatabase db) => _db = db;

    /// <summary>
    /// Rows at zero quantity stay in the table after subtraction, so they are filtered out and
    /// callers see only held items.
    /// </summary>
    public Dictionary<string, int> Load(string characterId)
    {
        var bag = new Dictionary<string, int>();
        using var cmd = _db.Command(
            "SELECT item_id, quantity FROM inventory WHERE character_id = $c AND quantity > 0 ORDER BY item_id;",
            null, ("$c", characterId));
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            bag[reader.GetString(0)] = reader.GetInt32(1);
        return bag;
    }

    /// <summary>
    /// Adds amount (negative to subtract, clamped so the bag never goes below
    /// zero). Returns the new quantity.
    /// </summary>
    public int Add(string characterId, string itemId, int amount)
    {
        // MAX(quantity + $a, 0): one atomic statement, so of two concurrent +3
        // grants on an empty bag both land instead of one overwriting the other.
        _db.Execute(@"INSERT INTO inventory (character_id, item_id, quantity, updated_utc) VALUES ($c, $i, MAX($a, 0), $t)
              ON CONFLICT (character_id, item_id)
              DO UPDATE SET quantity = MAX(quantity + $a, 0), updated_utc = $t;",
            ("$c", characterId), ("$i", itemId), ("$a", amount), ("$t", SqliteDatabase.Now()));
        // This read runs in its own statement after the upsert, so a change committed in between
        // would show up in the returned value.
        return System.Convert.ToInt32(_db.Scalar(
            "SELECT quantity FROM inventory WHERE character_id = $c AND item_id = $i;",
            ("$c", characterId), ("$i", itemId)));
    }

    public Dictionary<GearSlot, string> LoadEquipment(string characterId)
    {
        var worn = new Dictionary<GearSlot, string>();
        using var cmd = _db.Command(
            "SELECT slot, item_id FROM equipment WHERE character_id = $c;",
            null, ("$c", characterId));
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) worn[(GearSlot)reader.GetInt32(0)] = reader.GetString(1);
        return worn;
    }

    /// <summary>
    /// Moves one copy from the bag into the slot and returns any item already in the slot to the
    /// bag, all in one transaction. Returns false, with nothing changed, when the bag holds no
    /// copy.
    /// </summary>
    public bool TryEquip(string characterId, GearSlot slot, string itemId)
    {
        using var tx = _db.Connection.BeginTransaction();
        // The gate: decrement only wins if a bag copy exists, atomically. Two
        // racing clients cannot both take the last one.
        int taken = _db.Execute(
            @"UPDATE inventory SET quantity = quantity - 1, updated_utc = $t WHERE character_id = $c AND item_id = $i AND quantity >= 1;",
            tx, ("$c", characterId), ("$i", itemId), ("$t", SqliteDatabase.Now()));
        if (taken == 0) { tx.Rollback(); return false; }
        // Whatever was in the slot goes back to the bag in the same transaction.
        string worn = null;
        // The read comes after the bag decrement, so equipping an item of the same id as the worn
        // one takes one copy and gives one back, leaving the count as it was.
        using (var cmd = _db.Command(
            "SELECT item_id FROM equipment WHERE character_id = $c AND slot = $s;",
            tx, ("$c", characterId), ("$s", (int)slot)))
            worn = cmd.ExecuteScalar() as string;
        if (worn != null) ReturnToBag(characterId, worn, tx);
        _db.Execute(
            @"INSERT INTO equipment (character_id, slot, item_id, updated_utc) VALUES ($c, $s, $i, $t)
                  ON CONFLICT (character_id, slot) DO UPDATE SET item_id = $i, updated_utc = $t;",
            tx, ("$c", characterId), ("$s", (int)slot), ("$i", itemId), ("$t", SqliteDatabase.Now()));
        tx.Commit();
        return true;
    }

    /// <summary>
    /// Returns false when the slot is empty; otherwise the slot row is removed and the item goes
    /// back to the bag in the same transaction.
    /// </summary>
    public bool TryUnequip(string characterId, GearSlot slot)
    {
        using var tx = _db.Connection.BeginTransaction();
        string worn;
        using (var cmd = _db.Command(
            "SELECT item_id FROM equipment WHERE character_id = $c AND slot = $s;",
            tx, ("$c", characterId), ("$s", (int)slot)))
            worn = cmd.ExecuteScalar() as string;
        if (worn == null) { tx.Rollback(); return false; }
        _db.Execute("DELETE FROM equipment WHERE character_id = $c AND slot = $s;",
            tx, ("$c", characterId), ("$s", (int)slot));
        ReturnToBag(characterId, worn, tx);
        tx.Commit();
        return true;
    }

    /// <summary>The shared "one back into the bag" grant every equip/unequip path uses.</summary>
    private void ReturnToBag(string characterId, string itemId, SqliteTransaction tx) =>
        _db.Execute(
            @"INSERT INTO inventory (character_id, item_id, quantity, updated_utc) VALUES ($c, $i, 1, $t)
              ON CONFLICT (character_id, item_id) DO UPDATE SET quantity = quantity + 1, updated_utc = $t;",
            tx, ("$c", characterId), ("$i", itemId), ("$t", SqliteDatabase.Now()));

    // ---------------- House storage (the chest in the personal home) ----------------

    public Dictionary<string, int> LoadStorage(string characterId)
    {
        var stash = new Dictionary<string, int>();
        using var cmd = _db.Command(
            "SELECT item_id, quantity FROM home_storage WHERE character_id = $c AND quantity > 0 ORDER BY item_id;",
            null, ("$c", characterId));
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            stash[reader.GetString(0)] = reader.GetInt32(1);
        return stash;
    }

    /// <summary>
    /// Moves amount of one item between bag and chest. Returns false when amount is zero or
    /// negative or the source holds less; a partial move never happens.
    /// </summary>
    public bool TryMoveStorage(string characterId, string itemId, int amount, bool toChest)
    {
        // Without this a negative amount would pass the quantity >= $a gate and add items to the
        // source.
        if (amount <= 0) return false;
        // Table names cannot be bound as parameters; they come from these two fixed literals only,
        // and every value is still passed as a $-parameter.
        string from = toChest ? "inventory" : "home_storage";
        string to = toChest ? "home_storage" : "inventory";
        using var tx = _db.Connection.BeginTransaction();
        // Same gate as equip: the decrement only wins if the source holds
        // the amount - racing moves can't overdraw it.
        int took = _db.Execute(
            $"UPDATE {from} SET quantity = quantity - $a, updated_utc = $t WHERE character_id = $c AND item_id = $i AND quantity >= $a;",
            tx, ("$c", characterId), ("$i", itemId), ("$a", amount), ("$t", SqliteDatabase.Now()));
        if (took == 0) { tx.Rollback(); return false; }
        // The target row is created if missing, so the first deposit of an item needs no prior
        // row.
        _db.Execute(
            $@"INSERT INTO {to} (character_id, item_id, quantity, updated_utc) VALUES ($c, $i, $a, $t)
                   ON CONFLICT (character_id, item_id) DO UPDATE SET quantity = quantity + $a, updated_utc = $t;",
            tx, ("$c", characterId), ("$i", itemId), ("$a", amount), ("$t", SqliteDatabase.Now()));
        tx.Commit();
        return true;
    }

    /// <summary>
    /// The crafting exchange: take X, give Y - all in ONE transaction, so
    /// concurrent crafts and item moves can't interleave inside it. The take
    /// rows are subtracted first; any short row aborts the whole exchange.
    /// </summary>
    public bool TryExchange(string characterId,
        IReadOnlyList<ItemAmount> take, IReadOnlyList<ItemAmount> give)
    {
        using var tx = _db.Connection.BeginTransaction();
        // Subtract each take row; any short row aborts the whole exchange.
        foreach (var ingredient in take)
        {
            // The row count is the check: 0 means the item is missing or short, and the rollback
            // undoes any earlier take rows in this exchange.
            int ok = _db.Execute(
                @"UPDATE inventory SET quantity = quantity - $a, updated_utc = $t WHERE character_id = $c AND item_id = $i AND quantity >= $a;",
                tx, ("$c", characterId), ("$i", ingredient.ItemId), ("$a", ingredient.Quantity), ("$t", SqliteDatabase.Now()));
            if (ok == 0) { tx.Rollback(); return false; }
        }
        // Grants run only after every take succeeded, so a failed craft never hands out results.
        foreach (var grant in give)
        {
            _db.Execute(
                @"INSERT INTO inventory (character_id, item_id, quantity, updated_utc) VALUES ($c, $i, $a, $t)
                      ON CONFLICT (character_id, item_id) DO UPDATE SET quantity = quantity + $a, updated_utc = $t;",
                tx, ("$c", characterId), ("$i", grant.ItemId), ("$a", grant.Quantity), ("$t", SqliteDatabase.Now()));
        }
        tx.Commit();
        return true;
    }
}
