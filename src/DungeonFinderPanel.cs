using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The dungeon finder (J): every dungeon with whether you have found it, your clears and best
/// time, your party's size, and a button that queues the party for it. The list and the queue
/// are the server's (see DungeonManager); it answers a queue with a status line, also when it
/// refuses one.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class DungeonFinderPanel : MonoBehaviour
{
    /// <summary>Whether the finder is showing.</summary>
    public static bool IsOpen { get; private set; }

    // The frame the finder closed, so the Escape that closed it isn't handled again.
    private static int _closedFrame = -1;
    /// <summary>True while open and on the frame it closed, so EscapeMenu and the target yield.</summary>
    public static bool OwnsEscapeThisFrame => IsOpen || _closedFrame == Time.frameCount;

    private NetworkManager _networkManager;
    private VisualElement _root;
    private Label _party;
    private VisualElement _list;
    private Label _status;

    private void Start()
    {
        // The dedicated server has no UI, so the panel disables itself before building any.
        if (MeadowServer.IsServerLaunch)
        {
            enabled = false;
            return;
        }

        _networkManager = FishNet.InstanceFinder.NetworkManager;

        _root = new VisualElement { name = "dungeon-finder" };
        _root.Add(new Label("Dungeon Finder"));
        _party = new Label { name = "dungeon-finder-party" };
        _root.Add(_party);
        _list = new ScrollView { name = "dungeon-finder-list" };
        _root.Add(_list);
        _status = new Label { name = "dungeon-finder-status" };
        _root.Add(_status);
        _root.Add(new Button(() => SetOpen(false)) { name = "dungeon-finder-close", text = "Close (J)" });
        _root.style.display = DisplayStyle.None;
        GetComponent<UIDocument>().rootVisualElement.Add(_root);

        _networkManager.ClientManager.RegisterBroadcast<DungeonListBroadcast>(OnList);
        _networkManager.ClientManager.RegisterBroadcast<DungeonQueueStatusBroadcast>(OnStatus);
        _networkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;
    }

    private void OnDestroy()
    {
        IsOpen = false;
        if (_networkManager != null)
        {
            _networkManager.ClientManager.UnregisterBroadcast<DungeonListBroadcast>(OnList);
            _networkManager.ClientManager.UnregisterBroadcast<DungeonQueueStatusBroadcast>(OnStatus);
            _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
        }
    }

    private void Update()
    {
        // Leaving the world closes the finder.
        if (!CharacterScreen.InWorld)
        {
            if (IsOpen) SetOpen(false);
            return;
        }

        Keyboard keyboard = Keyboard.current;
        // A J typed into chat, or pressed behind the escape menu, doesn't toggle the finder.
        if (keyboard == null || ChatBox.IsTyping || EscapeMenu.IsOpen) return;
        if (keyboard[Key.J].wasPressedThisFrame) SetOpen(!IsOpen);
        else if (IsOpen && keyboard.escapeKey.wasPressedThisFrame) SetOpen(false);
    }

    private void SetOpen(bool open)
    {
        // Only an open-to-closed change claims the frame's Escape.
        if (!open && IsOpen) _closedFrame = Time.frameCount;
        IsOpen = open;
        _root.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (!open) return;
        _root.BringToFront();
        _status.text = "";
        RequestList();
    }

    private void RequestList()
    {
        if (_networkManager.ClientManager.Started)
            _networkManager.ClientManager.Broadcast(new DungeonListRequestBroadcast());
    }

    private void Queue(string dungeonId)
    {
        if (_networkManager.ClientManager.Started)
            _networkManager.ClientManager.Broadcast(new DungeonQueueRequestBroadcast { DungeonId = dungeonId });
    }

    private void OnList(DungeonListBroadcast list, Channel channel)
    {
        _party.text = (list.PartySize > 1 ? $"Party of {list.PartySize}" : "On your own")
            + (list.InDungeon ? " · you are in a dungeon" : "");

        _list.Clear();
        // The arrays share one index per dungeon; a null id array counts as empty.
        for (int i = 0; i < (list.Ids?.Length ?? 0); i++)
        {
            var row = new VisualElement();
            row.Add(new Label(list.Names[i]));
            row.Add(new Label(Record(list.Found[i], list.Clears[i], list.BestSeconds[i])));
            // Copied so each button queues for its own dungeon.
            string id = list.Ids[i];
            row.Add(new Button(() => Queue(id)) { name = "dungeon-queue-" + id, text = "Queue" });
            _list.Add(row);
        }
    }

    private static string Record(bool found, int clears, float bestSeconds)
    {
        if (!found) return "Not found yet";
        if (clears == 0) return "Found · not cleared yet";
        int best = (int)bestSeconds;
        return $"Cleared {clears}× · best {best / 60}:{best % 60:00}";
    }

    private void OnStatus(DungeonQueueStatusBroadcast status, Channel channel)
    {
        _status.text = status.Seconds > 0f ? $"{status.Message} It pops in {status.Seconds:0} s." : status.Message;
        // A queue that popped may have moved the party into a dungeon, so the list is fetched again.
        if (IsOpen) RequestList();
    }

    private void OnClientConnectionState(ClientConnectionStateArgs args)
    {
        if (args.ConnectionState == LocalConnectionState.Stopped && IsOpen) SetOpen(false);
    }
}
