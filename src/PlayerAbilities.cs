using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// A player's abilities — the server keeps score. The client says which one it wants; the server checks what the
/// player knows, range, target, mana and cooldown, and only then does anything happen: the ability hits, heals or
/// buffs what it was aimed at, and the caster's client is told about the cooldown it went on. Cooldowns live here,
/// on the server, where a client can't skip them.
/// </summary>
public class PlayerAbilities : NetworkBehaviour
{
    private PlayerIdentity _identity;
    private PlayerCombat _combat;
    private PlayerMotor _motor;
    private Health _health;
    private Mana _mana;

    private float _gcdUntil;
    private AbilityCatalog.Ability _casting;
    private Monster _castTarget;
    private float _castEnds;
    private Monster _autoTarget;
    private string _comboLast;
    private float _comboUntil;
    private Monster _loggedAutoTarget;
    private float _nextAutoAttack;
    private PlayerIdentity _castAlly;

    /// <summary>Time left on an ability and the length it's counted from — the global cooldown or the ability's own
    /// recast, whichever has longer to run.</summary>
    public (float Left, float Length) CooldownOf(AbilityCatalog.Ability ability)
    {
        float now = Time.time, left = 0f, length = 1f;
        // Length defaults to 1 so a caller dividing left by length never divides by zero when
        // nothing is running.
        if (ability.OnGcd && GcdEndsAt > now) { left = GcdEndsAt - now; length = GcdLength; }
        // The longer of the two running cooldowns wins. Its own length goes with it, so the sweep
        // is drawn as a fraction of the right whole.
        if (_clientRecasts.TryGetValue(ability.Id, out var recast) && recast.EndsAt - now > left)
        { left = recast.EndsAt - now; length = recast.Length; }
        return (left, length);
    }
    private readonly System.Collections.Generic.Dictionary<string, float> _recastUntil = new();
    /// <summary>How long the local caster's last global cooldown was, as the server sent it — 2.5 s until told
    /// otherwise, so the sweep always comes out even.</summary>
    public float GcdLength { get; private set; } = AbilityCatalog.GcdSeconds;
    /// <summary>Each ability's own cooldown on the caster's client — when it ends and how long it was.</summary>
    private readonly System.Collections.Generic.Dictionary<string, (float EndsAt, float Length)> _clientRecasts = new();

    /// <summary>Time left on the ability's own recast, on the caster's client.</summary>
    public float RecastLeft(AbilityCatalog.Ability ability)
        => _clientRecasts.TryGetValue(ability.Id, out var r) ? Mathf.Max(0f, r.EndsAt - Time.time) : 0f;
    /// <summary>Buffs on this caster — name -> when they run out. The server acts on buffs; the client only
    /// wants to display them.</summary>
    public readonly System.Collections.Generic.Dictionary<string, float> Buffs = new();
    /// <summary>The local caster, for every head that wants to read the cooldowns without being handed them.</summary>
    public static PlayerAbilities Local { get; private set; }
    public float GcdEndsAt { get; private set; }
    /// <summary>Casting time in progress, for the cast bar.</summary>
    public string CastingName { get; private set; }
    /// <summary>
    /// The 0.3 s past the cast's end covers the round trip before the end message arrives, so a
    /// press made then is queued rather than sent into a server still casting.
    /// </summary>
    public bool IsCasting => CastingName != null && Time.time < CastStartedAt + CastLength + 0.3f;
    public float CastStartedAt { get; private set; }
    public float CastLength { get; private set; }
    /// <summary>The combo, for the HUD — so the next on-combo attack can show what it'll do.</summary>
    public string ComboLast { get; private set; }
    public float ComboUntil { get; private set; }

    /// <summary>The last thing that kept this player's ability from going off, and when. Without it a refusal
    /// arrived nowhere — no animation, no cast bar — which read, from the screen, as the player having never
    /// pressed.</summary>
    public string LastRefusal { get; private set; }
    /// <summary>
    /// It starts far in the past, so nothing counts as a recent refusal before the first one.
    /// </summary>
    public float LastRefusalAt { get; private set; } = -99f;

    private readonly System.Collections.Generic.List<(Health Target, PlayerIdentity Healer, int PerTick, float NextAt, float EndsAt)> _hots = new();
    private readonly System.Collections.Generic.List<(Monster Target, string Ability, int PerTick, float NextAt, float EndsAt)> _dots = new();
    /// <summary>
    /// The buff starts expired, so the multiplier is 1 until an ability sets it.
    /// </summary>
    private float _damageBuff = 1f, _damageBuffUntil = -999f;

    public override void Awake()
    {
        base.Awake();
        _identity = GetComponent<PlayerIdentity>();
        _combat = GetComponent<PlayerCombat>();
        _motor = GetComponent<PlayerMotor>();
        _health = GetComponent<Health>();
        _mana = GetComponent<Mana>();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (!IsOwner) return;
        Local = this;
        StartCoroutine(RunTestHooks());
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        if (Local == this) Local = null;
    }

    /// <summary>Launch-test hooks. "-autoability id@seconds,id@seconds" presses each once, that long after
    /// entering the world. "-autoattack seconds" presses the baseline attack on whatever is aimed at, every
    /// half second from then on, for as long as the player is spawned.</summary>
    private System.Collections.IEnumerator RunTestHooks()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        // Wait for the world first — a press before then would be judged against a character that hasn't joined yet.
        yield return new WaitUntil(() => CharacterScreen.InWorld);
        float entered = Time.unscaledTime;

        int autoIndex = System.Array.IndexOf(args, "-autoability");
        if (autoIndex >= 0 && autoIndex + 1 < args.Length)
        {
            var presses = new System.Collections.Generic.List<(string Id, float At)>();
            foreach (string press in args[autoIndex + 1].Split(','))
            {
                string[] parts = press.Split('@');
                if (parts.Length == 2 && float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float at)) presses.Add((parts[0], at));
            }
            // Presses are sorted by time because PressLater waits on them in order. An
            // out-of-order press would otherwise be held behind a later one.
            presses.Sort((a, b) => a.At.CompareTo(b.At));
            StartCoroutine(PressLater(presses, entered));
        }

        int atkIndex = System.Array.IndexOf(args, "-autoattack");
        // A missing or unreadable delay turns the auto-attack hook off completely.
        if (atkIndex < 0 || atkIndex + 1 >= args.Length
            || !float.TryParse(args[atkIndex + 1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float atkDelay)) yield break;

        yield return new WaitForSecondsRealtime(atkDelay);
        while (IsSpawned)
        {
            if (TargetingClient.AimMonster != null) { TargetingClient.TestTarget(TargetingClient.AimMonster); Press("strike"); }
            yield return new WaitForSecondsRealtime(0.5f);
        }
    }

    private System.Collections.IEnumerator PressLater(System.Collections.Generic.List<(string Id, float At)> presses, float entered)
    {
        foreach (var (id, at) in presses)
        {
            yield return new WaitUntil(() => Time.unscaledTime - entered >= at);
            Debug.Log($"[Abilities] Test press {id}");
            // "-autoability heal>SomeName" names the ally it should target — the rest never have one and don't get one.
            string[] idAndAlly = id.Split('>');
            // A name that matches no one leaves the target null. If several match, the last one
            // found wins.
            if (idAndAlly.Length == 2)
            {
                PlayerIdentity ally = null;
                foreach (var pc in PlayerIdentity.Active)
                    if (pc != null && pc.DisplayName == idAndAlly[1]) ally = pc;
                TargetingClient.TestTarget(ally);
            }
            Press(idAndAlly[0]);
        }
    }

    /// <summary>Use an ability — or, if it's about to be ready, hold it and fire it the moment it is. Whatever you
    /// aimed at rides along, but only if this is what it's for; the server checks everything again.</summary>
    public void Press(string abilityId)
    {
        if (!AbilityCatalog.TryGet(abilityId, out var ability)) return;
        var target = TargetFor(ability);
        var (left, _) = CooldownOf(ability);
        // Not ready — say why in plain words. The sweep is draining either way.
        if (left > AbilityCatalog.QueueWindowSeconds) { Refused(left > 0.05f ? "Not ready yet." : ""); return; }
        // About to be ready, or mid-cast: hold it through the rest, so it fires the moment it clears rather than
        // waiting for another tap.
        if (left > 0f || IsCasting) { _queued = abilityId; _queuedTarget = target; return; }
        Send(abilityId, target);
    }

    /// <summary>What the ability would land on — the aimed monster for an enemy ability, the chosen player for an
    /// ally one, and nothing otherwise.</summary>
    private static FishNet.Object.NetworkObject TargetFor(AbilityCatalog.Ability ability) => ability.Target switch
    {
        AbilityTarget.Enemy => TargetingClient.AimMonster != null ? TargetingClient.AimMonster.NetworkObject : null,
        AbilityTarget.Ally => TargetingClient.Hard is PlayerIdentity ally && ally != null ? ally.NetworkObject : null,
        _ => null,
    };

    private void Send(string abilityId, FishNet.Object.NetworkObject target)
    {
        UseServerRpc(abilityId, target);
    }

    private void Update()
    {
        // A listen-server host is both at once.
        if (IsServerInitialized) ServerUpdate();
        if (!IsOwner) return;
        // The auto-attack is after the chosen monster — living ones only.
        NetworkObject autoTarget = null;
        if (TargetingClient.Hard is Monster mine && mine.Health != null && !mine.Health.IsDead)
            autoTarget = mine.NetworkObject;
        // The request is drained every frame, so it can't pile up. The standing target below is
        // what drives the swings.
        TargetingClient.ConsumeAttackRequest();
        // Only when the answer changes — a standing order sent every frame would flood the server.
        if (!_sentAuto || autoTarget != _sentAutoTarget)
        {
            _sentAuto = true;
            _sentAutoTarget = autoTarget;
            SetAutoTargetServerRpc(autoTarget);
        }
        // Something the player asked for just before it was ready goes off the moment it clears.
        if (_queued != null && AbilityCatalog.TryGet(_queued, out var queued) && CooldownOf(queued).Left <= 0f && !IsCasting)
        { Send(_queued, _queuedTarget != null ? _queuedTarget : TargetFor(queued)); _queued = null; _queuedTarget = null; }
    }

    private string _queued;
    private NetworkObject _queuedTarget;
    /// <summary>What the client last told the server about its auto-attack target.</summary>
    private NetworkObject _sentAutoTarget;
    private bool _sentAuto;

    /// <summary>Say why something didn't happen — the console, for anyone watching it, and LastRefusal for
    /// the player. Everything the server refuses comes through here.</summary>
    private void Refused(string reason)
    {
        // An empty reason is a silent refusal. Nothing is logged or shown, as with a dodge.
        if (string.IsNullOrEmpty(reason)) return;
        Debug.Log($"[Abilities] {reason}");
        LastRefusal = reason;
        LastRefusalAt = Time.unscaledTime;
    }

    /// <summary>Which monster the auto-attack is after — the server runs the actual swings, so this has to
    /// cross the wire. A fresh target gets its first swing shortly after, not at once.</summary>
    [ServerRpc]
    private void SetAutoTargetServerRpc(NetworkObject target)
    {
        _autoTarget = ValidMonster(target);
        // A timer that is still running is left alone, so switching targets can't reset the swing
        // into an early hit. Only an elapsed timer gets the 0.4 s lead.
        if (_autoTarget != null && _nextAutoAttack < Time.time) _nextAutoAttack = Time.time + 0.4f;
    }

    [ServerRpc]
    private void UseServerRpc(string abilityId, NetworkObject target)
    {
        string refusal = TryUse(abilityId, target);
        // Only the caster's own connection hears the reason.
        if (refusal != null) RefusedTargetRpc(Owner, abilityId, refusal);
    }

    private Monster ValidMonster(NetworkObject target)
    {
        // A dead monster isn't something to hit, and neither is one in another scene.
        if (target == null || !target.TryGetComponent<Monster>(out var monster) || monster.Health == null
            || monster.Health.IsDead || monster.gameObject.scene != gameObject.scene) return null;
        return monster;
    }

    /// <summary>Close enough to touch, on the ground plane, counting the monster's size — and for melee reach,
    /// the combat bonus to reach.</summary>
    private bool InRange(Monster monster, float range)
    {
        Vector3 d = monster.transform.position - transform.position;
        d.y = 0f;
        // The reach bonus applies only to abilities of melee reach or less. For example, with
        // range 2.4, radius 0.5 and bonus 0.3, anything up to 3.2 m on the ground plane is in
        // reach.
        return d.magnitude <= range + monster.Radius + (range <= StanceReach ? _combat.ReachBonus : 0f);
    }

    /// <summary>
    /// This is the cut-off between melee and ranged. It is shared by the reach bonus, the combo
    /// rule and the auto-attack range.
    /// </summary>
    private const float StanceReach = 2.4f;

    /// <summary>The threat this player's abilities make, from their talents.</summary>
    public float ThreatMultiplier
    {
        get
        {
            PlayerProgress progress = GetComponent<PlayerProgress>();
            return Talents.ThreatMultiplier(progress != null ? progress.ServerTalents : null);
        }
    }

    /// <summary>Damage dealt, from gear and from any damage buff still running.</summary>
    private float HitMultiplier => _combat.DamageMultiplier * (Time.time < _damageBuffUntil ? _damageBuff : 1f);

    /// <summary>Knocked out, dodging or in the air — no swinging, and no casting either.</summary>
    private bool Busy => (_health != null && _health.IsDead) || (_motor != null && (_motor.IsDodging || _motor.IsAirborne));

    /// <summary>Check, spend, and carry it out — or turn it down, with the reason the client shows.</summary>
    private string TryUse(string abilityId, NetworkObject targetObject)
    {
        if (!AbilityCatalog.TryGet(abilityId, out var ability)) return "You don't know that.";
        // An ability from the talents has to have been learnt — and the refusal says where to learn it.
        var progress = GetComponent<PlayerProgress>();
        if (!Talents.Knows(progress != null ? progress.ServerTalents : null, ability.Id))
        {
            var node = Talents.NodeFor(ability.Id);
            // The key named in the text is the one the player presses to open the talents.
            return node == null ? "You don't know that."
                : $"Learn {ability.Name} in the {Talents.TreeNames[(int)node.Tree]} talents first (G).";
        }
        if (_health != null && _health.IsDead) return "You're knocked out.";
        // An empty reason produces no refusal message on the client.
        if (_motor != null && _motor.IsDodging) return "";   // Rolling already; no point telling them.
        if (_casting != null) return "You're already casting.";
        float now = Time.time;
        // The tenth of a second of slack forgives a press that arrives just before the cooldown
        // ends, since the client's clock and the round trip never line up exactly.
        if (ability.OnGcd && now < _gcdUntil - 0.1f) return "Not ready yet.";
        // Abilities without a recast never get an entry, so this check passes for them.
        if (_recastUntil.TryGetValue(ability.Id, out float recastAt) && now < recastAt - 0.1f) return "Not ready yet.";

        Monster target = null;
        if (ability.Target == AbilityTarget.Enemy)
        {
            target = ValidMonster(targetObject);
            if (target == null) return "You need a target.";
            if (!InRange(target, ability.Range)) return "Out of range.";
        }
        // An ally — or yourself, if there's no valid one; you're always in range of yourself.
        PlayerIdentity ally = null;
        if (ability.Target == AbilityTarget.Ally)
        {
            ally = ValidAlly(targetObject);
            // ValidAlly falls back to the caster, so the range check is skipped exactly when it
            // would be against yourself.
            if (ally != _identity && !InRange(ally.transform, ability.Range)) return "Out of range.";
        }

        // Instant abilities can be used on the move. Only ones with a cast time need the player
        // standing still and grounded.
        if (ability.CastSeconds > 0f && _motor != null && (_motor.HasMoveInput || _motor.IsAirborne))
            return "You can't cast while moving.";
        if (ability.ManaCost > 0 && (_mana == null || _mana.Current < ability.ManaCost)) return "Not enough mana.";

        // The global cooldown leans with the gear's cooldown multiplier; the ability's own recast doesn't.
        // With a cooldown multiplier of 0.8 this comes out at 2.0 s. The client is sent this
        // number, so its sweep matches the server.
        float gcd = AbilityCatalog.GcdSeconds * _combat.CooldownMultiplier;
        // The cooldowns are committed here, before a cast even starts. An interrupted cast or one
        // that fails on mana when it lands still leaves them running.
        if (ability.OnGcd) _gcdUntil = now + gcd;
        if (ability.RecastSeconds > 0f) _recastUntil[ability.Id] = now + ability.RecastSeconds;

        // You turn to face what you attack, and the auto-attack follows it.
        if (target != null) { _autoTarget = target; _combat.Face(target.transform); }

        // Answering here rather than when it lands means the client can start its cooldown sweep at once.
        AcceptedTargetRpc(Owner, ability.Id, ability.OnGcd ? gcd : 0f, ability.RecastSeconds);

        // An ability with a casting time goes on the cast bar and resolves when the cast finishes.
        if (ability.CastSeconds > 0f)
        {
            // The target is held as it was checked now. ServerUpdate re-checks it every frame
            // until the cast finishes.
            _casting = ability; _castTarget = target; _castAlly = ally;
            _castEnds = now + ability.CastSeconds;
            CastObserversRpc(ability.Id, ability.CastSeconds);
            return null;
        }

        Resolve(ability, target, ally);
        return null;
    }

    private PlayerIdentity ValidAlly(NetworkObject target)
    {
        // A living player in the same scene is who it lands on; anything else falls back to the caster.
        if (target != null && target.TryGetComponent<PlayerIdentity>(out var pc) && pc.gameObject.scene == gameObject.scene
            && pc.TryGetComponent<Health>(out var health) && !health.IsDead) return pc;
        return _identity;
    }

    private bool InRange(Transform other, float range)
    {
        Vector3 d = other.position - transform.position;
        d.y = 0f;
        return d.magnitude <= range;
    }

    /// <summary>Mana's spent here, when the ability lands — for a cast that can be seconds after it was checked.</summary>
    private void Resolve(AbilityCatalog.Ability ability, Monster target, PlayerIdentity ally = null)
    {
        if (ability.ManaCost > 0)
        {
            // Mana was checked in TryUse, but a cast can take seconds, and mana spent meanwhile
            // would let a check-then-spend go through. TrySpend is the real gate.
            if (_mana == null || !_mana.TrySpend(ability.ManaCost)) { RefusedTargetRpc(Owner, ability.Id, "Not enough mana."); return; }
        }
        int damage = ability.Damage;
        bool combo = false;
        // Only short-reach strikes with no recast take part in combos. Anything else leaves the
        // combo state exactly as it was.
        if (ability.Kind == AbilityKind.Weaponskill && ability.Range <= StanceReach && ability.RecastSeconds <= 0f)
        {
            // The combo hit lands when this follows the attack it finishes, still inside that attack's window.
            combo = ability.ComboFrom != null && ability.ComboFrom == _comboLast && Time.time < _comboUntil;
            if (combo) damage = ability.ComboDamage;
            // A finisher doesn't open a combo of its own — it spends it, so the same finisher twice in a row is two
            // windows that time out, never a combo against itself.
            bool opens = combo || ability.ComboFrom == null;
            // A miss of the combo clears the chain when the ability is a finisher, so a finisher
            // can't be used as an opener for another.
            _comboLast = opens ? ability.Id : null;
            _comboUntil = Time.time + AbilityCatalog.ComboWindowSeconds;
            // The window goes to the owner so the HUD can show what the next on-combo attack will
            // do.
            ComboTargetRpc(Owner, _comboLast, AbilityCatalog.ComboWindowSeconds);
        }
        if (target != null)
        {
            // A taunt before the damage — the threat's in place by the time the first hit is counted.
            if (ability.Taunt) target.Taunt(_identity);
            if (damage > 0)
            {
                // Every hit is at least 1, so a small damage times a small multiplier never rounds
                // down to nothing.
                int hit = Mathf.Max(1, Mathf.RoundToInt(damage * HitMultiplier));
                // The loop stops once the target dies, so leftover hits aren't dealt to a corpse.
                for (int hits = 0; hits < Mathf.Max(1, ability.Hits) && !target.Health.IsDead; hits++)
                    target.Health.Damage(hit, _identity, ability.Name);
                Debug.Log($"[Abilities] {_identity.DisplayName} {ability.Name}{(combo ? " (combo)" : "")} -> {target.DisplayName} for {hit}" + (ability.Hits > 1 ? $" x{ability.Hits}" : ""));
                // An area ability also hits every other living monster around the target, once each.
                if (ability.AreaRadius > 0f)
                {
                    int also = 0;
                    // The set is copied first, because a kill inside the loop could change it
                    // while it's being walked.
                    foreach (Monster nearby in Monster.Spawned.ToArray())
                    {
                        if (nearby == null || nearby == target || nearby.Health.IsDead) continue;
                        if (nearby.gameObject.scene != gameObject.scene) continue;
                        Vector3 d = nearby.transform.position - target.transform.position; d.y = 0f;
                        // The distance is measured from the primary target, not the caster, and
                        // counts the nearby monster's size. For example, with a 3 m radius and a 1
                        // m monster, it is hit up to 4 m away.
                        if (d.magnitude > ability.AreaRadius + nearby.Radius) continue;
                        nearby.Health.Damage(hit, _identity, ability.Name);
                        also++;
                    }
                    if (also > 0) Debug.Log($"[Abilities] {_identity.DisplayName} {ability.Name} also hits {also} more");
                }
            }
            // Damage over time — applied after the instant hit.
            if (ability.DotDamage > 0 && ability.DotSeconds > 0f && !target.Health.IsDead)
            {
                // One at a time per caster-ability — recasting renews rather than stacking.
                _dots.RemoveAll(d => d.Target == target && d.Ability == ability.Id);
                // The first tick is two seconds out, not immediate, so the instant hit and the
                // first tick never land together. The per-tick figure is fixed now from the
                // multiplier at cast time; a damage buff that ends later doesn't shrink ticks
                // already running.
                _dots.Add((target, ability.Id, Mathf.Max(1, Mathf.RoundToInt(ability.DotDamage * HitMultiplier)), Time.time + AbilityCatalog.TickSeconds, Time.time + ability.DotSeconds));
                Debug.Log($"[Abilities] {_identity.DisplayName} {ability.Name}: damage over time on {target.DisplayName} for {ability.DotSeconds:0} s");
            }
            if (ability.StunSeconds > 0f && !target.Health.IsDead) target.Stun(ability.StunSeconds);
            if (ability.SlowSeconds > 0f && !target.Health.IsDead) target.Slow(ability.SlowMultiplier, ability.SlowSeconds);
        }

        // The ally an ability was aimed at — often the caster themselves.
        if (ally != null && ally.TryGetComponent<Health>(out var allyHealth) && !allyHealth.IsDead)
        {
            // The caster's healing done, from their progress.
            float healMul = TryGetComponent<PlayerProgress>(out var healerProgress) ? healerProgress.HealMultiplier : 1f;
            if (ability.Heal > 0)
            {
                int healed = allyHealth.Heal(Mathf.RoundToInt(ability.Heal * healMul));
                HealThreat(ally, healed);
                Debug.Log($"[Abilities] {_identity.DisplayName} {ability.Name} -> {ally.DisplayName} healed {healed}");
            }
            if (ability.HealPerTick > 0 && ability.OverTimeSeconds > 0f)
            {
                // Any heal-over-time on this player from this caster is replaced, whatever ability
                // put it there.
                _hots.RemoveAll(h => h.Target == allyHealth);   // One at a time, renewing rather than stacking.
                _hots.Add((allyHealth, ally, Mathf.RoundToInt(ability.HealPerTick * healMul), Time.time + AbilityCatalog.TickSeconds, Time.time + ability.OverTimeSeconds));
                Debug.Log($"[Abilities] {_identity.DisplayName} {ability.Name} on {ally.DisplayName} for {ability.OverTimeSeconds:0} s");
                // The healed player's client is told what to count down.
                if (ally.Owner != null && ally.Owner.IsActive && ally.TryGetComponent<PlayerAbilities>(out var allyAbilities))
                    allyAbilities.BuffTargetRpc(ally.Owner, ability.Name, ability.OverTimeSeconds);
            }
        }

        // A self or enemy ability buffs the caster. An ally ability buffs whoever ValidAlly chose,
        // which is the caster when no one valid was aimed at.
        var buffed = ability.Target == AbilityTarget.Ally ? ally : _identity;
        if (ability.BuffSeconds > 0f && ability.DamageTakenMultiplier < 1f && buffed != null
            && buffed.TryGetComponent<Health>(out var guarded))
        {
            guarded.SetGuard(ability.DamageTakenMultiplier, ability.BuffSeconds);
            // And the buff itself is telegraphed — without this there's no number anywhere to count down.
            if (buffed.Owner != null && buffed.Owner.IsActive && buffed.TryGetComponent<PlayerAbilities>(out var buffedAbilities))
                buffedAbilities.BuffTargetRpc(buffed.Owner, ability.Name, ability.BuffSeconds);
            Debug.Log($"[Abilities] {_identity.DisplayName} {ability.Name} on {buffed.DisplayName}: {ability.DamageTakenMultiplier:0.##}x damage for {ability.BuffSeconds:0} s");
        }
        // A damage buff — your own hits hit that much harder while it runs.
        if (ability.BuffSeconds > 0f && ability.DamageBuffMultiplier > 1f)
        {
            _damageBuff = ability.DamageBuffMultiplier;
            _damageBuffUntil = Time.time + ability.BuffSeconds;
            BuffTargetRpc(Owner, ability.Name, ability.BuffSeconds);
            Debug.Log($"[Abilities] {_identity.DisplayName} {ability.Name}: {ability.DamageBuffMultiplier:0.##}x damage for {ability.BuffSeconds:0} s");
        }
        // A speed buff — your own speed, for as long as it runs.
        if (ability.BuffSeconds > 0f && ability.SpeedBuffMultiplier > 1f && _motor != null)
        {
            _motor.Sprint(ability.SpeedBuffMultiplier, ability.BuffSeconds);
            BuffTargetRpc(Owner, ability.Name, ability.BuffSeconds);
            Debug.Log($"[Abilities] {_identity.DisplayName} {ability.Name}: {ability.SpeedBuffMultiplier:0.##}x speed for {ability.BuffSeconds:0} s");
        }

        // A heal around you rather than on a target: you, and every living player near you at the time.
        if (ability.Target == AbilityTarget.Self && ability.Heal > 0 && ability.HealRadius > 0f)
        {
            float healMul = TryGetComponent<PlayerProgress>(out var radiusProgress) ? radiusProgress.HealMultiplier : 1f;
            int each = Mathf.RoundToInt(ability.Heal * healMul);
            int total = 0, landed = 0;
            // Only players the server lists as in the world are considered. With no such
            // component, nobody is healed, not even the caster.
            MeadowServer server = FishNet.InstanceFinder.NetworkManager.GetComponent<MeadowServer>();
            System.Collections.Generic.IEnumerable<PlayerIdentity> players = server != null
                ? server.PlayersInWorld : System.Array.Empty<PlayerIdentity>();
            foreach (PlayerIdentity member in players)
            {
                if (member == null || member.gameObject.scene != gameObject.scene) continue;
                if (!member.TryGetComponent<Health>(out var memberHealth) || memberHealth.IsDead
                    || !InRange(member.transform, ability.HealRadius)) continue;
                int mended = memberHealth.Heal(each);
                HealThreat(member, mended);
                total += mended; landed++;
            }
            Debug.Log($"[Abilities] {_identity.DisplayName} {ability.Name} healed {landed} for {total} in all");
        }

        // The effect points at the enemy, else the ally, else nothing.
        PlayActionObserversRpc(ability.Id, target != null ? target.NetworkObject : ally != null ? ally.NetworkObject : null);
    }

    /// <summary>Healing makes threat for the healer at half the amount healed, with every monster fighting the
    /// player who was healed.</summary>
    private void HealThreat(PlayerIdentity healed, int amount)
    {
        // A heal that restored nothing makes no threat.
        if (amount <= 0) return;
        foreach (Monster monster in Monster.Spawned)
            if (monster != null && monster.gameObject.scene == gameObject.scene && monster.IsFighting(healed))
                monster.AddThreat(_identity, amount * AbilityCatalog.ThreatPerHeal);
    }

    /// <summary>The server's side of the clock — damage and healing over time ticking every two seconds, casts
    /// finishing or breaking off, and the auto-attack swinging at whatever it was told to.</summary>
    private void ServerUpdate()
    {
        float now = Time.time;
        for (int i = _dots.Count - 1; i >= 0; i--)
        {
            var dot = _dots[i];
            // An entry is dropped once its next tick falls past the end; the extra hundredth of a
            // second lets a tick that falls due exactly at the end still land, however late its
            // frame. With a ten-second effect applied at t, ticks come at t+2, 4, 6, 8 and 10,
            // which is five ticks, before the entry is dropped.
            if (dot.Target == null || dot.Target.Health.IsDead || dot.NextAt > dot.EndsAt + 0.01f) { _dots.RemoveAt(i); continue; }
            if (now < dot.NextAt) continue;
            dot.Target.Health.Damage(dot.PerTick, _identity, AbilityCatalog.TryGet(dot.Ability, out var dotAbility) ? dotAbility.Name : null);
            // The next tick is stepped from the scheduled time rather than from now, so a late
            // frame doesn't push every later tick back.
            _dots[i] = (dot.Target, dot.Ability, dot.PerTick, dot.NextAt + AbilityCatalog.TickSeconds, dot.EndsAt);
        }
        for (int i = _hots.Count - 1; i >= 0; i--)
        {
            var hot = _hots[i];
            if (hot.Target == null || hot.Target.IsDead || hot.NextAt > hot.EndsAt + 0.01f) { _hots.RemoveAt(i); continue; }
            if (now < hot.NextAt) continue;
            int healed = hot.Target.Heal(hot.PerTick);
            HealThreat(hot.Healer, healed);
            _hots[i] = (hot.Target, hot.Healer, hot.PerTick, hot.NextAt + AbilityCatalog.TickSeconds, hot.EndsAt);
        }

        if (_casting != null)
        {
            // The cast breaks if what it's aimed at is gone or has got more than a couple of metres out of reach.
            bool lost = _casting.Target == AbilityTarget.Enemy
                ? _castTarget == null || _castTarget.Health.IsDead || !InRange(_castTarget, _casting.Range + 2f)
                : _casting.Target == AbilityTarget.Ally && (_castAlly == null || !InRange(_castAlly.transform, _casting.Range + 2f));
            // Moving at all breaks a cast, as does being knocked out, dodging or in the air.
            if (Busy || (_motor != null && _motor.HasMoveInput) || lost)
            {
                Debug.Log($"[Abilities] {_identity.DisplayName}'s {_casting.Name} interrupted");
                // _castAlly isn't cleared here. It is only read while _casting is set, and the
                // next cast overwrites it.
                _casting = null;
                _castTarget = null;
                CastEndedObserversRpc(true);
            }
            else if (now >= _castEnds)
            {
                var ability = _casting;
                var target = _castTarget;
                var ally = _castAlly;
                // State is cleared before Resolve, so anything Resolve sets off sees no cast in
                // progress.
                _casting = null;
                _castTarget = null;
                _castAlly = null;
                CastEndedObserversRpc(false);
                Resolve(ability, target, ally);
            }
        }

        if (_autoTarget != null && (_autoTarget.Health.IsDead || _autoTarget.gameObject.scene != gameObject.scene))
            _autoTarget = null;
        // Casting holds the auto-attack off. An out-of-range target keeps its due time, so the
        // first swing comes as soon as it's back in reach.
        if (_autoTarget == null || _casting != null || Busy || now < _nextAutoAttack) return;
        if (!InRange(_autoTarget, StanceReach)) return;
        // The swing timer uses the same 2.5 s base as the global cooldown and the same gear
        // multiplier.
        _nextAutoAttack = now + AbilityCatalog.AutoAttackSeconds * _combat.CooldownMultiplier;
        // Turn to face it — unless the player is steering somewhere else.
        if (_motor == null || !_motor.HasMoveInput) _combat.Face(_autoTarget.transform);
        // The baseline swing is 9 damage times the hit multiplier, and never below 1. With a
        // multiplier of 1.5 that is 14 (13.5 rounded to even).
        int swing = Mathf.Max(1, Mathf.RoundToInt(AbilityCatalog.AutoAttackDamage * HitMultiplier));
        // The log line is written once per new target, not on every swing.
        if (_loggedAutoTarget != _autoTarget)
        {
            _loggedAutoTarget = _autoTarget;
            Debug.Log($"[Abilities] {_identity.DisplayName} auto-attacking {_autoTarget.DisplayName} ({swing} a swing)");
        }
        _autoTarget.Health.Damage(swing, _identity, "attack");
        PlayActionObserversRpc("attack", _autoTarget.NetworkObject);
    }

    /// <summary>The server took the ability — start the global cooldown and the ability's own recast on the client.</summary>
    [TargetRpc]
    private void AcceptedTargetRpc(NetworkConnection conn, string abilityId, float gcd, float recast)
    {
        if (gcd > 0f)
        {
            GcdLength = gcd;
            GcdEndsAt = Time.time + gcd;
        }
        // Each ability keeps its own entry. A later recast of the same ability overwrites the
        // earlier one.
        if (recast > 0f) _clientRecasts[abilityId] = (Time.time + recast, recast);
    }

    [TargetRpc]
    private void ComboTargetRpc(NetworkConnection conn, string last, float window)
    {
        ComboLast = last;
        ComboUntil = Time.time + window;
    }

    [TargetRpc]
    public void BuffTargetRpc(NetworkConnection conn, string name, float seconds)
    {
        Buffs[name] = Time.time + seconds;
    }

    [TargetRpc]
    private void RefusedTargetRpc(NetworkConnection conn, string abilityId, string reason)
    {
        Refused(reason);
    }

    [ObserversRpc]
    private void CastObserversRpc(string abilityId, float seconds)
    {
        if (!AbilityCatalog.TryGet(abilityId, out var ability)) return;
        CastingName = ability.Name;
        CastStartedAt = Time.time;
        CastLength = seconds;
    }

    [ObserversRpc]
    private void CastEndedObserversRpc(bool interrupted)
    {
        // Only the owner sees an interruption as a refusal. Other players just see the cast bar
        // stop.
        if (interrupted && IsOwner) Refused("Interrupted.");
        CastingName = null;
    }

    [ObserversRpc]
    private void PlayActionObserversRpc(string abilityId, NetworkObject target)
    {
        // Every observer plays the animation, including the client that pressed.
        if (TryGetComponent<PlayerAnimation>(out var anim)) anim.PlayAttack();
        AbilityFx.Play(abilityId, transform, target != null ? target.transform : null);
    }
}
