/*
 * Shows the waystone destination menu on the client. OnMenu rebuilds the rows from the server's
 * broadcast and opens the panel. Each Travel button sends a request carrying the remembered source
 * stone id, then closes the panel. Update closes it on Escape or when the local player moves too
 * far, and a stopped client connection also closes it. The static IsOpen and OwnsEscapeThisFrame
 * let other scripts see that the panel is showing or has just consumed Escape.
 */
using System.Collections;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The waystone's destination menu. The server opens it per player; the travel request goes
/// back, and the server decides whether it's allowed (see TravelManager). Coordinates never
/// leave the server — to a client a destination is a name and an id.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class TravelPanel : MonoBehaviour
{
    /// <summary>
    /// Measured from where the local player stood when the menu opened, not from the stone.
    /// </summary>
    [SerializeField] private float _closeDistance = 6f;

    /// <summary>
    /// Static so other scripts can query it without a reference, and reset in OnDestroy.
    /// </summary>
    public static bool IsOpen { get; private set; }

    // The Esc that closed the panel this frame shouldn't also reach other handlers.
    private static int _closedFrame = -1;
    /// <summary>
    /// Compares frame numbers, so after a close this stays true only for the rest of that frame.
    /// </summary>
    public static bool OwnsEscapeThisFrame => IsOpen || _closedFrame == Time.frameCount;

    private NetworkManager _networkManager;
    private VisualElement _root;
    private Label _title;
    private VisualElement _list;

    private string _fromId;
    private Vector3 _openedAt;

    private void Start()
    {
        // On a server launch the panel is disabled before any lookup. Update never runs, and
        // OnDestroy skips unregistering because _networkManager stays null.
        if (MeadowServer.IsServerLaunch)
        {
            enabled = false;
            return;
        }

        _networkManager = FishNet.InstanceFinder.NetworkManager;

        VisualElement doc = GetComponent<UIDocument>().rootVisualElement;
        _root = doc.Q<VisualElement>("travel-root");
        _title = doc.Q<Label>("travel-title");
        _list = doc.Q<VisualElement>("travel-list");

        doc.Q<Button>("travel-close-button").clicked += Close;

        // Hidden until the server's menu broadcast arrives.
        _root.style.display = DisplayStyle.None;

        _networkManager.ClientManager.RegisterBroadcast<TravelMenuBroadcast>(OnMenu);
        _networkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;

        StartCoroutine(RunTestHooks());
    }

    private void OnDestroy()
    {
        IsOpen = false;
        if (_networkManager != null)
        {
            _networkManager.ClientManager.UnregisterBroadcast<TravelMenuBroadcast>(OnMenu);
            _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
        }
    }

    // -autotravel "<destination id>": travel automatically once the menu opens (end-to-end test hook).
    private IEnumerator RunTestHooks()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        int i = System.Array.IndexOf(args, "-autotravel");
        // The flag needs a value after it: "-autotravel dungeon:crypt" requests that id, while a
        // trailing "-autotravel" does nothing.
        if (i < 0 || i + 1 >= args.Length) yield break;

        yield return new WaitUntil(() => IsOpen);
        // Waits one unscaled second after the menu opens, then requests travel as if the button
        // were clicked.
        yield return new WaitForSecondsRealtime(1f);
        Debug.Log($"[Travel] Test travel to {args[i + 1]}");
        Travel(args[i + 1]);
    }

    // ---- Menu ----

    private void OnMenu(TravelMenuBroadcast menu, Channel channel)
    {
        _fromId = menu.FromId;
        _title.text = menu.FromName;

        _list.Clear();
        // Null Ids count as no destinations, which shows the empty message. Names and IsDungeon
        // are read at the same indices, so they must be at least as long.
        int count = menu.Ids?.Length ?? 0;
        if (count == 0)
        {
            var empty = new Label("No other places yet. Touch more waystones on your travels, or clear a dungeon, and they'll appear here.");
            empty.AddToClassList("craft-empty");
            _list.Add(empty);
        }

        for (int i = 0; i < count; i++)
        {
            var row = new VisualElement();
            row.AddToClassList("craft-row");

            var name = new Label(menu.Names[i]);
            name.AddToClassList("craft-name");
            row.Add(name);

            var kind = new Label(menu.IsDungeon[i] ? "Dungeon" : "Waystone");
            kind.AddToClassList("travel-kind");
            row.Add(kind);

            // Copied into a local so each button's lambda captures its own id instead of the
            // shared loop variable.
            string id = menu.Ids[i];
            var use = new Button(() => Travel(id)) { text = "Travel" };
            use.AddToClassList("login-button");
            use.AddToClassList("bag-use-button");
            row.Add(use);

            _list.Add(row);
        }

        // Records the opening position for the walk-away check in Update.
        _openedAt = LocalPosition();
        _root.style.display = DisplayStyle.Flex;
        _root.BringToFront();
        IsOpen = true;
        Debug.Log($"[Travel] Menu at {menu.FromName}: {count} destination(s)");
    }

    private void Travel(string toId)
    {
        // When the client isn't started no request is sent, but the panel still closes.
        if (_networkManager != null && _networkManager.ClientManager.Started)
            _networkManager.ClientManager.Broadcast(new TravelRequestBroadcast { FromId = _fromId, ToId = toId });

        Close();
    }

    // ---- Lifecycle ----

    private void Update()
    {
        if (!IsOpen) return;

        var kb = UnityEngine.InputSystem.Keyboard.current;
        // Escape while typing in chat is left to the chat box and doesn't close the panel.
        if (kb != null && kb.escapeKey.wasPressedThisFrame && !ChatBox.IsTyping)
        {
            Close();
            return;
        }

        // Walked off. Also covers local teleports.
        if (Vector3.Distance(LocalPosition(), _openedAt) > _closeDistance)
            Close();
    }

    private void Close()
    {
        // Repeat calls do nothing, so _closedFrame only marks a real close.
        if (!IsOpen) return;
        IsOpen = false;
        _closedFrame = Time.frameCount;
        _root.style.display = DisplayStyle.None;
    }

    private static Vector3 LocalPosition()
    {
        foreach (PlayerIdentity p in PlayerIdentity.Active)
        {
            // The first owned player wins. With none, Vector3.zero is returned, so opening and
            // updating without one measures zero distance and never closes.
            if (p != null && p.IsOwner) return p.transform.position;
        }
        return Vector3.zero;
    }

    private void OnClientConnectionState(ClientConnectionStateArgs args)
    {
        // Only the Stopped state closes the panel; other connection changes leave it open.
        if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Stopped) Close();
    }
}
