using System;
using UnityEngine;

/// <summary>
/// The main scene's things to use (issues 11 and 16): the green's sign, the smithy's door pair, the
/// herb patch, the quarry and the wood that ResourceSpawner keeps supplied, a station of each kind,
/// and the quest's villagers and trail of feathers. The hamlet green is the spawn ring at the origin;
/// the meadow is walkable within 40 m of it, the smithy is InteriorCatalog's room.
/// </summary>
public static partial class MeadowScenes
{
    static void BuildWorldInteraction()
    {
        Place<ReadableSign>("sign-green", "Signpost", "Read", new Vector3(0f, 0f, -7f), 0f,
            s => s.SetText("The hamlet green. East: the smithy. West: Nettle's cooking pot. South: the crafting table and the herb patch."));

        // The smithy: its door on the green's east side, the other inside InteriorCatalog's room.
        InteriorCatalog.TryGet(InteriorCatalog.Smithy, out InteriorCatalog.Interior smithy);
        Vector3 wall = smithy.Centre - new Vector3(0f, 0f, smithy.Half.y - 0.25f);
        Place<Door>("door-smithy", "Smithy door", "Enter", new Vector3(14f, 0f, 0f), -90f, d => d.SetTarget("door-smithy-inside"));
        Place<Door>("door-smithy-inside", "Door", "Leave", wall, 0f, d => d.SetTarget("door-smithy"));
        Place<CraftingStation>("station-anvil", "Anvil", "Smith", wall + new Vector3(0f, 0f, 5f), 0f, s => s.SetStation(RecipeCatalog.Anvil));
        Place<QuestNpc>(QuestManager.Hollis, "Hollis", "Talk", wall + new Vector3(3.5f, 0f, 3.5f), -90f, null);

        Place<QuestNpc>(QuestManager.Maple, "Elder Maple", "Talk", new Vector3(0f, 0f, 9f), 180f, null);
        Place<CraftingStation>("station-cooking-pot", "Cooking pot", "Cook", new Vector3(-14f, 0f, 0f), 0f, s => s.SetStation(RecipeCatalog.CookingPot));
        Place<QuestNpc>(QuestManager.Nettle, "Nettle", "Talk", new Vector3(-14f, 0f, 4f), 90f, null);
        Place<QuestClue>(QuestManager.FeathersClue, "Trail of feathers", "Inspect", new Vector3(-28f, 0f, 0f), 0f, null);

        Place<CraftingStation>("station-crafting-table", "Crafting table", "Craft", new Vector3(0f, 0f, -12f), 0f, s => s.SetStation(RecipeCatalog.CraftingTable));
        (string item, string label, int quantity, Vector3 at)[] herbs =
        {
            ("lavender", "Lavender", 2, new Vector3(-8f, 0f, -16f)), ("daisy", "Daisies", 1, new Vector3(-4f, 0f, -19f)),
            ("foxglove", "Foxgloves", 1, new Vector3(4f, 0f, -19f)), ("mushroom", "Mushrooms", 1, new Vector3(8f, 0f, -16f)),
            ("mossy_stone", "Mossy stone", 1, new Vector3(12f, 0f, -12f)),
        };
        foreach (var herb in herbs)
            Place<GatherNode>("gather-" + herb.item, herb.label, herb.item == "mossy_stone" ? "Take" : "Pick", herb.at, 0f,
                g => g.SetYield(herb.item, herb.quantity, 60f));

        // One spot more than each pool keeps out, so a harvest opens another: the quarry south-east,
        // the wood north-east, 5 m apart.
        (string kind, string label, string item, int spots)[] pools =
        {
            ("meadowstone_outcrop", "Meadowstone outcrop", "meadowstone", 6), ("copper_vein", "Copper vein", "copper_ore", 4),
            ("tin_vein", "Tin vein", "tin_ore", 4), ("glimmer_deposit", "Glimmer deposit", "glimmerstone", 2),
            ("pine_tree", "Pine tree", "pine_log", 7), ("oak_tree", "Oak tree", "oak_log", 5), ("birch_tree", "Birch tree", "birch_log", 4),
        };
        int quarry = 0, wood = 0;
        foreach (var pool in pools)
        {
            bool tree = pool.kind.EndsWith("_tree");
            for (int i = 1; i <= pool.spots; i++)
            {
                int n = tree ? wood++ : quarry++;
                Vector3 at = new Vector3(20f + 5f * (n % 4), 0f, (tree ? 20f : -20f) + (tree ? 5f : -5f) * (n / 4));
                Place<ResourceNode>($"{pool.kind}-{i}", pool.label, tree ? "Chop" : "Mine", at, 0f,
                    r => r.SetYield(pool.kind, pool.item, 1, 2, tree ? LifeSkills.Woodcutting : LifeSkills.Mining, 12));
            }
        }
    }

    /// <summary>An interactable as the inspector leaves it: id, prompt and fields (it wakes when the scene is built).</summary>
    static T Place<T>(string id, string label, string verb, Vector3 at, float yaw, Action<T> fields) where T : Interactable
    {
        var go = new GameObject(id);
        go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
        T interactable = go.AddComponent<T>();
        interactable.Configure(id, label, verb, 2.5f);
        fields?.Invoke(interactable);
        return interactable;
    }
}
