/*
 * Runs text chat on the server. A client's ChatSendBroadcast is cleaned, rate-limited per
 * connection, and then routed: slash commands go to the dungeon and party handlers, world lines go
 * to every client, and say lines go to players in the same scene within SayRange. Server hits
 * reported by Health become combat lines for the attacker and the wounded player, and
 * MeadowServer's enter and leave events become announcements. Start subscribes to all of these and
 * OnDestroy unsubscribes them.
 */
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;

/// <summary>
/// Server side of text chat. Clients send a raw line; the server cleans it, stamps who sent it,
/// and decides where it goes. A message carries its speaker, its colour and its text.
/// </summary>
public class MeadowChat : MonoBehaviour
{
    /// <summary>Longest line the server will relay; anything past this is cut off, not rejected.</summary>
    public const int MaxLength = 200;

    /// <summary>How close a "say" message carries, in metres.</summary>
    public const float SayRange = 60f;

    /// <summary>At most this many messages per connection...</summary>
    [Tooltip("At most this many messages per connection...")]
    [SerializeField] private int _burst = 5;

    /// <summary>...within this many seconds.</summary>
    [Tooltip("...within this many seconds.")]
    [SerializeField] private float _burstSeconds = 5f;

    /// <summary>
    /// Per client id, the unscaled times of accepted messages still inside the window, oldest
    /// first. WithinRateLimit trims and fills each queue, and OnRemoteConnectionState drops it when
    /// the connection stops.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.Queue<float>> _recentByClient = new();

    private NetworkManager _networkManager;
    private MeadowServer _server;

    private void Awake()
    {
        // Both come from the same GameObject. Start uses _networkManager without a null check,
        // while a missing _server makes OnChatSend drop every line.
        _networkManager = GetComponent<NetworkManager>();
        _server = GetComponent<MeadowServer>();
    }

    private void Start()
    {
        _networkManager.ServerManager.RegisterBroadcast<ChatSendBroadcast>(OnChatSend);
        _networkManager.ServerManager.OnRemoteConnectionState += OnRemoteConnectionState;

        if (_server != null)
        {
            _server.OnPlayerEnteredWorld += OnPlayerEnteredWorld;
            _server.OnPlayerLeftWorld += OnPlayerLeftWorld;
        }

        Health.OnAnyServerHit += OnAnyServerHit;
    }

    private void OnDestroy()
    {
        if (_networkManager != null)
        {
            _networkManager.ServerManager.UnregisterBroadcast<ChatSendBroadcast>(OnChatSend);
            _networkManager.ServerManager.OnRemoteConnectionState -= OnRemoteConnectionState;
        }
        if (_server != null)
        {
            _server.OnPlayerEnteredWorld -= OnPlayerEnteredWorld;
            _server.OnPlayerLeftWorld -= OnPlayerLeftWorld;
        }
        Health.OnAnyServerHit -= OnAnyServerHit;
    }

    private void OnChatSend(NetworkConnection conn, ChatSendBroadcast message, Channel channel)
    {
        // Only a connection with a registered player may chat; that player supplies the name,
        // colour and scene used below.
        if (_server == null || !_server.TryGetPlayer(conn, out PlayerIdentity sender)) return;

        string text = Clean(message.Text);
        if (text.Length == 0) return;

        // Cleaning comes before the rate check, so a blank or whitespace-only line is dropped
        // without using up the burst.
        if (!WithinRateLimit(conn.ClientId))
        {
            _networkManager.ServerManager.Broadcast(conn, SystemLine("You're sending messages too quickly."), true);
            return;
        }

        bool world = false;
        // The prefix needs a trailing space, so "/world hello" becomes "hello" (first space at 6,
        // slice from 7). A bare "/1" has lost its space to Clean's trim, so it falls through to
        // the command branch.
        if (StartsWithCommand(text, "/1") || StartsWithCommand(text, "/world"))
        {
            world = true;
            text = text[(text.IndexOf(' ') + 1)..].Trim();
        }
        else if (StartsWithCommand(text, "/s") || StartsWithCommand(text, "/say"))
        {
            text = text[(text.IndexOf(' ') + 1)..].Trim();
        }

        if (text.Length == 0) return;

        // Anything still starting with "/" is a command and is never relayed. The dungeon manager
        // tries it first, then the party manager, and if neither takes it the sender gets the help
        // line.
        if (text.StartsWith("/"))
        {
            PartyManager party = PartyManager.Instance;
            DungeonManager dungeon = DungeonManager.Instance;
            if (dungeon == null || !dungeon.TryHandleChatCommand(sender, text))
                if (party == null || !party.TryHandleChatCommand(sender, text))
                    _networkManager.ServerManager.Broadcast(conn,
                        SystemLine("Commands: /s say, /p party, /1 world, /invite Name, /accept, /decline, /leave, /kick Name, /promote Name, /queue golem"), true);
            return;
        }

        var broadcast = new ChatMessageBroadcast
        {
            Kind = world ? ChatKind.World : ChatKind.Say,
            Sender = sender.DisplayName,
            SenderColor = sender.ColorIndex,
            Text = text,
        };

        Debug.Log($"[Chat] {(world ? "[World] " : "")}{sender.DisplayName} ({sender.AccountName}): {text}");

        if (world || _server == null)
        {
            _networkManager.ServerManager.Broadcast(broadcast, true);
            return;
        }

        // Say: everyone in the same map within earshot, including the speaker.
        foreach (PlayerIdentity other in _server.PlayersInWorld)
        {
            // Owners that are gone are skipped. The range check is full 3D distance, so a player
            // 61 m away, or one in another scene, hears nothing.
            if (other.Owner == null || !other.Owner.IsActive) continue;
            if (other.gameObject.scene != sender.gameObject.scene) continue;
            if (Vector3.Distance(other.transform.position, sender.transform.position) > SayRange) continue;

            _networkManager.ServerManager.Broadcast(other.Owner, broadcast, true);
        }
    }

    private static bool StartsWithCommand(string text, string command)
        => text.StartsWith(command + " ", System.StringComparison.OrdinalIgnoreCase);

    // ---- Combat lines --------------------------------------------------------
    //
    // The attacker hears what they hit; a wounded player hears what hit them.
    private void OnAnyServerHit(Health victim, int amount, PlayerIdentity attacker, string source)
    {
        // The name comes from Monster first, then PlayerIdentity, then the GameObject's own name.
        string targetName = victim.TryGetComponent(out Monster monster) ? monster.DisplayName
            : victim.TryGetComponent(out PlayerIdentity wounded) ? wounded.DisplayName
            : victim.name;

        // An empty source reads as "attack", giving for example "Your attack hits X for 12."
        if (attacker != null)
            SendTo(attacker.Owner,
                $"Your {(string.IsNullOrEmpty(source) ? "attack" : source)} hits {targetName} for {amount}.",
                ChatKind.Combat);

        // A player who hits themselves gets only the attacker line. Otherwise "by" prefers the
        // source, then the attacker's name, then "Something".
        if (victim.TryGetComponent(out PlayerIdentity player) && player != attacker)
        {
            string by = !string.IsNullOrEmpty(source) ? source
                : attacker != null ? attacker.DisplayName : "Something";
            SendTo(player.Owner, $"{by} hits you for {amount}.", ChatKind.Combat);
        }
    }

    private void OnPlayerEnteredWorld(PlayerIdentity player) => Announce($"{player.DisplayName} entered the meadow.");
    private void OnPlayerLeftWorld(PlayerIdentity player) => Announce($"{player.DisplayName} left the meadow.");

    private void Announce(string text)
    {
        Debug.Log($"[Chat] * {text}");
        _networkManager.ServerManager.Broadcast(SystemLine(text), true);
    }

    /// <summary>A system line to one player.</summary>
    public void SendSystemTo(NetworkConnection conn, string text) => SendTo(conn, text, ChatKind.System);

    /// <summary>A line of a chosen kind to one player — combat lines go to
    /// their own log, the rest stay system lines (quest grants, EXP).</summary>
    public void SendTo(NetworkConnection conn, string text, ChatKind kind)
    {
        // A null or inactive connection is silently skipped, which covers an attacker whose Owner
        // is missing.
        if (conn == null || !conn.IsActive) return;
        // Built from SystemLine, so the sender stays empty with colour -1 and only the kind
        // changes.
        ChatMessageBroadcast line = SystemLine(text);
        line.Kind = kind;
        _networkManager.ServerManager.Broadcast(conn, line, true);
    }

    private static ChatMessageBroadcast SystemLine(string text) => new()
    {
        Kind = ChatKind.System,
        Sender = string.Empty,
        SenderColor = -1,
        Text = text,
    };

    private void OnRemoteConnectionState(NetworkConnection conn, RemoteConnectionStateArgs args)
    {
        // Dropping the queue here means a reused client id starts with an empty window.
        if (args.ConnectionState == FishNet.Transporting.RemoteConnectionState.Stopped)
            _recentByClient.Remove(conn.ClientId);
    }

    /// <summary>
    /// A sliding window. With burst 5 over 5 s, messages at 0, 1, 2, 3 and 4 s pass and one at 4.5
    /// s is refused. At 5.5 s the 0 s entry is dequeued (strictly older than 5 s), so the message
    /// passes. Refused attempts are not enqueued, so spamming does not lengthen the block.
    /// </summary>
    private bool WithinRateLimit(int clientId)
    {
        if (!_recentByClient.TryGetValue(clientId, out var recent))
            _recentByClient[clientId] = recent = new System.Collections.Generic.Queue<float>();

        float now = Time.unscaledTime;
        while (recent.Count > 0 && now - recent.Peek() > _burstSeconds) recent.Dequeue();

        if (recent.Count >= _burst) return false;
        recent.Enqueue(now);
        return true;
    }

    /// <summary>Collapses whitespace and control characters, caps length, and swaps angle
    /// brackets for look-alikes so nobody can rich-text another player's line.</summary>
    public static string Clean(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        // The cap applies to the collapsed text and is checked before each character, so the
        // result never exceeds MaxLength.
        var sb = new System.Text.StringBuilder(Mathf.Min(text.Length, MaxLength));
        // Starting as true drops leading whitespace. Each later run of whitespace or control
        // characters becomes one space, and the final Trim removes a trailing one: "  a\t\n b "
        // gives "a b".
        bool lastWasSpace = true;

        foreach (char c in text)
        {
            if (sb.Length >= MaxLength) break;
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                if (!lastWasSpace) sb.Append(' ');
                lastWasSpace = true;
                continue;
            }
            // Angle brackets become the look-alike characters, so no tag survives into another
            // player's chat line.
            sb.Append(c switch
            {
                '<' => '‹',
                '>' => '›',
                _ => c,
            });
            lastWasSpace = false;
        }

        return sb.ToString().Trim();
    }
}
