using FishNet.Broadcast;

/// <summary>An NPC spoke.</summary>
public struct DialogueBroadcast : IBroadcast
{
    public string Speaker;
    public string[] Lines;
}

/// <summary>The active quest's title, objective text, and where its marker belongs.</summary>
public struct QuestStateBroadcast : IBroadcast
{
    public string Title;
    public string Objective;
    public bool Complete;
    public string MarkerNpc;
    /// <summary>
    /// Whether the marker at MarkerNpc is for turning the quest in.
    /// </summary>
    public bool MarkerTurnIn;
}

/// <summary>Your known fast-travel destinations. <see cref="FromId"/> and <see cref="FromName"/> are where you travel from.
/// Parallel arrays.</summary>
public struct TravelMenuBroadcast : IBroadcast
{
    public string FromId;
    public string FromName;
    public string[] Ids;
    public string[] Names;
    /// <summary>
    /// Ids, Names and IsDungeon share one index per destination.
    /// </summary>
    public bool[] IsDungeon;
}

/// <summary>Client asks the server to travel from one landmark to another.</summary>
public struct TravelRequestBroadcast : IBroadcast
{
    public string FromId;
    public string ToId;
}

/// <summary>A client request for the dungeon list.</summary>
public struct DungeonListRequestBroadcast : IBroadcast { }

/// <summary>The dungeon finder's list. Parallel arrays, plus the party size and whether you are in a dungeon.</summary>
public struct DungeonListBroadcast : IBroadcast
{
    /// <summary>
    /// All five arrays share one index per dungeon.
    /// </summary>
    public string[] Ids;
    public string[] Names;
    public bool[] Found;
    public int[] Clears;
    public float[] BestSeconds;
    public int PartySize;
    public bool InDungeon;
}

/// <summary>A client request: queue for this dungeon.</summary>
public struct DungeonQueueRequestBroadcast : IBroadcast
{
    public string DungeonId;
}

/// <summary>The requester's own queue state.</summary>
public struct DungeonQueueStatusBroadcast : IBroadcast
{
    public string Message;
    public float Seconds;
}

/// <summary>A ready check before entering a dungeon. States match the <see cref="Names"/> array index-for-index.</summary>
public struct DungeonReadyCheckBroadcast : IBroadcast
{
    /// <summary>
    /// Echoed back in DungeonReadyAnswerBroadcast, so an answer to an older check can be told
    /// apart.
    /// </summary>
    public int CheckId;
    public string DungeonName;
    public float SecondsLeft;
    public float Seconds;
    public string[] Names;
    public byte[] States;
    public bool Done;
    public string Message;
}

/// <summary>A player's yes/no on the current ready check.</summary>
public struct DungeonReadyAnswerBroadcast : IBroadcast
{
    /// <summary>
    /// Must match the CheckId of the check being answered.
    /// </summary>
    public int CheckId;
    public bool Accept;
}
