/*
 * Reads and writes per-character progression in SQLite through the shared SqliteDatabase helper.
 * It covers level, xp and active garland on the characters row, plus garland and talent arrays
 * stored as comma-separated text. It also covers life-skill xp, dungeon unlocks and clears,
 * attuned waystones, quest steps and farm plots. Rows are keyed by character id plus a second id,
 * and most writes are stamped with SqliteDatabase.Now(). Load can also write: a character with no
 * garland rows gets an all-zero slot 0 saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;

/// <summary>SQLite-backed <see cref="IProgressionStore"/>: characters'
/// level/xp plus rows in garlands, life_skills, dungeon_progress,
/// waystones, quests and farm_plots.</summary>
public class SqliteProgressionStore : IProgressionStore
{
    private readonly SqliteDatabase _db;

    public SqliteProgressionStore(SqliteDatabase db) { _db = db; }

    public ProgressionRecord Load(string characterId, int outfit)
    {
        // Builds the record from three queries in turn. If no characters row matches, Level, Xp
        // and ActiveGarland keep their defaults.
        ProgressionRecord rec = new ProgressionRecord { Garlands = new int[Trees.GarlandSlots][] };
        using (SqliteCommand cmd = _db.Command(
            "SELECT level, xp, active_garland FROM characters WHERE id = $c;",
            null, ("$c", characterId)))
        using (SqliteDataReader r = cmd.ExecuteReader())
            if (r.Read())
            {
                // A stored level below 1 is raised to 1, so 0 loads as 1.
                rec.Level = Math.Max(1, r.GetInt32(0));
                rec.Xp = r.GetInt32(1);
                // Out-of-range stored slots are pulled into 0..2, so 5 loads as 2 and -1 as 0.
                rec.ActiveGarland = Math.Clamp(r.GetInt32(2), 0, 2);
            }

        // Only a real garland slot sets this. The talent row at slot 100 does not count.
        bool any = false;
        using (SqliteCommand cmd = _db.Command(
            "SELECT slot, points FROM garlands WHERE character_id = $c;",
            null, ("$c", characterId)))
        using (SqliteDataReader r = cmd.ExecuteReader())
            while (r.Read())
            {
                int slot = r.GetInt32(0);
                // The talent row goes through ParseTalents, whose length follows the stored text.
                // Slots outside 0..GarlandSlots-1 other than 100 are skipped.
                if (slot == TalentSlot) rec.Talents = ParseTalents(r.GetString(1));
                else if (slot >= 0 && slot < Trees.GarlandSlots) { rec.Garlands[slot] = Parse(r.GetString(1)); any = true; }
            }
        // Every unsaved slot becomes an all-zero array of Trees.Count, so callers never see a null
        // garland.
        for (int i = 0; i < Trees.GarlandSlots; i++) if (rec.Garlands[i] == null) rec.Garlands[i] = new int[Trees.Count];
        // Persisting an empty slot 0 means later loads find a garland row and skip this write.
        if (!any) SaveGarland(characterId, 0, rec.Garlands[0]);

        // Each row sets that skill's xp. Skills with no row stay absent from SkillXp.
        using (SqliteCommand cmd = _db.Command(
            "SELECT skill, xp FROM life_skills WHERE character_id = $c;",
            null, ("$c", characterId)))
        using (SqliteDataReader r = cmd.ExecuteReader())
            while (r.Read()) rec.SkillXp[r.GetString(0)] = r.GetInt32(1);

        return rec;
    }

    /// <summary>
    /// This is a plain UPDATE, so nothing is written when the character row does not exist.
    /// </summary>
    public void SaveLevel(string characterId, int level, int xp)
    {
        _db.Execute(
            "UPDATE characters SET level = $l, xp = $x, updated_utc = $t WHERE id = $c;",
            ("$l", level), ("$x", xp), ("$t", SqliteDatabase.Now()), ("$c", characterId));
    }

    /// <summary>
    /// The points are stored as text, so [3,0,2] becomes "3,0,2". An existing row for the same
    /// character and slot is overwritten.
    /// </summary>
    public void SaveGarland(string characterId, int slot, int[] points)
    {
        _db.Execute(
            @"INSERT INTO garlands (character_id, slot, points, updated_utc) VALUES ($c, $s, $p, $t)
              ON CONFLICT (character_id, slot) DO UPDATE SET points = $p, updated_utc = $t;",
            ("$c", characterId), ("$s", slot), ("$p", string.Join(",", points)), ("$t", SqliteDatabase.Now()));
    }

    /// <summary>The cross-garland talent row lives in the garlands table as
    /// slot 100 — no new table needed.</summary>
    public void SaveTalents(string characterId, int[] ranks) { SaveGarland(characterId, TalentSlot, ranks); }
    private const int TalentSlot = 100;
    /// <summary>
    /// Unlike Parse, the result length follows the comma count, and unparsable entries become 0.
    /// Null or empty text gives the single-element array [0].
    /// </summary>
    private static int[] ParseTalents(string csv)
    {
        string[] parts = (csv ?? "").Split(',');
        int[] t = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++) int.TryParse(parts[i], out t[i]);
        return t;
    }

    public void SetActiveGarland(string characterId, int slot)
    {
        _db.Execute(
            "UPDATE characters SET active_garland = $s, updated_utc = $t WHERE id = $c;",
            ("$s", slot), ("$t", SqliteDatabase.Now()), ("$c", characterId));
    }

    /// <summary>
    /// A negative amount is clamped to 0, so stored xp never drops. The total is read back after
    /// the upsert: 40 stored plus 15 returns 55, while 40 plus -5 returns 40.
    /// </summary>
    public int AddSkillXp(string characterId, string skill, int amount)
    {
        _db.Execute(
            @"INSERT INTO life_skills (character_id, skill, xp, updated_utc) VALUES ($c, $k, $a, $t)
              ON CONFLICT (character_id, skill) DO UPDATE SET xp = xp + $a, updated_utc = $t;",
            ("$c", characterId), ("$k", skill), ("$a", Math.Max(0, amount)), ("$t", SqliteDatabase.Now()));
        return Convert.ToInt32(_db.Scalar(
            "SELECT xp FROM life_skills WHERE character_id = $c AND skill = $k;",
            ("$c", characterId), ("$k", skill)));
    }

    public DungeonRecord GetDungeon(string characterId, string dungeonId)
    {
        // Unlocked is true only when a row exists. A NULL best_seconds, meaning never cleared,
        // reads as 0.
        DungeonRecord rec = new DungeonRecord();
        using (SqliteCommand cmd = _db.Command(
            "SELECT clears, best_seconds FROM dungeon_progress WHERE character_id = $c AND dungeon_id = $d;",
            null, ("$c", characterId), ("$d", dungeonId)))
        using (SqliteDataReader r = cmd.ExecuteReader())
            if (r.Read())
            {
                rec.Unlocked = true;
                rec.Clears = r.GetInt32(0);
                rec.BestSeconds = r.IsDBNull(1) ? 0f : (float)r.GetDouble(1);
            }
        return rec;
    }

    public bool UnlockDungeon(string characterId, string dungeonId)
    {
        // Returns false when the dungeon is already unlocked, leaving its row untouched.
        if (_db.Scalar(
            "SELECT 1 FROM dungeon_progress WHERE character_id = $c AND dungeon_id = $d;",
            ("$c", characterId), ("$d", dungeonId)) != null) return false;
        string now = SqliteDatabase.Now();
        // New rows start with 0 clears and no best time.
        _db.Execute(
            "INSERT INTO dungeon_progress (character_id, dungeon_id, unlocked_utc, clears, updated_utc) VALUES ($c, $d, $t, 0, $t);",
            ("$c", characterId), ("$d", dungeonId), ("$t", now));
        return true;
    }

    public void RecordDungeonClear(string characterId, string dungeonId, float seconds)
    {
        // Creates the row first if needed, so the UPDATE below always has a row to match. Its
        // return value is ignored.
        UnlockDungeon(characterId, dungeonId);
        // Keeps the fastest time: with a best of 90, a 75-second run stores 75 and a 120-second
        // run leaves 90.
        _db.Execute(
            @"UPDATE dungeon_progress SET clears = clears + 1,
                  best_seconds = CASE WHEN best_seconds IS NULL OR $s < best_seconds THEN $s ELSE best_seconds END,
                  updated_utc = $t
              WHERE character_id = $c AND dungeon_id = $d;",
            ("$s", (double)seconds), ("$t", SqliteDatabase.Now()),
            ("$c", characterId), ("$d", dungeonId));
    }

    public System.Collections.Generic.IReadOnlyList<string> GetWaystones(string characterId)
    {
        List<string> ids = new List<string>();
        // The query sets no ORDER BY, so callers should not rely on the order of ids.
        using (SqliteCommand cmd = _db.Command(
            "SELECT waystone_id FROM waystones WHERE character_id = $c;",
            null, ("$c", characterId)))
        using (SqliteDataReader r = cmd.ExecuteReader())
            while (r.Read()) ids.Add(r.GetString(0));
        return ids;
    }

    public bool AttuneWaystone(string characterId, string waystoneId)
    {
        // Attuning twice returns false and keeps the original attuned_utc.
        if (_db.Scalar(
            "SELECT 1 FROM waystones WHERE character_id = $c AND waystone_id = $w;",
            ("$c", characterId), ("$w", waystoneId)) != null) return false;
        _db.Execute(
            "INSERT INTO waystones (character_id, waystone_id, attuned_utc) VALUES ($c, $w, $t);",
            ("$c", characterId), ("$w", waystoneId), ("$t", SqliteDatabase.Now()));
        return true;
    }

    public int GetQuestStep(string characterId, string questId)
    {
        object v = _db.Scalar(
            "SELECT step FROM quests WHERE character_id = $c AND quest_id = $q;",
            ("$c", characterId), ("$q", questId));
        // A quest with no row reports step 0.
        return v == null ? 0 : Convert.ToInt32(v);
    }

    public void SetQuestStep(string characterId, string questId, int step)
    {
        // Overwrites unconditionally, so the step can also move backwards.
        _db.Execute(
            @"INSERT INTO quests (character_id, quest_id, step, updated_utc) VALUES ($c, $q, $s, $t)
              ON CONFLICT (character_id, quest_id) DO UPDATE SET step = $s, updated_utc = $t;",
            ("$c", characterId), ("$q", questId), ("$s", step), ("$t", SqliteDatabase.Now()));
    }

    public System.Collections.Generic.IReadOnlyList<FarmPlotRecord> GetFarm(string characterId)
    {
        List<FarmPlotRecord> plots = new List<FarmPlotRecord>();
        // Times are stored as round-trip text by SaveFarmPlot and converted to UTC by ParseUtc.
        using (SqliteCommand cmd = _db.Command(
            "SELECT plot, crop, growth_seconds, updated_utc, watered_until_utc FROM farm_plots WHERE character_id = $c;",
            null, ("$c", characterId)))
        using (SqliteDataReader r = cmd.ExecuteReader())
            while (r.Read())
                plots.Add(new FarmPlotRecord
                {
                    Plot = r.GetInt32(0),
                    Crop = r.GetString(1),
                    GrowthSeconds = r.GetDouble(2),
                    UpdatedUtc = ParseUtc(r.GetString(3)),
                    WateredUntilUtc = ParseUtc(r.GetString(4))
                });
        return plots;
    }

    public void SaveFarmPlot(string characterId, FarmPlotRecord plot)
    {
        // A null or empty crop clears the plot by deleting its row rather than storing an empty
        // crop.
        if (string.IsNullOrEmpty(plot.Crop))
        {
            _db.Execute("DELETE FROM farm_plots WHERE character_id = $c AND plot = $p;",
                ("$c", characterId), ("$p", plot.Plot));
            return;
        }
        // UpdatedUtc comes from the plot itself rather than Now(). Both times are written in the
        // "o" round-trip format so ParseUtc can restore them.
        _db.Execute(
            @"INSERT INTO farm_plots (character_id, plot, crop, growth_seconds, updated_utc, watered_until_utc)
              VALUES ($c, $p, $crop, $g, $u, $w)
              ON CONFLICT (character_id, plot) DO UPDATE SET crop = $crop, growth_seconds = $g, updated_utc = $u, watered_until_utc = $w;",
            ("$c", characterId), ("$p", plot.Plot), ("$crop", plot.Crop),
            ("$g", plot.GrowthSeconds), ("$u", plot.UpdatedUtc.ToString("o")), ("$w", plot.WateredUntilUtc.ToString("o")));
    }

    private static DateTime ParseUtc(string text)
    {
        // RoundtripKind keeps a trailing Z or offset when parsing. ToUniversalTime then treats
        // text without either as local time.
        return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
    }

    private static int[] Parse(string csv)
    {
        // The length is fixed at Trees.Count, so extra stored values are dropped and missing ones
        // stay 0. With Trees.Count of 4, "1,2" gives [1,2,0,0].
        int[] pts = new int[Trees.Count];
        string[] parts = (csv ?? "").Split(',');
        for (int i = 0; i < Trees.Count && i < parts.Length; i++) int.TryParse(parts[i], out pts[i]);
        return pts;
    }
}
