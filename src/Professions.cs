using UnityEngine;

/// <summary>
/// What each skill is FOR: the mastery log (how to earn the next tier) and what you can do with
/// the skill once you have it. One list serves every place that describes the professions, so they
/// cannot say different things about where to gather or what to craft.
/// </summary>
public static class Professions
{
    /// <summary>
    /// One place the skill can be earned, for the mastery log.
    /// </summary>
    public struct Source
    {
        /// <summary>What the source is called, for the log.</summary>
        public string Name;

        /// <summary>The item gathered, so a book can show its icon ("meadowstone"); empty when there is none.</summary>
        public string ItemId;

        /// <summary>Where they are: landmarks and respawns, never coordinates.</summary>
        public string Where;
    }

    /// <summary>
    /// Skill is the id used for skill XP, and the key LifeSkills names.
    /// </summary>
    public struct Profession
    {
        public string Skill;

        /// <summary>"Gathering", "Homestead" or "Crafting", for the Professions tab's sections.</summary>
        public string Group;

        /// <summary>
        /// One line shown beside the skill.
        /// </summary>
        public string Blurb;

        /// <summary>What earns this skill; empty when the skill is studied from tools and tutors instead.</summary>
        public Source[] Log;

        /// <summary>True when the end product is something you make, so the panel opens a hall.</summary>
        public bool Crafts;

        /// <summary>
        /// Shown but not yet playable; these entries have no Log and no hall.
        /// </summary>
        public bool ComingSoon;
    }

    /// <summary>
    /// Shared so every source that respawns elsewhere reads the same way in every book.
    /// </summary>
    private const string RandomSpots = "random spots round the meadow; they move when gathered";

    /// <summary>
    /// The order here is the order things are shown in; Group values must match the Professions
    /// tab's section names exactly.
    /// </summary>
    public static readonly Profession[] All =
    {
        new Profession
        {
            // ItemId must match an item id in the catalog, or a book has no icon to show.
            Skill = "mining", Group = "Gathering",
            Blurb = "Break stone and ore from outcrops and veins.",
            Log = new[]
            {
                new Source { Name = "Meadowstone outcrop", ItemId = "meadowstone", Where = RandomSpots },
                new Source { Name = "Copper vein", ItemId = "copper_ore", Where = RandomSpots },
                new Source { Name = "Tin vein", ItemId = "tin_ore", Where = RandomSpots },
                new Source { Name = "Glimmering deposit (rare)", ItemId = "glimmerstone", Where = "one at a time, somewhere; it comes back slowly" },
                new Source { Name = "Mossy rock", ItemId = "mossy_stone", Where = "the meadow's old rocks" }
            }
        },
        new Profession
        {
            Skill = "woodcutting", Group = "Gathering", Blurb = "Fell trees for logs.",
            Log = new[]
            {
                new Source { Name = "Pine tree", ItemId = "pine_log", Where = RandomSpots },
                new Source { Name = "Oak tree", ItemId = "oak_log", Where = RandomSpots },
                new Source { Name = "Birch tree", ItemId = "birch_log", Where = RandomSpots }
            }
        },
        new Profession
        {
            Skill = "foraging", Group = "Gathering", Blurb = "Pick flowers, herbs and mushrooms.",
            Log = new[]
            {
                new Source { Name = "Daisies", ItemId = "daisy", Where = "the meadow's grass" },
                new Source { Name = "Foxgloves", ItemId = "foxglove", Where = "the meadow's grass" },
                new Source { Name = "Lavender", ItemId = "lavender", Where = "the meadow's grass" },
                new Source { Name = "Mushrooms", ItemId = "mushroom", Where = "shady spots under trees" }
            }
        },
        new Profession
        {
            Skill = "fishing", Group = "Gathering", Blurb = "Fish the streams and ponds.", ComingSoon = true
        },

        new Profession
        {
            Skill = "farming", Group = "Homestead", Blurb = "Grow crops and keep your hen at home.",
            Log = new[]
            {
                new Source { Name = "Cabbage", ItemId = "cabbage", Where = "your homestead's field" },
                new Source { Name = "Wheat", ItemId = "wheat", Where = "your homestead's field" },
                new Source { Name = "Pip's eggs", ItemId = "egg", Where = "the nest in her coop" }
            }
        },

        new Profession
        {
            Skill = "smithing", Group = "Crafting", Blurb = "Smelt ore and forge gear at the anvil.",
            Crafts = true
        },
        new Profession
        {
            Skill = "carpentry", Group = "Crafting", Blurb = "Carve and build with logs at the crafting table.",
            Crafts = true
        },
        new Profession
        {
            Skill = "crafting", Group = "Crafting", Blurb = "Brew draughts and sachets at the crafting table.",
            Crafts = true
        },
        new Profession
        {
            Skill = "cooking", Group = "Crafting", Blurb = "Cook meals at the cooking pot.",
            Crafts = true
        },
        new Profession { Skill = "weaving", Group = "Crafting", Blurb = "Spin and weave cloth.", ComingSoon = true }
    };
}
