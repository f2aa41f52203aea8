using FishNet.Component.Transforming;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// The prefabs, built as engine assets: objects in no scene that the game instantiates. Models are
/// blank placeholders: no art is shipped.
/// </summary>
public static class Prefabs
{
    /// <summary>The player character: a NetworkObject with every player component.</summary>
    public static NetworkObject Player()
    {
        GameObject go = GameObject.CreateAsset("Player");
        var models = new GameObject[CharacterOptions.Classes.Length];
        for (int i = 0; i < models.Length; i++)
        {
            models[i] = new GameObject(CharacterOptions.Classes[i] + " model");
            models[i].transform.SetParent(go.transform, false);
            models[i].AddComponent<Animator>();
            models[i].AddComponent<CharacterLook>();
        }
        NetworkObject networkObject = go.AddComponent<NetworkObject>();
        MeadowScenes.Set(go.AddComponent<PlayerIdentity>(), "_classModels", models);
        go.AddComponent<PlayerProgress>();
        go.AddComponent<Health>();
        go.AddComponent<Mana>();
        go.AddComponent<Stamina>();
        go.AddComponent<PlayerCombat>();
        go.AddComponent<PlayerMotor>();
        go.AddComponent<PlayerAbilities>();
        go.AddComponent<PlayerDodge>();
        go.AddComponent<PlayerTargeting>();
        go.AddComponent<PlayerLook>();
        go.AddComponent<PlayerAnimation>();
        go.AddComponent<PlayerWeaponVisual>();
        go.AddComponent<PlayerChicken>().Configure(GameObject.CreateAsset("Hen"));
        go.AddComponent<NetworkTransform>();
        go.AddComponent<CapsuleCollider>();
        return networkObject;
    }

    /// <summary>A monster: a NetworkObject with Monster, Health, a body, animation and a blank model,
    /// tuned as the inspector would (a boss gets a special with its warning).</summary>
    public static NetworkObject Monster(string displayName, int level, int health, int xp,
        global::Monster.Loot[] loot, bool boss = false, string special = "")
    {
        GameObject model = GameObject.CreateAsset(displayName + " model");
        model.AddComponent<Animator>();
        GameObject go = GameObject.CreateAsset(displayName);
        NetworkObject networkObject = go.AddComponent<NetworkObject>();
        MeadowScenes.Set(go.AddComponent<Health>(), "_max", health);
        var monster = go.AddComponent<global::Monster>();
        MeadowScenes.Set(monster, "_displayName", displayName);
        MeadowScenes.Set(monster, "_level", level);
        MeadowScenes.Set(monster, "_xpReward", xp);
        MeadowScenes.Set(monster, "_loot", loot);
        MeadowScenes.Set(monster, "_isBoss", boss);
        MeadowScenes.Set(monster, "_modelPrefab", model);
        if (special.Length > 0)
        {
            MeadowScenes.Set(monster, "_specialName", special);
            MeadowScenes.Set(monster, "_specialEvery", 20f);
        }
        go.AddComponent<CapsuleCollider>();
        go.AddComponent<PlayerAnimation>();
        return networkObject;
    }
}
