using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

/// <summary>
/// The chat line: a small movable, resizable panel with a tabbed message log and one input.
/// Enter opens it for a message, Enter sends and closes it, Esc just closes it.
///
/// Lines come in several styles: players' own lines (name in the sender's chosen colour), party
/// and world lines, and system, combat, experience, loot and NPC lines, each in a fixed colour.
/// Other code adds a local-only line through AddLocal.
///
/// Server-only launches leave this disabled: the server has no UI.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class ChatBox : MonoBehaviour
{
    // Lines kept in history, and lines kept on screen in the log.
    const int MaxHistory = 300;
    const int MaxLines = 120;
    static readonly Vector2 MinSize = new Vector2(300, 80);
    static readonly Vector2 MaxSize = new Vector2(1400, 900);
    const float DefaultWidth = 460f;
    const float DefaultLogHeight = 150f;
    const float Margin = 16f;

    public static bool IsTyping { get; private set; }

    /// <summary>
    /// Systems that care what players say (currently: quest NpcTrigger storybeats) subscribe here.
    /// Fired on the client for every Say line received, with the sender and the text.
    /// </summary>
    public static event Action<string, string> OnPlayerSaid;
    static ChatBox _instance;

    NetworkManager _networkManager;
    // _root holds the tab bar, the log and the input - the draggable/resizable panel. _doc is the
    // full-screen document behind it, kept around to clamp the panel and float the settings menu.
    VisualElement _doc;
    VisualElement _root;
    VisualElement _tabBar;
    ScrollView _log;
    TextField _input;
    Label _channelLabel;
    Label _hint;
    VisualElement _settings;
    int _openedFrame = -1, _focusTries, _pendingFrame, _lengthAtPending, _lengthLastFrame;
    bool _manualTyping; // this frame's keyboard isn't reaching the field; type into it ourselves
    readonly StringBuilder _pendingText = new StringBuilder();
    Keyboard _textKeyboard;
    bool _shown;

    TabList _tabs;
    readonly List<Button> _tabButtons = new List<Button>();
    readonly List<(ChatKind kind, string line)> _history = new List<(ChatKind kind, string line)>();
    ChatKind _channel;

    // Panel rect, measured from the bottom-left of the window.
    float _left = Margin, _bottom = Margin, _width = DefaultWidth, _logHeight = DefaultLogHeight;
    Drag _drag;
    Vector2Int _dragEdges;
    Vector2 _dragStart;
    (float left, float bottom, float width, float height) _rectAtStart;
    bool _dragMoved;
    int _pressedTab = -1;

    /// <summary>Every category the input offers, heading and colour swatch for its toggle.</summary>
    public static readonly (ChatKind kind, string label, string group, string hex)[] Categories =
    {
        (ChatKind.Say, "Say", "Chat", "F4EEDC"),
        (ChatKind.World, "World", "Chat", "FFC98F"),
        (ChatKind.Party, "Party", "Chat", "9FD4FF"),
        (ChatKind.Combat, "Combat", "Combat", "FFA898"),
        (ChatKind.Experience, "Experience", "Combat", "C9AEFF"),
        (ChatKind.Loot, "Loot", "Combat", "A6E38A"),
        (ChatKind.Npc, "NPC dialogue", "Other", "F3E58A"),
        (ChatKind.System, "System", "Other", "E8DDB5"),
    };

    static readonly string[] Groups = { "Chat", "Combat", "Other" };
    static int _closedFrame = -1; // frame Esc closed the input, so the pause menu doesn't also open on it

    /// <summary>True while Escape closed the chat line this frame; the pause menu stays shut too.</summary>
    public static bool OwnsEscapeThisFrame => IsTyping || _closedFrame == Time.frameCount;

    int _activeTab;

    void Start()
    {
        if (MeadowServer.IsServerLaunch) { enabled = false; return; }

        _instance = this;
        _networkManager = InstanceFinder.NetworkManager;
        _networkManager.ClientManager.RegisterBroadcast<ChatMessageBroadcast>(OnChatMessage);
        _networkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;

        _doc = GetComponent<UIDocument>().rootVisualElement;
        _root = _doc.Q<VisualElement>("chat-root");
        _log = _doc.Q<ScrollView>("chat-log");
        _input = _doc.Q<TextField>("chat-input");
        _channelLabel = _doc.Q<Label>("chat-channel");
        _hint = _doc.Q<Label>("chat-hint");
        _input.maxLength = MeadowChat.MaxLength;
        _input.RegisterValueChangedCallback(OnInputChanged);
        // Clicking the field hands typing back to the field itself. Trickle-down means this runs
        // before the field handles the press.
        _input.RegisterCallback<PointerDownEvent>(_ => _manualTyping = false, TrickleDown.TrickleDown);

        _tabBar = new VisualElement { name = "chat-tabs" };
        _tabBar.AddToClassList("chat-tabs");
        _root.Insert(0, _tabBar);
        // NoTrickleDown lets the tab buttons' trickle-down handlers run first and pass their own
        // index.
        _tabBar.RegisterCallback<PointerDownEvent>(e => BeginMove(e, -1), TrickleDown.NoTrickleDown);
        AddEdgeHandles();

        _root.RegisterCallback<PointerMoveEvent>(OnDragMove);
        _root.RegisterCallback<PointerUpEvent>(OnDragEnd);
        // Losing pointer capture some other way ends the drag, so moves aren't applied without a
        // pressed pointer.
        _root.RegisterCallback<PointerCaptureOutEvent>(_ => _drag = Drag.None);

        LoadTabs();
        _left = PlayerPrefs.GetFloat("chat.left", Margin);
        _bottom = PlayerPrefs.GetFloat("chat.bottom", Margin);
        _width = PlayerPrefs.GetFloat("chat.width", DefaultWidth);
        _logHeight = PlayerPrefs.GetFloat("chat.height", DefaultLogHeight);
        ApplyRect();
        BuildTabBar();
        // Closed by default: the log stays visible, the input only opens for a message.
        SetTyping(false);
        // _shown starts false, so Show(false) would return early. Setting it true first makes the
        // hide actually apply display None.
        _shown = true; // so Show(false) below actually hides the panel until the player is in the world
        Show(false);

        // Command-line test hooks for driving the chat line without real keystrokes.
        StartCoroutine(RunTestHooks());
    }

    /// <summary>
    /// Opt-in seams for testing the chat line where it can't take real keystrokes:
    ///   -autochat "text" sends text (after -autochatDelay seconds, default 6);
    ///   -autochattab "Name@delay" adds a combat tab with that name and selects it;
    ///   -autochatsettings "delay" opens the active tab's settings menu;
    ///   -autochattype "a|b@delay" opens the chat line for each step, queues each character as
    ///   a text event, then presses Enter to send.
    /// Delays are seconds after the player enters the world.
    /// </summary>
    IEnumerator RunTestHooks()
    {
        string[] argv = Environment.GetCommandLineArgs();
        string Arg(string name)
        {
            int i = Array.IndexOf(argv, name);
            // Returns the value after the flag, or null if the flag is missing or comes last.
            return i >= 0 && i + 1 < argv.Length ? argv[i + 1] : null;
        }

        yield return new WaitUntil(() => CharacterScreen.InWorld);

        string autoChat = Arg("-autochat");
        if (autoChat != null)
        {
            float delay = 6f;
            if (Arg("-autochatDelay") is string d && float.TryParse(d, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float given)) delay = given;
            yield return new WaitForSecondsRealtime(delay);
            Send(autoChat);
        }

        string autoTab = Arg("-autochattab");
        if (autoTab != null)
        {
            string[] parts = autoTab.Split('@');
            // A delay part that won't parse throws here and ends this coroutine's remaining hooks.
            yield return new WaitForSecondsRealtime(parts.Length > 1 ? float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : 3f);
            _tabs.Tabs.Add(new Tab { Name = parts[0], Mask = Bit(ChatKind.Combat) });
            SaveTabs();
            SelectTab(_tabs.Tabs.Count - 1);
            Debug.Log($"[Chat] Test tab {parts[0]} added");
        }

        string autoSettings = Arg("-autochatsettings");
        if (autoSettings != null)
        {
            yield return new WaitForSecondsRealtime(float.Parse(autoSettings, System.Globalization.CultureInfo.InvariantCulture));
            OpenSettings(_activeTab);
        }

        string autoType = Arg("-autochattype");
        if (autoType != null)
        {
            string[] parts = autoType.Split('@');
            yield return new WaitForSecondsRealtime(parts.Length > 1 ? float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : 6f);
            Keyboard keyboard = Keyboard.current;
            foreach (string keys in parts[0].Split('|'))
            {
                // Enter opens the chat line for this step.
                yield return PressKey(keyboard, Key.Enter);
                yield return new WaitForSecondsRealtime(0.3f);
                // One frame per character, like real typing.
                Debug.Log($"[Chat] Test typing: input open {IsTyping}, focused {InputFocused}");
                foreach (char c in keys)
                {
                    InputSystem.QueueTextEvent(keyboard, c);
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(0.2f);
                Debug.Log($"[Chat] Test typed \"{_input.value}\" in {_channel}");
                yield return PressKey(keyboard, Key.Enter);
                yield return new WaitForSecondsRealtime(0.6f);
            }
        }
    }

    static IEnumerator PressKey(Keyboard keyboard, Key key)
    {
        // Held for two frames, then released.
        InputSystem.QueueStateEvent(keyboard, new KeyboardState(key));
        yield return null;
        yield return null;
        InputSystem.QueueStateEvent(keyboard, new KeyboardState());
        yield return null;
    }

    // True while the chat field, or an element inside it, has keyboard focus.
    bool InputFocused
    {
        get
        {
            VisualElement focused = _input.focusController?.focusedElement as VisualElement;
            return focused != null && (focused == _input || _input.Contains(focused));
        }
    }

    void OnDestroy()
    {
        IsTyping = false;
        if (_textKeyboard != null) _textKeyboard.onTextInput -= OnTextInput;
        if (_instance == this) _instance = null;
        if (_networkManager == null) return;

        _networkManager.ClientManager.UnregisterBroadcast<ChatMessageBroadcast>(OnChatMessage);
        _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
    }

    /// <summary>Adds a line to this player's own log only; nothing is sent over the network.</summary>
    public static void AddLocal(ChatKind kind, string text)
    {
        // An empty sender and a colour of -1 mean no name part. Every local kind except Say, Party
        // and World ignores both.
        if (_instance != null) _instance.AddLine(kind, Format(kind, "", -1, MeadowChat.Clean(text)));
    }

    void Update()
    {
        Show(CharacterScreen.InWorld);
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null || !_shown) return;

        // Re-subscribe only when the current keyboard changes.
        if (_textKeyboard != keyboard)
        {
            if (_textKeyboard != null) _textKeyboard.onTextInput -= OnTextInput;
            _textKeyboard = keyboard;
            keyboard.onTextInput += OnTextInput;
        }

        if (IsTyping) CheckTyping(keyboard);

        // For a few frames after opening, keep claiming focus until the field has it.
        if (IsTyping && _focusTries > 0 && !InputFocused)
        {
            _focusTries--;
            ClaimKeyboard();
            _input.Focus();
        }

        // Enter opens the input, sends, and closes it; Esc closes it without sending.
        bool submitPressed = keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame;
        if (IsTyping)
        {
            // Return after Escape, so an Enter in the same frame doesn't reopen the input.
            if (keyboard.escapeKey.wasPressedThisFrame) { SetTyping(false); return; }
            if (submitPressed && _openedFrame != Time.frameCount)
            {
                Send(_input.value);
                SetTyping(false);
            }
        }
        else if (submitPressed && !EscapeMenu.IsOpen && !QuestClient.IsOpen)
        {
            SetTyping(true);
        }
    }

    /// <summary>Bit for one ChatKind: bit index = enum byte value.</summary>
    static int Bit(ChatKind kind) => 1 << (byte)kind;

    /// <summary>Every known category except the given ones - new tabs name only what they drop.</summary>
    static int AllBut(params ChatKind[] kinds)
    {
        int mask = 0;
        foreach (var c in Categories) mask |= Bit(c.kind);
        foreach (var k in kinds) mask &= ~Bit(k);
        return mask;
    }

    void LoadTabs()
    {
        try { _tabs = JsonUtility.FromJson<TabList>(PlayerPrefs.GetString("chat.tabs", "")); }
        catch (Exception) { _tabs = null; }
        // Defaults: "General" shows everything but combat, "Combat" shows combat, experience and loot.
        if (_tabs == null || _tabs.Tabs == null || _tabs.Tabs.Count == 0)
        {
            _tabs = new TabList();
            _tabs.Tabs.Add(new Tab { Name = "General", Mask = AllBut(ChatKind.Combat) });
            _tabs.Tabs.Add(new Tab { Name = "Combat", Mask = Bit(ChatKind.Combat) | Bit(ChatKind.Experience) | Bit(ChatKind.Loot) });
        }
        // The saved tab index may point past a list that shrank or fell back to the defaults, so
        // it is clamped into range.
        _activeTab = Mathf.Clamp(PlayerPrefs.GetInt("chat.tab", 0), 0, _tabs.Tabs.Count - 1);
    }

    void SaveTabs()
    {
        PlayerPrefs.SetString("chat.tabs", JsonUtility.ToJson(_tabs));
        PlayerPrefs.SetInt("chat.tab", _activeTab);
    }

    /// <summary>The tab shelf above the log: one button per tab (click to select, right-click for its settings) and a + for new ones. Adding a tab selects it and opens its settings right away.</summary>
    void BuildTabBar()
    {
        _tabBar.Clear();
        _tabButtons.Clear();
        for (int i = 0; i < _tabs.Tabs.Count; i++)
        {
            int index = i;
            var button = new Button { text = _tabs.Tabs[i].Name, focusable = false };
            button.AddToClassList("chat-tab");
            if (i == _activeTab) button.AddToClassList("chat-tab--active");
            button.RegisterCallback<PointerDownEvent>(e =>
            {
                // Right-click opens settings. StopPropagation keeps the bar's own handler from
                // also starting a move.
                if (e.button == 1) { OpenSettings(index); e.StopPropagation(); }
                else BeginMove(e, index);
            }, TrickleDown.TrickleDown);
            _tabButtons.Add(button);
            _tabBar.Add(button);
        }
        var add = new Button { text = "+", tooltip = "New tab", focusable = false };
        add.AddToClassList("chat-tab");
        add.AddToClassList("chat-tab-add");
        add.RegisterCallback<PointerDownEvent>(e =>
        {
            // Stopped so the tab bar doesn't take this press as the start of a drag.
            e.StopPropagation();
            // New tabs don't inherit - Say/World/Party defaults, renameable and toggleable from their settings.
            _tabs.Tabs.Add(new Tab { Name = "New tab", Mask = Bit(ChatKind.Say) | Bit(ChatKind.World) | Bit(ChatKind.Party) });
            // SelectTab rebuilds the bar, so the settings menu opens after it against the new
            // list.
            SelectTab(_tabs.Tabs.Count - 1);
            OpenSettings(_tabs.Tabs.Count - 1);
        }, TrickleDown.TrickleDown);
        _tabBar.Add(add);
    }

    void SelectTab(int index)
    {
        _activeTab = Mathf.Clamp(index, 0, _tabs.Tabs.Count - 1);
        SaveTabs();
        BuildTabBar();
        RebuildLog();
    }

    bool Shows(int tab, ChatKind kind) => (_tabs.Tabs[tab].Mask & Bit(kind)) != 0;

    /// <summary>A tab's settings: its name and which message kinds it shows, each toggle with its channel's colour beside its name. Done closes it; Close tab removes the tab.</summary>
    void OpenSettings(int index)
    {
        CloseSettings();
        var tab = _tabs.Tabs[index];
        _settings = new VisualElement();
        _settings.AddToClassList("chat-settings");
        _settings.style.left = _left;
        // Floats the menu 8 px above the panel's current top, in the full-screen document, so it
        // isn't clipped by the panel.
        _settings.style.bottom = _bottom + _root.resolvedStyle.height + 8;

        var title = new Label("Chat tab");
        title.AddToClassList("chat-settings-title");
        _settings.Add(title);
        var name = new TextField { value = tab.Name, maxLength = 16 };
        name.AddToClassList("chat-settings-name");
        name.RegisterValueChangedCallback(e =>
        {
            // A blank or all-space name keeps the previous name, so a tab never ends up without a
            // label.
            tab.Name = e.newValue.Trim().Length > 0 ? e.newValue.Trim() : tab.Name;
            SaveTabs();
            // The button is renamed in place. Rebuilding the bar would take the pointer away from
            // the open settings menu.
            if (index < _tabButtons.Count) _tabButtons[index].text = tab.Name;
        });
        _settings.Add(name);

        // Three columns: everything a player said, everything the game did, and what the
        // surrounding systems report (story beats, the System kind).
        var columns = new VisualElement();
        columns.AddToClassList("chat-settings-grid");
        foreach (var group in Groups)
        {
            var column = new VisualElement();
            column.AddToClassList("chat-settings-column");
            var heading = new Label(group);
            heading.AddToClassList("chat-settings-heading");
            column.Add(heading);
            foreach (var (kind, label, wantedGroup, hex) in Categories)
            {
                if (wantedGroup != group) continue;
                var row = new VisualElement();
                row.AddToClassList("chat-settings-row");
                var toggle = new Toggle { value = (tab.Mask & Bit(kind)) != 0 };
                toggle.AddToClassList("chat-settings-toggle");
                toggle.RegisterValueChangedCallback(e =>
                {
                    tab.Mask = e.newValue ? tab.Mask | Bit(kind) : tab.Mask & ~Bit(kind);
                    SaveTabs();
                    if (index == _activeTab) RebuildLog();
                });
                var chip = new VisualElement();
                chip.AddToClassList("chat-settings-chip");
                if (ColorUtility.TryParseHtmlString("#" + hex, out Color chipColor)) chip.style.backgroundColor = chipColor;
                var text = new Label(label);
                text.AddToClassList("chat-settings-label");
                text.RegisterCallback<ClickEvent>(_ => toggle.value = !toggle.value);
                row.Add(toggle);
                row.Add(chip);
                row.Add(text);
                column.Add(row);
            }
            columns.Add(column);
        }
        _settings.Add(columns);

        var buttons = new VisualElement();
        buttons.AddToClassList("chat-settings-buttons");
        if (_tabs.Tabs.Count > 1)
        {
            // Removes the tab this menu belongs to, then clamps the active index to the shorter
            // list; a tab closed before the active one moves it back one, so it stays selected.
            // The button only exists while more than one tab is left, so the list never goes
            // empty.
            var close = new Button(() => { _tabs.Tabs.RemoveAt(index); CloseSettings(); SelectTab(Mathf.Min(index < _activeTab ? _activeTab - 1 : _activeTab, _tabs.Tabs.Count - 1)); }) { text = "Close tab" };
            close.AddToClassList("chat-settings-button");
            buttons.Add(close);
        }
        var done = new Button(CloseSettings) { text = "Done" };
        done.AddToClassList("chat-settings-button");
        done.AddToClassList("chat-settings-done");
        buttons.Add(done);
        _settings.Add(buttons);

        _doc.Add(_settings);
        Debug.Log($"[Chat] Settings for tab {tab.Name}");
    }

    void CloseSettings()
    {
        _settings?.RemoveFromHierarchy();
        _settings = null;
    }

    /// <summary>Eight resize handles, one per edge and corner, placed by their USS classes.</summary>
    void AddEdgeHandles()
    {
        (string name, int dx, int dy)[] zones =
            { ("n", 0, 1), ("s", 0, -1), ("e", 1, 0), ("w", -1, 0), ("ne", 1, 1), ("nw", -1, 1), ("se", 1, -1), ("sw", -1, -1) };
        foreach (var (name, dx, dy) in zones)
        {
            var edge = new VisualElement { tooltip = "Drag to resize" };
            edge.AddToClassList("chat-edge");
            edge.AddToClassList("chat-edge-" + name);
            if (name.Length == 2) edge.AddToClassList("chat-edge-corner");
            Vector2Int edges = new Vector2Int(dx, dy);
            edge.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0) return;
                StartDrag(e, Drag.Resize);
                _dragEdges = edges;
                e.StopPropagation();
            }, TrickleDown.NoTrickleDown);
            _root.Add(edge);
        }
    }

    /// <summary>A press on the tab bar or a tab starts moving the panel; a press on a tab that never turns into a drag selects that tab.</summary>
    void BeginMove(PointerDownEvent e, int tab)
    {
        if (e.button != 0) return;
        _pressedTab = tab;
        StartDrag(e, Drag.Move);
        e.StopPropagation();
    }

    void StartDrag(PointerDownEvent e, Drag drag)
    {
        _drag = drag;
        _dragMoved = false;
        _dragStart = e.position;
        _rectAtStart = (_left, _bottom, _width, _logHeight);
        _root.CapturePointer(e.pointerId);
    }

    void OnDragMove(PointerMoveEvent e)
    {
        if (_drag == Drag.None) return;
        Vector2 d = (Vector2)e.position - _dragStart;
        // A 6 px dead zone. A press that moves less than that stays a click, so a tab can still be
        // selected without nudging the panel.
        if (!_dragMoved && d.magnitude < 6f) return;
        _dragMoved = true;
        (float l, float b, float w, float h) = _rectAtStart;
        if (_drag == Drag.Move)
        {
            _left = l + d.x;
            // Screen y grows downward while _bottom is measured upward. Dragging down 20 px lowers
            // _bottom by 20.
            _bottom = b - d.y;
        }
        else
        {
            // The east and north edges don't move the origin, so ApplyRect's clamp is enough for
            // them.
            if (_dragEdges.x > 0) _width = w + d.x;
            else if (_dragEdges.x < 0) { _width = Mathf.Clamp(w - d.x, MinSize.x, MaxSize.x); _left = l + (w - _width); }
            if (_dragEdges.y > 0) _logHeight = h - d.y;
            else if (_dragEdges.y < 0) { _logHeight = Mathf.Clamp(h + d.y, MinSize.y, MaxSize.y); _bottom = b - (_logHeight - h); }
        }
        ApplyRect();
    }

    void OnDragEnd(PointerUpEvent e)
    {
        if (_drag == Drag.None) return;
        bool wasMove = _drag == Drag.Move;
        _drag = Drag.None;
        _root.ReleasePointer(e.pointerId);
        // A press on a tab that never passed the dead zone counts as a click and selects the tab.
        // A press on the bare tab bar has index -1 and never selects.
        if (wasMove && !_dragMoved && _pressedTab >= 0) SelectTab(_pressedTab);
        _pressedTab = -1;
        PlayerPrefs.SetFloat("chat.left", _left);
        PlayerPrefs.SetFloat("chat.bottom", _bottom);
        PlayerPrefs.SetFloat("chat.width", _width);
        PlayerPrefs.SetFloat("chat.height", _logHeight);
    }

    /// <summary>Pins the panel to its rect, keeping its size in range and, once the window's size is known, the panel inside it.</summary>
    void ApplyRect()
    {
        _width = Mathf.Clamp(_width, MinSize.x, MaxSize.x);
        _logHeight = Mathf.Clamp(_logHeight, MinSize.y, MaxSize.y);
        float dw = _doc.resolvedStyle.width, dh = _doc.resolvedStyle.height;
        // Before the first layout, resolvedStyle is 0 or NaN, so only the size limits apply.
        // Show(true) calls ApplyRect again once the panel is visible.
        if (dw > 0 && dh > 0)
        {
            _width = Mathf.Min(_width, dw);
            _left = Mathf.Clamp(_left, 0, Mathf.Max(0f, dw - _width));
            // Keeps about 80 px above the log on screen, besides the log height, so the rest of
            // the panel above the log stays inside the window.
            _bottom = Mathf.Clamp(_bottom, 0, Mathf.Max(0f, dh - _logHeight - 80f));
        }
        _root.style.left = _left;
        _root.style.bottom = _bottom;
        _root.style.width = _width;
        _log.style.maxHeight = _logHeight;
        _log.style.minHeight = _logHeight;
    }

    /// <summary>The channel words of chat boxes in other MMOs: /s + space (or /say), /1 + space (world), /p + space (party). Typing one switches the label and is removed from the line.</summary>
    void OnInputChanged(ChangeEvent<string> e)
    {
        string value = e.newValue ?? string.Empty;

        ChatKind? sticky = value.Equals("/p ", StringComparison.OrdinalIgnoreCase) ? ChatKind.Party
                         : (value.Equals("/s ", StringComparison.OrdinalIgnoreCase) || value.Equals("/say ", StringComparison.OrdinalIgnoreCase)) ? ChatKind.Say
                         : (value.Equals("/1 ", StringComparison.OrdinalIgnoreCase) || value.Equals("/world ", StringComparison.OrdinalIgnoreCase)) ? ChatKind.World : (ChatKind?)null;
        // Only an exact channel word followed by a space switches the channel. Text after it, such
        // as "/p hi", is left as typed and handled in Send.
        if (sticky == null) return;

        _channel = sticky.Value;
        UpdateChannelLabel();
        // Set without notify, so clearing the field doesn't fire this callback again.
        _input.SetValueWithoutNotify(string.Empty);
    }

    void UpdateChannelLabel()
    {
        _channelLabel.text = _channel == ChatKind.Party ? "Party:" : _channel == ChatKind.World ? "World:" : "Say:";
        _channelLabel.EnableInClassList("chat-channel--party", _channel == ChatKind.Party);
        _channelLabel.EnableInClassList("chat-channel--world", _channel == ChatKind.World);
    }

    void Send(string text)
    {
        text = MeadowChat.Clean(text);
        // Empty text after cleaning, or a client that isn't started, sends nothing.
        if (text.Length == 0 || !_networkManager.ClientManager.Started)
        {
            Debug.Log($"[Chat] Nothing to send (typed {text.Length} characters)");
            return;
        }

        // A literal slash command keeps its own channel; anything else rides the active channel.
        if (text.StartsWith("/"))
        {
            string lower = text.ToLowerInvariant();
            if (lower.StartsWith("/p ")) _channel = ChatKind.Party;
            else if (lower.StartsWith("/1 ") || lower.StartsWith("/world ")) _channel = ChatKind.World;
            else if (lower.StartsWith("/s ") || lower.StartsWith("/say ")) _channel = ChatKind.Say;
        }
        else if (_channel == ChatKind.Party) text = "/p " + text;
        else if (_channel == ChatKind.World) text = "/1 " + text;

        Debug.Log($"[Chat] Sending ({_channel}): {text}");
        _networkManager.ClientManager.Broadcast(new ChatSendBroadcast { Text = text });
    }

    void SetTyping(bool typing)
    {
        // The frame Escape closed the input is remembered, so OwnsEscapeThisFrame keeps the pause
        // menu from opening on the same press.
        if (!typing && IsTyping) _closedFrame = Time.frameCount;
        if (typing != IsTyping) Debug.Log($"[Chat] Input {(typing ? "opened" : "closed")}");
        IsTyping = typing;
        _input.parent.style.display = typing ? DisplayStyle.Flex : DisplayStyle.None;
        _hint.style.display = typing ? DisplayStyle.None : DisplayStyle.Flex;
        if (typing)
        {
            // Update compares this frame with _openedFrame, so the same Enter press can't open the
            // input and then also send and close it.
            _openedFrame = Time.frameCount; // the Enter that opened us must not also send and close
            _input.SetValueWithoutNotify(string.Empty);
            UpdateChannelLabel();
            // Ten frames of focus retries in Update. After that, the player has to click the
            // field.
            _focusTries = 10;
            _manualTyping = false;
            _pendingText.Clear();
            _lengthLastFrame = 0;
            ClaimKeyboard();
            // Focus is deferred to the panel's scheduler, because the field was just switched to
            // display Flex in this frame. Update retries for up to 10 frames (_focusTries) if
            // focus still doesn't stick.
            _input.schedule.Execute(() => _input.Focus());
        }
        else
        {
            _focusTries = 0;
            _input.Blur();
        }
    }

    /// <summary>
    /// Raw text per keystroke from the Input System. Once manual typing is on, it goes straight
    /// into the field; before that it is held so CheckTyping can tell whether the field saw it.
    /// </summary>
    void OnTextInput(char c)
    {
        // Characters from the frame that opened the input are dropped, so nothing typed in that
        // frame ends up in the field. Control characters are dropped too, because Enter, Escape
        // and Backspace are read from key state instead.
        if (!IsTyping || char.IsControl(c) || Time.frameCount == _openedFrame) return;
        if (_manualTyping) { Insert(c.ToString()); return; }
        if (_pendingText.Length == 0)
        {
            _pendingFrame = Time.frameCount;
            // _lengthLastFrame comes from LateUpdate, which stops sampling while text is held. So
            // this is the length before the first held key, even if more keys arrive before the
            // check.
            _lengthAtPending = _lengthLastFrame; // field length before this character arrived
        }
        _pendingText.Append(c);
    }

    /// <summary>
    /// Fallback for when keystrokes reach only Keyboard.onTextInput and not the field. If two
    /// frames after a key the field hasn't grown, the held text is typed into it directly and
    /// manual typing stays on until the input is opened again. Backspace is handled here only
    /// in manual mode.
    /// </summary>
    void CheckTyping(Keyboard keyboard)
    {
        if (_manualTyping && keyboard.backspaceKey.wasPressedThisFrame && _input.value.Length > 0)
            SetInput(_input.value.Substring(0, _input.value.Length - 1));

        // Waits two frames after the first held character before judging. The field's value change
        // can land a frame after onTextInput, so checking sooner would switch to manual typing
        // while the field was still about to catch up.
        if (_pendingText.Length == 0 || Time.frameCount - _pendingFrame < 2) return;
        // The field didn't grow past its length from before the held text, so it never saw those
        // keys. The held text is typed in by hand, and every later key goes straight in through
        // OnTextInput.
        if (_input.value.Length <= _lengthAtPending)
        {
            _manualTyping = true;
            Debug.Log("[Chat] Keys aren't reaching the chat line; typing into it directly");
            Insert(_pendingText.ToString());
        }
        _pendingText.Clear();
    }

    void LateUpdate()
    {
        // The pending character must stay out of the measurement until the flush decision has
        // had its frame, or the first key would look like a field that never saw it.
        if (IsTyping && _pendingText.Length == 0) _lengthLastFrame = _input.value.Length;
    }

    void Insert(string text) => SetInput(_input.value + text);
    void SetInput(string value)
    {
        // Matches the field's maxLength of 200, because text typed by hand doesn't go through the
        // field's own limit.
        if (value.Length > MeadowChat.MaxLength) value = value.Substring(0, MeadowChat.MaxLength);
        _input.value = value;
        _input.SelectRange(_input.value.Length, _input.value.Length); // caret stays at the end
    }

    static bool _claimFailed;

    /// <summary>
    /// Makes the UI Toolkit event system's focused panel this field's panel, so text keys reach
    /// the field. If that can't be done once, it isn't tried again and the player has to click
    /// the field to type.
    /// </summary>
    void ClaimKeyboard()
    {
        // Once reflection has failed, it is never tried again for the rest of the process, because
        // _claimFailed is static. With no panel there is nothing to focus.
        if (_claimFailed || _input.panel == null) return;
        try
        {
            // The default event system isn't public, so it is reached through reflection.
            var runtimeUtility = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements.UIElementsRuntimeUtility");
            // Looks for defaultEventSystem as a property first and then as a field, with any
            // binding, so either form is found. If the event system is null, the next line throws
            // and the whole claim is given up.
            object eventSystem = runtimeUtility?.GetProperty("defaultEventSystem", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.GetValue(null)
                               ?? runtimeUtility?.GetField("defaultEventSystem", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.GetValue(null);
            var panelProperty = eventSystem?.GetType().GetProperty("focusedPanel", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                              ?? throw new MissingMemberException("DefaultEventSystem.focusedPanel");
            // Only writes when the focused panel differs, so repeated claims while typing don't
            // reassign it each frame.
            if (panelProperty.GetValue(eventSystem) != _input.panel)
                panelProperty.SetValue(eventSystem, _input.panel);
        }
        catch (Exception e)
        {
            _claimFailed = true;
            Debug.LogWarning($"[Chat] Couldn't hand the chat line the keyboard ({e.GetType().Name}: {e.Message}); click it to type.");
        }
    }

    /// <summary>Shows or hides the panel; hiding it also closes the settings menu and the input.</summary>
    void Show(bool show)
    {
        if (show == _shown) return;
        _shown = show;
        _root.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (show) ApplyRect();
        if (!show)
        {
            CloseSettings();
            if (IsTyping) SetTyping(false);
        }
    }

    static string Format(ChatKind kind, string sender, int senderColor, string text)
    {
        switch (kind)
        {
            case ChatKind.System: return "<i><color=#E8DDB5>" + text + "</color></i>";
            case ChatKind.Party: return "<color=#9FD4FF>[Party] <b>" + sender + "</b>: " + text + "</color>";
            case ChatKind.World: return "<color=#FFC98F>[World] <b>" + sender + "</b>: " + text + "</color>";
            case ChatKind.Loot: return "<color=#A6E38A>" + text + "</color>";
            case ChatKind.Experience: return "<color=#C9AEFF>" + text + "</color>";
            case ChatKind.Combat: return "<color=#FFA898>" + text + "</color>";
            case ChatKind.Npc: return "<color=#F3E58A>" + text + "</color>";
            default:
                // Say and any other kind not listed: the sender's colour is mixed halfway to white
                // so it stays readable. An invalid index falls back to white.
                string senderHex = CharacterOptions.IsValidColor(senderColor)
                    ? ColorUtility.ToHtmlStringRGB(Color.Lerp(CharacterOptions.ColorAt(senderColor), Color.white, 0.5f))
                    : "FFFFFF";
                return $"<b><color=#{senderHex}>{sender}</color></b>: {text}";
        }
    }
    void OnChatMessage(ChatMessageBroadcast message, Channel channel)
    {
        // Say listeners get the raw sender and text, not the formatted markup.
        if (message.Kind == ChatKind.Say) OnPlayerSaid?.Invoke(message.Sender, message.Text);
        string senderText = string.IsNullOrEmpty(message.Sender) ? "" : message.Sender + ": ";
        Debug.Log($"[Chat] [{message.Kind}] {senderText}{message.Text}");
        AddLine(message.Kind, Format(message.Kind, message.Sender, message.SenderColor, message.Text));
    }

    /// <summary>
    /// One line in: kept in history (bounded), flagged on every other tab that would show it,
    /// and appended to the log only when the active tab shows this kind.
    /// </summary>
    void AddLine(ChatKind kind, string line)
    {
        _history.Add((kind, line));
        // The oldest line is dropped first, so at most MaxHistory (300) lines are kept.
        if (_history.Count > MaxHistory) _history.RemoveAt(0);
        // Bounded by both counts, so a tab added before the bar was rebuilt can't index past
        // _tabButtons.
        for (int t = 0; t < _tabs.Tabs.Count && t < _tabButtons.Count; t++)
            if (t != _activeTab && Shows(t, kind)) _tabButtons[t].AddToClassList("chat-tab--unread");
        if (!Shows(_activeTab, kind)) return;

        AppendLabel(line);
        while (_log.contentContainer.childCount > MaxLines) _log.contentContainer.RemoveAt(0);
        ScrollToEnd();
    }

    /// <summary>Tab switch or mask change: re-flow the visible tail of history (a tail is all that's kept on screen).</summary>
    void RebuildLog()
    {
        _log.Clear();
        int start = 0, taken = 0;
        // Walks back from the newest line to find the oldest of the last MaxLines lines this tab
        // shows. start ends at that line's index.
        for (int i = _history.Count - 1; i >= 0 && taken < MaxLines; i--)
            if (Shows(_activeTab, _history[i].kind)) { start = i; taken++; }
        // taken > 0 guards the case where the tab shows nothing in history. Without it, start
        // stays 0 and the loop would scan all of history for nothing.
        for (int i = start; taken > 0 && i < _history.Count; i++)
            if (Shows(_activeTab, _history[i].kind)) AppendLabel(_history[i].line);
        ScrollToEnd();
    }

    void AppendLabel(string line)
    {
        var label = new Label(line) { enableRichText = true };
        label.AddToClassList("chat-line");
        _log.Add(label);
    }

    /// <summary>
    /// Deferred, so the new label has been laid out first. float.MaxValue is clamped by the
    /// ScrollView to the real bottom.
    /// </summary>
    void ScrollToEnd() => _log.schedule.Execute(() => _log.scrollOffset = new Vector2(0, float.MaxValue));

    void OnClientConnectionState(ClientConnectionStateArgs args)
    {
        // Fresh log per session: reconnecting into a different zone otherwise stacked the new
        // server's lines under the old zone's.
        if (args.ConnectionState == LocalConnectionState.Starting) { _history.Clear(); _log.Clear(); }
    }

    [Serializable]
    class Tab
    {
        public string Name;
        public int Mask;
    }

    [Serializable]
    class TabList
    {
        public List<Tab> Tabs = new List<Tab>();
    }

    enum Drag
    {
        None,
        Move,
        Resize,
    }
}
