/*
 * Works over a build of eight point totals, one per Tree value, indexed by that enum cast to int.
 * It covers points per level, XP per level, starting builds by outfit, validation, a title from
 * combination rules or a maxed tree, and a flat per-point stat table returned as Modifiers.
 * Compute and TitleFor accept a null or wrong-length array; Spent and Format index the array
 * directly and expect it to be present.
 */
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>Points spent across eight trees: three at level 1 and one more
/// each level. A tree tops out at rank 10 and each rank buys a small bump.
/// A few combinations earn a title; otherwise a maxed tree names the
/// player.</summary>
public static class Trees
{
    /// <summary>
    /// Names, Effects and MasteryTitles each hold eight entries in this same tree order.
    /// </summary>
    public const int Count = 8;
    public const int MaxRank = 10;
    public const int MaxLevel = 20;
    public const int GarlandSlots = 3;
    public const string DefaultTitle = "Wanderer";

    /// <summary>
    /// The level is clamped to 1..20, then 2 is added: level 1 gives 3 points, level 5 gives 7, and
    /// the cap is 22.
    /// </summary>
    public static int PointsAtLevel(int level) => 2 + Math.Max(1, Math.Min(level, MaxLevel));

    /// <summary>
    /// Level 1 needs 100 XP, level 2 needs 150, and level 19 needs 1000; at level 20 it returns 0.
    /// </summary>
    public static int XpToNext(int level) => level >= MaxLevel ? 0 : 100 + 50 * (level - 1);

    /// <summary>Each outfit starts you somewhere different.</summary>
    public static int[] StartingPoints(int outfit)
    {
        // Outfits 0 to 3 each place 3 points, matching PointsAtLevel(1); any other outfit starts
        // with all zeros.
        var points = new int[Count];
        switch (outfit)
        {
            case 0: points[(int)Tree.Blade] = 2; points[(int)Tree.Strength] = 1; break;
            case 1: points[(int)Tree.BlackMagic] = 2; points[(int)Tree.WhiteMagic] = 1; break;
            case 2: points[(int)Tree.Bow] = 2; points[(int)Tree.Agility] = 1; break;
            case 3: points[(int)Tree.Wilds] = 2; points[(int)Tree.WhiteMagic] = 1; break;
        }
        return points;
    }

    public static int Spent(int[] points)
    {
        int total = 0;
        foreach (int p in points) total += p;
        return total;
    }

    /// <summary>
    /// Every rank must lie within 0..10 and the total must fit the level.
    /// </summary>
    public static bool IsValid(int[] points, int level)
    {
        if (points == null || points.Length != Count) return false;
        foreach (int p in points)
            if (p < 0 || p > MaxRank) return false;
        return Spent(points) <= PointsAtLevel(level);
    }

    /// <summary>Named combinations, each earned by the listed well-developed
    /// trees; the combination with the most points behind it wins.</summary>
    private readonly struct Title
    {
        public readonly string Name;
        public readonly (Tree Tree, int Rank)[] Needs;
        public Title(string name, params (Tree, int)[] needs)
        {
            Name = name;
            Needs = needs;
        }
    }

    private static readonly Title[] ComboTitles =
    {
        new Title("Red Mage", (Tree.BlackMagic, 4), (Tree.WhiteMagic, 4), (Tree.Blade, 3)),
        new Title("Samurai", (Tree.Blade, 5), (Tree.Strength, 3), (Tree.Agility, 3)),
        new Title("Paladin", (Tree.Blade, 4), (Tree.Guard, 4), (Tree.WhiteMagic, 3)),
        new Title("Ranger", (Tree.Bow, 5), (Tree.Wilds, 3)),
        new Title("Druid", (Tree.Wilds, 5), (Tree.WhiteMagic, 4)),
        new Title("Spellblade", (Tree.Blade, 4), (Tree.BlackMagic, 4)),
        new Title("Warden", (Tree.Guard, 4), (Tree.Wilds, 4))
    };

    /// <summary>One tree played out, in tree order.</summary>
    private static readonly string[] MasteryTitles =
    {
        "Swordmaster", "Bulwark", "Marksman", "Archmage",
        "Lifebinder", "Wildheart", "Titan", "Windrunner"
    };

    public static string TitleFor(int[] points)
    {
        if (points == null || points.Length != Count) return DefaultTitle;

        string best = null;
        int bestScore = -1;
        // The first unmet need disqualifies a title. The score sums points in the needed trees,
        // and strict > keeps the earlier title on ties.
        foreach (var title in ComboTitles)
        {
            int score = 0;
            bool qualifies = true;
            foreach (var (tree, rank) in title.Needs)
            {
                if (points[(int)tree] < rank) { qualifies = false; break; }
                score += points[(int)tree];
            }
            if (qualifies && score > bestScore)
            {
                best = title.Name;
                bestScore = score;
            }
        }
        if (best != null) return best;

        // The first tree in Names order with 10 points names the mastery.
        for (int i = 0; i < Count; i++)
            if (points[i] >= MaxRank) return MasteryTitles[i];
        return DefaultTitle;
    }

    public static readonly string[] Names =
    {
        "Blade", "Guard", "Bow", "Black Magic", "White Magic", "Wilds", "Strength", "Agility"
    };

    /// <summary>
    /// Describes the same per-point rates that Compute applies, so a change to one must be matched
    /// in the other.
    /// </summary>
    public static readonly string[] Effects =
    {
        "+5% melee damage",
        "+6 max health, take 2.5% less damage",
        "+0.1 m reach (bow abilities coming)",
        "+3% damage (spells coming)",
        "+8% healing from food and potions, +0.4 health/s regen",
        "+0.3 health/s regen, regen starts sooner",
        "+3% melee damage, +4 max health",
        "+2% move speed, attack 2% faster"
    };

    /// <summary>
    /// Produces one line per combo, such as "Ranger: Bow 5, Wilds 3", followed by the mastery rule.
    /// </summary>
    public static string TitleGuide()
    {
        var sb = new StringBuilder();
        foreach (var t in ComboTitles)
        {
            sb.Append(t.Name).Append(": ");
            for (int i = 0; i < t.Needs.Length; i++)
                sb.Append(i > 0 ? ", " : "").Append(Names[(int)t.Needs[i].Tree]).Append(' ').Append(t.Needs[i].Rank);
            sb.Append('\n');
        }
        sb.Append("10 points in one tree: a mastery title (Swordmaster, Archmage, ...)");
        return sb.ToString();
    }

    /// <summary>
    /// A default struct has every multiplier at zero, which is why both Compute methods set the
    /// multipliers explicitly.
    /// </summary>
    public struct Modifiers
    {
        public float DamageMultiplier;
        public float CooldownMultiplier;
        public float MoveSpeedMultiplier;
        public float DamageTakenMultiplier;
        public int BonusMaxHealth;
        public float HealMultiplier;
        public float BonusRegenPerSecond;
        public float RegenDelayReduction;
        public float ReachBonus;
    }

    public static Modifiers Compute(int[] p)
    {
        // A null or wrong-length array reads every tree as 0, which yields all multipliers at 1
        // and all bonuses at 0.
        int Get(Tree t) => p == null || p.Length != Count ? 0 : p[(int)t];
        return new Modifiers
        {
            DamageMultiplier = 1f + 0.05f * Get(Tree.Blade) + 0.03f * Get(Tree.Strength) + 0.03f * Get(Tree.BlackMagic),
            CooldownMultiplier = 1f - 0.02f * Get(Tree.Agility),
            MoveSpeedMultiplier = 1f + 0.02f * Get(Tree.Agility),
            DamageTakenMultiplier = Math.Max(0.6f, 1f - 0.025f * Get(Tree.Guard)),
            BonusMaxHealth = 6 * Get(Tree.Guard) + 4 * Get(Tree.Strength),
            HealMultiplier = 1f + 0.08f * Get(Tree.WhiteMagic),
            BonusRegenPerSecond = 0.4f * Get(Tree.WhiteMagic) + 0.3f * Get(Tree.Wilds),
            RegenDelayReduction = 0.3f * Get(Tree.Wilds),
            ReachBonus = 0.1f * Get(Tree.Bow)
        };
    }

    /// <summary>
    /// Lists trees in Names order and leaves out zero entries.
    /// </summary>
    public static string Format(int[] points)
    {
        var parts = new List<string>();
        for (int i = 0; i < Count; i++)
            if (points[i] > 0) parts.Add($"{Names[i]} {points[i]}");
        return parts.Count > 0 ? string.Join(", ", parts) : "no points spent";
    }
}
