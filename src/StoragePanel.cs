/*
 * The client side of the home chest window. InteractionClient.OnChestOpened remembers the chest,
 * shows this panel and opens the bag. Take buttons, the store-all button, the static Store and the
 * headless test coroutines all end in Move, which only sends a StorageMoveBroadcast to the server.
 * The chest's contents arrive as StorageBroadcast batches that are handed to ClientStorage, and
 * storage or inventory changes rebuild the list while it is shown. The static IsOpen, _closedFrame
 * and _instance are the state other windows read, and Update closes the panel on Escape, on
 * leaving the world, or on walking out of reach.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Your home chest.
///
/// Stand next to it and open it: the window is the bag's twin, the chest's
/// stock listed here, your own in the bag. The bag opens with it, because a
/// bag you cannot see is a bag you cannot use.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class StoragePanel : MonoBehaviour
{
    public static bool IsOpen { get; private set; }

    public static bool ShiftHeld => Keyboard.current != null && Keyboard.current.shiftKey.isPressed;

    /// <summary>
    /// True while the chest window owns the Escape press — open, or closed this
    /// very frame — so no other window reacts to the same press.
    /// </summary>
    static int _closedFrame = -1;
    /// <summary>
    /// SetOpen(false) stamps the current frame, so when Escape closes the chest, windows checked
    /// later in that same frame still see the press as taken.
    /// </summary>
    public static bool OwnsEscapeThisFrame => IsOpen || _closedFrame == Time.frameCount;

    static StoragePanel _instance;

    NetworkManager _networkManager;
    VisualElement _doc;
    VisualElement _root;
    Label _summary;
    ScrollView _list;
    Label _empty;

    HomeChest _chest;

    /// <summary>
    /// Store without opening anything: moves the items from the bag into the
    /// chest that was last opened.
    /// </summary>
    public static void Store(string itemId, int amount)
    {
        // Does nothing before Start has run or on a server launch, and it targets the last chest
        // opened even if the window is now closed; Move adds its own guards.
        _instance?.Move(itemId, amount, toChest: true);
    }

    void Start()
    {
        // A server launch turns the component off before subscribing to anything, which is why
        // OnDestroy checks _networkManager for null.
        if (MeadowServer.IsServerLaunch) { enabled = false; return; }
        _instance = this;

        _networkManager = InstanceFinder.NetworkManager;
        _networkManager.ClientManager.RegisterBroadcast<StorageBroadcast>(OnStorage);
        _networkManager.ClientManager.OnClientConnectionState += OnConnectionState;
        InteractionClient.OnChestOpened += OnChestOpened;
        ClientStorage.Changed += Refresh;
        ClientInventory.Changed += Refresh;

        _doc = GetComponent<UIDocument>().rootVisualElement;

        _root = new VisualElement { name = "storage-root" };
        _root.AddToClassList("bag-panel");
        _root.AddToClassList("storage-panel");

        var header = new VisualElement();
        header.AddToClassList("talent-header");
        var title = new Label("Home chest");
        title.AddToClassList("talent-title");
        _summary = new Label();
        _summary.AddToClassList("talent-points");
        header.Add(title);
        header.Add(_summary);
        var spacer = new VisualElement();
        spacer.style.flexGrow = 1f;
        header.Add(spacer);
        var close = new Button(() => SetOpen(false)) { text = "Close (Esc)" };
        close.AddToClassList("login-button");
        close.AddToClassList("talent-button");
        header.Add(close);
        _root.Add(header);

        var sorts = new VisualElement();
        sorts.AddToClassList("bag-sorts");
        var store = new Button(StoreAllMaterials)
        {
            text = "Store all materials",
            tooltip = "Puts every flower, ore, log, crop and monster part from your bag in the chest."
        };
        store.AddToClassList("bag-tab");
        sorts.Add(store);
        _root.Add(sorts);

        _list = new ScrollView();
        _list.AddToClassList("bag-list");
        _root.Add(_list);

        _empty = new Label("The chest is empty. Store things from your bag (on the right).");
        _empty.AddToClassList("prof-empty");
        _root.Add(_empty);

        var hint = new Label(
            "Click to move one, Shift+click to move the whole stack. Only you can open your chest.");
        hint.AddToClassList("prof-entry-sub");
        hint.AddToClassList("bag-hint");
        _root.Add(hint);

        // Hidden until a chest opens; SetOpen switches it to Flex.
        _root.style.display = DisplayStyle.None;
        _doc.Add(_root);

        // Both coroutines start on every client, and each ends at once unless its flag is on the
        // command line.
        StartCoroutine(TestMoves("-autostore", toChest: true));
        StartCoroutine(TestMoves("-autotake", toChest: false));
    }

    /// <summary>
    /// HEADLESS TESTS: `-autotake Flowers:25,Stone:20@1` waits until a chest is
    /// open, then after the given delay takes/stores the items.
    /// </summary>
    System.Collections.IEnumerator TestMoves(string flag, bool toChest)
    {
        string[] args = System.Environment.GetCommandLineArgs();
        int index = System.Array.IndexOf(args, flag);
        // The flag needs a value after it; a flag as the last argument is ignored.
        if (index < 0 || index + 1 >= args.Length) yield break;

        string[] spec = args[index + 1].Split('@');
        // For "Flowers:25,Stone:20@1" the split gives "Flowers:25,Stone:20" and "1", so the moves
        // start one second after the chest opens; without "@" the delay is one second too.
        float at = spec.Length > 1
            ? float.Parse(spec[1], System.Globalization.CultureInfo.InvariantCulture)
            : 1f;

        // Realtime waits, so the delays are not affected by the time scale.
        yield return new WaitUntil(() => IsOpen);
        yield return new WaitForSecondsRealtime(at);

        foreach (var entry in spec[0].Split(','))
        {
            string[] pair = entry.Split(':');
            // An entry without a colon moves one, so "Stone" stores or takes a single stone.
            int amount = pair.Length > 1 ? int.Parse(pair[1]) : 1;
            Debug.Log($"[Storage] Test {(toChest ? "store" : "take")} {amount} {pair[0]}");
            Move(pair[0], amount, toChest);
            yield return new WaitForSecondsRealtime(0.3f);
        }
    }

    void OnDestroy()
    {
        // IsOpen is static and would otherwise outlive this panel and make OwnsEscapeThisFrame
        // report true.
        IsOpen = false;
        InteractionClient.OnChestOpened -= OnChestOpened;
        ClientStorage.Changed -= Refresh;
        ClientInventory.Changed -= Refresh;
        if (_networkManager != null)
        {
            _networkManager.ClientManager.UnregisterBroadcast<StorageBroadcast>(OnStorage);
            _networkManager.ClientManager.OnClientConnectionState -= OnConnectionState;
        }
        // Clears the shared instance only if it still points here.
        if (_instance == this) _instance = null;
    }

    /// <summary>
    /// The panel keeps no counts of its own; the server's batches go straight into ClientStorage,
    /// which Refresh reads.
    /// </summary>
    void OnStorage(StorageBroadcast batch, Channel channel) => ClientStorage.Apply(batch);

    void OnConnectionState(ClientConnectionStateArgs args)
    {
        // Only the Starting state acts: a new connection closes the window and drops the previous
        // session's chest contents.
        if (args.ConnectionState != LocalConnectionState.Starting) return;
        SetOpen(false);
        ClientStorage.Clear();
    }

    /// <summary>Opening a chest opens its contents AND your bag — one action, both windows.</summary>
    void OnChestOpened(HomeChest chest)
    {
        // The chest stays remembered after the window closes, which is what the static Store
        // relies on.
        _chest = chest;
        SetOpen(true);
        BagPanel.Open();
    }

    void Update()
    {
        if (!IsOpen) return;
        // Escape is ignored while typing in chat, so closing a chat line does not also close the
        // chest.
        if ((Keyboard.current?.escapeKey.wasPressedThisFrame == true && !ChatBox.IsTyping)
            || !CharacterScreen.InWorld || !InReach())
            SetOpen(false);
    }

    /// <summary>Whether the local player still stands within the chest's reach; walking away closes it.</summary>
    bool InReach()
    {
        if (_chest == null) return false;

        foreach (var identity in PlayerIdentity.Active)
        {
            if (identity == null || !identity.IsOwner) continue;

            // Height is dropped, so only horizontal distance counts: with Range 3 a player 4 units
            // away stays open (4 ≤ 4.5) and one 5 units away closes it.
            var difference = _chest.transform.position - identity.transform.position;
            difference.y = 0f;
            return difference.magnitude <= _chest.Range + 1.5f;
        }
        // The first owned identity decides; with no owned player the chest counts as out of reach.
        return false;
    }

    void SetOpen(bool open)
    {
        // Repeated calls with the same state return early, so a second close does not move
        // _closedFrame and a second open does not rebuild the list.
        if (open == IsOpen) return;
        if (!open) _closedFrame = Time.frameCount;
        IsOpen = open;
        _root.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open)
        {
            _root.BringToFront();
            // Refresh ignores changes while closed, so the list is rebuilt on every opening.
            Refresh();
        }
        // The bag is refreshed on both opening and closing.
        BagPanel.RefreshIfOpen();
    }

    void Move(string itemId, int amount, bool toChest)
    {
        // Only a request is sent; the chest and bag counts change when the server answers with its
        // own broadcasts.
        if (_chest == null || amount <= 0 || !_networkManager.ClientManager.Started) return;

        _networkManager.ClientManager.Broadcast(new StorageMoveBroadcast
        {
            ChestId = _chest.Id,
            ItemId = itemId,
            Amount = amount,
            ToChest = toChest
        });
    }

    void StoreAllMaterials()
    {
        // A copy: every move changes the bag, which would invalidate the
        // enumeration otherwise.
        foreach (var pair in new List<KeyValuePair<string, int>>(ClientInventory.Items))
        {
            if (!ItemCatalog.TryGet(pair.Key, out var item)) continue;
            // Only reagents and monster parts are stored, each as its whole stack.
            if (item.Kind is ItemKind.Reagent or ItemKind.MonsterPart)
                Move(item.Id, pair.Value, toChest: true);
        }
    }

    void Refresh()
    {
        // Changes while closed are skipped; SetOpen rebuilds on opening.
        if (!IsOpen) return;

        _list.Clear();
        int rows = 0;
        int total = 0;
        string group = null;

        var entries = new List<ItemCatalog.Item>();
        foreach (var item in ItemCatalog.All)
            if (ClientStorage.Count(item.Id) > 0) entries.Add(item);

        // Sorting by kind label first keeps each kind together, which the header logic below needs
        // to emit one header per kind.
        entries.Sort((first, second) =>
        {
            int byKind = string.Compare(
                ItemCatalog.KindLabel(first.Kind), ItemCatalog.KindLabel(second.Kind),
                StringComparison.Ordinal);
            return byKind != 0 ? byKind : string.Compare(first.Name, second.Name, StringComparison.OrdinalIgnoreCase);
        });

        foreach (var item in entries)
        {
            int count = ClientStorage.Count(item.Id);
            rows++;
            total += count;

            string kind = ItemCatalog.KindLabel(item.Kind);
            // A header is added whenever the kind label differs from the previous row's.
            if (kind != group)
            {
                group = kind;
                var header = new Label(kind.ToUpperInvariant());
                header.AddToClassList("prof-group");
                _list.Add(header);
            }

            var row = new VisualElement();
            row.AddToClassList("bag-row");

            var name = new Label(count == 1 ? item.Name : item.PluralName);
            name.AddToClassList("bag-row-name");
            row.Add(name);

            // Copied into a local for the closure; Shift and the chest count are read at click
            // time, so Shift+click takes the whole current stack.
            string itemId = item.Id;
            var take = new Button(() => Move(itemId, ShiftHeld ? ClientStorage.Count(itemId) : 1, toChest: false))
            {
                text = "Take",
                tooltip = "Click: one. Shift+click: all of them."
            };
            take.AddToClassList("login-button");
            take.AddToClassList("bag-small-button");
            row.Add(take);

            var quantity = new Label($"×{count}");
            quantity.AddToClassList("bag-row-count");
            row.Add(quantity);

            _list.Add(row);
        }

        // With 3 stones in one stack this reads "3 items · 1 kind"; with nothing stored it reads
        // "empty" and the empty label shows.
        _summary.text = rows == 0
            ? "empty"
            : $"{total} item{(total == 1 ? "" : "s")} · {rows} kind{(rows == 1 ? "" : "s")}";
        _empty.style.display = rows == 0 ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
