/*
 * Runs small parties on the server. Party commands arrive as network broadcasts or as chat slash
 * commands, and both funnel into one dispatcher that invites, accepts, declines, kicks, promotes
 * or removes members. Two dictionaries hold the shared state: pending invites keyed by the invited
 * character, and each member's party keyed by character id. Every membership change goes through
 * Add and Remove, which keep those entries in step with each party's member list. Leaving the
 * world also routes into Remove, which disbands a party once one player is left. While the server
 * runs, Update pushes each party's health, level and role snapshot to its members at a fixed
 * interval.
 */
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;

/// <summary>
/// Small parties on the server: up to <see cref="MaxSize"/> characters see each other's
/// health, level and role on party frames and can talk in party chat.
/// </summary>
public class PartyManager : MonoBehaviour
{
    /// <summary>
    /// InviteTo and Accept both enforce this as a hard cap on member count.
    /// </summary>
    [Tooltip("Players per party. Designed and balanced for 4.")]
    [SerializeField] private int _maxSize = 4;
    /// <summary>
    /// Lifetime of an invite in unscaled seconds. Accept rejects an invite once Time.unscaledTime
    /// passes its stored expiry.
    /// </summary>
    [SerializeField] private float _inviteSeconds = 60f;
    /// <summary>
    /// Unscaled seconds between snapshot pushes. At 0.25, each party gets four updates a second.
    /// </summary>
    [Tooltip("How often members' health and levels are refreshed on the party frames.")]
    [SerializeField] private float _refreshSeconds = 0.25f;

    /// <summary>Players per party, so the party UI can lay out the right number of frames.</summary>
    public int MaxSize => _maxSize;

    /// <summary>
    /// One party slot. Player is the live identity used for messages and stats, while CharacterId
    /// and Name are what lookups, kicking and leadership use.
    /// </summary>
    private class Member
    {
        public PartyMemberKind Kind;
        public string CharacterId;
        public string Name;
        /// <summary>Null when the member is out of the world.</summary>
        public PlayerIdentity Player;
    }

    private class Party
    {
        public int Id;
        public string LeaderId;
        public readonly List<Member> Members = new();
    }

    /// <summary>
    /// A pending invite for one character. A fresh invite to the same character overwrites the
    /// earlier one, so each character holds at most one.
    /// </summary>
    private struct Invite
    {
        public string FromId;
        public float Expires;
    }

    public static PartyManager Instance { get; private set; }

    private NetworkManager _networkManager;
    private MeadowServer _server;
    private MeadowChat _chat;
    /// <summary>
    /// Party ids start at 1 and only grow, so this component never reuses a disbanded party's id.
    /// </summary>
    private int _nextId = 1;
    private float _nextRefresh;
    /// <summary>
    /// Maps every current member's character id to its party. Add sets an entry and Remove clears
    /// it, so a lookup miss means the character is in no party.
    /// </summary>
    private readonly Dictionary<string, Party> _byCharacter = new();
    private readonly Dictionary<string, Invite> _invites = new();   // keyed by the invited character
    /// <summary>
    /// Live parties, walked by Update for periodic snapshots. A party enters on its first accepted
    /// invite and leaves when it disbands.
    /// </summary>
    private readonly List<Party> _parties = new();

    private void Awake()
    {
        _networkManager = GetComponent<NetworkManager>();
        _server = GetComponent<MeadowServer>();
        _chat = GetComponent<MeadowChat>();
        Instance = this;
    }

    private void Start()
    {
        // Registration happens in Start, after Awake has fetched the NetworkManager. OnDestroy
        // undoes both subscriptions.
        _networkManager.ServerManager.RegisterBroadcast<PartyCommandBroadcast>(OnCommand);
        if (_server != null) _server.OnPlayerLeftWorld += OnPlayerLeftWorld;
    }

    private void OnDestroy()
    {
        if (_networkManager != null)
            _networkManager.ServerManager.UnregisterBroadcast<PartyCommandBroadcast>(OnCommand);
        if (_server != null) _server.OnPlayerLeftWorld -= OnPlayerLeftWorld;
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        // Does nothing until the server is up. The refresh runs on unscaled time, so a paused or
        // slowed time scale does not stall party frames.
        if (!_networkManager.IsServerStarted || Time.unscaledTime < _nextRefresh) return;
        _nextRefresh = Time.unscaledTime + _refreshSeconds;
        foreach (var party in _parties) SendState(party);
    }

    /// <summary>
    /// Everyone in this player's party who is in the world, or just the player when they
    /// have no party.
    /// </summary>
    public List<PlayerIdentity> PartyPlayersOf(PlayerIdentity player)
    {
        // Returns a fresh list on each call. Members whose Player is null are left out, and a
        // player with no party gets a one-element list holding just themselves.
        var list = new List<PlayerIdentity>();
        if (player == null) return list;
        if (!_byCharacter.TryGetValue(player.CharacterId, out var party))
        {
            list.Add(player);
            return list;
        }
        foreach (var m in party.Members)
            if (m.Player != null) list.Add(m.Player);
        return list;
    }

    /// <summary>Are these two in the same party?</summary>
    public bool AreInSameParty(PlayerIdentity a, PlayerIdentity b)
    {
        // Parties are compared by reference, and both players must be found in the dictionary, so
        // two unpartied players never count as sharing a party.
        return a != null && b != null
            && _byCharacter.TryGetValue(a.CharacterId, out var partyA)
            && _byCharacter.TryGetValue(b.CharacterId, out var partyB)
            && partyA == partyB;
    }

    private void OnCommand(NetworkConnection conn, PartyCommandBroadcast message, Channel channel)
    {
        // Broadcasts from connections the server cannot map to a player are dropped silently.
        if (_server == null || !_server.TryGetPlayer(conn, out var player)) return;
        Handle(player, message.Action, message.Target);
    }

    /// <summary>Typed in chat, as everything else is.</summary>
    public bool TryHandleChatCommand(PlayerIdentity player, string text)
    {
        // Splits at most once into the command word and the rest, so "/p hello there" keeps "hello
        // there" whole as chat text. The word is matched case-insensitively.
        var split = text.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var word = split[0].ToLowerInvariant();
        var rest = split.Length > 1 ? split[1].Trim() : string.Empty;

        switch (word)
        {
            case "/invite":  Handle(player, PartyAction.Invite, rest);  return true;
            case "/accept":  Handle(player, PartyAction.Accept, rest);  return true;
            case "/decline": Handle(player, PartyAction.Decline, rest); return true;
            case "/leave":   Handle(player, PartyAction.Leave, rest);   return true;
            case "/kick":    Handle(player, PartyAction.Kick, rest);    return true;
            case "/promote": Handle(player, PartyAction.Promote, rest); return true;
            case "/party":
            case "/p":       PartyChat(player, rest);                   return true;
        }
        // Any other text is not a party command and is left to the caller.
        return false;
    }

    private void Handle(PlayerIdentity player, PartyAction action, string target)
    {
        switch (action)
        {
            case PartyAction.Invite:  InviteTo(player, target); break;
            case PartyAction.Accept:  Accept(player); break;
            case PartyAction.Decline: Decline(player); break;
            case PartyAction.Leave:   Leave(player, "left"); break;
            case PartyAction.Kick:    Kick(player, target); break;
            case PartyAction.Promote: Promote(player, target); break;
        }
    }

    private void InviteTo(PlayerIdentity from, string name)
    {
        // The name is matched case-insensitively against players currently in the world. An empty
        // name yields null and the "Invite whom?" hint.
        var target = FindPlayer(name);
        if (target == null)
        {
            Tell(from, string.IsNullOrWhiteSpace(name)
                ? "Invite whom? Target a player or type /invite Name."
                : $"No one called {name} is in the meadow.");
            return;
        }
        if (target == from) { Tell(from, "You can't invite yourself."); return; }

        // A player with no party may invite. The party itself is only created when someone
        // accepts.
        _byCharacter.TryGetValue(from.CharacterId, out var existing);
        if (existing != null && existing.LeaderId != from.CharacterId)
        {
            Tell(from, "Only the party leader can invite.");
            return;
        }
        if (existing != null && existing.Members.Count >= _maxSize)
        {
            Tell(from, $"Your party is full ({_maxSize}).");
            return;
        }
        if (_byCharacter.ContainsKey(target.CharacterId))
        {
            Tell(from, $"{target.DisplayName} is already in a party.");
            return;
        }

        // Example: with the default 60 seconds, an invite sent at unscaled time 100 can be
        // accepted up to time 160.
        _invites[target.CharacterId] = new Invite { FromId = from.CharacterId, Expires = Time.unscaledTime + _inviteSeconds };

        // The on-screen prompt goes only to an active connection, while the chat notice below is
        // sent either way.
        if (target.Owner != null && target.Owner.IsActive)
            _networkManager.ServerManager.Broadcast(target.Owner, new PartyInviteBroadcast { From = from.DisplayName });

        Tell(from, $"You invited {target.DisplayName} to your party.");
        Tell(target, $"{from.DisplayName} invites you to a party. Accept on screen, or type /accept or /decline.");
        Debug.Log($"[Party] {from.DisplayName} invited {target.DisplayName}");
    }

    private void Accept(PlayerIdentity player)
    {
        // Expired invites are removed here when they are looked up, not by a timer.
        if (!_invites.TryGetValue(player.CharacterId, out var invite) || Time.unscaledTime > invite.Expires)
        {
            _invites.Remove(player.CharacterId);
            Tell(player, "You have no party invite.");
            return;
        }
        // The invite is consumed before the checks below, so any failure after this point needs a
        // fresh invite.
        _invites.Remove(player.CharacterId);

        var inviter = FindPlayerById(invite.FromId);
        if (inviter == null) { Tell(player, "Whoever invited you has left."); return; }
        if (_byCharacter.ContainsKey(player.CharacterId))
        {
            Tell(player, "Leave your party first.");
            return;
        }

        // The first acceptance makes the inviter leader of a new party, adding the inviter before
        // the accepter. Later acceptances re-check the size, because the party may have filled
        // since the invite was sent.
        if (!_byCharacter.TryGetValue(inviter.CharacterId, out var party))
        {
            party = new Party { Id = _nextId++, LeaderId = inviter.CharacterId };
            Add(party, inviter);
            _parties.Add(party);
        }
        else if (party.Members.Count >= _maxSize)
        {
            Tell(player, "That party is already full.");
            return;
        }

        Add(party, player);
        TellParty(party, $"{player.DisplayName} joined the party.");
        Debug.Log($"[Party] {player.DisplayName} joined party {party.Id} ({party.Members.Count}/{_maxSize})");
        // Pushes a snapshot right away instead of waiting for the next Update tick.
        SendState(party);
    }

    private void Decline(PlayerIdentity player)
    {
        if (!_invites.TryGetValue(player.CharacterId, out var invite)) return;
        _invites.Remove(player.CharacterId);
        var inviter = FindPlayerById(invite.FromId);
        if (inviter != null) Tell(inviter, $"{player.DisplayName} declined your invite.");
        Tell(player, "Invite declined.");
    }

    private void Kick(PlayerIdentity leader, string name)
    {
        // Kick and Promote both require the caller to be the current leader.
        if (!_byCharacter.TryGetValue(leader.CharacterId, out var party) || party.LeaderId != leader.CharacterId)
        {
            Tell(leader, "Only the party leader can remove members.");
            return;
        }
        var member = FindMember(party, name);
        // The leader cannot kick themselves and must use leave instead.
        if (member == null || member.CharacterId == leader.CharacterId)
        {
            Tell(leader, $"{name} isn't in your party.");
            return;
        }
        if (member.Player != null) Tell(member.Player, "You were removed from the party.");
        Remove(party, member, "was removed from the party");
    }

    private void Promote(PlayerIdentity leader, string name)
    {
        if (!_byCharacter.TryGetValue(leader.CharacterId, out var party) || party.LeaderId != leader.CharacterId)
        {
            Tell(leader, "Only the party leader can hand over the lead.");
            return;
        }
        var member = FindMember(party, name);
        // Only player members can take the lead. Add creates only player members, but Kind is
        // still checked here.
        if (member == null || member.Kind != PartyMemberKind.Player)
        {
            Tell(leader, $"{name} isn't in your party.");
            return;
        }
        party.LeaderId = member.CharacterId;
        TellParty(party, $"{member.Name} now leads the party.");
        SendState(party);
    }

    private void Leave(PlayerIdentity player, string verb)
    {
        // Any pending invite to the leaver is dropped too, even when they are not in a party.
        _invites.Remove(player.CharacterId);
        if (!_byCharacter.TryGetValue(player.CharacterId, out var party)) return;
        var member = party.Members.Find(m => m.CharacterId == player.CharacterId);
        Remove(party, member, verb + " the party");
    }

    /// <summary>Logging out or dropping mid-session takes the character out of the party too.</summary>
    private void OnPlayerLeftWorld(PlayerIdentity player)
    {
        // Players without a character id are skipped.
        if (player != null && !string.IsNullOrEmpty(player.CharacterId)) Leave(player, "left");
    }

    /// <summary>Party chat: server-relayed, and seen by no one outside it.</summary>
    private void PartyChat(PlayerIdentity player, string text)
    {
        // Text goes through the shared chat filter first. A message that cleans down to nothing is
        // dropped without telling the sender.
        text = MeadowChat.Clean(text);
        if (text.Length == 0) return;

        if (!_byCharacter.TryGetValue(player.CharacterId, out var party))
        {
            Tell(player, "You're not in a party.");
            return;
        }

        Debug.Log($"[Chat] (party {party.Id}) {player.DisplayName}: {text}");

        var message = new ChatMessageBroadcast
        {
            Kind = ChatKind.Party,
            Sender = player.DisplayName,
            SenderColor = player.ColorIndex,
            Text = text
        };
        // One message object goes to each member with an active connection. Members who are out of
        // the world or disconnected are skipped.
        foreach (var member in party.Members)
        {
            if (member.Player == null || member.Player.Owner == null || !member.Player.Owner.IsActive) continue;
            _networkManager.ServerManager.Broadcast(member.Player.Owner, message);
        }
    }

    private void Add(Party party, PlayerIdentity player)
    {
        party.Members.Add(new Member { Kind = PartyMemberKind.Player, CharacterId = player.CharacterId, Name = player.DisplayName, Player = player });
        // Add appends to the list, so Members stays in join order. Remove relies on that order to
        // pick the next leader.
        _byCharacter[player.CharacterId] = party;
    }

    private void Remove(Party party, Member member, string what)
    {
        if (member == null) return;
        // The leaver is taken out of both the list and the dictionary before anyone is told. An
        // empty snapshot then clears the party frames on their screen.
        party.Members.Remove(member);
        _byCharacter.Remove(member.CharacterId);

        // Close their frames on their own screen.
        if (member.Player != null && member.Player.Owner != null && member.Player.Owner.IsActive)
            _networkManager.ServerManager.Broadcast(member.Player.Owner, new PartyStateBroadcast { Members = Array.Empty<PartyMemberInfo>() });

        Debug.Log($"[Party] {member.Name} {what} (party {party.Id})");

        // Only player members keep a party alive. Example: in a party of two players, one leaving
        // leaves a count of 1, so the party disbands and the last player's entry and frames are
        // cleared too.
        var remaining = party.Members.FindAll(m => m.Kind == PartyMemberKind.Player);
        if (remaining.Count <= 1)
        {
            foreach (var m in party.Members)
            {
                _byCharacter.Remove(m.CharacterId);
                if (m.Player != null)
                {
                    Tell(m.Player, $"{member.Name} {what}. The party has disbanded.");
                    if (m.Player.Owner != null && m.Player.Owner.IsActive)
                        _networkManager.ServerManager.Broadcast(m.Player.Owner, new PartyStateBroadcast { Members = Array.Empty<PartyMemberInfo>() });
                }
            }
            party.Members.Clear();
            _parties.Remove(party);
            Debug.Log($"[Party] Party {party.Id} disbanded");
            return;
        }

        if (party.LeaderId == member.CharacterId)
        {
            // The lead passes to the earliest-joined remaining player.
            var next = remaining[0];
            party.LeaderId = next.CharacterId;
            TellParty(party, $"{member.Name} {what}. {next.Name} now leads the party.");
        }
        else TellParty(party, $"{member.Name} {what}.");

        SendState(party);
    }

    private void SendState(Party party)
    {
        // The snapshot keeps member order. Health, level and role are filled only when the member
        // is in the world and carries the matching component; otherwise they stay at their
        // defaults.
        var members = new PartyMemberInfo[party.Members.Count];
        for (int i = 0; i < party.Members.Count; i++)
        {
            var m = party.Members[i];
            var info = new PartyMemberInfo { Kind = m.Kind, Name = m.Name, IsLeader = m.CharacterId == party.LeaderId };

            if (m.Player != null)
            {
                if (m.Player.TryGetComponent(out Health health))
                {
                    info.Health = health.Current;
                    info.MaxHealth = health.Max;
                }
                if (m.Player.TryGetComponent(out PlayerProgress progress))
                {
                    info.Level = progress.Level;
                    info.Role = Talents.RoleFor(progress.ServerTalents);
                }
            }
            members[i] = info;
        }

        // The same snapshot object is broadcast to every member with an active connection.
        var state = new PartyStateBroadcast { Members = members };
        foreach (var m in party.Members)
        {
            if (m.Player != null && m.Player.Owner != null && m.Player.Owner.IsActive)
                _networkManager.ServerManager.Broadcast(m.Player.Owner, state);
        }
    }

    /// <summary>
    /// Suggested role from where someone's talents sit: Tank when Guard holds the most points,
    /// Healer when White Magic does, otherwise Damage. A character with no points reads as
    /// plain damage.
    /// </summary>
    public static PartyRole RoleFor(int[] points)
    {
        // Example: Guard 5, White Magic 5 and another tree at 2 give a highest of 5. Guard is
        // checked first, so the tie reads as Tank. Guard 3 with White Magic 5 reads as Healer.
        const int guard = (int)Tree.Guard, whiteMagic = (int)Tree.WhiteMagic;
        // Null or short arrays read as Damage, which also keeps the index reads below in range.
        if (points == null || points.Length < Trees.Count) return PartyRole.Damage;

        int g = points[guard], w = points[whiteMagic], highest = 0;
        for (int i = 0; i < points.Length; i++) highest = Mathf.Max(highest, points[i]);
        // Every point zero means highest stays 0, and without this guard Guard would equal it and
        // read as Tank.
        if (highest == 0) return PartyRole.Damage;

        if (g == highest) return PartyRole.Tank;
        if (w == highest) return PartyRole.Healer;
        return PartyRole.Damage;
    }

    private PlayerIdentity FindPlayer(string name)
    {
        // Whitespace is trimmed from the searched name. If display names repeat, the first match
        // in PlayersInWorld wins.
        if (_server == null || string.IsNullOrWhiteSpace(name)) return null;
        foreach (var p in _server.PlayersInWorld)
            if (string.Equals(p.DisplayName, name.Trim(), StringComparison.OrdinalIgnoreCase)) return p;
        return null;
    }

    private PlayerIdentity FindPlayerById(string characterId)
    {
        if (_server == null) return null;
        foreach (var p in _server.PlayersInWorld)
            if (p.CharacterId == characterId) return p;
        return null;
    }

    /// <summary>
    /// Matches on the stored name, so a member can be kicked or promoted even while out of the
    /// world.
    /// </summary>
    private static Member FindMember(Party party, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        return party.Members.Find(m => string.Equals(m.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private void Tell(PlayerIdentity player, string text)
    {
        // System messages are skipped silently when there is no chat component or no player.
        if (_chat != null && player != null) _chat.SendSystemTo(player.Owner, text);
    }

    private void TellParty(Party party, string text)
    {
        foreach (var m in party.Members)
            if (m.Player != null) Tell(m.Player, text);
    }
}
