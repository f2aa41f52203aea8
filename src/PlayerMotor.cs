using System;
using System.Collections.Generic;
using System.Globalization;
using FishNet.Object;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>Tick-based, server-authoritative WoW-style movement.
/// W/S move, A/D turn (or strafe while right mouse steers), Q/E strafe. The owning
/// client sends its input each tick; the server simulates movement, jumps and
/// dodges, and keeps the player inside the meadow bounds and out of blockers.</summary>
[RequireComponent(typeof(NetworkObject))]
public class PlayerMotor : NetworkBehaviour
{
    [Header("Movement")]
    [SerializeField] private float _moveSpeed = 6f;
    [Tooltip("How fast the player turns to face its movement direction, in degrees per second.")]
    [SerializeField] private float _turnSpeed = 720f;
    [Header("WoW-style controls")]
    [Tooltip("Keyboard turning (A/D without right mouse), degrees per second.")]
    [SerializeField] private float _keyTurnSpeed = 180f;
    [Tooltip("Walking backwards is slower, as in WoW.")]
    [SerializeField] private float _backpedalMultiplier = 0.55f;
    [Header("Jump")]
    [SerializeField] private float _jumpSpeed = 6.5f;
    [SerializeField] private float _gravity = 20f;
    [Header("Meadow bounds")]
    [SerializeField] private float _bounds = 40f;
    [Header("Collision")]
    [Tooltip("Physics layer of things players can't walk through (built by Meadow Bound > Rebuild Meadow Dressing).")]
    [SerializeField] private string _blockerLayer = "Blocker";
    [Header("Input")]
    [Tooltip("Server stops a player whose input goes silent for this many ticks (lost connection, stalled client).")]
    [SerializeField] private int _inputTimeoutTicks = 10;
    private int _ticksSinceInput;
    private Vector3 _heldInput = Vector3.zero;
    private Vector3 _lastSentInput = Vector3.zero;
    private float _lastSentFacing;
    private float _facingYaw;          // client-side facing accumulator
    private bool _autorun;
    private float _steeredUntil = -999f;
    private Vector3 _frameInput;       // movement the client decided this frame (see OnClientTick)
    private float _heldFacing;         // last facing received (server)
    private bool _hasFacing;
    private float _height;             // server-simulated jump height above ground
    private float _verticalSpeed;
    private UnityEngine.CapsuleCollider _body;
    private int _blockerMask;
    private Health _health;
    private UnityEngine.SceneManagement.Scene _meadow;
    private Vector3 _dodgeDirection;
    private float _dodgeUntil = -999f;
    private float _dodgeSpeed;
    private MeadowBoundInputs _inputs;

    /// <summary>Temporary speed adjustment.
    /// Server-side: movement is server-simulated.</summary>
    private float _speedMultiplier = 1f;
    public void SetSpeedMultiplier(float multiplier)
    {
        // The multiplier is limited to the range 0.5 to 2, so a caller cannot freeze or fling the
        // player.
        _speedMultiplier = UnityEngine.Mathf.Clamp(multiplier, 0.5f, 2f);
    }

    /// <summary>Sprint buff: a speed boost layered on the speed multiplier until
    /// the timer ends. Server-side.</summary>
    private float _sprintMultiplier = 1f;
    private float _sprintUntil = -999f;
    public void Sprint(float multiplier, float seconds)
    {
        // Sprint never slows the player; values below 1 become 1. A later call replaces both the
        // multiplier and the end time.
        _sprintMultiplier = UnityEngine.Mathf.Clamp(multiplier, 1f, 2f);
        _sprintUntil = UnityEngine.Time.time + seconds;
    }

    /// <summary>Movement the owning client sent on its last tick (world space).</summary>
    public Vector3 CurrentInput { get; private set; }
    public bool IsAirborne => _height > 0f || _verticalSpeed > 0f;
    /// <summary>Does the player hold any movement input? Server-side.</summary>
    public bool HasMoveInput => _heldInput.sqrMagnitude > 0.01f;
    /// <summary>Mid-dodge (see StartDodge).</summary>
    public bool IsDodging => UnityEngine.Time.time < _dodgeUntil;

    /// <summary>Server-side: launch a dodge along an input direction (no input = the way
    /// the player faces). Movement is the existing authoritative walking model, just at
    /// dash speed for its duration.</summary>
    public void StartDodge(Vector3 direction, float speed, float seconds)
    {
        direction.y = 0f;
        // A near-zero direction falls back to the current facing, so a dodge always has a unit
        // direction.
        _dodgeDirection = direction.sqrMagnitude > 0.01f ? direction.normalized : transform.forward;
        _dodgeSpeed = speed;
        _dodgeUntil = UnityEngine.Time.time + seconds;
        // The facing is turned instantly. OnServerTick returns before RotateTowards while dodging,
        // so the roll keeps this orientation.
        transform.rotation = UnityEngine.Quaternion.LookRotation(_dodgeDirection, Vector3.up);
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        _body = GetComponent<UnityEngine.CapsuleCollider>();
        _blockerMask = UnityEngine.LayerMask.GetMask(_blockerLayer);
        _meadow = gameObject.scene;
        _health = GetComponent<Health>();
        // The handler must be removed in OnStopServer, or TimeManager would keep calling a stopped
        // motor.
        TimeManager.OnTick += OnServerTick;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        if (TimeManager != null)
            TimeManager.OnTick -= OnServerTick;
    }

    // -------- client ---------

    // Wall-clocked approach list parsed once: "-autoapproach target@3,target@12".
    private readonly List<(string target, float at)> _approach = new();

    private Transform NearestResource()
    {
        Transform nearest = null;
        float best = float.MaxValue;
        foreach (var i in Interactable.All)
        {
            if (i is not ResourceNode || !i.Available) continue;
            float d = (i.transform.position - transform.position).sqrMagnitude;
            if (d >= best) continue;
            best = d;
            nearest = i.transform;
        }
        return nearest;
    }

    private static Vector2? ReadAutoWalkArg()
    {
        var args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, "-autowalk");
        // A flag with no value after it, or a value that is not exactly two invariant-culture
        // numbers, means no autowalk.
        if (i < 0 || i + 1 >= args.Length) return null;
        var parts = args[i + 1].Split(',');
        var inv = CultureInfo.InvariantCulture;
        return parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, inv, out float a)
            && float.TryParse(parts[1], NumberStyles.Float, inv, out float b)
            ? new Vector2(a, b) : null;
    }

    // Multi-jump peaks: "-autojump t1,t2,..." presses Space at each scheduled elapsed-
    // wall-clock second (relative to world entry), so jumps independent of `-autowalkAt`
    // still land at the right moments of a multi-phase verification run.
    private System.Collections.IEnumerator RunJumpHook()
    {
        var args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, "-autojump");
        if (i < 0 || i + 1 >= args.Length) yield break;
        yield return new WaitUntil(() => CharacterScreen.InWorld);
        float elapsed = 0f;
        var inv = CultureInfo.InvariantCulture;
        foreach (var part in args[i + 1].Split(','))
        {
            // Entries that fail to parse are skipped without stopping the schedule.
            if (!float.TryParse(part, NumberStyles.Float, inv, out float at)) continue;
            // The wait is the gap from the previous scheduled time. Times out of order or in the
            // past fire immediately, because elapsed never goes backward.
            yield return new WaitForSecondsRealtime(Mathf.Max(0f, at - elapsed));
            elapsed = Mathf.Max(elapsed, at);
            JumpServerRpc();
        }
    }

    // Auto-walk head-start: "-autowalkAt 4" holds the walk-in until that many
    // wall-clocked seconds after the owner reaches the world, so combat that begins at
    // login has ticked for a bit before the player walks into aggro range.
    private float _autoWalkAt;

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (!IsOwner)
            return;

        _inputs = new MeadowBoundInputs();
        _inputs.Player.Enable();
        _autoWalk = ReadAutoWalkArg();
        var availableArgs = Environment.GetCommandLineArgs();
        int atIndex = Array.IndexOf(availableArgs, "-autowalkAt");
        if (atIndex >= 0 && atIndex + 1 < availableArgs.Length
            && float.TryParse(availableArgs[atIndex + 1], NumberStyles.Float,
                CultureInfo.InvariantCulture, out float headStart))
            _autoWalkAt = Time.unscaledTime + headStart;
        int approachIndex = Array.IndexOf(availableArgs, "-autoapproach");
        if (approachIndex >= 0 && approachIndex + 1 < availableArgs.Length)
            foreach (var part in availableArgs[approachIndex + 1].Split(','))
            {
                var bits = part.Split('@');
                if (bits.Length == 2 && float.TryParse(bits[1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float at))
                    _approach.Add((bits[0], Time.unscaledTime + at));
            }
        _facingYaw = transform.eulerAngles.y;
        StartCoroutine(RunJumpHook());
        TimeManager.OnTick += OnClientTick;
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        // The handler is only added for the owner, and _inputs is non-null only for the owner, so
        // non-owners skip the unsubscribe.
        if (_inputs != null && TimeManager != null)
            TimeManager.OnTick -= OnClientTick;

        _inputs?.Dispose();
        _inputs = null;
    }

    // Wall-clocked walk hook for automated runs: a direction relative to the camera,
    // read from the "-autowalk x,z" launch argument.
    private Vector2? _autoWalk;

    private void Update()
    {
        if (!IsOwner || !IsClientInitialized || _inputs == null)
            return;

        float deltaTime = Time.deltaTime;
        var keyboard = Keyboard.current;
        // Chat/escape open means the player is setting up — don't walk or steer accidentally.
        bool playerBusy = EscapeMenu.IsOpen || ChatBox.IsTyping || !CharacterScreen.InWorld;

        // -autoapproach <target@t,resource@t,...>: head for whatever Interactable has
        // that name ("target" reads as the hard target; "resource" resolves to the
        // nearest available node). Once an entry is due it takes precedence over -autowalk.
        if (_approach.Count > 0)
        {
            string probe = null;
            foreach (var (target, at) in _approach)
                if (Time.unscaledTime >= at) probe = target;
            if (probe != null)
            {
                _frameInput = Vector3.zero;
                var approachTarget = probe == "target"
                    ? TargetingClient.Hard != null ? TargetingClient.Hard.transform : null
                    : probe == "resource"
                        ? NearestResource()
                        : Interactable.TryGet(probe, gameObject.scene, out var found)
                            ? found.transform : null;
                // A target hands the walk-in its enemy's own reach, or the
                // player parks ~1.5m from every monster centre.
                float reach = probe == "target" && TargetingClient.Hard is Monster monster
                    ? monster.Radius + 1.2f : 1.5f;
                if (approachTarget != null)
                {
                    Vector3 to = approachTarget.position - transform.position;
                    to.y = 0f;
                    // Inside reach the input stays zero, so the player stops and keeps its last
                    // facing.
                    if (to.magnitude > reach)
                    {
                        _frameInput = to.normalized;
                        _facingYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                    }
                }
                // Returning here skips autowalk and keyboard input for every later frame once an
                // entry is due.
                return;
            }
        }
        if (_autoWalk.HasValue && UnityEngine.Time.unscaledTime < _autoWalkAt)
        {
            // A pending head-start sends zero input and ignores the keyboard too.
            _frameInput = Vector3.zero;
            return;
        }
        if (_autoWalk.HasValue)
        {
            // Launch-declared direction: move that way, relative to the camera — no
            // player-input side effects, so an agent or CI can walk the
            // world without owning the mouse or the keyboard.
            Vector3 dir = UnityEngine.Quaternion.Euler(0f, MeadowCamera.Yaw, 0f)
                * new Vector3(_autoWalk.Value.x, 0f, _autoWalk.Value.y);
            _frameInput = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.zero;
            if (_frameInput != Vector3.zero) _facingYaw = Mathf.Atan2(_frameInput.x, _frameInput.z) * Mathf.Rad2Deg;
            return;
        }

        // The three input sources this frame, local-space (before facing rotation):
        //   forward — W/S (negative: backpedal), or forced forward while both mouse
        //             buttons are held or autorun is on
        //   turn    — A/D without right-drag: WoW-style keyboard turning
        //   strafe  — Q/E, or A/D while right mouse is held (camera-controls layout)
        // NumLock toggles autorun; W/S (and the up/down arrows) clear it.
        float forward = 0f, turn = 0f, strafe = 0f;
        bool rightHeld = !playerBusy && MeadowCamera.RightSteering;

        if (keyboard != null && !playerBusy)
        {
            if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) forward += 1f;
            if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) forward -= 1f;
            if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) turn += 1f;
            if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) turn -= 1f;
            if (keyboard.eKey.isPressed) strafe += 1f;
            if (keyboard.qKey.isPressed) strafe -= 1f;

            if (keyboard.numLockKey.wasPressedThisFrame) _autorun = !_autorun;
            if (keyboard.wKey.wasPressedThisFrame || keyboard.sKey.wasPressedThisFrame ||
                keyboard.upArrowKey.wasPressedThisFrame || keyboard.downArrowKey.wasPressedThisFrame)
                _autorun = false; // W, S and the up/down arrow keys all CLEAR autorun
            if (keyboard.spaceKey.wasPressedThisFrame) JumpServerRpc();
        }

        // Autorun only counts while nothing else can claim the local move: the escape
        // menu, chat input and the pre-world readout all own their input.
        if (playerBusy) _autorun = false;

        if (!playerBusy)
        {
            // Both buttons pressed or autorun = run forward, unless W/S already set a direction.
            if (MeadowCamera.BothButtons || _autorun)
                if (forward == 0f) forward = 1f;
        }

        // Strafing (Q/E, and A/D while right is held).
        strafe = Mathf.Clamp(strafe + (rightHeld ? turn : 0f), -1f, 1f);

        if (rightHeld)
        {
            // The camera owns facing while right is held: take its yaw 1:1.
            // Right-Drag also turns A/D into strafing above.
            _facingYaw = MeadowCamera.Yaw;
            // For 0.4 s after steering, the idle branch below will not reset facing to the
            // transform's current yaw.
            _steeredUntil = Time.unscaledTime + 0.4f; // keep the camera pointed the way you walk
        }
        else if (turn != 0f)
        {
            // WoW-style keyboard turning: A/D rotate you directly (relative yaw), and
            // the camera turns by the same amount in lockstep.
            float delta = turn * _keyTurnSpeed * deltaTime;
            _facingYaw += delta;
            MeadowCamera.AddYaw(delta);
            _steeredUntil = Time.unscaledTime + 0.4f;
        }
        else if (forward == 0f && Time.unscaledTime > _steeredUntil)
        {
            // Standing still keeps the facing the player currently has.
            _facingYaw = transform.eulerAngles.y;
        }

        // Facing defines forward: W/S run along the direction the player faces —
        // identical to the camera while right-drag is held, distinct otherwise.
        Vector3 local = new Vector3(strafe, 0f, forward);
        Vector3 worldDirection = Quaternion.Euler(0f, _facingYaw, 0f) * local;
        // Backpedal plus strafe is normalized to unit length here. The server only clamps longer
        // vectors.
        _frameInput = worldDirection.sqrMagnitude > 0.01f ? worldDirection.normalized : Vector3.zero;
        if (_frameInput != Vector3.zero)
            _steeredUntil = Time.unscaledTime + 0.4f; // turning while running keeps the camera too
    }

    private void OnClientTick()
    {
        if (!IsClientInitialized || _inputs == null)
            return;

        Vector3 input = _frameInput;
        CurrentInput = input;
        // Facing changes of 0.5 degrees or less are not resent on their own. They ride along with
        // the next move input or with a larger turn.
        bool facingChanged = Mathf.Abs(Mathf.DeltaAngle(_facingYaw, _lastSentFacing)) > 0.5f;
        // One extra send carries the zero vector after movement stops, so the server clears its
        // held input. Idle ticks after that send nothing.
        if (input != Vector3.zero || _lastSentInput != Vector3.zero || facingChanged)
        {
            SendInputServerRpc(input, _facingYaw);
            _lastSentFacing = _facingYaw;
        }
        _lastSentInput = input;
    }

    [ServerRpc]
    private void SendInputServerRpc(Vector3 direction, float facingYaw)
    {
        direction.y = 0f;
        // Diagonals (forward + strafe in the camera-controls layout) run at full
        // speed — clamp at 1, never normalize shorter input, or strafing while running
        // would slow the player. Cardinal inputs are already unit length.
        _heldInput = direction.sqrMagnitude > 1.01f ? direction.normalized : direction;
        _heldFacing = facingYaw;
        _hasFacing = true;
        _ticksSinceInput = 0;
    }

    [ServerRpc]
    private void JumpServerRpc()
    {
        // One hop per leap: no double-jumps (or jumping whilst dodging / dead).
        if (IsAirborne || IsDodging)
            return;
        if (_health != null && _health.IsDead)
            return;
        _verticalSpeed = _jumpSpeed;
        JumpObserversRpc();
    }

    [ObserversRpc]
    private void JumpObserversRpc()
    {
        if (TryGetComponent(out PlayerAnimation animation))
            animation.PlayJump();
    }

    private void OnServerTick()
    {
        // Server-side input expiry: clients report at full rate while moving, so
        // silence means the client is gone — stop instead of gliding on the last
        // direction forever.
        if (++_ticksSinceInput > _inputTimeoutTicks)
            _heldInput = Vector3.zero;

        float deltaTime = (float)TimeManager.TickDelta;

        // Jump arc is simulated on the server only; clients see the resulting
        // height through the synced transform.
        if (IsAirborne)
        {
            // Height is integrated before speed is reduced. With jump speed 6.5 and gravity 20,
            // the apex comes after about 0.33 s at roughly 1.06 above ground.
            _height += _verticalSpeed * deltaTime;
            _verticalSpeed -= _gravity * deltaTime;
            // Landing snaps to the ground and zeroes vertical speed, so IsAirborne goes false and
            // a new jump is accepted.
            if (_height <= 0f)
            {
                _height = 0f;
                _verticalSpeed = 0f;
            }
        }

        // Mid-dodge the roll overrides held input and facing, while the shared
        // Step blocker/bounds logic still applies.
        if (IsDodging)
        {
            // The dodge step skips the turn-toward-facing and the timeout-driven input. Its length
            // is dodge speed times tick delta.
            Step(_dodgeDirection * _dodgeSpeed * deltaTime);
            return;
        }

        // Dead don't walk: movement stops until the respawn returns control.
        if (_health != null && _health.IsDead)
        {
            // Any facing received while dead is dropped, so the player does not snap to a stale
            // direction after respawn.
            _hasFacing = false;
            Step(Vector3.zero);
            return;
        }

        if (_hasFacing)
        {
            _hasFacing = false;
            transform.rotation = Quaternion.RotateTowards(
                transform.rotation,
                Quaternion.Euler(0f, _heldFacing, 0f),
                _turnSpeed * deltaTime);
        }

        // Still airborne OR off the stand height: keep simulating so the player
        // settles back to y=1 on the server even without input.
        if (_heldInput == Vector3.zero)
        {
            // Approximately is used because the Y set by Step can drift after the blocker
            // push-out.
            if (IsAirborne || !Mathf.Approximately(transform.position.y, 1f))
                Step(Vector3.zero);
            return;
        }

        // Factors multiply. The base of 6 times the 0.5 to 2 speed multiplier times a 1 to 2
        // sprint spans 3 to 24 units per second before backpedal.
        float effectiveMoveSpeed = _moveSpeed * _speedMultiplier *
            (Time.time < _sprintUntil ? _sprintMultiplier : 1f);
        // Walking backwards (input opposite the facing) is slower, as in WoW.
        if (Vector3.Dot(_heldInput, transform.forward) < -0.5f)
            effectiveMoveSpeed *= _backpedalMultiplier;
        Step(_heldInput * (effectiveMoveSpeed * deltaTime));
    }

    /// <summary>Move, clamp to the meadow bounds, push out of any blockers.
    /// Server-only.</summary>
    private void Step(Vector3 delta)
    {
        // The order is move, then clamp, then set height, then push out. Push-out comes last so a
        // blocker can still nudge the player within the clamped area.
        transform.position += delta;

        Vector3 p = transform.position;

        // Interior floors live far above the meadow; the meadow bound clamp
        // must not yank a player inside back down.
        bool inInterior = _meadow == gameObject.scene
            && InteriorCatalog.TryGetAt(p, out _);

        if (_meadow == gameObject.scene && !inInterior)
        {
            p.x = Mathf.Clamp(p.x, -_bounds, _bounds);
            p.z = Mathf.Clamp(p.z, -_bounds, _bounds);
        }
        // Y is always rebuilt as stand height 1 plus the jump height, whatever the delta carried.
        p.y = 1f + _height;

        transform.position = BlockerPhysics.PushOut(_body, p, transform.rotation, _blockerMask);
    }
}
