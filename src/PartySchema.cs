using FishNet.Broadcast;

/// <summary>What the party panel asks for.</summary>
public enum PartyAction : byte { Invite, Accept, Decline, Leave, Kick, Promote }

/// <summary>Who fills a party seat: a player, or a companion.</summary>
public enum PartyMemberKind : byte { Player, Companion }

/// <summary>A client request from the party panel.</summary>
public struct PartyCommandBroadcast : IBroadcast
{
    public PartyAction Action;
    /// <summary>
    /// Name of the player the action applies to.
    /// </summary>
    public string Target;
}

/// <summary><see cref="From"/> invited you to a party.</summary>
public struct PartyInviteBroadcast : IBroadcast
{
    public string From;
}

/// <summary>Who is in the party.</summary>
public struct PartyStateBroadcast : IBroadcast
{
    public PartyMemberInfo[] Members;
}

/// <summary>
/// A plain struct, carried only inside PartyStateBroadcast.
/// </summary>
public struct PartyMemberInfo
{
    public PartyMemberKind Kind;
    public string Name;
    public bool IsLeader;
    public int Level;
    public int Health;
    public int MaxHealth;
    /// <summary>
    /// What a companion seat is for, as PartyRole describes.
    /// </summary>
    public PartyRole Role;
}

/// <summary>What a companion is for.</summary>
public enum PartyRole : byte { Damage, Tank, Healer }
