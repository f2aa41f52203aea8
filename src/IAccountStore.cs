/// <summary>Account registry boundary.</summary>
public interface IAccountStore
{
    /// <summary>
    /// An out parameter must be assigned on every return, so the error string exists whenever the
    /// bool comes back false.
    /// </summary>
    bool CanCreate(string username, string password, out string error);
    bool TryCreate(string username, string password, out string error);
    bool Verify(string username, string password);
    string GetCanonicalName(string username);
}

/// <summary>
/// Every member takes a character id first, so inventory, worn gear and chest storage are all kept
/// per character.
/// </summary>
public interface IInventoryStore
{
    System.Collections.Generic.Dictionary<string, int> Load(string characterId);
    int Add(string characterId, string itemId, int amount);
    /// <summary>
    /// The take and give lists arrive together in one call, and a single bool result covers the
    /// whole exchange.
    /// </summary>
    bool TryExchange(string characterId, System.Collections.Generic.IReadOnlyList<ItemAmount> take, System.Collections.Generic.IReadOnlyList<ItemAmount> give);

    /// <summary>Gear worn in each slot.</summary>
    System.Collections.Generic.Dictionary<GearSlot, string> LoadEquipment(string characterId);
    bool TryEquip(string characterId, GearSlot slot, string itemId);
    bool TryUnequip(string characterId, GearSlot slot);

    /// <summary>A character's chest storage.</summary>
    System.Collections.Generic.Dictionary<string, int> LoadStorage(string characterId);
    /// <summary>
    /// These are the same fields as StorageMoveBroadcast, minus the chest id; toChest picks the
    /// direction of the move.
    /// </summary>
    bool TryMoveStorage(string characterId, string itemId, int amount, bool toChest);
}

/// <summary>
/// Like the inventory store, every method is keyed by a character id.
/// </summary>
public interface IProgressionStore
{
    ProgressionRecord Load(string characterId, int outfit);
    void SaveLevel(string characterId, int level, int xp);
    /// <summary>
    /// Garlands are saved per numbered slot, and SetActiveGarland picks which slot is in use.
    /// </summary>
    void SaveGarland(string characterId, int slot, int[] points);
    void SetActiveGarland(string characterId, int slot);
    void SaveTalents(string characterId, int[] ranks);
    int AddSkillXp(string characterId, string skill, int amount);
    DungeonRecord GetDungeon(string characterId, string dungeonId);
    bool UnlockDungeon(string characterId, string dungeonId);
    /// <summary>
    /// The clear time is in seconds, the same unit DungeonListBroadcast uses for BestSeconds.
    /// </summary>
    void RecordDungeonClear(string characterId, string dungeonId, float seconds);
    System.Collections.Generic.IReadOnlyList<string> GetWaystones(string characterId);
    bool AttuneWaystone(string characterId, string waystoneId);
    int GetQuestStep(string characterId, string questId);
    void SetQuestStep(string characterId, string questId, int step);
    System.Collections.Generic.IReadOnlyList<FarmPlotRecord> GetFarm(string characterId);
    void SaveFarmPlot(string characterId, FarmPlotRecord plot);
}
