/*
 * Holds a fixed table of seventeen recipes, each naming a station, its input amounts, one output
 * amount and optionally a skill, and answers lookups by id or by station. Each lookup is a linear
 * scan over All in declaration order, so results come back in the order the recipes are listed.
 * SkillOf picks the skill a recipe levels from its own Skill field or, failing that, from its
 * station.
 */
using System.Collections.Generic;

/// <summary>
/// The equipment's recipe book: which ingredients go in, what comes
/// out, and at which station the making happens. Shared code, so every
/// cooking pot and crafting table knows the same rules.
/// </summary>
public static class RecipeCatalog
{
    /// <summary>
    /// Station ids stored in Recipe.Station and matched by exact string comparison in SkillOf and
    /// ForStation; five recipes use the crafting table, five the pot and seven the anvil.
    /// </summary>
    public const string CraftingTable = "crafting_table";
    public const string CookingPot = "cooking_pot";
    public const string Anvil = "anvil";

    /// <summary>
    /// Output can exceed one item: healing_draught turns one lavender, one daisy and one mushroom
    /// into two draughts. Skill is left null by most recipes, so SkillOf falls back to the station.
    /// </summary>
    public class Recipe
    {
        public string Id;
        public string Station;
        public ItemAmount[] Inputs;
        public ItemAmount Output;
        public string Skill;
    }

    /// <summary>
    /// Each Id here is distinct and equals its output's item id; a duplicate Id added later would
    /// be unreachable through TryGet, which returns the first match.
    /// </summary>
    public static readonly Recipe[] All =
    {
        new() { Id = "lavender_sachet", Station = CraftingTable,
            Inputs = new[] { new ItemAmount("lavender", 2), new ItemAmount("daisy", 1) },
            Output = new ItemAmount("lavender_sachet", 1) },
        new() { Id = "flower_crown", Station = CraftingTable,
            Inputs = new[] { new ItemAmount("daisy", 3), new ItemAmount("foxglove", 1) },
            Output = new ItemAmount("flower_crown", 1) },
        new() { Id = "healing_draught", Station = CraftingTable,
            Inputs = new[] { new ItemAmount("lavender", 1), new ItemAmount("daisy", 1),
                new ItemAmount("mushroom", 1) },
            Output = new ItemAmount("healing_draught", 2) },
        new() { Id = "mushroom_stew", Station = CookingPot,
            Inputs = new[] { new ItemAmount("mushroom", 3) },
            Output = new ItemAmount("mushroom_stew", 1) },
        new() { Id = "cabbage_stew", Station = CookingPot,
            Inputs = new[] { new ItemAmount("cabbage", 2), new ItemAmount("mushroom", 1) },
            Output = new ItemAmount("cabbage_stew", 1) },
        new() { Id = "meadow_omelette", Station = CookingPot,
            Inputs = new[] { new ItemAmount("egg", 2), new ItemAmount("mushroom", 1) },
            Output = new ItemAmount("meadow_omelette", 1) },
        new() { Id = "meadow_bread", Station = CookingPot,
            Inputs = new[] { new ItemAmount("wheat", 3) },
            Output = new ItemAmount("meadow_bread", 1) },
        new() { Id = "herbal_tea", Station = CookingPot,
            Inputs = new[] { new ItemAmount("lavender", 1), new ItemAmount("foxglove", 1) },
            Output = new ItemAmount("herbal_tea", 1) },
        new() { Id = "troll_club", Station = Anvil,
            Inputs = new[] { new ItemAmount("troll_hide", 3), new ItemAmount("mossy_stone", 2) },
            Output = new ItemAmount("troll_club", 1) },
        new() { Id = "mossbound_blade", Station = Anvil,
            Inputs = new[] { new ItemAmount("mossy_stone", 4), new ItemAmount("golem_heart", 1) },
            Output = new ItemAmount("mossbound_blade", 1) },
        new() { Id = "stoneleaf_circlet", Station = Anvil,
            Inputs = new[] { new ItemAmount("mossy_stone", 3), new ItemAmount("daisy", 2) },
            Output = new ItemAmount("stoneleaf_circlet", 1) },
        new() { Id = "mossweave_vest", Station = Anvil,
            Inputs = new[] { new ItemAmount("mossy_stone", 4), new ItemAmount("lavender", 2) },
            Output = new ItemAmount("mossweave_vest", 1) },
        new() { Id = "heartstone_pendant", Station = Anvil,
            Inputs = new[] { new ItemAmount("golem_heart", 1), new ItemAmount("foxglove", 2) },
            Output = new ItemAmount("heartstone_pendant", 1) },
        new() { Id = "copper_ingot", Station = Anvil,
            Inputs = new[] { new ItemAmount("copper_ore", 2) },
            Output = new ItemAmount("copper_ingot", 1) },
        new() { Id = "bronze_ingot", Station = Anvil,
            Inputs = new[] { new ItemAmount("copper_ore", 1), new ItemAmount("tin_ore", 1) },
            Output = new ItemAmount("bronze_ingot", 1) },
        // Woodwork is made at the crafting table but levels carpentry.
        new() { Id = "birch_bowl", Station = CraftingTable,
            Inputs = new[] { new ItemAmount("birch_log", 2) },
            Output = new ItemAmount("birch_bowl", 1),
            Skill = "carpentry" },
        new() { Id = "pine_stool", Station = CraftingTable,
            Inputs = new[] { new ItemAmount("pine_log", 3), new ItemAmount("oak_log", 1) },
            Output = new ItemAmount("pine_stool", 1),
            Skill = "carpentry" },
    };

    /// <summary>The skill a recipe levels: its own if it names one, else
    /// cooking at the pot, smithing at the anvil, crafting otherwise.</summary>
    public static string SkillOf(Recipe recipe)
    {
        // birch_bowl names carpentry and returns it; mushroom_stew names none and sits at the pot,
        // so it gives cooking; copper_ingot gives smithing; flower_crown, at the crafting table,
        // gives crafting, as would any station string not matched above.
        if (!string.IsNullOrEmpty(recipe.Skill)) return recipe.Skill;
        return recipe.Station == CookingPot ? "cooking"
            : recipe.Station == Anvil ? "smithing" : "crafting";
    }

    public static bool TryGet(string id, out Recipe recipe)
    {
        // An unknown or null id matches nothing, so the result is false with recipe set to null.
        foreach (var r in All)
            if (r.Id == id) { recipe = r; return true; }
        recipe = null;
        return false;
    }

    public static IEnumerable<Recipe> ForStation(string station)
    {
        // A lazy iterator: the scan reruns on every enumeration, and an unknown station yields an
        // empty sequence.
        foreach (var r in All)
            if (r.Station == station) yield return r;
    }
}
