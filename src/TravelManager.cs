/*
 * Runs waystone travel on the server. When a player uses a stone, OpenFor records the attunement
 * and builds three parallel lists: the other stones the player knows and the dungeons they have
 * cleared. It sends these lists to the player's client. The client answers with a
 * TravelRequestBroadcast, which OnTravelRequest receives. Check then validates the request again:
 * distance, being in a dungeon, health and knowledge. The request either moves the player or sends
 * a chat reason. The singleton Instance is set in Awake and cleared in OnDestroy, and the
 * networking, server and chat components come from the same GameObject.
 */
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;

/// <summary>
/// Server authority for waystone travel: who's allowed where, and the move itself. Shrines are
/// a place, so travelling is anchored: the destination menu only opens at a stone and the request
/// is checked again here, because distance lives on the server. Dungeon entrances can be travel
/// destinations once cleared (`dungeon:` prefix).
/// </summary>
public class TravelManager : MonoBehaviour
{
    /// <summary>
    /// Compared against Health.SecondsSinceDamage in Check: at the default 6, a player last hit 5
    /// seconds ago is refused and one hit 7 seconds ago passes.
    /// </summary>
    [Tooltip("Seconds since last taking damage before you can travel.")]
    [SerializeField] private float _outOfCombatSeconds = 6f;
    /// <summary>
    /// Added to the source stone's Range in Check, so a stone with Range 3 accepts players up to 5
    /// units from it.
    /// </summary>
    [SerializeField] private float _reachSlack = 2f;

    /// <summary>
    /// Waystone.ServerInteract reads this, and with no instance the stone just answers that it is
    /// silent.
    /// </summary>
    public static TravelManager Instance { get; private set; }

    /// <summary>
    /// OpenFor prepends this to dungeon ids and Check strips it off again, so "dungeon:crypt"
    /// resolves to catalog id "crypt".
    /// </summary>
    private const string DungeonPrefix = "dungeon:";

    private NetworkManager _networkManager;
    private MeadowServer _server;
    private MeadowChat _chat;

    private void Awake()
    {
        _networkManager = GetComponent<NetworkManager>();
        // _server and _chat are null-checked where used, but Start and OpenFor use _networkManager
        // unguarded, so a NetworkManager must sit on this object.
        _server = GetComponent<MeadowServer>();
        _chat = GetComponent<MeadowChat>();
        Instance = this;
    }

    private void Start()
    {
        _networkManager.ServerManager.RegisterBroadcast<TravelRequestBroadcast>(OnTravelRequest, true);
    }

    private void OnDestroy()
    {
        if (_networkManager != null)
            _networkManager.ServerManager.UnregisterBroadcast<TravelRequestBroadcast>(OnTravelRequest);
        // Cleared only when it still points here, so destroying a second manager doesn't wipe the
        // live one's reference.
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Server-side on interacting with a stone: attune, then send the client their destination
    /// list. Returns the chat reply.
    /// </summary>
    public string OpenFor(PlayerIdentity player, Waystone stone)
    {
        IProgressionStore progression = ServerStorage.Progression;
        // Fresh only when a progression store exists and AttuneWaystone returns true. With no
        // store, nothing is attuned and the reply is the plain hum.
        bool fresh = progression != null && progression.AttuneWaystone(player.CharacterId, stone.Id);
        if (fresh)
            Debug.Log($"[Travel] {player.DisplayName} attuned to {stone.Id}");

        // Index i in all three lists describes one destination and the client reads them by that
        // index, so every entry must be added to all three.
        System.Collections.Generic.List<string> ids = new System.Collections.Generic.List<string>();
        System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
        System.Collections.Generic.List<bool> isDungeon = new System.Collections.Generic.List<bool>();

        // Built once so each Contains below is a set lookup. It is empty without a store, which
        // leaves the stone list empty.
        System.Collections.Generic.HashSet<string> known = progression != null
            ? new System.Collections.Generic.HashSet<string>(progression.GetWaystones(player.CharacterId))
            : new System.Collections.Generic.HashSet<string>();

        // Other stones you know.
        foreach (Waystone s in Waystone.AllStones)
        {
            // The stone being used is skipped even though it was just attuned, since the player is
            // already there.
            if (s == null || s == stone) continue;
            if (!known.Contains(s.Id)) continue;
            ids.Add(s.Id);
            names.Add(s.Label);
            isDungeon.Add(false);
        }

        // Dungeons you've cleared.
        foreach (DungeonCatalog.Dungeon d in DungeonCatalog.All)
        {
            // Without a store no dungeon is offered; otherwise at least one clear is needed.
            if (progression == null || progression.GetDungeon(player.CharacterId, d.Id).Clears <= 0) continue;
            ids.Add(DungeonPrefix + d.Id);
            names.Add($"{d.Name} (entrance)");
            isDungeon.Add(true);
        }

        // The menu goes only to a live connection, but the chat reply below is returned either
        // way.
        if (player.Owner != null && player.Owner.IsActive)
        {
            _networkManager.ServerManager.Broadcast(player.Owner, new TravelMenuBroadcast
            {
                FromId = stone.Id,
                FromName = stone.Label,
                Ids = ids.ToArray(),
                Names = names.ToArray(),
                IsDungeon = isDungeon.ToArray()
            }, true);
        }

        return fresh
            ? $"You attune to the {stone.Label}. You can travel here from any waystone."
            : $"The {stone.Label} hums.";
    }

    // ---- Travel ----

    private void OnTravelRequest(NetworkConnection conn, TravelRequestBroadcast request, Channel channel)
    {
        // Requests from connections with no known player are dropped without any reply, as there
        // is no one to tell.
        if (_server == null || !_server.TryGetPlayer(conn, out PlayerIdentity player)) return;

        // A non-null reason means failure, and then to, facing and toName hold only their
        // defaults.
        string reason = Check(player, request, out Vector3 to, out Quaternion facing, out string toName);
        if (reason != null)
        {
            Tell(player, reason);
            return;
        }

        // Marks the next position change as a jump before moving, so it isn't smoothed across the
        // distance.
        if (player.TryGetComponent(out FishNet.Component.Transforming.NetworkTransform nt)) nt.Teleport();
        player.transform.SetPositionAndRotation(to, facing);
        Debug.Log($"[Travel] {player.DisplayName} travelled from {request.FromId} to {request.ToId}");
        Tell(player, $"You travel to the {toName}.");
    }

    /// <summary>Validates a travel request. Null means ok (to/facing filled); otherwise the reason.</summary>
    private string Check(PlayerIdentity player, TravelRequestBroadcast request,
        out Vector3 to, out Quaternion facing, out string toName)
    {
        // Out parameters must be set on every path, including the early failure returns.
        to = default;
        facing = Quaternion.identity;
        toName = "";

        // Be at the stone (server distance — the client's proximity can't be trusted).
        if (!Waystone.TryGetStone(request.FromId, out Waystone from)
            || Vector3.Distance(player.transform.position, from.transform.position) > from.Range + _reachSlack)
            return "You need to be at a waystone to travel.";

        // Checked before health, so a dead player inside a dungeon gets the dungeon message.
        if (DungeonManager.Instance != null && DungeonManager.Instance.IsInDungeon(player))
            return "You can't travel from inside a dungeon.";

        // Players without a Health component skip both the death and the combat checks.
        if (player.TryGetComponent(out Health selfHealth))
        {
            if (selfHealth.IsDead) return "You can't travel like this.";
            if (selfHealth.SecondsSinceDamage < _outOfCombatSeconds)
                return "You can't travel in the middle of a fight.";
        }

        IProgressionStore progression = ServerStorage.Progression;

        // Destination is a dungeon entrance you've cleared.
        if (request.ToId != null && request.ToId.StartsWith(DungeonPrefix))
        {
            string dungeonId = request.ToId.Substring(DungeonPrefix.Length);
            // An unknown id, a missing store, zero clears or no portal return point all give the
            // same message. TryGetReturnPoint is what fills to and facing.
            if (!DungeonCatalog.TryGet(dungeonId, out DungeonCatalog.Dungeon dungeon)
                || progression == null || progression.GetDungeon(player.CharacterId, dungeon.Id).Clears == 0
                || !DungeonPortal.TryGetReturnPoint(dungeon.Id, out to, out facing))
                return "You don't know the way there yet.";
            toName = $"{dungeon.Name} entrance";
            return null;
        }

        // Destination is another attuned stone.
        if (!Waystone.TryGetStone(request.ToId, out Waystone dest) || progression == null
            || !new System.Collections.Generic.HashSet<string>(progression.GetWaystones(player.CharacterId))
                .Contains(dest.Id))
            return "You haven't attuned to that waystone.";

        // ArrivalPoint is 2.5 units along the stone's forward with y forced to 1, and the
        // traveller faces the stone's forward, away from it.
        to = dest.ArrivalPoint;
        facing = Quaternion.LookRotation(dest.transform.forward, Vector3.up);
        toName = dest.Label;
        return null;
    }

    private void Tell(PlayerIdentity player, string text)
    {
        // With no chat component or no player, the message is silently dropped.
        if (_chat != null && player != null) _chat.SendSystemTo(player.Owner, text);
    }
}
