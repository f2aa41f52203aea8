using FishNet.Object;
using UnityEngine;

/// <summary>Combat's world: the effects library, the meadow's bandit and the Golem Cave's band.</summary>
public static partial class MeadowScenes
{
    /// <summary>Every effect id the code plays: the abilities' (AbilityFx), monsters' and players' own.</summary>
    static readonly string[] EffectIds =
    {
        "impact", "impact_big", "slash", "slash_big", "sparkles", "stab", "metal", "stun", "guard", "spark_hit",
        "fire_hit", "fire_bolt", "frost_hit", "heal", "heal_circle", "poison", "buff", "vine_hit", "leaves",
        "war_cry", "sprint", "coins", "cleave", "dust", "teleport", "levelup", "fireflies",
    };

    /// <summary>The bandit: the meadow's raider and the Golem Cave's rank and file.</summary>
    public static NetworkObject Bandit { get; private set; }

    /// <summary>The Golem Cave's boss.</summary>
    public static NetworkObject BanditLeader { get; private set; }

    /// <summary>Where the meadow's bandit stands: ahead of the spawn, beyond its aggro range.</summary>
    public static readonly Vector3 MeadowBanditHome = new(0f, 0f, 30f);

    static void BuildCombat()
    {
        var fx = new GameObject("FxLibrary");
        fx.SetActive(false);
        var effects = new FxLibrary.Entry[EffectIds.Length];
        for (int i = 0; i < effects.Length; i++)
            effects[i] = new FxLibrary.Entry { Id = EffectIds[i], Prefab = GameObject.CreateAsset(EffectIds[i]), Scale = 1f };
        fx.AddComponent<FxLibrary>().Configure(effects);
        fx.SetActive(true);

        Bandit = Prefabs.Monster("Bandit", 3, 100, 120, new[]
        {
            new Monster.Loot { ItemId = "copper_coin", Quantity = 2 },
            new Monster.Loot { ItemId = "troll_hide", Quantity = 1, Chance = 0.3f },
            new Monster.Loot { ItemId = "bandit_cutlass", Quantity = 1, Chance = 0.05f },
        });
        BanditLeader = Prefabs.Monster("Bandit Leader", 6, 300, 300, new[]
        {
            new Monster.Loot { ItemId = "golem_heart", Quantity = 1 },
            new Monster.Loot { ItemId = "copper_coin", Quantity = 5 },
        }, boss: true, special: "a Cleave");
        AddMonsterSpawner(Bandit, MeadowBanditHome, 30f);
    }

    /// <summary>The Golem Cave's band, for its scene builder: bandits along the way in, their leader at the back.</summary>
    public static void AddGolemCaveMonsters(Vector3 centre)
    {
        AddMonsterSpawner(Bandit, centre + new Vector3(-5f, 0f, 12f), 45f);
        AddMonsterSpawner(Bandit, centre + new Vector3(5f, 0f, 16f), 45f);
        AddMonsterSpawner(Bandit, centre + new Vector3(0f, 0f, 24f), 45f);
        AddMonsterSpawner(BanditLeader, centre + new Vector3(0f, 0f, 40f), -1f);
    }

    static void AddMonsterSpawner(NetworkObject prefab, Vector3 at, float respawnSeconds)
    {
        var spawner = new GameObject(prefab.name + " spawner");
        spawner.transform.position = at;
        spawner.AddComponent<MonsterSpawner>().Configure(prefab, respawnSeconds);
    }
}
