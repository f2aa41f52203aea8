/*
 * Handles players' requests on the server: interacting with things in the world, crafting, eating
 * items, changing gear and moving items between a player and a home chest. Each request handler
 * looks up the player for the connection and checks the request against the catalogs and the
 * server's inventory store. After a successful change it pushes fresh inventory, and for chest
 * moves fresh storage, to that player. Interact, craft, item-use and gear requests share one
 * per-connection cooldown map, which is cleared when a connection stops. SetAvailable takes things
 * down and schedules their return, Update brings them back once due, and arriving players are sent
 * what is currently gone.
 */
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;

/// <summary>
/// Lets players use things in the meadow: chests, crafting stations and other interactables.
///
/// You have to be near what you click - the server checks distance, not the client. Items land
/// straight in the server's store, and the inventory is broadcast back after every change.
/// </summary>
public class MeadowInteraction : MonoBehaviour
{
    private NetworkManager _networkManager;
    private MeadowServer _server;

    public NetworkManager NetworkManager => _networkManager;

    /// <summary>
    /// Added to target.Range in both reach checks. For example, with a Range of 2 a player may
    /// stand up to 2.75 m away, measured across the ground.
    /// </summary>
    [Tooltip("Extra reach allowed on top of an interactable's range, for latency between client and server positions.")]
    [SerializeField] private float _rangeSlack = 0.75f;

    /// <summary>
    /// The single timestamp per ClientId is shared by interact, craft, use-item and gear requests.
    /// An equip sent 0.1 s after a craft is therefore dropped without a reply. Storage moves do not
    /// check it.
    /// </summary>
    [Tooltip("Minimum seconds between one connection's interactions.")]
    [SerializeField] private float _cooldownSeconds = 0.25f;

    /// <summary>
    /// Keyed by ClientId and holding Time.unscaledTime values. Entries are removed in
    /// OnRemoteConnectionState when the connection stops.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, float> _lastUseByClient = new System.Collections.Generic.Dictionary<int, float>();

    /// <summary>
    /// Compared with Health.SecondsSinceDamage in TryGearChange. A dead player is refused as well.
    /// </summary>
    [Tooltip("Seconds since last taking damage before gear can be changed.")]
    [SerializeField] private float _gearOutOfCombatSeconds = 6f;

    // Interactables taken down to bring back, and when each comes back: the copy itself, since
    // copies of an id live in several scenes.
    private readonly System.Collections.Generic.Dictionary<Interactable, float> _respawnAt = new System.Collections.Generic.Dictionary<Interactable, float>();
    /// <summary>
    /// Reused each frame so that due interactables can be gathered first and removed afterwards;
    /// SetAvailable edits _respawnAt, which cannot change while it is being enumerated.
    /// </summary>
    private readonly System.Collections.Generic.List<Interactable> _due = new System.Collections.Generic.List<Interactable>();

    private void Awake()
    {
        // Both components are read from this same GameObject. Start dereferences _networkManager
        // without a check. Every handler treats a null _server as "no player" and returns.
        _networkManager = GetComponent<NetworkManager>();
        _server = GetComponent<MeadowServer>();
    }

    private void Start()
    {
        // The true argument makes FishNet require the sending connection to be authenticated
        // before the handler runs.
        _networkManager.ServerManager.RegisterBroadcast<InteractBroadcast>(OnInteract, true);
        _networkManager.ServerManager.RegisterBroadcast<CraftBroadcast>(OnCraft, true);
        _networkManager.ServerManager.RegisterBroadcast<UseItemBroadcast>(OnUseItem, true);
        _networkManager.ServerManager.RegisterBroadcast<EquipBroadcast>(OnEquip, true);
        _networkManager.ServerManager.RegisterBroadcast<UnequipBroadcast>(OnUnequip, true);
        _networkManager.ServerManager.RegisterBroadcast<StorageMoveBroadcast>(OnStorageMove, true);
        // Used only to drop a stopped connection's cooldown entry.
        _networkManager.ServerManager.OnRemoteConnectionState += OnRemoteConnectionState;

        // Without a MeadowServer, arriving players are sent neither the taken-down list nor their
        // inventory.
        if (_server != null)
        {
            _server.OnPlayerEnteredWorld += SendStateTo;
            _server.OnPlayerEnteredWorld += SendInventoryTo;
        }
    }

    private void OnDestroy()
    {
        // GetComponent in Awake leaves this null when no NetworkManager is present, so the
        // unregistering is skipped.
        if (_networkManager != null)
        {
            _networkManager.ServerManager.UnregisterBroadcast<InteractBroadcast>(OnInteract);
            _networkManager.ServerManager.UnregisterBroadcast<CraftBroadcast>(OnCraft);
            _networkManager.ServerManager.UnregisterBroadcast<UseItemBroadcast>(OnUseItem);
            _networkManager.ServerManager.UnregisterBroadcast<EquipBroadcast>(OnEquip);
            _networkManager.ServerManager.UnregisterBroadcast<UnequipBroadcast>(OnUnequip);
            _networkManager.ServerManager.UnregisterBroadcast<StorageMoveBroadcast>(OnStorageMove);
            _networkManager.ServerManager.OnRemoteConnectionState -= OnRemoteConnectionState;
        }

        if (_server != null)
        {
            _server.OnPlayerEnteredWorld -= SendStateTo;
            _server.OnPlayerEnteredWorld -= SendInventoryTo;
        }
    }

    /// <summary>
    /// TryReach replies on its own for every failure after the cooldown check. Once reached, the
    /// target's ServerInteract decides the effect and the text, and the reply is always marked
    /// passed.
    /// </summary>
    private void OnInteract(NetworkConnection conn, InteractBroadcast request, Channel channel)
    {
        if (!TryReach(conn, request.Id, out PlayerIdentity player, out Interactable target)) return;
        string message = target.ServerInteract(player, this);
        Debug.Log($"[Interaction] {player.DisplayName} {target.Verb.ToLowerInvariant()} {target.Id}: {message}");
        Reply(conn, request.Id, true, message);
    }

    private void OnCraft(NetworkConnection conn, CraftBroadcast request, Channel channel)
    {
        if (!TryReach(conn, request.StationId, out PlayerIdentity player, out Interactable target)) return;
        // An unknown recipe, a target that is not a CraftingStation, and a recipe for a different
        // station kind all get the same refusal.
        if (!(target is CraftingStation station) || !RecipeCatalog.TryGet(request.RecipeId, out RecipeCatalog.Recipe recipe) || recipe.Station != station.Station)
        {
            Reply(conn, request.StationId, false, "You can't make that here.");
            return;
        }
        IInventoryStore inventory = ServerStorage.Inventory;
        // TryExchange is asked to remove the recipe inputs and add the output in one call. A false
        // result leaves nothing to undo here, and the player is only told something is missing.
        if (inventory == null || !inventory.TryExchange(player.CharacterId, recipe.Inputs, new[] { recipe.Output }))
        {
            Reply(conn, request.StationId, false, "You don't have everything you need.");
            return;
        }
        SendInventoryTo(player);
        if (player.TryGetComponent(out PlayerProgress progress))
        {
            // A flat 15 XP per craft, whatever the output quantity.
            progress.AddSkillXp(RecipeCatalog.SkillOf(recipe), 15);
        }
        string made = ItemCatalog.DisplayName(recipe.Output.ItemId, recipe.Output.Quantity);
        Debug.Log($"[Crafting] {player.DisplayName} made {recipe.Output.Quantity} {recipe.Output.ItemId} at {station.Id}.");
        // A quantity of 1 reads "You made a bread."; a quantity of 3 reads "You made 3 bread."
        // (lowercased display name).
        Reply(conn, request.StationId, true, recipe.Output.Quantity == 1
            ? $"You made a {made.ToLowerInvariant()}."
            : $"You made {recipe.Output.Quantity} {made.ToLowerInvariant()}.");
    }

    /// <summary>
    /// Not routed through TryReach, so there is no distance or scene check. The cooldown is
    /// repeated here instead.
    /// </summary>
    private void OnUseItem(NetworkConnection conn, UseItemBroadcast request, Channel channel)
    {
        if (_server == null || !_server.TryGetPlayer(conn, out PlayerIdentity player)) return;
        float now = Time.unscaledTime;
        if (_lastUseByClient.TryGetValue(conn.ClientId, out float lastAt) && now - lastAt < _cooldownSeconds) return;
        _lastUseByClient[conn.ClientId] = now;

        // Everything resolved against the database, never against what the client showed.
        if (!ItemCatalog.TryGet(request.ItemId, out ItemCatalog.Item food) || !food.IsUsable)
        {
            // Item and gear replies carry an empty id because no interactable is involved.
            Reply(conn, string.Empty, false, "You can't use that.");
            return;
        }
        // A player with no Health component or a dead player gets no reply at all.
        if (!player.TryGetComponent(out Health health) || health.IsDead) return;
        if (health.Current >= health.Max)
        {
            Reply(conn, string.Empty, false, "You're already feeling fine.");
            return;
        }

        IInventoryStore inventory = ServerStorage.Inventory;
        // One unit is consumed, with nothing given back, before healing. The full-health check
        // above keeps a unit from being spent for no effect.
        if (inventory == null || !inventory.TryExchange(player.CharacterId, new[] { new ItemAmount(food.Id, 1) }, System.Array.Empty<ItemAmount>()))
        {
            Reply(conn, string.Empty, false, $"You don't have any {food.PluralName.ToLowerInvariant()}.");
            return;
        }
        // For example, Heal 20 with a multiplier of 1.25 asks for 25. The reply reports what
        // Health.Heal returns, which is the figure actually applied.
        float mult = player.TryGetComponent(out PlayerProgress progress) ? progress.HealMultiplier : 1f;
        int healed = health.Heal(Mathf.RoundToInt(food.Heal * mult));
        SendInventoryTo(player);
        Debug.Log($"[Interaction] {player.DisplayName} used {food.Id} (+{healed}).");
        Reply(conn, string.Empty, true, $"You had the {food.Name.ToLowerInvariant()}. (+{healed} health)");
    }

    // One gear change at a time, through the same item store.
    private void OnEquip(NetworkConnection conn, EquipBroadcast request, Channel channel)
    {
        // TryGearChange replies only for the combat refusal. A missing player or the cooldown
        // fails silently.
        if (!TryGearChange(conn, out PlayerIdentity player)) return;
        if (!ItemCatalog.TryGet(request.ItemId, out ItemCatalog.Item gear) || !gear.IsGear)
        {
            Reply(conn, string.Empty, false, "That is not something you can wear.");
            return;
        }
        IInventoryStore inventory = ServerStorage.Inventory;
        // Any TryEquip failure is reported to the player as not owning the item.
        if (inventory == null || !inventory.TryEquip(player.CharacterId, gear.Slot, gear.Id))
        {
            Reply(conn, string.Empty, false, $"You have no {gear.Name}.");
            return;
        }
        GearChanged(player);
        Debug.Log($"[Gear] {player.DisplayName} wore {gear.Id} ({gear.Slot}).");
        Reply(conn, string.Empty, true, $"You put on the {gear.Name}. ({gear.Stats.Describe()})");
    }

    private void OnUnequip(NetworkConnection conn, UnequipBroadcast request, Channel channel)
    {
        if (!TryGearChange(conn, out PlayerIdentity player)) return;
        IInventoryStore inventory = ServerStorage.Inventory;
        // The slot is range-checked as 0 to 3 before it is cast to GearSlot. Every failure here is
        // silent.
        if (inventory == null || request.Slot < 0 || request.Slot > 3 || !inventory.TryUnequip(player.CharacterId, (GearSlot)request.Slot))
        {
            return;
        }
        GearChanged(player);
        Debug.Log($"[Gear] {player.DisplayName} took off their {(GearSlot)request.Slot}.");
        Reply(conn, string.Empty, true, $"You take off your {((GearSlot)request.Slot).ToString().ToLowerInvariant()} piece.");
    }

    /// <summary>
    /// True if the connection is a live player allowed to change gear now. Gear off mid-melee is just
    /// a way to throw a fight, so it waits until out of combat.
    /// </summary>
    private bool TryGearChange(NetworkConnection conn, out PlayerIdentity player)
    {
        // Assigned first because a null _server short-circuits past TryGetPlayer, and the out
        // parameter must still be set.
        player = null;
        if (_server == null || !_server.TryGetPlayer(conn, out player)) return false;
        float now = Time.unscaledTime;
        if (_lastUseByClient.TryGetValue(conn.ClientId, out float lastAt) && now - lastAt < _cooldownSeconds) return false;
        // The timestamp is written before the combat check, so a refused attempt still starts a
        // new cooldown.
        _lastUseByClient[conn.ClientId] = now;
        // A player without a Health component passes this check.
        if (player.TryGetComponent(out Health hp) && (hp.IsDead || hp.SecondsSinceDamage < _gearOutOfCombatSeconds))
        {
            Reply(conn, string.Empty, false, "You cannot change gear in the middle of a fight.");
            return false;
        }
        return true;
    }

    private void GearChanged(PlayerIdentity player)
    {
        SendInventoryTo(player);
        // Bonuses change with the gear.
        if (player.TryGetComponent(out PlayerProgress progress))
        {
            // ServerStorage.Inventory is read again without a null check. Both callers have just
            // used it successfully.
            progress.SetEquipment(ServerStorage.Inventory.LoadEquipment(player.CharacterId));
        }
    }

    private void OnStorageMove(NetworkConnection conn, StorageMoveBroadcast request, Channel channel)
    {
        // Chest moves skip the shared cooldown.
        if (_server == null || !_server.TryGetPlayer(conn, out PlayerIdentity player)) return;
        // Only a chest the server knows as one, and only within walking distance of it.
        if (!Interactable.TryGet(request.ChestId, player.gameObject.scene, out Interactable target) || !(target is HomeChest)) return;
        Vector3 offset = target.transform.position - player.transform.position;
        offset.y = 0f;
        if (offset.magnitude > target.Range + _rangeSlack)
        {
            Reply(conn, request.ChestId, false, "You're too far from the chest.");
            return;
        }
        // An unknown item or an amount of zero or less is dropped without a reply.
        if (!ItemCatalog.TryGet(request.ItemId, out ItemCatalog.Item item) || request.Amount <= 0) return;
        // Key items may be taken out of the chest but not put into it.
        if (request.ToChest && item.Kind == ItemKind.KeyItem)
        {
            Reply(conn, request.ChestId, false, $"Keep the {item.Name.ToLowerInvariant()} with you.");
            return;
        }
        IInventoryStore inventory = ServerStorage.Inventory;
        // Large requests are capped. A request for 50000 moves at most 9999, and the log shows the
        // capped figure.
        int moved = Mathf.Min(request.Amount, 9999);
        if (inventory == null || !inventory.TryMoveStorage(player.CharacterId, item.Id, moved, request.ToChest))
        {
            Reply(conn, request.ChestId, false, request.ToChest ? "You don't have that many." : "The chest doesn't have that many.");
            return;
        }
        Debug.Log($"[Storage] {player.DisplayName} {(request.ToChest ? "stored" : "took out")} {moved} {item.Id}.");
        SendInventoryTo(player);
        SendStorageTo(player);
    }

    /// <summary>Sends what this player has stashed to them - after every move, among others.</summary>
    public void SendStorageTo(PlayerIdentity player)
    {
        IInventoryStore inventory = ServerStorage.Inventory;
        if (inventory == null || player.Owner == null || string.IsNullOrEmpty(player.CharacterId)) return;
        var ids = new System.Collections.Generic.List<string>();
        var amounts = new System.Collections.Generic.List<int>();
        foreach (var item in inventory.LoadStorage(player.CharacterId))
        {
            ids.Add(item.Key);
            amounts.Add(item.Value);
        }
        const int Batch = 12;
        // The start == 0 term forces at least one message. An empty stash still sends a First
        // message with empty arrays, which lets the client clear what it showed.
        for (int start = 0; start == 0 || start < ids.Count; start += Batch)
        {
            int count = Mathf.Min(Batch, ids.Count - start);
            _networkManager.ServerManager.Broadcast(player.Owner, new StorageBroadcast
            {
                First = start == 0,
                ItemIds = ids.GetRange(start, count).ToArray(),
                Quantities = amounts.GetRange(start, count).ToArray()
            });
        }
    }

    /// <summary>Shared checks: real player, within cooldown, something by that id, close enough, available.</summary>
    private bool TryReach(NetworkConnection conn, string id, out PlayerIdentity player, out Interactable target)
    {
        target = null;
        if (_server == null || !_server.TryGetPlayer(conn, out player)) { player = null; return false; }
        float now = Time.unscaledTime;
        // As in TryGearChange, the timestamp is stored before the target is resolved, so failed
        // attempts also start the cooldown.
        if (_lastUseByClient.TryGetValue(conn.ClientId, out float lastAt) && now - lastAt < _cooldownSeconds) return false;
        _lastUseByClient[conn.ClientId] = now;
        if (!Interactable.TryGet(id, player.gameObject.scene, out target))
        {
            Debug.Log($"[Interaction] {player.DisplayName} used {id} but it isn't in their scene ({player.gameObject.scene.name}); copies in: {Interactable.DescribeCopies(id)}");
            Reply(conn, id, false, "There's nothing there.");
            return false;
        }
        if (!target.Available)
        {
            Reply(conn, id, false, $"The {target.Label.ToLowerInvariant()} is gone for now.");
            return false;
        }
        Vector3 offset = target.transform.position - player.transform.position;
        offset.y = 0f;                                                       // reach is across the ground, not up
        // For example, with Range 2 a player 2.5 m away horizontally is allowed at any height
        // difference, and one at 3 m is refused.
        if (offset.magnitude > target.Range + _rangeSlack)
        {
            Reply(conn, id, false, "You're too far away.");
            return false;
        }
        return true;
    }

    private void Reply(NetworkConnection conn, string id, bool passed, string message)
    {
        // The result goes only to the requesting connection.
        _networkManager.ServerManager.Broadcast(conn, new InteractResultBroadcast { Id = id, Passed = passed, Message = message });
    }

    /// <summary>
    /// Marks something taken or back. Taken with a respawn time, it comes back once that has passed.
    /// Everyone is told, including anyone walking up right now.
    /// </summary>
    public void SetAvailable(Interactable target, bool available, float respawnSeconds = 0f)
    {
        target.SetAvailable(available);
        // A respawn is scheduled only when the item is taken with a positive time. Any other call
        // clears a pending respawn for that copy.
        if (!available && respawnSeconds > 0f)
        {
            // For example, SetAvailable(chest, false, 30) at time 100 stores 130. Update then
            // restores the chest on the first frame at or after 130.
            _respawnAt[target] = Time.unscaledTime + respawnSeconds;
        }
        else
        {
            _respawnAt.Remove(target);
        }
        // This overload has no connection, so every client is told, not only the player involved.
        _networkManager.ServerManager.Broadcast(new InteractableStateBroadcast { Ids = new[] { target.Id }, Available = new[] { available } });
    }

    private void Update()
    {
        // Time.unscaledTime is used here, as it is for the cooldowns, so respawns do not stretch
        // when Time.timeScale is lowered.
        if (_respawnAt.Count == 0 || !_networkManager.IsServerStarted) return;
        float now = Time.unscaledTime;
        _due.Clear();
        foreach (var pair in _respawnAt)
        {
            // An entry becomes due on the first frame where now reaches its stored time.
            if (now >= pair.Value) _due.Add(pair.Key);
        }
        foreach (Interactable target in _due)
        {
            // A copy destroyed meanwhile is dropped, so it is not checked again every frame.
            if (target != null)
            {
                // Passing true takes the else branch in SetAvailable, which removes the entry and
                // broadcasts the return to all clients.
                SetAvailable(target, true);
            }
            else
            {
                _respawnAt.Remove(target);
            }
        }
    }

    /// <summary>Gives an item and tells the server's authoritative inventory.</summary>
    public int GiveItem(PlayerIdentity player, string itemId, int amount)
    {
        IInventoryStore inventory = ServerStorage.Inventory;
        // Returns 0 without giving anything when there is no store or no character id.
        if (inventory == null || string.IsNullOrEmpty(player.CharacterId))
        {
            return 0;
        }
        // The return value is whatever the store reports as stored. The chat line below quotes the
        // requested amount.
        int stored = inventory.Add(player.CharacterId, itemId, amount);
        SendInventoryTo(player);
        if (amount > 0 && player.Owner != null)
        {
            // The chat component is optional. Without it the item is still given, just without a
            // message.
            MeadowChat chat = GetComponent<MeadowChat>();
            if (chat != null)
            {
                chat.SendTo(player.Owner, $"You receive: {amount} {ItemCatalog.DisplayName(itemId, amount)}.", ChatKind.Loot);
            }
        }
        return stored;
    }

    /// <summary>Sends this player what they have - called after every change to it.</summary>
    public void SendInventoryTo(PlayerIdentity player)
    {
        IInventoryStore inventory = ServerStorage.Inventory;
        if (inventory == null || player.Owner == null || string.IsNullOrEmpty(player.CharacterId)) return;
        var loaded = inventory.Load(player.CharacterId);
        // The arrays are filled in a single enumeration, so ItemIds[i] pairs with Quantities[i]
        // and EquippedSlots[i] with EquippedItems[i].
        var itemIds = new string[loaded.Count];
        var amounts = new int[loaded.Count];
        int index = 0;
        foreach (var item in loaded)
        {
            itemIds[index] = item.Key;
            amounts[index++] = item.Value;
        }
        var worn = inventory.LoadEquipment(player.CharacterId);
        var wornSlots = new int[worn.Count];
        var wornItems = new string[worn.Count];
        index = 0;
        foreach (var piece in worn)
        {
            // The slot goes over the wire as its integer value.
            wornSlots[index] = (int)piece.Key;
            wornItems[index++] = piece.Value;
        }
        _networkManager.ServerManager.Broadcast(player.Owner, new InventoryBroadcast { ItemIds = itemIds, Quantities = amounts, EquippedSlots = wornSlots, EquippedItems = wornItems });
    }

    /// <summary>An arriving player needs to know which things are already out - they would otherwise reappear.</summary>
    private void SendStateTo(PlayerIdentity player)
    {
        var gone = new System.Collections.Generic.List<string>();
        // Scans every registered interactable across all scenes, not only the player's scene, and
        // skips destroyed ones.
        foreach (Interactable target in Interactable.All)
        {
            if (target != null && !target.Available) gone.Add(target.Id);
        }
        // Unlike SendStorageTo, nothing is sent when nothing is gone.
        if (gone.Count == 0 || player.Owner == null) return;
        const int Batch = 12;
        // Pieces of 12 ids. For example, 25 gone ids go out as 12, 12 and 1.
        for (int start = 0; start < gone.Count; start += Batch)
        {
            int count = Mathf.Min(Batch, gone.Count - start);
            _networkManager.ServerManager.Broadcast(player.Owner, new InteractableStateBroadcast
            {
                Ids = gone.GetRange(start, count).ToArray(),
                Available = new bool[count]
            });
        }
    }

    private void OnRemoteConnectionState(NetworkConnection conn, RemoteConnectionStateArgs args)
    {
        // Only the Stopped state matters here. Dropping the entry keeps the map to live
        // connections.
        if (args.ConnectionState == RemoteConnectionState.Stopped)
        {
            _lastUseByClient.Remove(conn.ClientId);
        }
    }
}
