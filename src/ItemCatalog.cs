/*
 * Defines every item as one entry in the All array, and looks items up by id through a dictionary
 * built from that array on the first TryGet call. DisplayName, KindLabel and EffectLine turn ids
 * and kinds into the text the bag shows. EffectLine picks one of three kinds of line: a heal line,
 * a gear line, or a list of the recipes in RecipeCatalog.All that take the item as an input. An
 * item counts as usable when Heal is positive and as gear when its slot is not None, so the
 * optional constructor arguments decide which line it gets.
 */
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Every item in the game, described once.
///
/// "Used in:" is worked out from RecipeCatalog so it can never fall out of step
/// with the recipes.
/// </summary>
public static class ItemCatalog
{
    /// <summary>
    /// Immutable record for one item. Heal, slot and stats default to zero, None and all zeros, so
    /// reagents, crafted goods and key items pass only the first five arguments.
    /// </summary>
    public readonly struct Item
    {
        public readonly string Id;
        public readonly string Name;
        public readonly string PluralName;
        public readonly ItemKind Kind;
        public readonly string Description;
        public readonly int Heal; ///0 unless this item can be consumed

        public readonly GearSlot Slot;        ///None unless this item can be worn
        public readonly GearStats Stats;      ///all zeros unless this item can be worn

        public Item(string id, string name, string pluralName, ItemKind kind,
                    string description, int heal = 0,
                    GearSlot slot = GearSlot.None, GearStats stats = default)
        {
            Id = id;
            Name = name;
            PluralName = pluralName;
            Kind = kind;
            Description = description;
            Heal = heal;
            Slot = slot;
            Stats = stats;
        }

        public bool IsUsable => Heal > 0;
        public bool IsGear => Slot != GearSlot.None;
    }

    /// <summary>
    /// Index over All keyed by Id, which stays null until the first TryGet fills it. Entries are
    /// stored with the indexer, so if two entries shared an id the later one would be the one
    /// found.
    /// </summary>
    private static Dictionary<string, Item> _byId;

    /// <summary>
    /// PluralName is what DisplayName shows for any quantity other than one, which is why entries
    /// like the seeds, ores and meadowstone repeat the singular word.
    /// </summary>
    public static readonly Item[] All =
    {
        new Item("daisy", "Daisy", "Daisies", ItemKind.Reagent,
            "A cheerful white bloom from the meadow. Common, and handy in simple charms and remedies."),
        new Item("foxglove", "Foxglove", "Foxgloves", ItemKind.Reagent,
            "Tall red spires. Pretty, potent, and best handled with care."),
        new Item("lavender", "Lavender sprig", "Lavender sprigs", ItemKind.Reagent,
            "Calming purple sprigs that smell like a summer afternoon."),
        new Item("mushroom", "Mushroom", "Mushrooms", ItemKind.Reagent,
            "A plump cap from the shady edges of the meadow. Good eating once cooked."),

        new Item("lavender_sachet", "Lavender sachet", "Lavender sachets", ItemKind.Crafted,
            "A little cloth pouch of dried lavender. A lovely gift, or something nice to keep about the house."),
        new Item("flower_crown", "Flower crown", "Flower crowns", ItemKind.Crafted,
            "Daisies woven around a foxglove. Meadow-folk wear these on festival days."),
        new Item("mushroom_stew", "Mushroom stew", "Bowls of mushroom stew", ItemKind.Consumable,
            "Thick, earthy and warming. The kind of meal you want before a long hunt.", heal: 50),
        new Item("herbal_tea", "Herbal tea", "Cups of herbal tea", ItemKind.Consumable,
            "Lavender and foxglove steeped just long enough. Soothing.", heal: 25),

        new Item("mossy_stone", "Mossy stone", "Mossy stones", ItemKind.MonsterPart,
            "A chunk of moss-grown stone from the meadow's old rocks. Masons and smiths prize it."),
        new Item("golem_heart", "Golem heartstone", "Golem heartstones", ItemKind.MonsterPart,
            "A glowing stone the bandits dug out of the old cave. Rare, and humming with old magic."),
        new Item("healing_draught", "Healing draught", "Healing draughts", ItemKind.Consumable,
            "A quick herbal potion that closes small wounds. Brewed in pairs.", heal: 35),

        // --- First weapons, a trinket, and the golem's own kit. ---
        new Item("mossbound_blade", "Mossbound Blade", "Mossbound Blades", ItemKind.Gear,
            "A heavy blade knapped from golem stone, its edge kept keen by a heartstone set in the hilt.",
            slot: GearSlot.Weapon, stats: new GearStats(damagePercent: 15f)),
        new Item("stoneleaf_circlet", "Stoneleaf Circlet", "Stoneleaf Circlets", ItemKind.Gear,
            "Polished mossy stone woven through with daisy stems. Surprisingly comfortable.",
            slot: GearSlot.Head, stats: new GearStats(maxHealth: 12)),
        new Item("mossweave_vest", "Mossweave Vest", "Mossweave Vests", ItemKind.Gear,
            "Stone scales stitched onto lavender-scented cloth. Turns aside the worst of a blow.",
            slot: GearSlot.Body, stats: new GearStats(maxHealth: 20, damageReductionPercent: 5f)),
        new Item("heartstone_pendant", "Heartstone Pendant", "Heartstone Pendants", ItemKind.Gear,
            "A golem's heartstone on a foxglove-dyed cord. It beats, very faintly, in time with yours.",
            slot: GearSlot.Trinket, stats: new GearStats(regenPerSecond: 1f, healingPercent: 10f)),

        // --- More bandit loot. ---
        new Item("copper_coin", "Copper coin", "Copper coins", ItemKind.Reagent,
            "Stamped with the old king's face and worn smooth by bandit pockets. The hamlet's traders will want these."),
        new Item("troll_hide", "Troll hide", "Troll hides", ItemKind.MonsterPart,
            "Thick, mossy and smelling of wet stone. Tough enough to turn a blade."),

        new Item("bandit_cutlass", "Bandit Cutlass", "Bandit Cutlasses", ItemKind.Gear,
            "A light, notched blade taken from a raider. Quick in the hand.",
            slot: GearSlot.Weapon, stats: new GearStats(damagePercent: 10f, moveSpeedPercent: 5f)),
        new Item("troll_club", "Troll Club", "Troll Clubs", ItemKind.Gear,
            "A stone-studded club bound in troll hide. Every swing lands like a falling tree.",
            slot: GearSlot.Weapon, stats: new GearStats(damagePercent: 25f)),
        new Item("heirloom_hoe", "Heirloom Hoe", "Heirloom Hoes", ItemKind.Gear,
            "Your grandmother's hoe. The handle is worn to the shape of your family's hands. It still bites deep.",
            slot: GearSlot.Weapon, stats: new GearStats(damagePercent: 8f, moveSpeedPercent: 3f)),

        // The quest's prize: a key item, not consumable.
        new Item("stolen_goods", "The town's stolen goods", "Bundles of stolen goods", ItemKind.KeyItem,
            "Flour, the Wrens' silver spoons, a very nice hat. Elder Maple will want to see these returned."),

        // --- Grown, found and cooked. ---
        new Item("cabbage_seeds", "Cabbage seeds", "Cabbage seeds", ItemKind.Reagent,
            "Tiny round seeds. Plant them in your field and keep them watered."),
        new Item("wheat_seeds", "Wheat seeds", "Wheat seeds", ItemKind.Reagent,
            "Golden kernels saved from last year's crop. Plant them in your field and keep them watered."),
        new Item("cabbage", "Cabbage", "Cabbages", ItemKind.Reagent,
            "Crisp, heavy and squeaky-fresh from your own field. Good in a stew."),
        new Item("wheat", "Wheat sheaf", "Wheat sheaves", ItemKind.Reagent,
            "A bundle of ripe wheat. Three make a loaf."),
        new Item("cabbage_stew", "Cabbage stew", "Bowls of cabbage stew", ItemKind.Consumable,
            "Cabbage and mushrooms simmered low and slow. Tastes like home.", heal: 60),
        new Item("meadow_bread", "Meadow loaf", "Meadow loaves", ItemKind.Consumable,
            "A crusty round loaf from your own wheat. Keeps well on a long walk.", heal: 40),
        new Item("egg", "Egg", "Eggs", ItemKind.Reagent,
            "Still warm. Pip lays them in her nest at home, and makes sure you know about it."),
        new Item("meadow_omelette", "Meadow omelette", "Meadow omelettes", ItemKind.Consumable,
            "Two of Pip's eggs and a mushroom, folded over. A proper farmer's breakfast.",
            heal: 55),
        // --- Stone, ore and the crafts that turn them into something worth keeping. ---
        new Item("meadowstone", "Meadowstone", "Meadowstone", ItemKind.Reagent,
            "Pale, even-grained stone from the outcrops around the meadow. Good for building and smithing."),
        new Item("copper_ore", "Copper ore", "Copper ore", ItemKind.Reagent,
            "Green-streaked rock from a copper vein. Smelt two at the anvil for an ingot."),
        new Item("tin_ore", "Tin ore", "Tin ore", ItemKind.Reagent,
            "Dull grey ore. With copper it makes bronze."),
        new Item("glimmerstone", "Glimmerstone", "Glimmerstones", ItemKind.Reagent,
            "A rare crystal that holds a little light. The deposits never stay in one place for long."),
        new Item("pine_log", "Pine log", "Pine logs", ItemKind.Reagent,
            "Straight, sappy pine. Smells like the hills."),
        new Item("oak_log", "Oak log", "Oak logs", ItemKind.Reagent,
            "Heavy, hard oak. It takes a while to cut and lasts for ages."),
        new Item("birch_log", "Birch log", "Birch logs", ItemKind.Reagent,
            "Pale birch, light and easy to carve."),
        new Item("copper_ingot", "Copper ingot", "Copper ingots", ItemKind.Reagent,
            "A bar of clean copper, ready for the smith's next job."),
        new Item("bronze_ingot", "Bronze ingot", "Bronze ingots", ItemKind.Reagent,
            "Copper and tin, poured together. Harder than either."),
        new Item("birch_bowl", "Birch bowl", "Birch bowls", ItemKind.Crafted,
            "A smooth carved bowl. Every kitchen needs one, and nobody has enough."),
        new Item("pine_stool", "Pine stool", "Pine stools", ItemKind.Crafted,
            "Three legs, one seat, no wobble. Mostly."),
    };

    /// <summary>
    /// Builds the index on the first call, then answers every later call from it. A null id returns
    /// false before the dictionary is asked, since Dictionary.TryGetValue throws on a null key. On
    /// a miss, item is left as default.
    /// </summary>
    public static bool TryGet(string id, out Item item)
    {
        // Filled once from All as it stands at the first lookup; later calls only test for null
        // and reuse it.
        if (_byId == null)
        {
            _byId = new Dictionary<string, Item>();
            foreach (var candidate in All)
                _byId[candidate.Id] = candidate;
        }
        item = default;
        return id != null && _byId.TryGetValue(id, out item);
    }

    /// <summary>
    /// Unknown ids come back unchanged, so a missing entry shows as its raw id, and a null id comes
    /// back as null. Only a quantity of exactly 1 picks the singular: DisplayName("daisy", 0) and
    /// DisplayName("daisy", 3) both give "Daisies".
    /// </summary>
    public static string DisplayName(string id, int quantity = 1)
    {
        if (!TryGet(id, out var item))
            return id;
        return quantity == 1 ? item.Name : item.PluralName;
    }

    /// <summary>The kind, in the words the bag prints under each line.</summary>
    public static string KindLabel(ItemKind kind)
    {
        // Any kind not listed here falls through to the enum's own name.
        switch (kind)
        {
            case ItemKind.Reagent: return "Reagent";
            case ItemKind.Consumable: return "Consumable · Use";
            case ItemKind.Crafted: return "Crafted goods";
            case ItemKind.MonsterPart: return "Monster part · Reagent";
            case ItemKind.KeyItem: return "Key item";
            case ItemKind.Gear: return "Gear";
            default: return kind.ToString();
        }
    }

    /// <summary>A sentence on what an item is for, worked out from the game's own
    /// tables rather than a second copy of them: "Used in: lavender sachets." It is
    /// empty when an item is an ingredient nothing makes yet, so the bag never
    /// invents a recipe.</summary>
    public static string EffectLine(string id)
    {
        // An unknown id gives an empty line rather than an error, so the bag simply prints nothing
        // under it.
        if (!TryGet(id, out var item)) return string.Empty;
        // The checks run in a fixed order: a positive Heal comes before a gear slot, and both come
        // before recipe uses. An item that is both usable and a recipe input shows only its heal
        // line. For example, herbal tea with Heal 25 reads "Use: restores 25 health. Put it on
        // your belt (1-4) to use it in a fight."
        if (item.IsUsable)
            return $"Use: restores {item.Heal} health. Put it on your belt (1-4) to use it in a fight.";
        // The slot prints through the enum's name, followed by the stats text. The Mossbound Blade
        // reads "Weapon: +15% damage." and the Heartstone Pendant reads "Trinket: +1 health/s
        // regen, +10% healing from food and potions."
        if (item.IsGear)
            return $"{item.Slot}: {item.Stats.Describe()}.";

        var uses = new System.Text.StringBuilder();
        // Walks every input of every recipe in RecipeCatalog order. Each match appends that
        // recipe's output, comma separated, in its singular name, because DisplayName's quantity
        // defaults to 1. An item used by two recipes therefore reads like "Used in: A, B."
        foreach (var recipe in RecipeCatalog.All)
            foreach (var input in recipe.Inputs)
                if (input.ItemId == id)
                {
                    if (uses.Length > 0) uses.Append(", ");
                    uses.Append(DisplayName(recipe.Output.ItemId));
                }
        if (uses.Length > 0) return $"Used in: {uses}.";
        // A monster part that no recipe takes still gets a placeholder line. Any other item that
        // nothing uses returns an empty string.
        if (item.Kind == ItemKind.MonsterPart)
            return "Used in: gear and special recipes (coming soon).";
        return string.Empty;
    }
}
