using System.Collections;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Asks for prompts, asks to interact, never decides. Proximity: each frame finds the
/// targeted or nearest available interactable in range of the local player and shows the
/// prompt at it, in the GameHud panel; a use sends InteractBroadcast with that id, and the
/// server answers with an InteractResultBroadcast whose message the panel shows for a
/// moment. Active only in a world.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class InteractionClient : MonoBehaviour
{
    [Tooltip("Prompt height above the interactable's pivot.")]
    [SerializeField] private float _promptHeight = 2.3f;
    [SerializeField] private float _messageSeconds = 4f;

    private FishNet.Managing.NetworkManager _networkManager;
    private IPanel _panel;
    private VisualElement _prompt;
    private Label _promptText;
    private Label _message;
    private float _messageUntil;
    private Interactable _target;

    /// <summary>A station your use opened: the crafting panel wakes from this.</summary>
    public static event System.Action<CraftingStation> OnStationOpened;
    public static event System.Action<HomeChest> OnChestOpened;

    private void Start()
    {
        if (MeadowServer.IsServerLaunch)
        {
            enabled = false;
            return;
        }

        _networkManager = FishNet.InstanceFinder.NetworkManager;
        _networkManager.ClientManager.RegisterBroadcast<InteractResultBroadcast>(OnResult);
        _networkManager.ClientManager.RegisterBroadcast<InteractableStateBroadcast>(OnState);
        _networkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;

        VisualElement tree = GetComponent<UIDocument>().rootVisualElement;
        _panel = tree.panel;
        _prompt = tree.Q<VisualElement>("interact-prompt");
        _promptText = tree.Q<Label>("interact-prompt-text");
        _message = tree.Q<Label>("interact-message");
        _prompt.style.display = DisplayStyle.None;
        _message.style.display = DisplayStyle.None;

        StartCoroutine(RunTestHooks());
    }

    private void OnDestroy()
    {
        if (_networkManager == null)
        {
            return;
        }
        _networkManager.ClientManager.UnregisterBroadcast<InteractResultBroadcast>(OnResult);
        _networkManager.ClientManager.UnregisterBroadcast<InteractableStateBroadcast>(OnState);
        _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
    }

    /// <summary>-autointeract 8,12: press use at each listed second after the world loads.
    /// The press is blind: it sends whatever Interactable is targeted at that instant.</summary>
    private IEnumerator RunTestHooks()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        int i = System.Array.IndexOf(args, "-autointeract");
        if (i < 0 || i + 1 >= args.Length)
        {
            yield break;
        }

        // The clock starts once the player is in the world.
        yield return new WaitUntil(() => CharacterScreen.InWorld);
        float elapsed = 0f;
        foreach (string entry in args[i + 1].Split(','))
        {
            // Invariant culture, so "2.5" parses the same on any locale; bad entries are skipped.
            if (!float.TryParse(entry, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float at))
            {
                continue;
            }
            // Times count from entering the world and are not gaps between presses. For "8,12" the
            // first press comes at 8 s and the second waits 4 s more. A time earlier than one
            // already passed fires at once.
            yield return new WaitForSecondsRealtime(Mathf.Max(0f, at - elapsed));
            elapsed = Mathf.Max(elapsed, at);
            Debug.Log($"[Interaction] Test press E; target {(_target != null ? _target.Id : "none")}");
            Use();
        }
    }

    private void Update()
    {
        // Unscaled time, so messages still expire while the game is paused or slowed.
        if (Time.unscaledTime > _messageUntil && _message.style.display == DisplayStyle.Flex)
        {
            _message.style.display = DisplayStyle.None;
        }

        PlayerIdentity local = LocalPlayer();
        Camera camera = Camera.main;
        // TargetingClient owns E: a use it confirmed is sent as it stands.
        Interactable confirmed = TargetingClient.ConsumeUseRequest();
        if (confirmed != null && !CraftingPanel.IsOpen && !QuestClient.IsOpen && _networkManager.ClientManager.Started)
        {
            _networkManager.ClientManager.Broadcast(new InteractBroadcast { Id = confirmed.Id });
        }
        // Any open menu or panel clears the target, which hides the prompt and makes E and test
        // presses do nothing.
        _target = local == null || camera == null || !CharacterScreen.InWorld
                  || EscapeMenu.IsOpen || CraftingPanel.IsOpen || StoragePanel.IsOpen || QuestClient.OwnsEscapeThisFrame
            ? null
            : (TargetedInRange(local.transform.position) ?? Nearest(local.transform.position));
        if (_target == null)
        {
            _prompt.style.display = DisplayStyle.None;
            return;
        }

        _prompt.style.display = DisplayStyle.Flex;
        _promptText.text = $"{_target.Verb} {_target.Label}";
        Vector2 anchor = RuntimePanelUtils.CameraTransformWorldToPanel(_panel, _target.transform.position + Vector3.up * _promptHeight, camera);
        _prompt.style.left = anchor.x;
        _prompt.style.top = anchor.y;

        // This R path goes through the same Use as the test hook, and is skipped while chat is
        // typing or crafting is open.
        if (Keyboard.current is { rKey: { wasPressedThisFrame: true } } && !ChatBox.IsTyping && !CraftingPanel.IsOpen)
        {
            Use();
        }
    }

    private void Use()
    {
        if (_target != null && _networkManager.ClientManager.Started)
        {
            _networkManager.ClientManager.Broadcast(new InteractBroadcast { Id = _target.Id });
        }
    }

    private static PlayerIdentity LocalPlayer()
    {
        foreach (PlayerIdentity player in PlayerIdentity.Active)
        {
            if (player != null && player.IsOwner)
            {
                return player;
            }
        }
        return null;
    }

    /// <summary>The hard target, when it is alive, available and in reach; otherwise null,
    /// and the nearest-in-reach rule decides.</summary>
    private static Interactable TargetedInRange(Vector3 from)
    {
        // The pattern match fails for null, and the explicit null check catches a destroyed object
        // that Unity still holds as non-null.
        if (TargetingClient.Hard is not Interactable target || target == null || !target.Available)
        {
            return null;
        }
        Vector3 delta = target.transform.position - from;
        delta.y = 0f;
        // Distance is on the ground plane only. A hard target out of reach falls back to the
        // nearest rule and is not reported as "no target".
        return delta.magnitude <= target.Range ? target : null;
    }

    /// <summary>The nearest available interactable whose range covers the player (range
    /// measured from the player's transform origin to the interactable's).</summary>
    private static Interactable Nearest(Vector3 from)
    {
        Interactable best = null;
        float bestDistance = float.MaxValue;
        foreach (Interactable interactable in Interactable.All)
        {
            if (interactable == null || !interactable.Available)
            {
                continue;
            }
            Vector3 delta = interactable.transform.position - from;
            delta.y = 0f;
            float distance = delta.magnitude;
            // A strict less-than means that of two at exactly the same distance, the first one
            // enumerated wins.
            if (distance <= interactable.Range && distance < bestDistance)
            {
                best = interactable;
                bestDistance = distance;
            }
        }
        return best;
    }

    private void OnResult(InteractResultBroadcast result, Channel channel)
    {
        Debug.Log($"[Interaction] {(result.Passed ? "OK" : "Refused")} {result.Id}: {result.Message}");
        // Only a passed result with no message opens a panel; an answer with any text is just
        // shown as a message.
        if (result.Passed && string.IsNullOrEmpty(result.Message)
            && Interactable.TryGet(result.Id, out Interactable used))
        {
            if (used is CraftingStation station)
            {
                OnStationOpened?.Invoke(station);
            }
            else if (used is HomeChest chest)
            {
                OnChestOpened?.Invoke(chest);
            }
        }
        if (string.IsNullOrEmpty(result.Message))
        {
            return;
        }
        _message.text = result.Message;
        _message.EnableInClassList("interact-message--refused", !result.Passed);
        _message.style.display = DisplayStyle.Flex;
        // Reading time grows with length; for example, 100 characters stay 4 + 3 = 7 seconds.
        _messageUntil = Time.unscaledTime + _messageSeconds + result.Message.Length * 0.03f;
    }

    /// <summary>The server switched some of them: hidden means gathered away, visible again
    /// means grown back.</summary>
    private void OnState(InteractableStateBroadcast state, Channel channel)
    {
        // Assumes Available is at least as long as Ids; unknown ids are ignored.
        for (int i = 0; i < state.Ids.Length; i++)
        {
            if (Interactable.TryGet(state.Ids[i], out Interactable interactable))
            {
                interactable.SetAvailable(state.Available[i]);
            }
        }
    }

    private void OnClientConnectionState(ClientConnectionStateArgs args)
    {
        // Scene objects survive a connection change: a new connection starts with every
        // interactable shown again until the server says otherwise. On a host the objects are the
        // server's own, so their state stands.
        if (args.ConnectionState != FishNet.Transporting.LocalConnectionState.Starting || _networkManager.IsServerStarted)
        {
            return;
        }
        foreach (Interactable interactable in Interactable.All)
        {
            if (interactable != null)
            {
                interactable.SetAvailable(true);
            }
        }
    }
}
