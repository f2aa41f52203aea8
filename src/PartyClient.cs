using System;
using System.Collections;
using System.Globalization;
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The party's client face: the party frames above the status panel, the invite prompt
/// and the target's Invite button.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class PartyClient : MonoBehaviour
{
    private NetworkManager _networkManager;

    private VisualElement _frames;        // "party-frames"
    private VisualElement _invite;        // "party-invite"
    private Label _inviteText;            // "party-invite-text"
    private Button _targetInvite;         // "target-invite-button"
    private string _ownName;

    // --- the party ---

    /// <summary>This client's party, most recently broadcast by the server. Empty: not in
    /// one.</summary>
    public static PartyMemberInfo[] Members { get; private set; } = Array.Empty<PartyMemberInfo>();

    /// <summary>Whether this client has a party (it may be just them: a leader alone is
    /// in one).</summary>
    public static bool InParty => Members.Length > 0;

    /// <summary>Whether a named member sits in this client's party.</summary>
    public static bool Contains(string name)
    {
        foreach (PartyMemberInfo member in Members)
            if (member.Name == name)
                return true;

        return false;
    }

    /// <summary>
    /// This returns false when ownName is not in the list, including when ownName is null. In that
    /// case a member of a party is treated as not leading.
    /// </summary>
    private static bool WeLead(string ownName)
    {
        foreach (PartyMemberInfo member in Members)
            if (member.Name == ownName)
                return member.IsLeader;

        return false;
    }

    // --- setup ---

    private void Start()
    {
        if (MeadowServer.IsServerLaunch)
        {
            // The server process has no party UI.
            enabled = false;
            return;
        }

        // Nothing here connects: the connection is made elsewhere.
        _networkManager = InstanceFinder.NetworkManager;
        _networkManager.ClientManager.RegisterBroadcast<PartyStateBroadcast>(OnState);
        _networkManager.ClientManager.RegisterBroadcast<PartyInviteBroadcast>(OnInvite);
        _networkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;

        VisualElement root = GetComponent<UIDocument>().rootVisualElement;
        _frames = root.Q<VisualElement>("party-frames");
        _invite = root.Q<VisualElement>("party-invite");
        _inviteText = root.Q<Label>("party-invite-text");
        root.Q<Button>("party-invite-accept").clicked += () => Answer(PartyAction.Accept);
        root.Q<Button>("party-invite-decline").clicked += () => Answer(PartyAction.Decline);
        _targetInvite = root.Q<Button>("target-invite-button");
        _targetInvite.clicked += InviteTarget;
        _invite.style.display = DisplayStyle.None;
        Render();

        StartCoroutine(RunTestHooks());
    }

    private void OnDestroy()
    {
        if (_networkManager != null)
        {
            _networkManager.ClientManager.UnregisterBroadcast<PartyStateBroadcast>(OnState);
            _networkManager.ClientManager.UnregisterBroadcast<PartyInviteBroadcast>(OnInvite);
            _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
        }

        // Members is static and outlives this component, so it is emptied here; otherwise a later
        // scene would read a stale party through InParty and Contains.
        Members = Array.Empty<PartyMemberInfo>();
    }

    // --- hooks for headless -batchmode tests ---

    /// <summary>
    /// Hooks for headless -batchmode tests: -autoinvite &lt;name> &lt;seconds> sends the
    /// Invite; -autopartychat &lt;seconds> &lt;text> sends a party chat line; -autoleave
    /// &lt;seconds> the Leave.
    /// </summary>
    private IEnumerator RunTestHooks()
    {
        string[] args = Environment.GetCommandLineArgs();
        // Hold these until the player has entered the world.
        yield return new WaitUntil(() => CharacterScreen.InWorld);

        int index = Array.IndexOf(args, "-autoinvite");
        // For -autoinvite the name comes before the delay: args[index+1] is the name and
        // args[index+2] is the seconds. For example, "-autoinvite Bob 5" invites Bob after 5
        // seconds.
        if (index >= 0 && index + 2 < args.Length && TryFloat(args[index + 2], out float inviteDelay))
            StartCoroutine(Later(inviteDelay, () => Send(PartyAction.Invite, args[index + 1])));

        int chatIndex = Array.IndexOf(args, "-autopartychat");
        // For -autopartychat the order is reversed: the delay comes first, then the text. The text
        // is sent as a "/p" chat command, so only a single argument is sent.
        if (chatIndex >= 0 && chatIndex + 2 < args.Length && TryFloat(args[chatIndex + 1], out float chatDelay))
            StartCoroutine(Later(chatDelay, () => _networkManager.ClientManager.Broadcast(
                new ChatSendBroadcast { Text = "/p " + args[chatIndex + 2] })));

        int leaveIndex = Array.IndexOf(args, "-autoleave");
        if (leaveIndex >= 0 && leaveIndex + 1 < args.Length && TryFloat(args[leaveIndex + 1], out float leaveDelay))
            StartCoroutine(Later(leaveDelay, () => Send(PartyAction.Leave, "")));
    }

    // --- target invite ---

    private void Update()
    {
        if (_targetInvite == null)
            return;

        // The player's own name, as it appears in the party list.
        PlayerIdentity own = null;
        foreach (PlayerIdentity other in PlayerIdentity.Active)
            if (other != null && other.IsOwner)
                own = other;

        // This is recomputed every frame, because the owned identity may spawn or change after
        // Start. Render relies on it to skip the player's own card.
        _ownName = own != null ? own.DisplayName : null;

        // Hard target only: another player, not yet in our party, and we lead or have none.
        bool show = TargetingClient.Hard is PlayerIdentity target && target != own
                    && !Contains(target.DisplayName) && (!InParty || WeLead(_ownName));

        _targetInvite.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void InviteTarget()
    {
        if (TargetingClient.Hard is PlayerIdentity target)
            Send(PartyAction.Invite, target.DisplayName);
    }

    // --- sending ---

    private void Send(PartyAction action, string target)
    {
        // Commands are dropped silently while the client is not started, so a click or hook before
        // connecting sends nothing.
        if (_networkManager != null && _networkManager.ClientManager.Started)
            _networkManager.ClientManager.Broadcast(new PartyCommandBroadcast { Action = action, Target = target ?? "" });
    }

    private void Answer(PartyAction action)
    {
        // The prompt is hidden before sending, so it also closes when the client is offline and
        // the answer is dropped.
        _invite.style.display = DisplayStyle.None;
        Send(action, "");
    }

    private void OnInvite(PartyInviteBroadcast message, Channel channel)
    {
        _inviteText.text = message.From + " invites you to a party.";
        _invite.style.display = DisplayStyle.Flex;
        _invite.BringToFront();
        Debug.Log($"[Party] Invite from {message.From}");

        // Test hook: -autoaccept accepts the next invite that lands.
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "-autoaccept") >= 0)
            StartCoroutine(Later(1f, () => Answer(PartyAction.Accept)));
    }

    private void OnState(PartyStateBroadcast message, Channel channel)
    {
        // A null list or a change in length counts as a change and is logged. An update that only
        // changes health or level keeps the same length, so it re-renders without logging.
        bool changed = message.Members == null || message.Members.Length != Members.Length;
        Members = message.Members ?? Array.Empty<PartyMemberInfo>();
        if (changed)
        {
            Debug.Log(InParty
                ? "[Party] Party: " + string.Join(", ", Array.ConvertAll(Members, m => m.Name + (m.IsLeader ? " (leader)" : "")))
                : "[Party] Not in a party");
        }

        Render();
    }

    private void OnClientConnectionState(ClientConnectionStateArgs args)
    {
        if (args.ConnectionState != LocalConnectionState.Starting)
            return;

        // A new connection starts: forget any party from before.
        Members = Array.Empty<PartyMemberInfo>();
        _invite.style.display = DisplayStyle.None;
        Render();
    }

    // --- the frames ---

    private void Render()
    {
        if (_frames == null)
            return;

        int shown = 0;

        foreach (PartyMemberInfo member in Members)
        {
            // The client's own entry is matched by display name. Until Update has set _ownName, it
            // is null and every member gets a frame, including this client.
            if (member.Name == _ownName)
                continue;   // ourselves are the status panel, not one of the frames

            // Existing cards are reused in order and refilled, and new ones are only built when
            // the party grows. This keeps the UI tree stable across frequent health updates.
            Fill(shown < _frames.childCount ? _frames[shown] : NewCard(), member);
            shown++;
        }

        // Trailing cards beyond the members shown are removed from the end, so a member leaving
        // shrinks the list without rebuilding it.
        while (_frames.childCount > shown)
            _frames.RemoveAt(_frames.childCount - 1);

        _frames.style.display = shown > 0 ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private VisualElement NewCard()
    {
        // One frame (name, role, health bar) per new member.
        var card = new VisualElement { pickingMode = PickingMode.Ignore };
        card.AddToClassList("party-card");

        var top = new VisualElement { pickingMode = PickingMode.Ignore };
        top.AddToClassList("party-card-top");
        var name = new Label { name = "name", pickingMode = PickingMode.Ignore };
        name.AddToClassList("party-name");
        var role = new Label { name = "role", pickingMode = PickingMode.Ignore };
        role.AddToClassList("party-role");
        top.Add(name);
        top.Add(role);

        var bar = new VisualElement { pickingMode = PickingMode.Ignore };
        bar.AddToClassList("party-bar");
        var fill = new VisualElement { name = "fill", pickingMode = PickingMode.Ignore };
        fill.AddToClassList("party-bar-fill");
        bar.Add(fill);

        card.Add(top);
        card.Add(bar);
        _frames.Add(card);
        return card;
    }

    private static void Fill(VisualElement card, PartyMemberInfo member)
    {
        card.Q<Label>("name").text = string.Format("{0}{1}  ·  Lv {2}",
            member.IsLeader ? "★ " : "", member.Name, member.Level);

        Label role = card.Q<Label>("role");
        role.text = member.Role switch { PartyRole.Tank => "Tank", PartyRole.Healer => "Healer", _ => "Damage" };
        role.EnableInClassList("party-role--tank", member.Role == PartyRole.Tank);
        role.EnableInClassList("party-role--healer", member.Role == PartyRole.Healer);

        // A MaxHealth of zero or less gives an empty bar instead of a division by zero. The
        // fraction is clamped, so overheal never exceeds 100%. For example, 30/120 gives a 25%
        // width.
        float fraction = member.MaxHealth > 0 ? Mathf.Clamp01((float)member.Health / member.MaxHealth) : 0f;
        var fill = card.Q<VisualElement>("fill");
        fill.style.width = Length.Percent(fraction * 100f);
        // Green while healthy, red when nearly gone.
        fill.style.unityBackgroundImageTintColor = fraction > 0.3f
            ? new Color(0.59f, 1f, 0.47f)
            : new Color(1f, 0.40f, 0.30f);
        // The card is marked down only when MaxHealth is known, so a member with no health data
        // yet is not shown as dead.
        card.EnableInClassList("party-card--down", member.Health <= 0 && member.MaxHealth > 0);
    }

    /// <summary>Runs an action after a delay — for the test hooks.</summary>
    private static IEnumerator Later(float seconds, Action action)
    {
        // Realtime waiting ignores Time.timeScale, so the hooks still fire if the game is paused
        // or slowed.
        yield return new WaitForSecondsRealtime(seconds);
        action();
    }

    private static bool TryFloat(string s, out float value) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
