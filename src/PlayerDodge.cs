using System;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Dodge-roll: a short burst in the direction the player is moving, with a moment
/// of invulnerability. The roll is decided on the server, which drives the
/// <see cref="PlayerMotor"/> with it.
///
/// Dodging spends stamina. The client checks it first so it can warn the player;
/// the server spends it from <see cref="Stamina"/> and refuses the roll if there
/// isn't enough.
/// </summary>
public class PlayerDodge : NetworkBehaviour
{
    public static event Action OnOutOfStamina;

    [SerializeField] private int _staminaCost = 30;
    [SerializeField] private float _speed = 10f;
    [SerializeField] private float _rollSeconds = 0.4f;

    /// <summary>Invulnerable for this long from the start of the roll.</summary>
    [Tooltip("Invulnerable for this long from the start of the roll.")]
    [SerializeField]
    private float _invulnerableSeconds = 0.32f;

    /// <summary>Pause after a roll before the next one.</summary>
    [Tooltip("Pause after a roll before the next one.")]
    [SerializeField]
    private float _recoverSeconds = 0.25f;

    private PlayerMotor _motor;
    private Health _health;
    private Stamina _stamina;
    private PlayerIdentity _identity;
    private float _nextDodgeTime;
    private float _pendingDodgeAt = -1f;
    private const float ShiftTabGrace = 0.08f;

    public override void Awake()
    {
        base.Awake();
        _motor = GetComponent<PlayerMotor>();
        _health = GetComponent<Health>();
        _stamina = GetComponent<Stamina>();
        _identity = GetComponent<PlayerIdentity>();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (_health != null)
        {
            _health.OnServerAvoided += OnAvoided;
        }
    }

    public override void OnStopServer()
    {
        if (_health != null)
        {
            // Unsubscribing on stop mirrors the subscribe in OnStartServer, so the handler is not
            // left on Health after the server side ends.
            _health.OnServerAvoided -= OnAvoided;
        }
        base.OnStopServer();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // -autododge rolls a few times so dodging can be checked end to end.
        if (IsOwner)
        {
            // Only the owning client runs the hooks, so each roll is requested once.
            StartCoroutine(RunTestHooks());
        }
    }

    private System.Collections.IEnumerator RunTestHooks()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        int at = System.Array.IndexOf(args, "-autododge");
        if (at < 0 || at + 1 >= args.Length)
        {
            yield break;
        }

        float elapsed = 0f;
        foreach (string token in args[at + 1].Split(','))
        {
            if (float.TryParse(token,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out float when))
            {
                // Times are seconds from the start, not gaps. "1,2.5,4" rolls at 1, 2.5 and 4 s. A
                // time earlier than one already reached waits zero and rolls at once, because
                // elapsed never goes back.
                yield return new WaitForSecondsRealtime(Mathf.Max(0f, when - elapsed));
                elapsed = Mathf.Max(elapsed, when);
                RequestDodge();
            }
        }
    }

    private void Update()
    {
        if (!IsOwner || !CharacterScreen.InWorld || EscapeMenu.IsOpen || ChatBox.IsTyping || TalentPanel.IsOpen)
        {
            return;
        }

        UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
        if (keyboard == null)
        {
            return;
        }

        if (keyboard.leftShiftKey.wasPressedThisFrame || keyboard.rightShiftKey.wasPressedThisFrame)
        {
            // A Shift press waits 0.08 s before rolling so it can still turn out to be Shift+Tab.
            // If Tab is already held, the press is part of that chord and no roll is queued.
            _pendingDodgeAt = keyboard.tabKey.isPressed
                ? -1f
                : Time.unscaledTime + ShiftTabGrace;
        }

        if (keyboard.tabKey.wasPressedThisFrame)
        {
            // Tab arriving within the grace window cancels the queued roll.
            _pendingDodgeAt = -1f;
        }

        // -1 means nothing is queued. Unscaled time keeps the grace window the same length
        // whatever the time scale.
        if (_pendingDodgeAt > 0f && Time.unscaledTime >= _pendingDodgeAt)
        {
            _pendingDodgeAt = -1f;
            RequestDodge();
        }
    }

    private void RequestDodge()
    {
        // This check only drives the warning. The server checks again through TrySpend.
        if (_stamina != null && _stamina.Current < _staminaCost)
        {
            OnOutOfStamina?.Invoke();
            return;
        }

        Vector3 input = _motor != null ? _motor.CurrentInput : Vector3.zero;
        DodgeServerRpc(input);
    }

    /// <summary>
    /// Send a direction of roughly zero when standing still and the server rolls
    /// forward along the facing instead.
    /// </summary>
    [ServerRpc]
    private void DodgeServerRpc(Vector3 direction)
    {
        // A dead, recovering or mid-roll player is refused here, before any stamina is taken.
        if (_motor == null || (_health != null && _health.IsDead) || Time.time < _nextDodgeTime || _motor.IsDodging)
        {
            return;
        }

        // Spending comes after every other check, so a refused roll costs nothing.
        if (_stamina != null && !_stamina.TrySpend(_staminaCost))
        {
            return;
        }

        // Under 0.1 in length counts as standing still.
        if (direction.sqrMagnitude < 0.01f)
        {
            direction = transform.forward;
        }

        _motor.StartDodge(direction, _speed, _rollSeconds);
        _health?.SetInvulnerable(_invulnerableSeconds);
        // With the defaults the next roll is allowed 0.4 + 0.25 = 0.65 s after this one starts.
        _nextDodgeTime = Time.time + _rollSeconds + _recoverSeconds;
        DodgeObserversRpc();
    }

    private void OnAvoided(Health health)
    {
        if (_identity != null)
        {
            Debug.Log($"[Combat] {_identity.DisplayName} rolled through a hit.");
        }
    }

    [ObserversRpc]
    private void DodgeObserversRpc()
    {
        if (TryGetComponent(out PlayerAnimation animation))
        {
            animation.PlayDodge();
        }
    }
}
