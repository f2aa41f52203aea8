using System;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Server-authoritative health with delayed regeneration, timed invulnerability and a timed
/// damage guard. Current and max HP are synced to every client through these SyncVars.
/// </summary>
public class Health : NetworkBehaviour
{
    [SerializeField] private int _max = 100;
    [Tooltip("Seconds without taking damage before regeneration starts. 0 = never regenerate.")]
    [SerializeField] private float _regenDelay = 6f;
    [SerializeField] private float _regenPerSecond = 4f;

    /// <summary>Synced current HP.</summary>
    public readonly SyncVar<int> _current = new SyncVar<int>(100);

    /// <summary>Synced max HP (base plus bonuses).</summary>
    public readonly SyncVar<int> _maxValue = new SyncVar<int>(100);

    public bool IsInvulnerable => Time.time < _invulnerableUntil;
    public event Action<Health> OnServerAvoided;

    private float _lastDamageTime = -999f;

    /// <summary>Multiplier applied to incoming damage amounts (talent passives).</summary>
    private float _damageTakenMultiplier = 1f, _invulnerableUntil = -999f;

    /// <summary>Talents may push max above the base, so bonuses are tracked separately.</summary>
    private int _bonusMax;
    private float _bonusRegen;
    private float _regenCarry;
    private float _regenDelayReduction;

    /// <summary>Talent passives: bonus max HP folded into the synced total (current rises by the increase), regen added to the base, regen-delay cut.</summary>
    [Server]
    public void SetBonuses(int bonusMax, float bonusRegen, float regenDelayReduction, float damageTakenMultiplier)
    {
        // Captured before the bonus changes so current HP can rise or fall by exactly the change
        // in max.
        int oldTotal = _maxValue.Value;
        _bonusMax = Mathf.Max(0, bonusMax);
        _bonusRegen = Mathf.Max(0f, bonusRegen);
        _regenDelayReduction = Mathf.Max(0f, regenDelayReduction);
        // Damage can be scaled down to a tenth or up to double, never to zero.
        _damageTakenMultiplier = Mathf.Clamp(damageTakenMultiplier, 0.1f, 2f);
        int newTotal = _max + _bonusMax;
        _maxValue.Value = newTotal;
        // Keeps current HP at least 1, so lowering a bonus never kills; e.g. 30/120 with a new
        // total of 100 becomes 10/100.
        if (!IsDead) _current.Value = Mathf.Clamp(_current.Value + (newTotal - oldTotal), 1, newTotal);
    }
    /// <summary>Multiplies the base max and refills to the new total.</summary>
    [Server]
    public void ScaleBaseMax(float multiplier)
    {
        // Rounds and floors at 1, so a tiny or zero multiplier never leaves a zero or negative
        // max.
        _max = Mathf.Max(1, Mathf.RoundToInt(_max * multiplier));
        _maxValue.Value = _max + _bonusMax;
        // Always refills, even a dead entity, since IsDead reads current HP.
        _current.Value = _maxValue.Value;
    }

    /// <summary>(victim, amount, attacker) — fired only on the server.</summary>
    public event Action<Health, int, PlayerIdentity> OnServerDamaged;
    /// <summary>Fired on clients when a Health's synced value drops to 0.</summary>
    public static event Action<Health> OnClientDied;
    /// <summary>(victim, amount, attacker, source) on any entity — fired only on the server.</summary>
    public static event Action<Health, int, PlayerIdentity, string> OnAnyServerHit;
    public event Action<Health> OnServerDied;

    public override void OnStartClient()
    {
        base.OnStartClient();
        _current.OnChange += OnCurrentChanged;
    }
    public override void OnStopClient()
    {
        base.OnStopClient();
        _current.OnChange -= OnCurrentChanged;
    }
    private void OnCurrentChanged(int previous, int next, bool asServer)
    {
        // Only a fall from above zero to zero or below fires, so repeated zero updates and the
        // server-side callback never raise a second death.
        if (!asServer && previous > 0 && next <= 0) OnClientDied?.Invoke(this);
    }

    ///<summary>
    /// Server only. Damage is avoided until the given seconds have passed; overlapping calls keep the later end.
    ///</summary>
    [Server]
    public void SetInvulnerable(float seconds)
    {
        // Max keeps a longer earlier window from being cut short by a shorter later call.
        _invulnerableUntil = Mathf.Max(_invulnerableUntil, Time.time + seconds);
    }

    /// <summary>Server only. Scales incoming damage by the multiplier for the given seconds; overlapping guards keep the stronger multiplier and the later end.</summary>
    [Server]
    public void SetGuard(float multiplier, float seconds)
    {
        multiplier = Mathf.Clamp(multiplier, 0.1f, 1f);
        // True while an earlier guard is still running.
        bool guardRunning = Time.time < _guardUntil;
        // A running guard keeps the lower (stronger) multiplier; an expired one is replaced
        // outright.
        _guardMultiplier = guardRunning ? Mathf.Min(_guardMultiplier, multiplier) : multiplier;
        // An expired guard's end is ignored, so the new end is simply now plus the seconds.
        _guardUntil = Mathf.Max(guardRunning ? _guardUntil : 0, Time.time + seconds);
    }

    private float _guardMultiplier = 1f, _guardUntil = -999f;

    public int Current => _current.Value;
    public int Max => _maxValue.Value;
    public bool IsDead => _current.Value <= 0;
    public float Fraction => _maxValue.Value <= 0 ? 0f : Mathf.Clamp01((float)_current.Value / _maxValue.Value);

    /// <summary>Seconds since the last hit.</summary>
    public float SecondsSinceDamage => Time.time - _lastDamageTime;

    public override void OnStartServer()
    {
        base.OnStartServer();
        _maxValue.Value = _max + _bonusMax;
        _current.Value = _maxValue.Value;
    }

    /// <summary>Server only.</summary>
    [Server]
    public void Damage(int amount, PlayerIdentity attacker = null, string source = null)
    {
        if(IsDead || amount <= 0)
        {
            return;
        }
        // An avoided hit does not reset the regeneration timer or raise damage events.
        if(IsInvulnerable)
        {
            OnServerAvoided?.Invoke(this);
            return;
        }
        float guard = Time.time < _guardUntil ? _guardMultiplier : 1f;
        // After scaling, any landed hit still deals at least 1; e.g. 3 damage at 0.1 taken and 0.5
        // guard rounds to 0 and becomes 1.
        amount = Mathf.Max(1, Mathf.RoundToInt(amount * _damageTakenMultiplier * guard));
        _current.Value = Mathf.Max(0, _current.Value - amount);
        _lastDamageTime = Time.time;
        OnServerDamaged?.Invoke(this, amount, attacker);
        OnAnyServerHit?.Invoke(this, amount, attacker, source);
        // Exact zero check works because the line above floors HP at 0, and the IsDead check at
        // the top stops a second death event.
        if(_current.Value == 0)
        {
            OnServerDied?.Invoke(this);
        }
    }

    /// <summary>Server only. Returns the amount actually healed (0 at full or when dead).</summary>
    [Server]
    public int Heal(int amount)
    {
        if(IsDead || amount <= 0)
        {
            return 0;
        }
        int before = _current.Value;
        _current.Value = Mathf.Min(_maxValue.Value, before + amount);
        return _current.Value - before;
    }

    /// <summary>Server only. Restores to max — used on respawn.</summary>
    [Server]
    public void Restore()
    {
        _current.Value = _maxValue.Value;
    }

    private void Update()
    {
        // The reduced delay is floored at 1.5 seconds, so talents never make regeneration start
        // instantly after a hit.
        if(IsServerInitialized && !IsDead && _regenDelay > 0f && _current.Value < _maxValue.Value && Time.time - _lastDamageTime >= Mathf.Max(1.5f, _regenDelay - _regenDelayReduction))
        {
            // Fractions are carried between frames; e.g. 4 HP per second at 60 frames adds about
            // 0.067 per frame and heals 1 HP roughly every 15 frames.
            _regenCarry += (_regenPerSecond + _bonusRegen) * Time.deltaTime;
            if(_regenCarry >= 1f)
            {
                int whole = Mathf.FloorToInt(_regenCarry);
                // Only the whole part is applied; the remainder stays for the next frames.
                _regenCarry -= whole;
                _current.Value = Mathf.Min(_maxValue.Value, _current.Value + whole);
            }
        }
    }
}
