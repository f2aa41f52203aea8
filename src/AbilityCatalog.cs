using System.Collections.Generic;

/// <summary>All abilities, by id: GCD group, cast time, recast, mana, damage / heal / status effects, range.</summary>
public static class AbilityCatalog
{
    public class Ability
    {
        public string Id;
        public string Name;
        public string Description;
        public AbilityKind Kind;
        public AbilityTarget Target;
        /// <summary>
        /// Tree null marks the base kit; Unlocked adds these whatever the points.
        /// </summary>
        public Tree? Tree;                  // skill tree where learnable (null = a base kit ability)
        public int Rank;                    // points needed in that tree (ignored for base kit abilities)
        public float Range;                 // meters
        /// <summary>
        /// Spells at 0 here are instant casts, as the Renew, Frost Snap and Thorn Lash descriptions
        /// say.
        /// </summary>
        public float CastSeconds;           // spells only; 0 for weaponskills
        public float RecastSeconds;         // ready again this long after starting
        public int ManaCost;                // spells
        public int Damage;
        /// <summary>
        /// Damage is per swing: Flurry at 16 × 2 deals 32.
        /// </summary>
        public int Hits = 1;                // swings in one use (Flurry's two quick strikes)
        public string ComboFrom;            // extra damage off a recent previous ability (a melee combo)
        public int ComboDamage;
        /// <summary>
        /// Only Instant abilities stay off the global cooldown; Weaponskill and Spell both use it.
        /// </summary>
        public bool OnGcd => Kind != AbilityKind.Instant;   // see AbilityKind
        /// <summary>
        /// Multiplies damage taken: 0.7 means 30% less.
        /// </summary>
        public float DamageTakenMultiplier = 1f;   // Instant defensive buffs
        public float SlowSeconds;                  // on damage (the Frost Snap effect)
        /// <summary>
        /// Multiplies speed: 0.5 is half speed.
        /// </summary>
        public float SlowMultiplier = 1f;
        public float DamageBuffMultiplier = 1f;
        public float SpeedBuffMultiplier = 1f;
        public float StunSeconds;                  // on damage (Shield Bash)
        public bool Taunt;                         // on damage: the target turns on the caster (Shield Bash)
        public float BuffSeconds;                  // how long the buff lasts
        public int Heal;                           // healing spells
        public int HealPerTick;
        /// <summary>
        /// Renew's 7 per tick every 2 s for 12 s gives 6 ticks, 42 in all.
        /// </summary>
        public float OverTimeSeconds;              // heal over time (Renew: HealPerTick every 2 s for this long)
        /// <summary>
        /// Venom Arrow's 6 every 2 s for 12 s gives 6 ticks, 36 beside the 10 up front.
        /// </summary>
        public int DotDamage;                      // damage over time on the target (Venom Arrow: DotDamage every 2 s)
        public float DotSeconds;
        public float AreaRadius;                   // damage also lands on everything within this many meters of the target
        public float HealRadius;                   // self-cast area heal: the caster plus everyone within this many meters (Bloom)
    }

    public const float GcdSeconds = 2.5f;
    /// <summary>
    /// With a 2.5 s GCD, input during its last 0.5 s is queued.
    /// </summary>
    public const float QueueWindowSeconds = 0.5f; // queue a GCD ability while the cooldown is this close to over
    public const float AutoAttackSeconds = 2.5f;
    public const int AutoAttackDamage = 9;
    public const float MeleeRange = 2.4f;
    public const float ComboWindowSeconds = 15f;
    public const float ThreatPerGuardPoint = 0.25f;
    /// <summary>
    /// A 40-point Mend adds 20 threat.
    /// </summary>
    public const float ThreatPerHeal = 0.5f;        // points of threat per point of healing
    public const float TickSeconds = 2f;            // damage- and heal-over-time period (Renew, Thorn Lash)

    /// <summary>
    /// Ids must be unique: TryGet's lookup keeps the last one, while Unlocked and At scan in order
    /// and would list or find both.
    /// </summary>
    public static readonly Ability[] All = new[]
    {
        new Ability { Id = "strike", Name = "Strike", Kind = AbilityKind.Weaponskill, Target = AbilityTarget.Enemy, Range = 2.4f, Damage = 30, Description = "A solid swing at your target." },
        new Ability { Id = "spark", Name = "Spark", Kind = AbilityKind.Spell, Target = AbilityTarget.Enemy, Range = 18f, CastSeconds = 1.5f, ManaCost = 12, Damage = 18, Description = "A crackle of meadow magic. Moving cancels the cast. Good for pulling from range." },

        // Blade
        new Ability { Id = "quick_cut", Name = "Quick Cut", Tree = Tree.Blade, Rank = 1, Kind = AbilityKind.Weaponskill, Target = AbilityTarget.Enemy, Range = 2.4f, Damage = 30, Description = "A fast cut. Starts the Blade combo." },
        new Ability { Id = "rending_strike", Name = "Rending Strike", Tree = Tree.Blade, Rank = 2, Kind = AbilityKind.Weaponskill, Target = AbilityTarget.Enemy, Range = 2.4f, Damage = 22, ComboFrom = "quick_cut", ComboDamage = 42, Description = "Combo after Quick Cut for much more damage." },
        new Ability { Id = "meadows_edge", Name = "Meadow's Edge", Tree = Tree.Blade, Rank = 3, Kind = AbilityKind.Weaponskill, Target = AbilityTarget.Enemy, Range = 2.4f, Damage = 22, ComboFrom = "rending_strike", ComboDamage = 60, Description = "Finishes the Blade combo after Rending Strike with a heavy blow." },
        new Ability { Id = "thrown_blade", Name = "Thrown Blade", Tree = Tree.Blade, Rank = 5, Kind = AbilityKind.Weaponskill, Target = AbilityTarget.Enemy, Range = 15f, Damage = 20, Description = "Throw a spare knife. Pulls from range; doesn't break your combo." },

        // Guard
        new Ability { Id = "shield_bash", Name = "Shield Bash", Tree = Tree.Guard, Rank = 1, Kind = AbilityKind.Weaponskill, Target = AbilityTarget.Enemy, Range = 2.4f, Damage = 14, RecastSeconds = 12, StunSeconds = 2f, Taunt = true, Description = "Bash the target: it turns on you and is stunned for 2 s (stops a wind-up)." },
        new Ability { Id = "hold_fast", Name = "Hold Fast", Tree = Tree.Guard, Rank = 3, Kind = AbilityKind.Instant, Target = AbilityTarget.Self, RecastSeconds = 30, DamageTakenMultiplier = 0.7f, BuffSeconds = 10, Description = "Off the global cooldown: take 30% less damage for 10 s." },

        // White Magic
        new Ability { Id = "mend", Name = "Mend", Tree = Tree.WhiteMagic, Rank = 1, Kind = AbilityKind.Spell, Target = AbilityTarget.Ally, Range = 20f, CastSeconds = 1.8f, ManaCost = 14, Heal = 40, Description = "Heal your friendly target (or yourself). Moving cancels the cast." },
        new Ability { Id = "renew", Name = "Renew", Tree = Tree.WhiteMagic, Rank = 3, Kind = AbilityKind.Spell, Target = AbilityTarget.Ally, Range = 20f, ManaCost = 10, HealPerTick = 7, OverTimeSeconds = 12, Description = "Instant: heals your friendly target (or yourself) a little every 2 s for 12 s." },

        // Black Magic
        new Ability { Id = "firebolt", Name = "Firebolt", Tree = Tree.BlackMagic, Rank = 1, Kind = AbilityKind.Spell, Target = AbilityTarget.Enemy, Range = 22f, CastSeconds = 2f, ManaCost = 12, Damage = 48, Description = "A bolt of fire. Hits hard; moving cancels the cast." },
        new Ability { Id = "frost_snap", Name = "Frost Snap", Tree = Tree.BlackMagic, Rank = 3, Kind = AbilityKind.Spell, Target = AbilityTarget.Enemy, Range = 18f, ManaCost = 10, Damage = 22, SlowMultiplier = 0.5f, SlowSeconds = 6f, Description = "Instant: a snap of frost that slows the target to half speed for 6 s. Cast it while backing off." },

        // Bow
        new Ability { Id = "quick_shot", Name = "Quick Shot", Tree = Tree.Bow, Rank = 1, Kind = AbilityKind.Weaponskill, Target = AbilityTarget.Enemy, Range = 20f, Damage = 26, Description = "A quick arrow from range." },
        new Ability { Id = "venom_arrow", Name = "Venom Arrow", Tree = Tree.Bow, Rank = 2, Kind = AbilityKind.Weaponskill, Target = AbilityTarget.Enemy, Range = 20f, Damage = 10, DotDamage = 6, DotSeconds = 12, Description = "A poisoned arrow: a small hit, then poison every 2 s for 12 s. Keep it on tough monsters." },
        new Ability { Id = "volley", Name = "Volley", Tree = Tree.Bow, Rank = 4, Kind = AbilityKind.Weaponskill, Target = AbilityTarget.Enemy, Range = 20f, Damage = 20, AreaRadius = 4f, Description = "Arrows rain on the target and everything within 4 m of it. Mind you don't pull the whole camp." },
        new Ability { Id = "steady_aim", Name = "Steady Aim", Tree = Tree.Bow, Rank = 6, Kind = AbilityKind.Instant, Target = AbilityTarget.Self, RecastSeconds = 45, DamageBuffMultiplier = 1.2f, BuffSeconds = 10, Description = "Off the global cooldown: 20% more damage for 10 s." },

        // The Wilds (low-level healer branch — natural magic)
        new Ability { Id = "thorn_lash", Name = "Thorn Lash", Tree = Tree.Wilds, Rank = 1, Kind = AbilityKind.Spell, Target = AbilityTarget.Enemy, Range = 15f, ManaCost = 8, Damage = 14, DotDamage = 5, DotSeconds = 10, Description = "Instant: thorny vines whip the target, then keep scratching every 2 s for 10 s." },
        new Ability { Id = "bloom", Name = "Bloom", Tree = Tree.Wilds, Rank = 3, Kind = AbilityKind.Spell, Target = AbilityTarget.Self, CastSeconds = 2f, ManaCost = 18, Heal = 28, HealRadius = 8f, Description = "Flowers burst around you, healing you and every friend within 8 m." },
        new Ability { Id = "barkskin", Name = "Barkskin", Tree = Tree.Wilds, Rank = 5, Kind = AbilityKind.Instant, Target = AbilityTarget.Ally, Range = 20f, RecastSeconds = 40, DamageTakenMultiplier = 0.8f, BuffSeconds = 8, Description = "Off the global cooldown: your friendly target (or you) takes 20% less damage for 8 s." },

        // Strength (melee branch)
        new Ability { Id = "heavy_blow", Name = "Heavy Blow", Tree = Tree.Strength, Rank = 2, Kind = AbilityKind.Weaponskill, Target = AbilityTarget.Enemy, Range = 2.4f, Damage = 46, RecastSeconds = 15, Description = "A crushing swing on its own 15 s cooldown. Doesn't break your combo." },
        new Ability { Id = "war_cry", Name = "War Cry", Tree = Tree.Strength, Rank = 5, Kind = AbilityKind.Instant, Target = AbilityTarget.Self, RecastSeconds = 60, DamageBuffMultiplier = 1.15f, BuffSeconds = 15, Description = "Off the global cooldown: 15% more damage for 15 s." },

        // Agility (melee branch)
        new Ability { Id = "flurry", Name = "Flurry", Tree = Tree.Agility, Rank = 2, Kind = AbilityKind.Weaponskill, Target = AbilityTarget.Enemy, Range = 2.4f, Damage = 16, Hits = 2, Description = "Two quick strikes." },
        new Ability { Id = "sprint", Name = "Sprint", Tree = Tree.Agility, Rank = 4, Kind = AbilityKind.Instant, Target = AbilityTarget.Self, RecastSeconds = 30, SpeedBuffMultiplier = 1.4f, BuffSeconds = 6, Description = "Off the global cooldown: run 40% faster for 6 s. Get out of a Cleave, or close the gap." },
    };

    static Dictionary<string, Ability> _byId;

    public static bool TryGet(string id, out Ability ability)
    {
        // Built lazily on first call; All is not read again, so later changes to the array go
        // unseen.
        if (_byId == null)
        {
            _byId = new Dictionary<string, Ability>();
            foreach (var a in All) _byId[a.Id] = a;
        }
        ability = null;
        // A null id returns false rather than throwing from the dictionary.
        return id != null && _byId.TryGetValue(id, out ability);
    }

    /// <summary>Base-kit abilities plus everything learned (points = one entry per tree).</summary>
    public static List<Ability> Unlocked(int[] points)
    {
        var list = new List<Ability>();
        // Walks trees 0–7 by number, so a Tree value beyond 7 is never unlocked; the list is
        // ordered by tree, then by position in All.
        for (int t = 0; t < Trees.Count; t++)
        {
            foreach (var a in All)
            {
                if (a.Tree != (Tree)t) continue;
                // A missing or short points array counts as zero points in those trees.
                if (points != null && t < points.Length && points[t] >= a.Rank) list.Add(a);
            }
        }
        foreach (var a in All) if (a.Tree == null) list.Add(a);
        return list;
    }

    /// <summary>The ability at a tree position (null if none defined there).</summary>
    public static Ability At(Tree tree, int rank)
    {
        // The first match in All wins if two abilities share a tree position.
        foreach (var a in All) if (a.Tree == tree && a.Rank == rank) return a;
        return null;
    }
}
