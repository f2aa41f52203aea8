using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

/// <summary>
/// Free camera around the local player, in the old Monster Hunter style.
///
/// Dragging with either mouse button (or both) swings the camera; a short
/// press stays a click. The wheel zooms. Idle, the lens is left where you put
/// it; optionally it drifts back round behind the character while walking,
/// eases onto <see cref="FocusTarget"/>, or snaps behind the character on the
/// C key.
///
/// This class owns all the mouse input — other components read
/// <see cref="Yaw"/> and <see cref="IsDragging"/>.
/// </summary>
[DefaultExecutionOrder(-100)]
[RequireComponent(typeof(CinemachineCamera))]
public class MeadowCamera : MonoBehaviour
{
    /// <summary>
    /// Kept between these two bounds by every zoom step; the start distance is clamped into the
    /// same range in Awake.
    /// </summary>
    [SerializeField] private float _minDistance = 3f;
    [SerializeField] private float _maxDistance = 20f;
    [SerializeField] private float _startDistance = 10f;

    /// <summary>The pitch the camera starts each character at: how much it
    /// looks down, in degrees above the horizon.</summary>
    [SerializeField] private float _startPitch = 42f;

    /// <summary>How far the camera may look up, in degrees above the horizon.</summary>
    [SerializeField] private float _minPitch = -25f;

    /// <summary>How far the camera may look down, in degrees above the horizon.</summary>
    [SerializeField] private float _maxPitch = 80f;

    /// <summary>Degrees of swing per pixel of right-drag.</summary>
    [Tooltip("Degrees per pixel of right-drag.")]
    [SerializeField] private float _orbitSpeed = 0.25f;

    /// <summary>Distance per wheel notch.</summary>
    [Tooltip("Metres per wheel notch.")]
    [SerializeField] private float _zoomStep = 1f;

    /// <summary>How far above the character's root to look at, in metres.</summary>
    [Tooltip("Height above the character's root that the camera looks at.")]
    [SerializeField] private float _pivotHeight = 0.9f;

    /// <summary>Sphere cast radius used to keep the lens out of blockers.</summary>
    [SerializeField] private float _collisionRadius = 0.3f;

    [Tooltip("Seconds to ease round onto a focus target (or behind the player).")]
    [SerializeField] private float _easeSeconds = 0.35f;

    /// <summary>
    /// A press that drifts no further than this, in screen pixels, from where it began still counts
    /// as a click when released.
    /// </summary>
    private const float ClickSlopPixels = 5f;

    /// <summary>
    /// Frame numbers rather than flags, so a click reads true on exactly one frame and needs no
    /// reset. At -1 no frame matches.
    /// </summary>
    private static int _leftClickFrame = -1;
    private static int _rightClickFrame = -1;
    /// <summary>
    /// The last instance to wake; the static accessors read through it and report nothing when it
    /// is null.
    /// </summary>
    private static MeadowCamera _instance;

    private bool _leftHeld;
    private bool _rightHeld;

    /// <summary>True once the press drifts past <see cref="ClickSlopPixels"/>.
    /// Shorter strokes stay clicks.</summary>
    private bool _moved;
    private Vector2 _pressPosition;

    /// <summary>Where the followed object was last frame; its jump against
    /// that is how a walk or a teleport gets noticed.</summary>
    private Vector3 _lastFollowPosition;
    /// <summary>
    /// Separate from the yaw velocity used by the ease, so drifting and easing do not feed into
    /// each other's damping.
    /// </summary>
    private float _followVelocity;

    private CinemachineCamera _vcam;
    /// <summary>
    /// Static so the static PointerOverUi overload can reach it; it stays null until Start finds a
    /// document.
    /// </summary>
    private static UnityEngine.UIElements.UIDocument _ui;
    private int _blockerMask;
    private float _yaw;
    private float _pitch;
    private float _distance;
    private float _wantedDistance;

    private float _yawVelocity;
    private bool _dragging;
    private bool _snapping;

    /// <summary>
    /// Where the lens is looking. The lens is derived from this plus
    /// <see cref="_yaw"/> and <see cref="_pitch"/>, rather than the lens
    /// position being smoothed, so the orbit never lags behind a drag.
    /// </summary>
    private Vector3 _pivot;
    private bool _hasPivot;

    /// <summary>Which way the camera is pointing, degrees around the world's up.</summary>
    public static float Yaw { get; private set; }

    /// <summary>
    /// Ease the camera round onto a locked target, like the old Monster Hunter
    /// style. Off (the default) is free look; <see cref="FocusTarget"/> is then
    /// ignored by the camera.
    /// </summary>
    [Tooltip("Ease round onto a locked target (the old Monster Hunter style). Off: free look.")]
    [SerializeField] private bool _easeOntoTarget;

    public static Transform FocusTarget { get; set; }

    /// <summary>
    /// Drift round behind the character while walking. Off by default: a
    /// player picks the frame they want and keeps it.
    /// </summary>
    [Tooltip("Drift round behind the character while walking. Off: free look.")]
    [SerializeField] private bool _driftBehind;

    /// <summary>True while the right button is held and no menu is open.</summary>
    public static bool RightSteering { get; private set; }

    /// <summary>True while both buttons are held and no menu is open.</summary>
    public static bool BothButtons { get; private set; }

    /// <summary>
    /// False when no camera exists, so readers need no null check.
    /// </summary>
    public static bool IsDragging => _instance != null && _instance._dragging;

    /// <summary>True on the one frame a left-click landed: no drag, and not on
    /// the HUD.</summary>
    public static bool LeftClickedThisFrame => _leftClickFrame == Time.frameCount;

    /// <summary>True on the one frame a right-click landed: no drag, and not on
    /// the HUD.</summary>
    public static bool RightClickedThisFrame => _rightClickFrame == Time.frameCount;

    /// <summary>Where the last click landed, in screen pixels. Only meaningful
    /// on the frame a click is reported.</summary>
    public static Vector2 ClickPosition { get; private set; }

    /// <summary>
    /// The change is picked up by the next LateUpdate, which republishes Yaw. It does nothing
    /// before Awake.
    /// </summary>
    public static void AddYaw(float degrees)
    {
        if (_instance != null) _instance._yaw += degrees;
    }

    private void Awake()
    {
        _vcam = GetComponent<CinemachineCamera>();
        // This runs before other scripts' Awake because of the negative execution order, so their
        // Awake and Update calls see the static flags already set.
        _instance = this;
        _blockerMask = BlockerPhysics.Mask;
        _pitch       = _startPitch;
        _distance    = _wantedDistance = Mathf.Clamp(_startDistance, _minDistance, _maxDistance);
    }

    private void Start()
    {
        _ui = FindAnyObjectByType<UnityEngine.UIElements.UIDocument>();

        // Command-line switches for automated testing: starting yaw and zoom,
        // locking onto the nearest monster, and scripted hovers and clicks.
        string[] args = System.Environment.GetCommandLineArgs();
        _yaw      = ArgFloat(args, "-camyaw", 0f);
        // Reading the switch clamps it into the zoom range; the current distance is the fallback,
        // so leaving the switch out keeps the Awake value.
        _distance = _wantedDistance = Mathf.Clamp(ArgFloat(args, "-camzoom", _distance), _minDistance, _maxDistance);
        if (System.Array.IndexOf(args, "-camfocusmonster") >= 0)
            InvokeRepeating(nameof(FocusNearestMonster), 3f, 1f);
        int hover = System.Array.IndexOf(args, "-autohover");
        if (hover >= 0 && hover + 1 < args.Length)
        {
            string[] pair = args[hover + 1].Split('@');
            if (pair.Length == 2
                && float.TryParse(pair[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float delay))
                StartCoroutine(HoverLater(pair[0], delay));
        }
        // Scripted clicks, one on the nearest monster, one on the nearest
        // other player. Each takes a comma-separated list of delays in seconds.
        (string flag, bool players)[] probes =
        {
            ("-autoclickmonster", false),
            ("-autoclickplayer", true),
        };
        foreach ((string flag, bool players) in probes)
        {
            int at = System.Array.IndexOf(args, flag);
            // A flag with nothing after it is skipped instead of reading past the end of the
            // array.
            if (at < 0 || at + 1 >= args.Length) continue;
            foreach (string part in args[at + 1].Split(','))
                if (float.TryParse(part, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float delay))
                    StartCoroutine(ClickLater(delay, players));
        }
        // Published once here, before the first LateUpdate, so readers in between see the yaw
        // given on the command line.
        Yaw = _yaw;
    }

    private void Update()
    {
        // Input is read in Update and the lens is placed in LateUpdate, so a drag made this frame
        // moves the lens in the same frame.
        if (_vcam.Follow != null) ReadInput(_vcam.Follow);
    }

    private void LateUpdate()
    {
        Transform target = _vcam.Follow;
        if (target == null) return;
        // Unscaled time keeps the camera moving when the time scale is zero.
        float step = Time.unscaledDeltaTime;

        // A target that has been deactivated is dropped. The camera only eases
        // onto it when that is switched on.
        if (FocusTarget != null && !FocusTarget.gameObject.activeInHierarchy)
            FocusTarget = null;
        // FocusTarget is still cleared above even when easing is off, so other readers never hold
        // an inactive target.
        Transform ease = _easeOntoTarget ? FocusTarget : null;

        // While nothing is being dragged, ease the yaw round onto the locked
        // target or, after the snap key, behind the character. The snap ends
        // once it is within a degree; a drag cancels it.
        if (!_dragging && (ease != null || _snapping))
        {
            // Nothing to face when standing right on top of it, so the lens
            // is left where it is.
            Vector3 toward = ease != null ? ease.position - target.position : target.forward;
            toward.y = 0f;
            // 0.25 is 0.5 m squared, so anything within half a metre horizontally gives no
            // direction to face.
            if (toward.sqrMagnitude > 0.25f)
            {
                float wanted = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
                _yaw = Mathf.SmoothDampAngle(_yaw, wanted, ref _yawVelocity, _easeSeconds,
                    float.PositiveInfinity, step);

                // An ease onto a focus target never ends by itself; only the snap finishes within
                // a degree.
                if (_snapping && Mathf.Abs(Mathf.DeltaAngle(_yaw, wanted)) < 1f)
                    _snapping = false;
            }
            else _snapping = false;
        }

        // A horizontal jump of more than 20 m in one frame is a teleport:
        // reseed the yaw from the character's facing and snap the pivot.
        Vector3 delta = target.position - _lastFollowPosition;
        delta.y = 0f;
        // _hasPivot is false on the first frame, when _lastFollowPosition is still the origin, so
        // spawning far away is not mistaken for a teleport.
        if (_hasPivot && delta.magnitude > 20f)
        {
            _yaw = target.eulerAngles.y;
            _yawVelocity = 0f;
            // Clearing this makes the pivot snap further down instead of gliding across the jump.
            _hasPivot = false;
        }

        // Walking: faster than 1 m/s horizontally, but less than 2 m this frame.
        bool moving = step > 0f
            && delta.magnitude / step > 1f
            && delta.magnitude < 2f;
        // This runs after the jump check so that both tests compare against last frame's position.
        _lastFollowPosition = target.position;

        // Idle, the lens stays where it was put. When drifting is switched on,
        // walking carries it round behind the character.
        if (_driftBehind && moving && !_dragging && ease == null && !_snapping)
            _yaw = Mathf.SmoothDampAngle(_yaw, target.eulerAngles.y, ref _followVelocity, 0.6f,
                float.PositiveInfinity, step);
        Yaw = _yaw;

        Vector3 pivot = target.position + Vector3.up * _pivotHeight;

        // The pivot follows with a short exponential ease; it snaps on the
        // first frame and after a teleport.
        _pivot = _hasPivot ? Vector3.Lerp(_pivot, pivot, 1f - Mathf.Exp(-20f * step)) : pivot;
        _hasPivot = true;

        // Pitch turns the offset upward because Vector3.back is rotated. At a pitch of 42 the lens
        // sits above and behind the pivot.
        Vector3 direction = Quaternion.Euler(_pitch, _yaw, 0f) * Vector3.back;

        // Zoom eases between notches, so a wheel step is felt rather than
        // snapped.
        _distance = Mathf.Lerp(_distance, _wantedDistance, 1f - Mathf.Exp(-10f * step));
        float distance = _distance;

        // Pull the lens in front of anything on the blocker layers, never
        // closer than half a metre.
        if (Physics.SphereCast(_pivot, _collisionRadius, direction, out RaycastHit hit,
            distance, _blockerMask, QueryTriggerInteraction.Ignore))
        {
            // The lens stops at the hit distance but never closer than 0.5 m, so it does not pass
            // through the pivot.
            distance = Mathf.Max(0.5f, hit.distance);
        }

        Vector3 position = _pivot + direction * distance;
        // Never below 0.4 m, so the lens stays above the ground.
        position.y = Mathf.Max(position.y, 0.4f);
        transform.SetPositionAndRotation(position, Quaternion.LookRotation(_pivot - position, Vector3.up));
    }

    private void ReadInput(Transform follow)
    {
        Mouse mouse = Mouse.current;
        Keyboard keyboard = Keyboard.current;
        // While a menu is open, the mouse belongs to the menu.
        bool paused = EscapeMenu.IsOpen || TalentPanel.IsOpen;

        if (mouse != null)
        {
            // A press that lands on the HUD is the HUD's (see PointerOverUi).
            bool overUi = paused || PointerOverUi(mouse);
            if (mouse.leftButton.wasPressedThisFrame && !overUi) Press(ref _leftHeld, mouse);
            if (mouse.rightButton.wasPressedThisFrame && !overUi) Press(ref _rightHeld, mouse);

            // Past the slop, a held button orbits the camera and locks the cursor.
            if (_leftHeld || _rightHeld)
            {
                Vector2 delta = mouse.delta.ReadValue();
                // The check is against where the press began, not this frame's delta, so slow
                // creeping still crosses the slop.
                if (!_moved
                    && (mouse.position.ReadValue() - _pressPosition).magnitude > ClickSlopPixels)
                {
                    _moved = true;
                    Cursor.lockState = CursorLockMode.Locked;
                }
                // Movement inside the slop is dropped, so the camera does not nudge before a
                // click.
                if (_moved)
                {
                    _yaw += delta.x * _orbitSpeed;
                    _pitch = Mathf.Clamp(_pitch - delta.y * _orbitSpeed, _minPitch, _maxPitch);
                }
            }

            // Releases are handled even over the UI or while paused, so a button can never stay
            // stuck in the held state.
            if (_leftHeld && !mouse.leftButton.isPressed) Release(ref _leftHeld, ref _leftClickFrame);
            if (_rightHeld && !mouse.rightButton.isPressed) Release(ref _rightHeld, ref _rightClickFrame);

            _dragging = _leftHeld || _rightHeld;
            // Steering flags are off while a menu is open.
            RightSteering = _rightHeld && !paused;
            BothButtons = _leftHeld && _rightHeld && !paused;
            // Cancelling the snap here means LateUpdate never eases against the player's hand.
            if (_dragging) _snapping = false; // a drag always wins

            // Over a menu it's scrolling that menu, not zooming.
            float wheel = mouse.scroll.ReadValue().y;
            // Only the sign of the wheel is used, so one event moves exactly one step whatever its
            // magnitude.
            if (Mathf.Abs(wheel) > 0.01f && !paused && !PointerOverUi(mouse))
                _wantedDistance = Mathf.Clamp(
                    _wantedDistance - Mathf.Sign(wheel) * _zoomStep,
                    _minDistance, _maxDistance);
        }

        // C swings the camera back behind the character, unless typing in chat.
        if (keyboard != null && keyboard.cKey.wasPressedThisFrame && !paused && !ChatBox.IsTyping)
            _snapping = true;
    }

    private void Press(ref bool held, Mouse mouse)
    {
        // Only the first button of a chord resets the slop, so pressing the second button in the
        // middle of a drag keeps the orbit going.
        if (!_leftHeld && !_rightHeld)
        {
            _moved = false;
            _pressPosition = mouse.position.ReadValue();
        }

        held = true;
    }

    private void Release(ref bool held, ref int clickFrame)
    {
        held = false;

        // Only a stroke too short to be an orbit counts as a click.
        if (!_moved)
        {
            clickFrame = Time.frameCount;
            ClickPosition = _pressPosition;
        }

        // Only once both buttons are up does the cursor unlock and the next press count as a fresh
        // stroke.
        if (!_leftHeld && !_rightHeld)
        {
            _moved = false;
            Cursor.lockState = CursorLockMode.None;
        }
    }

    /// <summary>Whether the pointer is over a HUD panel rather than the world —
    /// a press there is the HUD's, so nothing underneath reads it as well.</summary>
    public static bool PointerOverUi()
        => Mouse.current != null && PointerOverUi(Mouse.current);

    private static bool PointerOverUi(Mouse mouse)
    {
        if (_ui == null || _ui.rootVisualElement?.panel == null) return false;
        Vector2 screen = mouse.position.ReadValue();
        var panel = _ui.rootVisualElement.panel;
        Vector2 point = UnityEngine.UIElements.RuntimePanelUtils.ScreenToPanel(
            panel, new Vector2(screen.x, Screen.height - screen.y));

        // Picking finds the topmost element; the root and its parent are the
        // full-screen backdrop, not HUD.
        UnityEngine.UIElements.VisualElement hit = panel.Pick(point);
        // A hit on the full-screen root or its parent counts as the world, not the HUD.
        return hit != null && hit != _ui.rootVisualElement
            && hit.parent != null && hit != _ui.rootVisualElement.parent;
    }

    /// <summary>
    /// Test hook: after a delay, moves the pointer over the nearest living
    /// monster (or the nearest other player) and clicks it, logging what UI
    /// lies under the pointer.
    /// </summary>
    private System.Collections.IEnumerator ClickLater(float seconds, bool players)
    {
        yield return new WaitForSecondsRealtime(seconds);

        Transform follow = _vcam.Follow;
        Camera camera = Camera.main;
        Mouse mouse = Mouse.current;
        if (follow == null || camera == null || mouse == null) yield break;

        Transform best = null;
        string bestName = null;
        // 1 m is the aim height when nothing is picked; every candidate overwrites it.
        float bestHeight = 1f;
        float bestDistance = float.MaxValue;
        if (players)
        {
            foreach (PlayerIdentity player in PlayerIdentity.Active)
            {
                float sq = player != null
                    ? (player.transform.position - follow.position).sqrMagnitude
                    : float.MaxValue;
                // The local player's own character is skipped.
                if (player == null || player.IsOwner || sq >= bestDistance) continue;
                bestDistance = sq;
                best = player.transform;
                bestName = player.DisplayName;
                // Players are aimed at their origin.
                bestHeight = 0f;
            }
        }
        else
        {
            foreach (Monster m in Monster.Spawned)
            {
                float sq = (m.transform.position - follow.position).sqrMagnitude;
                if (m.Health == null || m.Health.IsDead || sq >= bestDistance) continue;
                bestDistance = sq;
                best = m.transform;
                bestName = m.DisplayName;
                bestHeight = m.NameHeight * 0.5f;
            }
        }
        if (best == null) yield break;

        // Aim half the name height above a monster, at the origin of a player.
        Vector2 screen = camera.WorldToScreenPoint(best.position + Vector3.up * bestHeight);
        // Queued events only apply on a later input update, so the code waits two frames before
        // reading or clicking.
        InputSystem.QueueStateEvent(mouse, new MouseState { position = screen });
        yield return null;
        yield return null;

        Debug.Log($"[Camera] Test click on {bestName} at {screen} " +
                  $"(scene {follow.gameObject.scene.name} / {best.gameObject.scene.name}); " +
                  $"over UI: {DescribeUiUnder(mouse)}");
        // The button is held for two frames and then released, which gives a press and a release
        // to ReadInput.
        InputSystem.QueueStateEvent(mouse, new MouseState { position = screen }.WithButton(MouseButton.Left));
        yield return null;
        yield return null;
        InputSystem.QueueStateEvent(mouse, new MouseState { position = screen });
    }

    /// <summary>
    /// Test hook: after a delay, holds the pointer over the nearest NPC or
    /// living monster for four seconds.
    /// </summary>
    private System.Collections.IEnumerator HoverLater(string kind, float seconds)
    {
        yield return new WaitForSecondsRealtime(seconds);

        Transform follow = _vcam.Follow;
        Camera cam = Camera.main;
        Mouse mouse = Mouse.current;
        if (follow == null || cam == null || mouse == null) yield break;

        Transform best = null;
        float height = 1f;
        float bestDistance = float.MaxValue;
        if (kind == "npc")
        {
            foreach (QuestNpc npc in QuestNpc.All)
            {
                float sq = (npc.transform.position - follow.position).sqrMagnitude;
                if (sq < bestDistance)
                { bestDistance = sq; best = npc.transform; height = npc.NameHeight * 0.5f; }
            }
        }
        else
        {
            foreach (Monster m in Monster.Spawned)
            {
                float sq = (m.transform.position - follow.position).sqrMagnitude;
                if (!m.Health.IsDead && sq < bestDistance)
                { bestDistance = sq; best = m.transform; height = m.NameHeight * 0.5f; }
            }
        }
        if (best == null) yield break;

        Debug.Log($"[Camera] Test hover over {best.name}");

        // Re-queued every frame, so the pointer tracks the target as the
        // camera and the target move.
        for (float t = 0f; t < 4f; t += Time.unscaledDeltaTime)
        {
            Vector2 at = cam.WorldToScreenPoint(best.position + Vector3.up * height);
            InputSystem.QueueStateEvent(mouse, new MouseState { position = at });
            yield return null;
        }
    }

    private static string DescribeUiUnder(Mouse mouse)
    {
        if (_ui == null || _ui.rootVisualElement?.panel == null) return "no panel";
        Vector2 screen = mouse.position.ReadValue();
        var panel = _ui.rootVisualElement.panel;
        Vector2 point = UnityEngine.UIElements.RuntimePanelUtils.ScreenToPanel(
            panel, new Vector2(screen.x, Screen.height - screen.y));
        UnityEngine.UIElements.VisualElement hit = panel.Pick(point);
        return hit == null ? "nothing" : $"{hit.GetType().Name} '{hit.name}' ({PointerOverUi(mouse)})";
    }

    /// <summary>Locks onto the monster nearest the character being followed.</summary>
    private void FocusNearestMonster()
    {
        Transform follow = _vcam.Follow;
        if (follow == null) return;

        Transform best = null;
        float bestDistance = float.MaxValue;
        foreach (Monster m in Monster.Spawned)
        {
            float sq = (m.transform.position - follow.position).sqrMagnitude;
            // Dead monsters are included here, unlike in the click and hover hooks.
            if (sq < bestDistance) { bestDistance = sq; best = m.transform; }
        }
        FocusTarget = best;
    }

    private static float ArgFloat(string[] args, string name, float fallback)
    {
        int at = System.Array.IndexOf(args, name);
        // Falls back when the switch is missing, has no value after it, or fails to parse under
        // the invariant culture.
        return at < 0 || at + 1 >= args.Length
            || !float.TryParse(args[at + 1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float value)
            ? fallback : value;
    }
}
