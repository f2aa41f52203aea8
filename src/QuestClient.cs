using System.Collections;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Client side: a dialogue box shows the lines the server sends, one at a time, and the tracker
/// keeps the current objective on screen. The server decides what is said; this just displays it.
///
/// Server launches disable the component before any of this can run.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class QuestClient : MonoBehaviour
{
    public static bool IsOpen { get; private set; }

    // Where the marker should point, and whether it is the turn-in (server decides both).
    public static string MarkerNpc { get; private set; } = "";
    public static bool MarkerTurnIn { get; private set; }

    /// <summary>
    /// True while dialogue is open or on the very frame it closes, so the Escape press that closed it
    /// is not handled a second time elsewhere.
    /// </summary>
    public static bool OwnsEscapeThisFrame => IsOpen || _closedFrame == Time.frameCount;

    private static int _closedFrame = -1;

    private NetworkManager _networkManager;
    private VisualElement _dialogue;
    private Label _speaker;
    private Label _text;
    private Button _continue;
    private VisualElement _tracker;
    private Label _trackerTitle;
    private Label _trackerObjective;

    /// <summary>
    /// Starts empty rather than null so Show and Next never index a null array before the first
    /// dialogue arrives.
    /// </summary>
    private string[] _lines = new string[0];
    private int _line;
    private float _openedAt;

    private void Start()
    {
        if (MeadowServer.IsServerLaunch)
        {
            enabled = false;
            return;
        }

        _networkManager = InstanceFinder.NetworkManager;

        VisualElement root = GetComponent<UIDocument>().rootVisualElement;
        _dialogue = root.Q<VisualElement>("dialogue-root");
        _speaker = root.Q<Label>("dialogue-speaker");
        _text = root.Q<Label>("dialogue-text");
        _continue = root.Q<Button>("dialogue-continue");
        _continue.clicked += Next;

        _tracker = root.Q<VisualElement>("quest-tracker");
        _trackerTitle = root.Q<Label>("quest-title");
        _trackerObjective = root.Q<Label>("quest-objective");

        // Both stay hidden until the server sends something to show.
        _dialogue.style.display = DisplayStyle.None;
        _tracker.style.display = DisplayStyle.None;

        _networkManager.ClientManager.RegisterBroadcast<DialogueBroadcast>(OnDialogue);
        _networkManager.ClientManager.RegisterBroadcast<QuestStateBroadcast>(OnQuestState);
        _networkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;

        StartCoroutine(RunTestHooks());
    }

    private void OnDestroy()
    {
        IsOpen = false;
        if (_networkManager != null)
        {
            _networkManager.ClientManager.UnregisterBroadcast<DialogueBroadcast>(OnDialogue);
            _networkManager.ClientManager.UnregisterBroadcast<QuestStateBroadcast>(OnQuestState);
            _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
        }
    }

    // Test hook: with -autodialogue on the command line, open dialogue advances by itself every second.
    private IEnumerator RunTestHooks()
    {
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-autodialogue") < 0)
        {
            yield break;
        }

        while (true)
        {
            yield return new WaitUntil(() => IsOpen);
            yield return new WaitForSecondsRealtime(1f);
            Next();
        }
    }

    private void OnDialogue(DialogueBroadcast message, Channel channel)
    {
        // A null or empty line list is ignored and leaves any open dialogue as it was.
        if (message.Lines == null || message.Lines.Length == 0)
        {
            return;
        }
        _lines = message.Lines;

        // A new dialogue always restarts at its first line, even if an earlier one was still open.
        _line = 0;
        _speaker.text = message.Speaker;
        _dialogue.style.display = DisplayStyle.Flex;
        _dialogue.BringToFront();
        IsOpen = true;
        // Unscaled time so the input delay below still works while the game is paused or
        // time-scaled.
        _openedAt = Time.unscaledTime;
        Show();
        Debug.Log($"[Quest] {message.Speaker}: {string.Join(" / ", _lines)}");
    }

    private void Show()
    {
        _text.text = _lines[_line];
        // Every line also goes into the chat log.
        ChatBox.AddLocal(ChatKind.Npc, _speaker.text + ": " + _lines[_line]);
        // The last line's button reads "Close"; with one line it is "Close" straight away.
        _continue.text = _line < _lines.Length - 1 ? "Continue" : "Close";
    }

    private void Next()
    {
        // Guards the auto-dialogue hook and a stray button click after the box has closed.
        if (!IsOpen)
        {
            return;
        }

        _line++;
        if (_line < _lines.Length)
        {
            Show();
            return;
        }

        Close();
    }

    private void Close()
    {
        IsOpen = false;
        // Recorded so OwnsEscapeThisFrame stays true for the rest of this frame.
        _closedFrame = Time.frameCount;
        _dialogue.style.display = DisplayStyle.None;
    }

    private void Update()
    {
        // Ignores keys for 0.2 s after opening, so the Enter or R press that triggered the talk
        // does not skip the first line.
        if (!IsOpen || Time.unscaledTime - _openedAt < 0.2f)
        {
            return;
        }

        Keyboard keyboard = Keyboard.current;
        // While chat has focus, Enter and R belong to the chat box.
        if (keyboard == null || ChatBox.IsTyping)
        {
            return;
        }

        // Escape closes the whole dialogue at once, skipping any remaining lines.
        if (keyboard.escapeKey.wasPressedThisFrame)
        {
            Close();
        }
        else if (keyboard.rKey.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame)
        {
            Next();
        }
    }

    private void OnQuestState(QuestStateBroadcast state, Channel channel)
    {
        MarkerNpc = state.MarkerNpc ?? "";
        MarkerTurnIn = state.MarkerTurnIn;

        // An empty or null title hides the tracker; the marker fields are still updated above.
        bool visible = !string.IsNullOrEmpty(state.Title);
        _tracker.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        _tracker.EnableInClassList("quest-tracker--done", state.Complete);
        _trackerTitle.text = state.Title;
        _trackerObjective.text = state.Objective;
        Debug.Log($"[Quest] Tracker: {state.Title} - {state.Objective}");
    }

    private void OnClientConnectionState(ClientConnectionStateArgs args)
    {
        // Clears on Starting only, so a reconnect never shows the previous session's dialogue,
        // tracker or marker.
        if (args.ConnectionState != LocalConnectionState.Starting)
        {
            return;
        }

        Close();
        _tracker.style.display = DisplayStyle.None;
        MarkerNpc = "";
    }
}
