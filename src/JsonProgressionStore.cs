/*
 * Holds each character's progression (level, garlands, talents, skill xp, dungeons, waystones,
 * quests and farm plots) in one JSON file that is read at construction and kept in memory. Every
 * method reaches a character through Find, which adds an empty entry for an unknown id, so even
 * read calls can grow the in-memory list without writing it. Each method that changes data updates
 * the entry and then rewrites the whole file through Write. Map-like data is kept as index-aligned
 * parallel arrays, and nested lists as comma- or pipe-separated strings that Load, Parse and
 * GetFarm turn back into values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>IProgressionStore in a JSON file. The whole file is read once and
/// rewritten on every save: it is a dozen characters and the saves are a few per
/// session.</summary>
public class JsonProgressionStore : IProgressionStore
{
    private readonly string _path;
    private readonly ProgressionFile _data;

    public JsonProgressionStore(string path)
    {
        _path = path;
        _data = System.IO.File.Exists(_path)
            ? JsonUtility.FromJson<ProgressionFile>(System.IO.File.ReadAllText(_path)) ?? new ProgressionFile()
            : new ProgressionFile();
    }

    /// <summary>
    /// Find creates an entry for an unknown character, so Load never returns null. The record is
    /// built fresh from the entry rather than pointing into it.
    /// </summary>
    public ProgressionRecord Load(string characterId, int outfit)
    {
        var entry = Find(characterId, out var created);
        var record = new ProgressionRecord
        {
            Level = Math.Max(1, entry.Level),
            Xp = entry.Xp,
            ActiveGarland = Mathf.Clamp(entry.ActiveGarland, 0, 2),
            Garlands = new int[Trees.GarlandSlots][],
        };
        // Each garland slot up to Trees.GarlandSlots is parsed from its CSV string. Slots the file
        // lacks come back as all-zero arrays of Trees.Count points.
        for (var g = 0; g < Trees.GarlandSlots; g++)
            record.Garlands[g] = g < entry.Garlands.Length ? Parse(entry.Garlands[g]) : new int[Trees.Count];

        // A character seen for the first time gets its first garland written
        // straight back, so the file holds every garland from then on.
        if (created) SaveGarland(characterId, 0, record.Garlands[0]);

        // Empty or absent Talents leaves record.Talents as ProgressionRecord sets it. An
        // unparsable rank becomes 0, so "3,x,1" gives [3,0,1].
        if (!string.IsNullOrEmpty(entry.Talents))
        {
            var parts = entry.Talents.Split(',');
            record.Talents = new int[parts.Length];
            for (var i = 0; i < parts.Length; i++) int.TryParse(parts[i], out record.Talents[i]);
        }
        // Arrays, not a dictionary: JsonUtility cannot serialise one, and the
        // skill set is small enough that a linear scan is not the cost anything has.
        for (var i = 0; i < entry.Skills.Length && i < entry.SkillXp.Length; i++)
            record.SkillXp[entry.Skills[i]] = entry.SkillXp[i];
        return record;
    }

    /// <summary>
    /// Stores level and xp as given, with no range check. Load applies the floor of 1 on the way
    /// out.
    /// </summary>
    public void SaveLevel(string characterId, int level, int xp)
    {
        var entry = Find(characterId, out _);
        entry.Level = level;
        entry.Xp = xp;
        Write();
    }

    public void SaveTalents(string characterId, int[] ranks)
    {
        // Ranks are stored as a comma-joined string, the same form Load splits.
        Find(characterId, out _).Talents = string.Join(",", ranks);
        Write();
    }

    public void SaveGarland(string characterId, int slot, int[] points)
    {
        var entry = Find(characterId, out _);
        // A file saved with fewer garlands than a character now has is grown,
        // filling the missing ones as empty, instead of faulting on the
        // assignment below.
        if (entry.Garlands.Length < Trees.GarlandSlots)
        {
            // With Trees.GarlandSlots at 3 and one stored garland, index 0 is kept and indexes 1
            // and 2 each get Trees.Count zeros joined by commas.
            var grown = new string[Trees.GarlandSlots];
            for (var g = 0; g < grown.Length; g++)
                grown[g] = g < entry.Garlands.Length
                    ? entry.Garlands[g]
                    : string.Join(",", new int[Trees.Count]);
            entry.Garlands = grown;
        }
        // After the growth above, any slot from 0 to Trees.GarlandSlots - 1 is a valid index here.
        entry.Garlands[slot] = string.Join(",", points);
        Write();
    }

    public void SetActiveGarland(string characterId, int slot)
    {
        // The slot is stored unchecked, and Load clamps it when reading.
        Find(characterId, out _).ActiveGarland = slot;
        Write();
    }

    public int AddSkillXp(string characterId, string skill, int amount)
    {
        var entry = Find(characterId, out _);
        // Skills and SkillXp are parallel arrays: a skill's total sits at the same index as its
        // name.
        var i = Array.IndexOf(entry.Skills, skill);
        // An unseen skill grows both arrays by one and takes the new last index, starting from 0.
        if (i < 0)
        {
            Array.Resize(ref entry.Skills, entry.Skills.Length + 1);
            Array.Resize(ref entry.SkillXp, entry.SkillXp.Length + 1);
            i = entry.Skills.Length - 1;
            entry.Skills[i] = skill;
        }
        // Negative amounts add nothing, so totals never fall: 40 plus 10 gives 50, while 40 plus
        // -5 stays 40. The file is rewritten in either case.
        entry.SkillXp[i] += Math.Max(0, amount);
        Write();
        return entry.SkillXp[i];
    }

    public DungeonRecord GetDungeon(string characterId, string dungeonId)
    {
        var entry = Find(characterId, out _);
        var i = Array.IndexOf(entry.Dungeons, dungeonId);
        // Presence in Dungeons is what unlocked means. The clear count and best time come from the
        // same index in the two parallel arrays.
        if (i >= 0) return new DungeonRecord { Unlocked = true, Clears = entry.DungeonClears[i], BestSeconds = entry.DungeonBest[i] };

        // An unknown dungeon gives a default DungeonRecord, and any entry Find just created is not
        // written here.
        return new DungeonRecord();
    }

    public bool UnlockDungeon(string characterId, string dungeonId)
    {
        var entry = Find(characterId, out _);

        // A repeat unlock returns false without writing.
        if (Array.IndexOf(entry.Dungeons, dungeonId) >= 0) return false;
        // All three arrays grow together so their indexes stay aligned, and the new slot starts
        // with 0 clears and a best of 0.
        Array.Resize(ref entry.Dungeons, entry.Dungeons.Length + 1);
        Array.Resize(ref entry.DungeonClears, entry.DungeonClears.Length + 1);
        Array.Resize(ref entry.DungeonBest, entry.DungeonBest.Length + 1);
        entry.Dungeons[entry.Dungeons.Length - 1] = dungeonId;
        Write();
        return true;
    }

    public void RecordDungeonClear(string characterId, string dungeonId, float seconds)
    {
        // Makes sure the dungeon has an index before it is used. The result is not needed, because
        // the dungeon is present afterwards either way.
        UnlockDungeon(characterId, dungeonId);

        var entry = Find(characterId, out _);
        var i = Array.IndexOf(entry.Dungeons, dungeonId);

        entry.DungeonClears[i]++;
        // A best of 0 or less means no time is recorded yet, so the first clear always sets it.
        // With a best of 0, a clear of 95.5 gives 95.5, and a later 100 leaves 95.5.
        if (entry.DungeonBest[i] <= 0 || seconds < entry.DungeonBest[i]) entry.DungeonBest[i] = seconds;

        Write();
    }

    /// <summary>
    /// Returns the stored array itself. AttuneWaystone replaces that array through Array.Resize, so
    /// a list fetched earlier does not show later attunements.
    /// </summary>
    public IReadOnlyList<string> GetWaystones(string characterId)
        => Find(characterId, out _).Waystones;

    public bool AttuneWaystone(string characterId, string waystoneId)
    {
        var entry = Find(characterId, out _);
        // Attuning twice returns false and writes nothing.
        if (Array.IndexOf(entry.Waystones, waystoneId) >= 0) return false;
        Array.Resize(ref entry.Waystones, entry.Waystones.Length + 1);
        entry.Waystones[entry.Waystones.Length - 1] = waystoneId;
        Write();
        return true;
    }

    public int GetQuestStep(string characterId, string questId)
    {
        var entry = Find(characterId, out _);
        var i = Array.IndexOf(entry.Quests, questId);
        // An unknown quest reports step 0.
        if (i >= 0) return entry.QuestSteps[i];

        return 0;
    }

    public void SetQuestStep(string characterId, string questId, int step)
    {
        var entry = Find(characterId, out _);
        var i = Array.IndexOf(entry.Quests, questId);

        // A new quest is appended to Quests and QuestSteps together, keeping the two aligned by
        // index. A known quest's step is simply overwritten.
        if (i < 0)
        {
            Array.Resize(ref entry.Quests, entry.Quests.Length + 1);
            Array.Resize(ref entry.QuestSteps, entry.QuestSteps.Length + 1);
            i = entry.Quests.Length - 1;
            entry.Quests[i] = questId;
        }

        entry.QuestSteps[i] = step;
        Write();
    }

    public IReadOnlyList<FarmPlotRecord> GetFarm(string characterId)
    {
        var result = new List<FarmPlotRecord>();
        var entry = Find(characterId, out _);
        // Each plot is one pipe-separated line holding plot number, crop, growth seconds, last
        // update and watered-until, in the form SaveFarmPlot writes. A null array from the file
        // counts as empty.
        foreach (var line in entry.FarmPlots ?? Array.Empty<string>())
        {
            var parts = line.Split('|');
            // Lines without exactly five fields, or with a non-integer plot, are skipped. The
            // remaining fields are parsed strictly, and a malformed one throws.
            if (parts.Length != 5 || !int.TryParse(parts[0], out var plot)) continue;
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            // RoundtripKind keeps the offset or UTC marker that the "o" format writes, and
            // ToUniversalTime then puts every time in UTC.
            const System.Globalization.DateTimeStyles rt = System.Globalization.DateTimeStyles.RoundtripKind;
            result.Add(new FarmPlotRecord
            {
                Plot = plot,
                Crop = parts[1],
                GrowthSeconds = double.Parse(parts[2], invariant),
                UpdatedUtc = DateTime.Parse(parts[3], invariant, rt).ToUniversalTime(),
                WateredUntilUtc = DateTime.Parse(parts[4], invariant, rt).ToUniversalTime(),
            });
        }
        return result;
    }

    public void SaveFarmPlot(string characterId, FarmPlotRecord plot)
    {
        var entry = Find(characterId, out _);
        var lines = new List<string>(entry.FarmPlots ?? Array.Empty<string>());
        // The trailing pipe in the prefix keeps plot 1 from matching the line for plot 12.
        lines.RemoveAll(l => l.StartsWith(plot.Plot + "|"));
        // An empty or null Crop clears the plot: its line is removed and nothing replaces it.
        if (!string.IsNullOrEmpty(plot.Crop))
        {
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            // Invariant culture and the "o" format produce text that GetFarm's invariant,
            // round-trip parsing reads back.
            lines.Add($"{plot.Plot}|{plot.Crop}|{plot.GrowthSeconds.ToString(invariant)}|{plot.UpdatedUtc:o}|{plot.WateredUntilUtc:o}");
        }
        entry.FarmPlots = lines.ToArray();
        Write();
    }

    /// <summary>The character's record, made on first ask so a garland award
    /// never has to branch on whether a row already exists.</summary>
    private ProgressionEntry Find(string characterId, out bool created)
    {
        var entry = _data.Characters.Find(c => c.CharacterId == characterId);
        // created tells whether this call made the entry, and only Load acts on it.
        if (created = entry == null) _data.Characters.Add(entry = new ProgressionEntry { CharacterId = characterId });
        return entry;
    }

    /// <summary>
    /// Serialises every character's entry, pretty-printed, and passes the text to
    /// ServerFiles.WriteAtomic, so each save rewrites the whole file.
    /// </summary>
    private void Write()
        => ServerFiles.WriteAtomic(_path, JsonUtility.ToJson(_data, true));

    private static int[] Parse(string csv)
    {
        // The result always has Trees.Count values. Extra CSV fields are dropped and missing or
        // unparsable ones stay 0, so with Trees.Count at 4, "2,x" gives [2,0,0,0].
        var values = new int[Trees.Count];
        var parts = (csv ?? "").Split(',');
        for (var i = 0; i < values.Length && i < parts.Length; i++) int.TryParse(parts[i], out values[i]);
        return values;
    }

    [Serializable]
    private class ProgressionFile { public List<ProgressionEntry> Characters = new(); }

    /// <summary>
    /// One row per character. Parallel arrays stand in for maps and delimited strings for nested
    /// lists, since JsonUtility serialises neither dictionaries nor jagged arrays.
    /// </summary>
    [Serializable]
    private class ProgressionEntry
    {
        public string CharacterId;
        /// <summary>
        /// A fresh entry starts at level 1.
        /// </summary>
        public int Level = 1;
        public int Xp;
        public int ActiveGarland;
        public string[] Garlands = Array.Empty<string>();
        public string Talents;
        public string[] Skills = Array.Empty<string>();
        public int[] SkillXp = Array.Empty<int>();
        public string[] Dungeons = Array.Empty<string>();
        public int[] DungeonClears = Array.Empty<int>();
        public float[] DungeonBest = Array.Empty<float>();
        public string[] Waystones = Array.Empty<string>();
        public string[] Quests = Array.Empty<string>();
        public int[] QuestSteps = Array.Empty<int>();
        public string[] FarmPlots = Array.Empty<string>();
    }
}
