using FishNet.Broadcast;
using FishNet.Connection;

/// <summary>Client opens the session; version check first, account next.</summary>
public struct ClientHelloBroadcast : IBroadcast
{
    public string GameVersion;
}

/// <summary>
/// Sent after ClientHelloBroadcast. CreateAccount registers a new account instead of signing in.
/// </summary>
public struct LoginRequestBroadcast : IBroadcast
{
    public string Username;
    public string Password;
    public bool CreateAccount;
    public string InviteCode;
    public string LoginToken;
}

public struct LoginResponseBroadcast : IBroadcast
{
    public bool Passed;
    public string Message;
}

/// <summary>
/// Carries the reason shown to the client being kicked.
/// </summary>
public struct KickBroadcast : IBroadcast
{
    public string Reason;
}

/// <summary>An account's characters, for the character select screen.</summary>
public struct CharacterListBroadcast : IBroadcast
{
    public string AccountName;
    public CharacterSummary[] Characters;
    /// <summary>
    /// Cap on characters per account, so the client can tell when it is full.
    /// </summary>
    public int MaxCharacters;
    public string Message;
}

/// <summary>
/// A plain struct, not a broadcast. It only travels inside CharacterListBroadcast.
/// </summary>
public struct CharacterSummary
{
    public string Id;
    public string Name;
    public int ClassIndex;
    public int ColorIndex;
}

public struct SelectCharacterBroadcast : IBroadcast { public string CharacterId; }
public struct CreateCharacterBroadcast : IBroadcast
{
    public string Name;
    public int ClassIndex;
    public int ColorIndex;
    public string Appearance;       // encoded visual options — who this character looks like
    public string ChickenName;      // what this character calls their chicken, given from the start
}
public struct CreateCharacterResultBroadcast : IBroadcast { public bool Passed; public string Message; }
public struct DeleteCharacterBroadcast : IBroadcast { public string CharacterId; }

/// <summary>A single field makes it serializable; the value is ignored.</summary>
public struct ReturnToCharacterSelectBroadcast : IBroadcast { public bool Unused; }

/// <summary>Client chat input.</summary>
public struct ChatSendBroadcast : IBroadcast
{
    public string Text;
}

/// <summary>One delivered message. <see cref="SenderColor"/> rides along so it can be tinted without a lookup.</summary>
public struct ChatMessageBroadcast : IBroadcast
{
    public ChatKind Kind;
    public string Sender;
    public int SenderColor;
    public string Text;
}

/// <summary>
/// Backed by a byte to keep every chat message small on the wire.
/// </summary>
public enum ChatKind : byte { Say, System, Party, World, Loot, Experience, Combat, Npc }
