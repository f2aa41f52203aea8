/*
 * Holds a fixed table of talent nodes across four trees and five tiers, together with every query
 * over a build. A build is an int array of ranks indexed like All. Validation checks each rank
 * against its node's cap and its tier's gate, then checks the total against the points available
 * at the level. The other methods derive known abilities, stat modifiers, mana regen, threat,
 * party role, a title and a summary string. Most queries read only indices present in both the
 * array and All, so a short or null array counts the missing ranks as zero.
 */
using System;
using System.Collections.Generic;

/// <summary>Four talent trees of five tiers; each node either teaches an
/// ability or adds to a stat per rank.</summary>
public static class Talents
{
    public const int Tiers = 5;
    public const int TreeCount = 4;
    /// <summary>
    /// None marks ability nodes. ManaRegen has no case in Compute and is summed only by ManaRegen.
    /// </summary>
    public enum Stat
    {
        None,
        Damage,
        MaxHealth,
        DamageTaken,
        Healing,
        Regen,
        MoveSpeed,
        Haste,
        ManaRegen
    }

    /// <summary>
    /// Built either by A, which sets Ability and leaves Stat as None and MaxRank at 1, or by P,
    /// which sets Stat, PerRank and MaxRank and leaves Ability null.
    /// </summary>
    public class Node
    {
        public string Id;
        public TalentTree Tree;
        public int Tier;
        public string Name;
        public string Ability;
        public Stat Stat;
        public float PerRank;
        public int MaxRank = 1;
        public string Blurb;
        public bool Capstone => Tier == Tiers;
    }

    /// <summary>
    /// Indexed by tier, so index 0 is unused. A tier opens once this many points are spent in the
    /// same tree below it; for example, tier 4 needs 7.
    /// </summary>
    public static readonly int[] TierNeeds = { 0, 0, 2, 4, 7, 10 };
    /// <summary>
    /// Indexed by the TalentTree value cast to int, as IsValid and Format do.
    /// </summary>
    public static readonly string[] TreeNames =
        { "Steel", "Ember", "Stone", "Bloom" };
    public static readonly string[] TreeRoles =
    {
        "Melee damage", "Caster damage", "Tank", "Healer"
    };
    public static readonly string[] TreeFocus =
    {
        "Blades, bows and brawn: fast strikes, combos and bursts of damage up close or at range.",
        "Fire and frost: cast from a distance and make every spell count.",
        "Shield and bark: take the hits, hold the monster's attention and keep the party standing.",
        "Green magic: mend wounds, heal over time and lash back with thorns."
    };
    /// <summary>
    /// The display name comes from AbilityCatalog when the id is found there and falls back to the
    /// raw id otherwise.
    /// </summary>
    static Node A(string id, TalentTree tree, int tier, string ability,
        string blurb) =>
        new Node
        {
            Id = id, Tree = tree, Tier = tier, Ability = ability,
            Name = AbilityCatalog.TryGet(ability, out AbilityCatalog.Ability a)
                    ? a.Name : ability,
            Blurb = blurb
        };
    static Node P(string id, TalentTree tree, int tier, string name,
        Stat stat, float perRank, int maxRank, string blurb) =>
        new Node
        {
            Id = id, Tree = tree, Tier = tier, Name = name, Stat = stat,
            PerRank = perRank, MaxRank = maxRank, Blurb = blurb
        };

    /// <summary>
    /// Index i of a rank array is the rank of All[i], so inserting or reordering nodes shifts what
    /// every existing rank array means.
    /// </summary>
    public static readonly Node[] All =
    {
        // Steel — martial, fast, melee (and ranged) damage
        A("quick_cut", TalentTree.Steel, 1, "quick_cut", "Starts your blade combo."),
        A("quick_shot", TalentTree.Steel, 1, "quick_shot", "A fast bow shot."),
        P("keen_edge", TalentTree.Steel, 1, "Keen Edge", Stat.Damage, 0.04f, 3, "+4% damage per rank."),
        A("rending_strike", TalentTree.Steel, 2, "rending_strike", "Follows Quick Cut."),
        A("venom_arrow", TalentTree.Steel, 2, "venom_arrow", "Poisons over time."),
        A("thrown_blade", TalentTree.Steel, 2, "thrown_blade", "A blade at range."),
        A("meadows_edge", TalentTree.Steel, 3, "meadows_edge", "Finishes the combo."),
        A("heavy_blow", TalentTree.Steel, 3, "heavy_blow", "A slow, heavy hit."),
        P("fleetfoot", TalentTree.Steel, 3, "Fleetfoot", Stat.MoveSpeed, 0.03f, 3, "+3% move speed per rank."),
        A("flurry", TalentTree.Steel, 4, "flurry", "Several quick hits."),
        A("volley", TalentTree.Steel, 4, "volley", "Arrows over an area."),
        A("sprint", TalentTree.Steel, 4, "sprint", "A burst of speed."),
        A("war_cry", TalentTree.Steel, 5, "war_cry", "Capstone: more damage for a while."),
        A("steady_aim", TalentTree.Steel, 5, "steady_aim", "Capstone: steadier, harder shots."),

        // Ember — spells, fire and frost, area hits
        A("firebolt", TalentTree.Ember, 1, "firebolt", "A bolt of fire."),
        P("kindling", TalentTree.Ember, 1, "Kindling", Stat.Damage, 0.04f, 3, "+4% damage per rank."),
        A("frost_snap", TalentTree.Ember, 2, "frost_snap", "Cold that slows."),
        P("deep_well", TalentTree.Ember, 2, "Deep Well", Stat.ManaRegen, 0.6f, 3, "+0.6 mana a second per rank."),
        P("quickening", TalentTree.Ember, 3, "Quickening", Stat.Haste, 0.03f, 3, "Cooldowns 3% shorter per rank."),
        P("searing", TalentTree.Ember, 4, "Searing", Stat.Damage, 0.05f, 2, "+5% damage per rank."),
        P("inferno", TalentTree.Ember, 5, "Inferno", Stat.Damage, 0.12f, 1, "Capstone: +12% damage."),

        // Stone — tank
        A("shield_bash", TalentTree.Stone, 1, "shield_bash", "Stuns and taunts."),
        P("stoneskin", TalentTree.Stone, 1, "Stoneskin", Stat.MaxHealth, 8f, 3, "+8 max health per rank."),
        A("hold_fast", TalentTree.Stone, 2, "hold_fast", "Take less damage for a while."),
        P("bedrock", TalentTree.Stone, 2, "Bedrock", Stat.DamageTaken, 0.03f, 3, "Take 3% less damage per rank."),
        A("barkskin", TalentTree.Stone, 3, "barkskin", "Bark-hard skin for an ally."),
        P("deep_roots", TalentTree.Stone, 4, "Deep Roots", Stat.Regen, 0.4f, 3, "+0.4 health a second per rank."),
        P("mountains_patience", TalentTree.Stone, 5, "Mountain's Patience", Stat.MaxHealth, 30f, 1, "Capstone: +30 max health."),

        // Bloom — heals
        A("mend", TalentTree.Bloom, 1, "mend", "A quick heal."),
        P("green_thumb", TalentTree.Bloom, 1, "Green Thumb", Stat.Healing, 0.06f, 3, "+6% healing per rank."),
        A("renew", TalentTree.Bloom, 2, "renew", "Heals over time."),
        A("thorn_lash", TalentTree.Bloom, 2, "thorn_lash", "Thorns that bite."),
        A("bloom", TalentTree.Bloom, 3, "bloom", "Heals everyone near you."),
        P("wild_growth", TalentTree.Bloom, 4, "Wild Growth", Stat.Regen, 0.5f, 3, "+0.5 health a second per rank."),
        P("lifebinder", TalentTree.Bloom, 5, "Lifebinder", Stat.Healing, 0.2f, 1, "Capstone: +20% healing.")
    };

    /// <summary>Given even at level 1 — a blow and a spark to start.</summary>
    public static readonly string[] Basics = { "strike", "spark" };

    public static int NodeCount => All.Length;

    /// <summary>
    /// Level 1 gives 0 points, level 2 gives 3, level 10 gives 11, and any level from 20 up gives
    /// 21.
    /// </summary>
    public static int PointsAtLevel(int level) =>
        level < 2 ? 0 : Math.Min(level, Trees.MaxLevel) + 1;

    /// <summary>
    /// Sums every element, including any beyond All.Length; a null array counts as 0.
    /// </summary>
    public static int Spent(int[] ranks)
    {
        int total = 0;
        if (ranks != null)
            foreach (int r in ranks) total += r;
        return total;
    }

    /// <summary>
    /// Counts only nodes below belowTier; the default counts the whole tree. Passing tier 3 sums
    /// tiers 1 and 2.
    /// </summary>
    public static int SpentIn(int[] ranks, TalentTree tree, int belowTier = int.MaxValue)
    {
        int total = 0;
        for (int i = 0; ranks != null && i < All.Length && i < ranks.Length; i++)
            if (All[i].Tree == tree && All[i].Tier < belowTier)
                total += ranks[i];
        return total;
    }

    /// <summary>
    /// Tier 1 needs 0 points and is always open. A tier above 5 would read past the end of
    /// TierNeeds.
    /// </summary>
    public static bool TierOpen(int[] ranks, TalentTree tree, int tier) =>
        SpentIn(ranks, tree, tier) >= TierNeeds[tier];

    /// <summary>
    /// Gates are checked against the whole build, so a build that moves points out of a lower tier
    /// can leave a higher-tier node invalid. The problem reported is the first failing check in
    /// node order; the total is checked last.
    /// </summary>
    public static bool IsValid(int[] ranks, int level, out string problem)
    {
        problem = null;
        if (ranks == null || ranks.Length != All.Length)
        {
            problem = "That isn't a talent build.";
            return false;
        }
        for (int i = 0; i < All.Length; i++)
        {
            if (ranks[i] < 0 || ranks[i] > All[i].MaxRank)
            {
                problem = $"{All[i].Name} only goes to rank {All[i].MaxRank}.";
                return false;
            }
            if (ranks[i] > 0 && !TierOpen(ranks, All[i].Tree, All[i].Tier))
            {
                problem = $"{All[i].Name} needs {TierNeeds[All[i].Tier]} points in {TreeNames[(int)All[i].Tree]} first.";
                return false;
            }
        }
        if (Spent(ranks) > PointsAtLevel(level))
        {
            problem = "That spends more points than you have.";
            return false;
        }
        return true;
    }

    /// <summary>Known abilities: the basics, then one per spent ability node.</summary>
    public static bool Knows(int[] ranks, string abilityId)
    {
        // The basics count as known even when ranks is null.
        if (Array.IndexOf(Basics, abilityId) >= 0) return true;
        for (int i = 0; ranks != null && i < All.Length && i < ranks.Length; i++)
            if (All[i].Ability == abilityId && ranks[i] > 0) return true;
        return false;
    }

    /// <summary>The node that teaches an ability; null for the basics and
    /// for ones never taught.</summary>
    public static Node NodeFor(string abilityId)
    {
        // Returns the first node in All order whose Ability matches.
        foreach (var node in All)
            if (node.Ability == abilityId)
                return node;
        return null;
    }

    public static List<string> KnownAbilities(int[] ranks)
    {
        // The basics come first, then the abilities taught, in All order.
        var known = new List<string>(Basics);
        for (int i = 0; ranks != null && i < All.Length && i < ranks.Length; i++)
            if (All[i].Ability != null && ranks[i] > 0)
                known.Add(All[i].Ability);
        return known;
    }

    public static Trees.Modifiers Compute(int[] ranks)
    {
        // Fields not set here, such as RegenDelayReduction and ReachBonus, stay zero.
        var m = new Trees.Modifiers
        {
            DamageMultiplier = 1f, CooldownMultiplier = 1f,
            MoveSpeedMultiplier = 1f, DamageTakenMultiplier = 1f,
            HealMultiplier = 1f
        };
        for (int i = 0; ranks != null && i < All.Length && i < ranks.Length; i++)
        {
            // For example, Keen Edge at rank 3 gives 0.04 × 3 = 0.12.
            float v = All[i].PerRank * ranks[i];
            switch (All[i].Stat)
            {
                case Stat.Damage: m.DamageMultiplier += v; break;
                // The cast truncates toward zero; Stoneskin at rank 3 adds 24.
                case Stat.MaxHealth: m.BonusMaxHealth += (int)v; break;
                // Damage reduction compounds multiplicatively: Bedrock at rank 3 gives 1 × (1 -
                // 0.09) = 0.91.
                case Stat.DamageTaken: m.DamageTakenMultiplier *= 1f - v; break;
                case Stat.Healing: m.HealMultiplier += v; break;
                case Stat.Regen: m.BonusRegenPerSecond += v; break;
                case Stat.MoveSpeed: m.MoveSpeedMultiplier += v; break;
                case Stat.Haste:
                    // Quickening at rank 3 lowers the multiplier to 0.91.
                    m.CooldownMultiplier -= v;
                    break;
            }
        }
        // Damage taken can never be reduced below 60%.
        m.DamageTakenMultiplier = Math.Max(0.6f, m.DamageTakenMultiplier);
        return m;
    }

    /// <summary>Mana a second on top of the base, from Ember.</summary>
    public static float ManaRegen(int[] ranks)
    {
        // Deep Well at rank 3 gives 1.8 mana a second.
        float manaRegen = 0;
        for (int i = 0; ranks != null && i < All.Length && i < ranks.Length; i++)
            if (All[i].Stat == Stat.ManaRegen)
                manaRegen += All[i].PerRank * ranks[i];
        return manaRegen;
    }

    /// <summary>More threat for every point spent in Stone.</summary>
    public static float ThreatMultiplier(int[] ranks) =>
        1f + 0.12f * SpentIn(ranks, TalentTree.Stone);

    /// <summary>Wherever the most points have been poured; nothing spent
    /// reads as damage.</summary>
    public static PartyRole RoleFor(int[] ranks)
    {
        int steel = SpentIn(ranks, TalentTree.Steel);
        int ember = SpentIn(ranks, TalentTree.Ember);
        int stone = SpentIn(ranks, TalentTree.Stone);
        int bloom = SpentIn(ranks, TalentTree.Bloom);
        // Ties are settled in order: Stone first, then Bloom. A Steel or Ember lead, or a
        // Steel–Ember tie, reads as Damage.
        int best = Math.Max(Math.Max(steel, ember), Math.Max(stone, bloom));
        if (best == 0) return PartyRole.Damage;
        if (stone == best) return PartyRole.Tank;
        if (bloom == best) return PartyRole.Healer;
        return PartyRole.Damage;
    }

    /// <summary>
    /// Minimum points per tree in Steel, Ember, Stone and Bloom order; 0 means the tree is not
    /// required.
    /// </summary>
    static readonly (string Title, int Steel, int Ember, int Stone, int Bloom)[] Combos =
    {
        ("Red Mage", 3, 4, 0, 4),
        ("Paladin", 3, 0, 4, 4),
        ("Spellblade", 4, 4, 0, 0),
        ("Warden", 4, 0, 4, 0),
        ("Druid", 0, 3, 0, 5),
        ("Battlemage", 0, 4, 4, 0),
        ("Templar", 0, 0, 5, 3)
    };
    static readonly string[] Masteries =
        { "Blademaster", "Archmage", "Bulwark", "Lifebinder" };
    static readonly string[] Leaning =
        { "Fighter", "Mage", "Guardian", "Mender" };

    /// <summary>A combination of trees earns its title; failing that the
    /// strongest tree earns its mastery or lean; nothing at all is a
    /// Wanderer.</summary>
    public static string TitleFor(int[] ranks)
    {
        int[] spent =
        {
            SpentIn(ranks, TalentTree.Steel),
            SpentIn(ranks, TalentTree.Ember),
            SpentIn(ranks, TalentTree.Stone),
            SpentIn(ranks, TalentTree.Bloom)
        };

        string best = null;
        int bestValue = -1;
        // A combo qualifies only if every tree meets its minimum. Its score sums the spent points
        // in its required trees only. Strict > keeps the earlier entry on a tie. With Steel 4,
        // Ember 4 and Bloom 4, Red Mage scores 12 and beats Spellblade's 8.
        foreach (var (title, a, b, c, d) in Combos)
        {
            int[] need = { a, b, c, d };
            bool has = true;
            int total = 0;
            for (int i = 0; i < TreeCount; i++)
            {
                if (spent[i] < need[i]) has = false;
                if (need[i] > 0) total += spent[i];
            }
            if (has && total > bestValue)
            {
                best = title;
                bestValue = total;
            }
        }
        if (best != null) return best;

        // No combination — the lean is the strongest tree, if there is one.
        int top = 0;
        // The lowest index wins ties, so Steel comes before Ember, and so on.
        for (int i = 1; i < TreeCount; i++)
            if (spent[i] > spent[top]) top = i;
        // At 10 or more points the title is a mastery and at 3 to 9 a lean; for example, Bloom 6
        // with no combo gives Mender.
        if (spent[top] >= 10) return Masteries[top];
        if (spent[top] >= 3) return Leaning[top];
        return "Wanderer";
    }

    /// <summary>
    /// Lists trees in TalentTree order and leaves out trees with no points spent.
    /// </summary>
    public static string Format(int[] ranks)
    {
        var parts = new List<string>();
        for (int t = 0; t < TreeCount; t++)
        {
            int spent = SpentIn(ranks, (TalentTree)t);
            if (spent > 0) parts.Add($"{TreeNames[t]} {spent}");
        }
        return parts.Count > 0 ? string.Join(", ", parts) : "no talents";
    }
}
