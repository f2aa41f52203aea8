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
        go.AddComponent<PlayerChicken>();
        go.AddComponent<NetworkTransform>();
        go.AddComponent<CapsuleCollider>();
        return networkObject;
    }
}
