using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The dungeons and the homestead: the scene builders for DungeonCatalog's scenes, at the centres it
/// gives, each with its spawn point and exit; the entrances in the meadow; and the dungeon finder, the
/// ready check, the farm's client and the chest window on the UI object.
/// </summary>
public static partial class MeadowScenes
{
    /// <summary>The crops the plots grow, by FarmCatalog id, with a blank model each.</summary>
    static readonly string[] CropIds = { "cabbage", "wheat" };
    static GameObject[] _cropModels;

    /// <summary>Registers how each dungeon's scene is built; every instance is a fresh copy.</summary>
    static void RegisterDungeons()
    {
        SceneManager.RegisterBuilder(Dungeon(DungeonCatalog.GolemCave).Scene, BuildGolemCave);
        SceneManager.RegisterBuilder(Dungeon(DungeonCatalog.Homestead).Scene, BuildHomestead);
    }

    /// <summary>The meadow's side: the entrances, and the dungeon and farm UI.</summary>
    static void BuildDungeonEntrances()
    {
        // The cave lies west, past the trail of feathers (QuestManager); the path home north of the green.
        AddPortal("golem-cave-entrance", "Golem Cave", "Enter", DungeonCatalog.GolemCave, false, new Vector3(-36f, 0f, 0f), 90f);
        AddPortal("homestead-path", "Path home", "Follow", DungeonCatalog.Homestead, false, new Vector3(-10f, 0f, 16f), 180f);
        Ui.AddComponent<DungeonFinderPanel>();
        Ui.AddComponent<DungeonReadyCheck>();
        Ui.AddComponent<FarmClient>();
        Ui.AddComponent<StoragePanel>();
    }

    static void BuildGolemCave(Scene scene)
    {
        Vector3 centre = Dungeon(DungeonCatalog.GolemCave).Centre;
        Standing(new GameObject("Spawn point"), centre + new Vector3(0f, 0f, -20f), 0f).AddComponent<DungeonSpawnPoint>();
        AddPortal("golem-cave-exit", "Exit stone", "Leave", DungeonCatalog.GolemCave, true, centre + new Vector3(0f, 0f, -24f), 0f);
        AddGolemCaveMonsters(centre);
        // The quest's cage beside the leader, the stolen hen inside.
        ChickenCage cage = Standing(new GameObject("Chicken cage"), centre + new Vector3(4f, 0f, 44f), 180f).AddComponent<ChickenCage>();
        cage.Configure("chicken-cage", "Cage", "Open", 2.5f);
        var hen = new GameObject("Caged hen");
        hen.transform.SetParent(cage.transform, false);
        cage.SetCagedHen(hen);
    }

    static void BuildHomestead(Scene scene)
    {
        Vector3 centre = Dungeon(DungeonCatalog.Homestead).Centre;
        Standing(new GameObject("Spawn point"), centre + new Vector3(0f, 0f, -10f), 0f).AddComponent<DungeonSpawnPoint>();
        AddPortal("homestead-gate", "Gate", "Go out", DungeonCatalog.Homestead, true, centre + new Vector3(0f, 0f, -14f), 0f);

        _cropModels ??= System.Array.ConvertAll(CropIds, id => GameObject.CreateAsset(id));
        for (int i = 0; i < FarmCatalog.PlotCount; i++)
        {
            GameObject plot = Standing(new GameObject("Farm plot " + i), centre + new Vector3((i % 4 - 1.5f) * 3f, 0f, i / 4 * 3f), 0f);
            var wetSoil = new GameObject("Wet soil");
            wetSoil.transform.SetParent(plot.transform, false);
            wetSoil.SetActive(false);
            FarmPlot farmPlot = plot.AddComponent<FarmPlot>();
            farmPlot.Configure("farm-plot-" + i, "Plot", "Plant", 2f);
            farmPlot.SetFarm(i, CropIds, _cropModels, wetSoil);
        }

        GameObject nest = Standing(new GameObject("Egg nest"), centre + new Vector3(-9f, 0f, -6f), 0f);
        var eggs = new GameObject[FarmCatalog.MaxEggs];
        for (int i = 0; i < eggs.Length; i++)
        {
            eggs[i] = new GameObject("Egg " + i);
            eggs[i].transform.SetParent(nest.transform, false);
            eggs[i].SetActive(false);
        }
        EggNest eggNest = nest.AddComponent<EggNest>();
        eggNest.Configure("egg-nest", "Nest", "Look in", 2.5f);
        eggNest.SetEggs(eggs);
        GameObject coop = Standing(new GameObject("Hen coop"), centre + new Vector3(-9f, 0f, -3f), 0f);
        coop.AddComponent<HenCoop>();
        coop.AddComponent<QuestClue>().Configure(QuestManager.CoopClue, "Hen coop", "Inspect", 2.5f);

        // The cottage: its front door on the field, and the room behind it where InteriorCatalog has it.
        AddDoor("cottage-door-out", "Cottage", "Enter", "cottage-door-in", centre + new Vector3(0f, 0f, 10f), 180f);
        InteriorCatalog.TryGet(InteriorCatalog.Cottage, out InteriorCatalog.Interior cottage);
        AddDoor("cottage-door-in", "Door", "Leave", "cottage-door-out", cottage.Centre + new Vector3(0f, 0f, -3.5f), 0f);
        Standing(new GameObject("Home chest"), cottage.Centre + new Vector3(0f, 0f, 2f), 180f)
            .AddComponent<HomeChest>().Configure("home-chest", "Home chest", "Open", 2.5f);
    }

    static DungeonCatalog.Dungeon Dungeon(string id)
    {
        DungeonCatalog.TryGet(id, out DungeonCatalog.Dungeon dungeon);
        return dungeon;
    }

    static void AddPortal(string id, string label, string verb, string dungeonId, bool isExit, Vector3 at, float facing)
    {
        DungeonPortal portal = Standing(new GameObject(label), at, facing).AddComponent<DungeonPortal>();
        portal.Configure(id, label, verb, 4f);
        portal.ConfigurePortal(dungeonId, isExit);
    }

    static void AddDoor(string id, string label, string verb, string targetId, Vector3 at, float facing)
    {
        Door door = Standing(new GameObject(label + " door"), at, facing).AddComponent<Door>();
        door.Configure(id, label, verb, 2.5f);
        door.SetTarget(targetId);
    }

    static GameObject Standing(GameObject go, Vector3 position, float facing)
    {
        go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, facing, 0f));
        return go;
    }
}
