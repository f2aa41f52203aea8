/*
 * Shows server-driven ready checks on the client. Start registers OnCheck for
 * DungeonReadyCheckBroadcast and builds a hidden panel. Each broadcast redraws the title, timer,
 * member rows and buttons, then shows the panel. While a check is open, Update runs the countdown.
 * Answer sends one DungeonReadyAnswerBroadcast per check id. A finished check hides itself 2.5 s
 * later unless a newer check has taken the panel. _checkId, _open and _answered tie the handler,
 * buttons, coroutines and test hook together.
 */
using System.Collections;
using System.Globalization;
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shows a dungeon ready check, with its timer, to everyone in a party. Client only.
///
/// The server decides the party, the deadline and the result (see DungeonManager); this only
/// displays the check and sends back the answer.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class DungeonReadyCheck : MonoBehaviour
{
    NetworkManager _networkManager;

    VisualElement _root;
    Label _title;
    VisualElement _timerFill;
    Label _timerText;
    VisualElement _members;
    Button _accept;
    Button _decline;
    Label _result;

    int _checkId;
    /// <summary>
    /// Full length of the current check in seconds, used as the divisor for the timer bar; OnCheck
    /// keeps it at 1 or more.
    /// </summary>
    float _length = 1f;
    float _endsAt;          // unscaled time
    bool _open;
    bool _answered;

    void Start()
    {
        // A server build disables the component before registering anything. _networkManager stays
        // null there, so OnDestroy skips unregistering.
        if (MeadowServer.IsServerLaunch)
        {
            enabled = false;
            return;
        }

        _networkManager = InstanceFinder.NetworkManager;
        _networkManager.ClientManager.RegisterBroadcast<DungeonReadyCheckBroadcast>(OnCheck);

        Build(GetComponent<UIDocument>().rootVisualElement);
        StartCoroutine(RunTestHooks());
    }

    void OnDestroy()
    {
        if (_networkManager != null)
        {
            _networkManager.ClientManager.UnregisterBroadcast<DungeonReadyCheckBroadcast>(OnCheck);
        }
    }

    void Build(VisualElement doc)
    {
        _root = new VisualElement { name = "ready-check" };
        _root.AddToClassList("ready-check");

        Label kicker = new("DUTY READY");
        kicker.AddToClassList("ready-check-kicker");

        _title = new Label();
        _title.AddToClassList("ready-check-title");

        VisualElement timer = new();
        timer.AddToClassList("ready-check-timer");
        _timerFill = new VisualElement();
        _timerFill.AddToClassList("ready-check-timer-fill");
        _timerText = new Label();
        _timerText.AddToClassList("ready-check-timer-text");
        timer.Add(_timerFill);
        timer.Add(_timerText);

        _members = new VisualElement();
        _members.AddToClassList("ready-check-members");

        VisualElement buttons = new();
        buttons.AddToClassList("ready-check-buttons");
        _accept = new Button(() => Answer(true)) { text = "Accept" };
        _accept.AddToClassList("login-button");
        _accept.AddToClassList("login-button--primary");
        _accept.AddToClassList("ready-check-button");
        _decline = new Button(() => Answer(false)) { text = "Decline" };
        _decline.AddToClassList("login-button");
        _decline.AddToClassList("ready-check-button");
        buttons.Add(_accept);
        buttons.Add(_decline);

        _result = new Label();
        _result.AddToClassList("ready-check-result");

        _root.Add(kicker);
        _root.Add(_title);
        _root.Add(timer);
        _root.Add(_members);
        _root.Add(buttons);
        _root.Add(_result);
        // Hidden until the first check arrives.
        _root.style.display = DisplayStyle.None;
        doc.Add(_root);
    }

    void OnCheck(DungeonReadyCheckBroadcast check, Channel channel)
    {
        // The same check is rebroadcast as members answer. Only a new id clears _answered, so
        // buttons stay disabled after this client has answered.
        if (check.CheckId != _checkId)
        {
            _checkId = check.CheckId;
            _answered = false;     // a fresh check: the buttons work again
        }

        _title.text = check.DungeonName;
        // Seconds is the full length and SecondsLeft the remainder. For example, 30 and 12 give a
        // 40% bar that reads "12 s". Unscaled time keeps the countdown independent of the time
        // scale.
        _length = Mathf.Max(1f, check.Seconds);
        _endsAt = Time.unscaledTime + check.SecondsLeft;

        _members.Clear();
        for (int i = 0; i < check.Names.Length; i++)
        {
            // States may be shorter than Names; a missing state counts as 0. State 1 shows
            // "Ready", 2 shows "Declined", and any other value shows "Waiting...".
            byte state = i < check.States.Length ? check.States[i] : (byte)0;
            VisualElement row = new();
            row.AddToClassList("ready-check-member");

            Label name = new(check.Names[i]);
            name.AddToClassList("ready-check-member-name");
            string word = state == 2 ? "Declined" : state == 1 ? "Ready" : "Waiting...";
            Label status = new(word);
            status.AddToClassList("ready-check-status");
            status.EnableInClassList("ready-check-status--ready", state == 1);
            status.EnableInClassList("ready-check-status--declined", state == 2);

            row.Add(name);
            row.Add(status);
            _members.Add(row);
        }

        // Buttons work only while this client hasn't answered and the server hasn't finished the
        // check.
        _accept.SetEnabled(!_answered && !check.Done);
        _decline.SetEnabled(!_answered && !check.Done);

        _result.text = check.Message ?? "";
        _result.style.display = check.Done ? DisplayStyle.Flex : DisplayStyle.None;

        _root.style.display = DisplayStyle.Flex;
        _root.BringToFront();

        // Closing the check stops Update and blocks Answer. It also lets HideLater hide the panel.
        _open = !check.Done;
        Debug.Log($"[Dungeon] Ready check #{check.CheckId} {check.DungeonName}: {string.Join(", ", check.Names)} = [{string.Join(",", check.States)}]{(check.Done ? " (" + check.Message + ")" : "")}");

        if (check.Done)
        {
            StartCoroutine(HideLater(check.CheckId, 2.5f));
        }
    }

    IEnumerator HideLater(int checkId, float seconds)
    {
        yield return new WaitForSecondsRealtime(seconds);
        // A new check may have arrived meanwhile, and if so it owns the panel now.
        if (_checkId == checkId && !_open)
        {
            _root.style.display = DisplayStyle.None;
        }
    }

    void Answer(bool accept)
    {
        if (!_open || _answered)
        {
            return;
        }

        // Set before broadcasting, so a second click or the test hook can't send another answer
        // for this check.
        _answered = true;
        _accept.SetEnabled(false);
        _decline.SetEnabled(false);
        _networkManager.ClientManager.Broadcast(new DungeonReadyAnswerBroadcast { CheckId = _checkId, Accept = accept });
    }

    void Update()
    {
        if (!_open)
        {
            return;
        }

        float left = Mathf.Max(0f, _endsAt - Time.unscaledTime);
        _timerFill.style.width = Length.Percent(left / _length * 100f);
        // Rounds up, so 0.2 s left still reads "1 s".
        _timerText.text = $"{Mathf.CeilToInt(left)} s";
    }

    // -autoready accept@1 / -autoready decline@1: answers the next ready check by itself after
    // the given delay in seconds, for unattended tests.
    IEnumerator RunTestHooks()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        int index = System.Array.IndexOf(args, "-autoready");
        // The flag needs a value after it; without one the hook does nothing.
        if (index < 0 || index + 1 >= args.Length)
        {
            yield break;
        }

        string[] parts = args[index + 1].Split('@');
        // "accept@3" waits 3 seconds and a bare "accept" waits 1. Parsing uses the invariant
        // culture, so "1.5" reads the same in any locale.
        float delay = parts.Length > 1 ? float.Parse(parts[1], CultureInfo.InvariantCulture) : 1f;

        // Runs once, so only the first check that opens is answered. Any word other than "accept"
        // declines.
        yield return new WaitUntil(() => _open);
        yield return new WaitForSecondsRealtime(delay);
        Answer(parts[0] == "accept");
    }
}
