using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using FishNet;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// A wild monster: wanders its patch of the map, makes up its mind about the nearest
/// adventurer or whoever has built the most threat, winds up a strike (the telegraph every
/// watching player sees), lands it, and waits out a recovery. With a special set, every so
/// often it winds up a wide circle round itself instead, with a warning to everyone.
/// Hurting it draws it. It chases up to its leash range from home, then walks back and
/// heals to full. Defeating it gives every hunter who joined the fight XP and each a roll of
/// loot; its body stays a few seconds and is then despawned.
/// Server-driven. Put it on the monster's own prefab with a Health and a CapsuleCollider.
/// </summary>
public class Monster : NetworkBehaviour
{
    // ── Registry ─────────────────────────────────────────────────────────────
    public static readonly List<Monster> Spawned = new();

    public static event Action<Monster> OnServerDefeated;

    /// <summary>A special's wind-up warning, on every client.</summary>
    public static event Action<string> OnClientWarning;

    // ── Tuning ───────────────────────────────────────────────────────────────
    [SerializeField] private string _displayName = "Monster";

    [Tooltip("Body radius, for reach checks.")]
    [SerializeField] private float _radius = 1.1f;
    [SerializeField] private float _nameHeight = 3.8f;
    [Header("Movement")]
    [SerializeField] private float _wanderSpeed = 1.5f;
    [SerializeField] private float _chaseSpeed = 3.6f;
    [SerializeField] private float _turnSpeed = 220f;
    [SerializeField] private float _wanderRadius = 7f;
    [Header("Senses")]
    [SerializeField] private float _aggroRange = 10f;
    [Tooltip("Gives up and walks home past this distance from home.")]
    [SerializeField] private float _leashRange = 22f;
    [Header("Attack")]
    [SerializeField] private float _attackStartRange = 3.2f;
    [SerializeField] private float _windUpSeconds = 1.2f;
    [SerializeField] private float _recoverSeconds = 1.4f;
    [Tooltip("Strike circle centre, this far in front of the monster.")]
    [SerializeField] private float _strikeForward = 1.8f;
    [SerializeField] private float _strikeRadius = 2.8f;
    [SerializeField] private int _strikeDamage = 28;

    [Tooltip("Spellcasters sort first for players whose Tab cycle is set to \"casters first\".")]
    [SerializeField] private bool _isCaster;

    [Tooltip("The big attack: a circle round the monster itself, with a long wind-up and "
        + "a warning everyone sees.")]
    [SerializeField] private string _specialName = "";
    [Header("Special (bosses)")]
    [Tooltip("Seconds between big attacks once in a fight; 0 = none.")]
    [SerializeField] private float _specialEvery;
    [Tooltip("Its ordinary attack's name, for its cast bar.")]
    [SerializeField] private string _strikeName = "";
    [SerializeField] private float _specialRadius = 6f;
    [SerializeField] private float _specialWindUp = 2.6f;
    [SerializeField] private int _specialDamage = 50;
    private float _nextSpecial;
    private bool _specialWinding;
    [Header("Defeat")]
    [SerializeField] private Loot[] _loot = Array.Empty<Loot>();
    [Tooltip("Combat XP each hunter gets.")]
    [SerializeField] private int _xpReward = 120;
    [SerializeField] private float _corpseSeconds = 4f;
    [Header("Client visuals")]
    [SerializeField] private GameObject _modelPrefab;
    [SerializeField] private float _modelScale = 1f;
    [SerializeField] private Material _telegraphMaterial;
    [Tooltip("A dungeon boss: tougher in instances, and its defeat drives quests.")]
    [SerializeField] private bool _isBoss;
    [Tooltip("Shown in the target frame.")]
    [SerializeField] private int _level = 4;

    public int Level => _level;
    public bool IsCaster => _isCaster;
    public bool IsBoss => _isBoss;
    public string DisplayName => _displayName;
    public string CastName { get; private set; }
    public float CastStartedAt { get; private set; }
    public float CastLength { get; private set; }
    /// <summary>
    /// A cast counts as running only within its length, so a stale cast name cleared by nothing
    /// else still expires.
    /// </summary>
    public bool IsCasting => CastName != null && Time.time < CastStartedAt + CastLength;
    public bool CastIsSpecial { get; private set; }
    public float Radius => _radius;
    public float NameHeight => _nameHeight;
    public Health Health { get; private set; }
    public PlayerIdentity Target => _target;
    public readonly SyncVar<string> _targetName = new(string.Empty);
    public string TargetName => _targetName.Value;

    [Serializable]
    public struct Loot
    {
        public string ItemId;
        public int Quantity;
        [Tooltip("Chance each hunter gets it (0 or 1 = always).")]
        public float Chance;
    }

    // ── State ────────────────────────────────────────────────────────────────
    private enum State { Wander, Chase, WindUp, Recover, Return, Dead }

    private State _state;
    private Vector3 _home;
    private Vector3 _wanderTarget;
    private float _nextWanderPick;
    private float _stateUntil;
    private Vector3 _strikeCentre;
    private readonly HashSet<PlayerIdentity> _hunters = new();
    private readonly Dictionary<PlayerIdentity, float> _threat = new();
    private float _stunnedUntil = -999f;
    private float _slowUntil = -999f;
    private float _slowMultiplier = 1f;
    private PlayerIdentity _target;
    // Must out-bid the current hunter clearly before its attacks turn elsewhere.
    private const float ThreatSwitchMargin = 1.10f;
    private CapsuleCollider _body;
    private int _blockerMask;
    private MeadowServer _server;
    private GameObject _telegraph;

    // ── Setup ────────────────────────────────────────────────────────────────
    public override void Awake()
    {
        base.Awake();
        Health = GetComponent<Health>();
        _body = GetComponent<CapsuleCollider>();
    }

    public override void OnStartNetwork()
    {
        base.OnStartNetwork();
        // The registry is filled on both server and clients as the object enters and leaves the
        // network.
        Spawned.Add(this);
    }

    public override void OnStopNetwork()
    {
        Spawned.Remove(this);
        base.OnStopNetwork();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        _home = transform.position;
        _wanderTarget = _home;
        _blockerMask = BlockerPhysics.Mask;
        _server = InstanceFinder.NetworkManager.GetComponent<MeadowServer>();
        // The handlers are removed again when the server stops, so a despawned monster holds no
        // subscription.
        Health.OnServerDamaged += OnDamaged;
        Health.OnServerDied += OnDied;
    }

    public override void OnStopServer()
    {
        Health.OnServerDamaged -= OnDamaged;
        Health.OnServerDied -= OnDied;
        base.OnStopServer();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (_modelPrefab == null) return;
        var model = Instantiate(_modelPrefab, transform);
        model.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        model.transform.localScale = Vector3.one * _modelScale;
        // The animation component drives the model's own animator.
        if (TryGetComponent(out PlayerAnimation animation))
            animation.SetModel(model.GetComponent<Animator>());
    }

    // ── Brain ────────────────────────────────────────────────────────────────
    private void Update()
    {
        if (!IsServerInitialized) return;

        // The target name is kept empty while dead or walking home, so clients stop showing
        // someone as its target.
        string attackingName = _state != State.Dead && _state != State.Return
                               && _target != null ? _target.DisplayName : string.Empty;
        if (_targetName.Value != attackingName) _targetName.Value = attackingName;

        if (_state == State.Dead) return;
        float dt = Time.deltaTime;

        if (_state == State.Return)
        {
            // Returning always runs at chase speed. Reaching within 0.8 m of home resets the
            // fight: full health, no hunters, no threat.
            if (MoveTowards(_home, _chaseSpeed, dt) < 0.8f)
            {
                Health.Restore();
                _hunters.Clear();
                _threat.Clear();
                // Zeroing this re-arms the early first special for the next fight, because the
                // check above treats zero as never armed.
                _nextSpecial = 0f;
                _state = State.Wander;
            }
            return;
        }

        // A stun freezes wind-up, recovery and movement alike. A monster on its way home is
        // handled above, so it keeps walking home while stunned.
        if (Time.time < _stunnedUntil) return;

        if (_state == State.WindUp)
        {
            // A special that is cut short by a stun leaves this flag set, so the next ordinary
            // strike would use the special's radius and damage. It is only cleared once a strike
            // resolves.
            if (Time.time >= _stateUntil) Strike();
            return;
        }
        if (_state == State.Recover)
        {
            if (Time.time >= _stateUntil) _state = State.Chase;
            return;
        }

        PickByThreat();
        if (!IsValidTarget(_target)) _target = FindTarget();
        // A target found by proximity gets a token threat of 1, so it shows in IsFighting and any
        // real threat takes over from it.
        if (_target != null && !_threat.ContainsKey(_target)) _threat[_target] = 1f;
        if (_target == null)
        {
            _state = State.Wander;
            Wander(dt);
            return;
        }

        _state = State.Chase;
        // Walked too far from home without catching anyone: give up.
        if (Flat(transform.position - _home).magnitude > _leashRange)
        {
            _target = null;
            _threat.Clear();
            _state = State.Return;
            return;
        }

        Vector3 toTarget = Flat(_target.transform.position - transform.position);
        if (toTarget.magnitude <= _attackStartRange)
            BeginWindUp(toTarget);
        else
            MoveTowards(_target.transform.position, _chaseSpeed, dt);
    }

    private void Wander(float dt)
    {
        if (Time.time >= _nextWanderPick)
        {
            Vector2 r = UnityEngine.Random.insideUnitCircle * _wanderRadius;
            _wanderTarget = _home + new Vector3(r.x, 0f, r.y);
            _nextWanderPick = Time.time + UnityEngine.Random.Range(4f, 8f);
        }
        MoveTowards(_wanderTarget, _wanderSpeed, dt);
    }

    /// <summary>Steers flat toward a point; returns the remaining distance.</summary>
    private float MoveTowards(Vector3 destination, float speed, float dt)
    {
        Vector3 toTarget = Flat(destination - transform.position);
        float distance = toTarget.magnitude;
        // Inside 0.3 m it stops steering, which prevents jitter at the goal. The distance is still
        // returned, so the 0.8 m home check is still met.
        if (distance < 0.3f) return distance;
        Vector3 direction = toTarget / distance;

        if (Time.time < _slowUntil) speed *= _slowMultiplier;
        transform.rotation = Quaternion.RotateTowards(transform.rotation,
            Quaternion.LookRotation(direction, Vector3.up), _turnSpeed * dt);
        // The step is capped at the remaining distance, so it never overshoots the point.
        Vector3 next = transform.position + direction * Mathf.Min(distance, speed * dt);
        // Height is pinned to the home height, so the monster walks on a flat plane and never
        // follows the ground.
        next.y = _home.y;
        transform.position = BlockerPhysics.PushOut(_body, next, transform.rotation, _blockerMask);
        return distance;
    }

    private void BeginWindUp(Vector3 toTarget)
    {
        // Every so often a monster with a special unleashes it instead: the long wind-up and
        // the wide circle are what every watching player must move out of.
        if (_specialEvery > 0f && Time.time >= _nextSpecial)
        {
            // The first time a special is due, nothing is cast; the timer is only armed, at half
            // the interval. With an interval of 20 s, the first special comes about 10 s after the
            // first wind-up, then every 20 s.
            if (_nextSpecial <= 0f)
            {
                _nextSpecial = Time.time + _specialEvery * 0.5f;   // first special comes early-ish
            }
            else
            {
                _nextSpecial = Time.time + _specialEvery;
                _specialWinding = true;
                // A special is centred on the monster itself, not in front of it, so standing
                // behind it does not help.
                _strikeCentre = transform.position;                    // around itself
                _strikeCentre.y = _home.y;
                _state = State.WindUp;
                _stateUntil = Time.time + _specialWindUp;
                WindUpObserversRpc(_strikeCentre, _specialRadius, _specialWindUp, true);
                WarnObserversRpc($"The {_displayName} winds up {_specialName}! Get clear!");
                Debug.Log($"[Monster] {_displayName} winds up {_specialName}");
                return;
            }
        }

        // For a target almost on top of the monster there is no usable direction, so it keeps its
        // current facing.
        if (toTarget.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
        _strikeCentre = transform.position + transform.forward * _strikeForward;
        _strikeCentre.y = _home.y;
        _state = State.WindUp;
        _stateUntil = Time.time + _windUpSeconds;
        // Everyone in view sees where it will fall — the dodge window.
        WindUpObserversRpc(_strikeCentre, _strikeRadius, _windUpSeconds, false);
    }

    private void Strike()
    {
        float radius = _specialWinding ? _specialRadius : _strikeRadius;
        int damage = _specialWinding ? _specialDamage : _strikeDamage;
        if (_server != null)
        {
            // Every valid player in the circle is hit, not only the target; reach is measured on
            // the flat plane.
            foreach (PlayerIdentity player in _server.PlayersInWorld)
            {
                if (!IsValidTarget(player)) continue;
                if (Flat(player.transform.position - _strikeCentre).magnitude > radius) continue;
                if (player.TryGetComponent(out PlayerTargeting targeting))
                    targeting.AttackedBy(NetworkObject);                     // being hit fights back
                player.GetComponent<Health>().Damage(damage, source:
                    _specialWinding ? $"The {_displayName}'s {_specialName}" : $"The {_displayName}");
                if (_specialWinding)
                    Debug.Log($"[Monster] {_displayName}'s big attack hits {player.DisplayName}");
            }
        }
        _specialWinding = false;
        _state = State.Recover;
        _stateUntil = Time.time + _recoverSeconds;
    }

    private void PickByThreat()
    {
        PlayerIdentity best = null;
        float bestThreat = 0f;
        List<PlayerIdentity> gone = null;
        foreach (var pair in _threat)
        {
            if (!IsValidTarget(pair.Key)) { (gone ??= new()).Add(pair.Key); continue; }
            if (pair.Value > bestThreat) { best = pair.Key; bestThreat = pair.Value; }
        }
        if (gone != null) foreach (var player in gone) _threat.Remove(player);
        if (best == null || best == _target) return;
        // If the current target is gone or has no entry, its threat counts as zero, so any
        // positive threat takes over at once.
        float current = IsValidTarget(_target) && _threat.TryGetValue(_target, out float v) ? v : 0f;
        // With the margin of 1.10, a player on 100 threat keeps the monster until someone passes
        // 110.
        if (bestThreat > current * ThreatSwitchMargin)
        {
            if (_target != null)
                Debug.Log($"[Monster] {_displayName} turns on {best.DisplayName} " +
                          $"(threat {bestThreat:0} over {current:0})");
            _target = best;
        }
    }

    /// <summary>External threat on this monster (e.g. damage dealt to it).</summary>
    [Server]
    public void AddThreat(PlayerIdentity player, float amount)
    {
        if (!IsValidTarget(player) || Health.IsDead) return;
        // Negative amounts are clamped to zero, so this can only add a player to the table or
        // raise their threat, never lower it.
        _threat[player] = (_threat.TryGetValue(player, out float v) ? v : 0f) + Mathf.Max(0f, amount);
        _hunters.Add(player);
        if (_state == State.Return) _state = State.Chase;
    }

    /// <summary>Taunt: the player becomes its target, with threat above everyone else's.</summary>
    [Server]
    public void Taunt(PlayerIdentity player)
    {
        if (!IsValidTarget(player) || Health.IsDead) return;
        float strongest = 0f;
        foreach (float value in _threat.Values) strongest = Mathf.Max(strongest, value);
        // The taunter gets whichever is larger, a quarter more or 20 more than the top threat. At
        // 40 the result is 60, at 200 it is 250, and on an empty table it is 20.
        _threat[player] = Mathf.Max(strongest * 1.25f, strongest + 20f);
        _hunters.Add(player);
        _target = player;
        if (_state == State.Return || _state == State.Wander) _state = State.Chase;
        Debug.Log($"[Monster] {_displayName} taunted by {player.DisplayName}");
    }

    /// <summary>True while the player is on this monster's threat table.</summary>
    public bool IsFighting(PlayerIdentity player) => player != null && _threat.ContainsKey(player);

    /// <summary>Slows its movement for a while.</summary>
    [Server]
    public void Slow(float multiplier, float seconds)
    {
        if (Health.IsDead || seconds <= 0f) return;
        _slowMultiplier = Mathf.Clamp(multiplier, 0.1f, 1f);
        _slowUntil = Time.time + seconds;
        Debug.Log($"[Monster] {_displayName} slowed to {_slowMultiplier:0.##}x for {seconds:0.#} s");
    }

    /// <summary>A spell interrupts whatever the monster is doing, for a short while.</summary>
    [Server]
    public void Stun(float seconds)
    {
        if (Health.IsDead || seconds <= 0f) return;
        if (_isBoss)                                     // bosses shrug off stuns
        {
            Debug.Log($"[Monster] {_displayName} shrugs off the stun");
            return;
        }
        _stunnedUntil = Mathf.Max(_stunnedUntil, Time.time + seconds);
        // Dropping back to Chase throws away the pending strike, special or not, so nothing lands
        // when the stun ends. The special timer is already advanced, so a stunned special waits a
        // full interval before it can come again.
        if (_state == State.WindUp)
        {
            _state = State.Chase;
            _specialWinding = false;
            CancelTelegraphObserversRpc();
        }
        Debug.Log($"[Monster] {_displayName} stunned for {seconds:0.#} s");
    }

    private PlayerIdentity FindTarget()
    {
        // Once past the leash range no new target is picked, so the leash check in the caller can
        // send the monster home.
        if (_server == null || Flat(transform.position - _home).magnitude > _leashRange)
            return null;
        PlayerIdentity best = null;
        float bestDist = _aggroRange;
        foreach (PlayerIdentity candidate in _server.PlayersInWorld)
        {
            if (!IsValidTarget(candidate)) continue;
            float dist = Flat(candidate.transform.position - transform.position).magnitude;
            // Players already on the hunter list are picked up anywhere within leash range. Others
            // must be inside aggro range and closer than the best candidate found so far.
            float reach = _hunters.Contains(candidate) ? _leashRange : Mathf.Min(bestDist, _aggroRange);
            if (dist > reach) continue;
            if (best == null || dist < bestDist) { best = candidate; bestDist = dist; }
        }
        return best;
    }

    // ── INSTANCES & DIFFICULTY --------------------------------------------
    /// <summary>Scales its health and strike damage by the instance it runs in.</summary>
    public void ApplyScaling(float healthMultiplier, float damageMultiplier)
    {
        if (Health != null) Health.ScaleBaseMax(healthMultiplier);
        // Only the ordinary strike is scaled here; the special damage keeps its set value. The
        // result is never below 1.
        _strikeDamage = Mathf.Max(1, Mathf.RoundToInt(_strikeDamage * damageMultiplier));
    }

    // ── Combat ───────────────────────────────────────────────────────────────
    /// <summary>
    /// A living player standing in this monster's own scene, so a monster never draws threat
    /// from, swings at, or chases someone in another.
    /// </summary>
    private bool IsValidTarget(PlayerIdentity player)
        => player != null && player.gameObject.scene == gameObject.scene
           && IsValidTargetAnywhere(player);

    // Scene-agnostic: spawned and alive.
    private static bool IsValidTargetAnywhere(PlayerIdentity player)
        => player != null && player.IsSpawned
           && player.TryGetComponent<Health>(out var health) && !health.IsDead;

    private void OnDamaged(Health health, int amount, PlayerIdentity attacker)
    {
        if (attacker == null) return;
        _hunters.Add(attacker);
        // Damage threat is scaled by the attacker's threat multiplier.
        float mult = attacker.TryGetComponent(out PlayerAbilities abilities) ? abilities.ThreatMultiplier : 1f;
        // Threat from damage is the damage times the attacker's multiplier; 30 damage at 1.5 gives
        // 45.
        _threat[attacker] = (_threat.TryGetValue(attacker, out float v) ? v : 0f) + amount * mult;
        // Damage only forces a target change while wandering or idle; during a fight the threat
        // table decides.
        if (_state == State.Wander || _target == null) _target = attacker;
        if (_state == State.Return) _state = State.Chase;
    }

    private void OnDied(Health health)
    {
        _state = State.Dead;
        var interaction = InstanceFinder.NetworkManager.GetComponent<MeadowInteraction>();
        var chat = InstanceFinder.NetworkManager.GetComponent<MeadowChat>();
        foreach (PlayerIdentity hunter in _hunters)
        {
            // Hunters who have left or despawned get nothing. Hunters in other scenes are still
            // rewarded here.
            if (hunter == null || !hunter.IsSpawned) continue;
            foreach (Loot drop in _loot)
            {
                // A chance of 0 or 1 always drops the item; anything in between is rolled for each
                // hunter on its own.
                if (drop.Chance > 0f && drop.Chance < 1f && UnityEngine.Random.value > drop.Chance) continue;
                // Item ids not in the catalog are skipped without a message.
                if (interaction != null && ItemCatalog.TryGet(drop.ItemId, out _))
                    interaction.GiveItem(hunter, drop.ItemId, drop.Quantity);
            }

            if (chat != null && hunter.Owner != null)
                chat.SendTo(hunter.Owner, $"The {_displayName} is defeated!",
                    ChatKind.Combat);
            if (hunter.TryGetComponent(out PlayerProgress progress))
                progress.AddXp(_xpReward);
        }
        Debug.Log($"[Monster] {_displayName} defeated by {_hunters.Count} hunter(s).");
        OnServerDefeated?.Invoke(this);

        // The body stays for the corpse time so clients see the defeat, and it is despawned only
        // if still spawned.
        StartCoroutine(DespawnAfterCorpseTime());
    }

    private IEnumerator DespawnAfterCorpseTime()
    {
        yield return new WaitForSeconds(_corpseSeconds);
        if (IsSpawned) ServerManager.Despawn(NetworkObject);
    }

    private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

    // ── Attack show ---------------------------------------------------------
    /// <summary>The wind-up, for everyone: a ground ring the length of it.</summary>
    [ObserversRpc]
    private void WindUpObserversRpc(Vector3 centre, float radius, float seconds, bool special)
    {
        // The cast bar shows the attack's name; a special's leading article is dropped.
        string castName = special
            ? Regex.Replace(_specialName ?? "", "^(an?|the) ", "")
            : _strikeName;
        // An empty attack name falls back to "Attack".
        CastName = string.IsNullOrEmpty(castName) ? "Attack" : castName;
        CastStartedAt = Time.time;
        CastLength = seconds;
        CastIsSpecial = special;
        // This RPC also runs on a host, so the log is limited to pure clients to avoid printing
        // the wind-up twice.
        if (!IsServerInitialized)
            Debug.Log($"[Monster] {_displayName} winds up {CastName} ({seconds:0.0} s)");

        if (TryGetComponent(out PlayerAnimation animation))
            animation.PlayAttack();

        // Specials get a cleave effect sized to their circle.
        if (special)
            FxLibrary.Play("cleave", centre + Vector3.up * 0.2f, Quaternion.identity,
                seconds + 0.4f, radius / 3f);
        // Dust where the strike lands.
        StartCoroutine(StrikeDust(centre, seconds, special ? radius / 3f : 0.6f));
        if (_telegraphMaterial != null)
            StartCoroutine(ShowTelegraph(centre, radius, seconds));
    }

    /// <summary>Dust where the strike lands, once the wind-up is over.</summary>
    private IEnumerator StrikeDust(Vector3 centre, float seconds, float scale)
    {
        yield return new WaitForSeconds(seconds);
        // The dust only plays while the telegraph disc still exists, so a wind-up cancelled by a
        // stun leaves no dust where the strike would have landed.
        if (!Health.IsDead && _telegraph != null)
            FxLibrary.Play("dust", centre, Quaternion.identity, scale: scale);
    }

    private IEnumerator ShowTelegraph(Vector3 centre, float radius, float seconds)
    {
        var disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        // Only the newest disc is kept here, so a cancel removes the latest ring; an older ring
        // still growing keeps running until its own timer ends.
        _telegraph = disc;
        Destroy(disc.GetComponent<Collider>());
        disc.GetComponent<Renderer>().sharedMaterial = _telegraphMaterial;
        disc.transform.position = centre + Vector3.up * 0.04f;
        // The loop stops early if the disc is destroyed by a cancel; the ring grows from a quarter
        // of its size to full over the wind-up, so at half time it spans 0.625 of the final
        // diameter.
        for (float t = 0f; t < seconds && disc != null; t += Time.deltaTime)
        {
            float diameter = Mathf.Lerp(0.25f, 1f, t / seconds) * radius * 2f;
            disc.transform.localScale = new Vector3(diameter, 0.01f, diameter);
            yield return null;
        }
        if (disc != null) Destroy(disc);
    }

    [ObserversRpc]
    private void WarnObserversRpc(string text)
    {
        Debug.Log("[Monster] Warning: " + text);
        OnClientWarning?.Invoke(text);
    }

    /// <summary>The circle is off: stunned before the swing.</summary>
    [ObserversRpc]
    private void CancelTelegraphObserversRpc()
    {
        CastName = null;
        if (_telegraph != null) Destroy(_telegraph);
    }
}
