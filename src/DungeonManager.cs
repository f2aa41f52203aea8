/*
 * Runs party dungeons on the server, each as its own stacked copy of a dungeon scene loaded only
 * for the connections inside it. Enter finds or creates an instance and asks FishNet to load its
 * scene with the instance id as the load's server parameter; OnLoadEnd reads that id back, records
 * the loaded Scene, scales its monsters and places whoever is waiting. Leave and OnPlayerLeftWorld
 * drop a player from the shared maps, and CloseIfEmpty unloads instances nobody uses. Monster
 * events drive scaling and clearing, while TryQueue, PopQueue, OnReadyAnswer and SendParty form
 * the queue path from request through ready check to the portal.
 */
using System.Collections;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Object;
using FishNet.Transporting;
using FishNet.Component.Transforming;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Server-side party dungeons: instanced copies of dungeon scenes that contain only their party.
/// Entering puts you in your party's instance, creating one from the scene template if your party
/// has none: parties don't share a dungeon. Finding a dungeon unlocks it on your character; killing
/// its last living monster clears the instance, records the clear, grants XP, and opens its queue.
/// A popped queue runs a ready check and sends the party to the dungeon's entrance. Empty instances unload.
/// </summary>
public class DungeonManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points here, so destroying an
    /// older manager never nulls a newer one.
    /// </summary>
    public static DungeonManager Instance { get; private set; }

    /// <summary>A player was just placed inside the given dungeon (dungeon quests watch this).</summary>
    public static event System.Action<PlayerIdentity, string> OnPlayerArrived;
    /// <summary>
    /// XP each player inside an instance receives when it is cleared.
    /// </summary>
    [SerializeField] int _clearXp = 200;
    /// <summary>
    /// Delay PopQueue waits between a successful queue request and the ready check appearing.
    /// </summary>
    [SerializeField] float _queueSeconds = 5f;
    /// <summary>
    /// Measured from the moment the check pops; PopQueue cancels the check once Time.time passes
    /// EndsAt.
    /// </summary>
    [SerializeField, Tooltip("How long a popped queue's ready check waits for everyone to accept.")]
    float _readySeconds = 30f;
    /// <summary>
    /// Multiplies the party-size health factor in Scale for monsters whose IsBoss is true.
    /// </summary>
    [SerializeField, Tooltip("Boss health on top of the monster's own, before party scaling.")]
    float _bossHealthMultiplier = 1.5f;

    /// <summary>
    /// Fetched from the same GameObject in Awake; _chat is null-checked in Tell and _server in
    /// Start and the broadcast handlers.
    /// </summary>
    NetworkManager _networkManager;
    MeadowServer _server;
    MeadowChat _chat;
    /// <summary>
    /// Instance ids start at 1 and only grow, so an id carried by a scene load can't match a closed
    /// instance that a later one replaced.
    /// </summary>
    int _nextId = 1;

    /// <summary>
    /// One running copy of a dungeon; Scene is only meaningful after Loaded turns true, and Size is
    /// fixed at creation and drives both capacity and monster scaling.
    /// </summary>
    class DungeonInstance
    {
        public int Id;
        public string DungeonId;
        public string Name;
        public Scene Scene;
        public bool Loaded;
        public int Size;
        /// <summary>
        /// Set when the first load finishes, not when the instance is created, so clear times
        /// exclude loading.
        /// </summary>
        public float StartedAt;
        public bool Cleared;
        public bool Personal;

        /// <summary>
        /// Players have been placed inside; Arriving have joined but their scene load hasn't
        /// finished, and Place moves a player from the second to the first.
        /// </summary>
        public readonly HashSet<PlayerIdentity> Players = new HashSet<PlayerIdentity>();

        public readonly List<PlayerIdentity> Arriving = new List<PlayerIdentity>();
    }

    /// <summary>
    /// Server parameter that marks a load back into the main scene, letting OnLoadEnd route it to
    /// FinishGoingHome instead of an instance lookup.
    /// </summary>
    const string HomeMarker = "dungeon-home";

    /// <summary>
    /// _byPlayer holds exactly the players found in some instance's Players or Arriving; Enter,
    /// Join and Remove update both sides together.
    /// </summary>
    readonly List<DungeonInstance> _instances = new List<DungeonInstance>();
    readonly Dictionary<PlayerIdentity, DungeonInstance> _byPlayer = new Dictionary<PlayerIdentity, DungeonInstance>();
    /// <summary>
    /// Guards against scaling a monster twice when both OnMonsterSpawned and ScaleMonsters see it.
    /// </summary>
    readonly HashSet<Monster> _scaled = new HashSet<Monster>();
    readonly Dictionary<int, ReadyCheck> _checks = new Dictionary<int, ReadyCheck>();
    int _nextCheckId = 1;

    /// <summary>
    /// States runs parallel to Members by index: 0 means no answer yet, 1 accepted, 2 declined.
    /// </summary>
    class ReadyCheck
    {
        public int Id;
        public DungeonCatalog.Dungeon Dungeon;
        public List<PlayerIdentity> Members;
        public byte[] States;
        public float EndsAt;
        public bool Over;
    }

    void Awake()
    {
        _networkManager = GetComponent<NetworkManager>();
        _server = GetComponent<MeadowServer>();
        _chat = GetComponent<MeadowChat>();
        Instance = this;
    }

    /// <summary>
    /// Relies on Awake having fetched the components; the position overrides let the server ask
    /// this manager where dungeon players are saved and where they wake.
    /// </summary>
    void Start()
    {
        _networkManager.SceneManager.OnLoadEnd += OnLoadEnd;
        _networkManager.ServerManager.RegisterBroadcast<DungeonListRequestBroadcast>(OnListRequest);
        _networkManager.ServerManager.RegisterBroadcast<DungeonQueueRequestBroadcast>(OnQueueRequest);
        _networkManager.ServerManager.RegisterBroadcast<DungeonReadyAnswerBroadcast>(OnReadyAnswer);

        if (_server != null)
        {
            _server.OnPlayerLeftWorld += OnPlayerLeftWorld;
            _server.SavePositionOverride = SavePosition;
            _server.WakePositionOverride = WakePosition;
        }

        MonsterSpawner.OnServerSpawned += OnMonsterSpawned;
        Monster.OnServerDefeated += OnMonsterDefeated;
    }

    void OnDestroy()
    {
        if (_networkManager != null)
        {
            _networkManager.SceneManager.OnLoadEnd -= OnLoadEnd;
            _networkManager.ServerManager.UnregisterBroadcast<DungeonListRequestBroadcast>(OnListRequest);
            _networkManager.ServerManager.UnregisterBroadcast<DungeonQueueRequestBroadcast>(OnQueueRequest);
            _networkManager.ServerManager.UnregisterBroadcast<DungeonReadyAnswerBroadcast>(OnReadyAnswer);
        }

        if (_server != null)
            _server.OnPlayerLeftWorld -= OnPlayerLeftWorld;

        MonsterSpawner.OnServerSpawned -= OnMonsterSpawned;
        Monster.OnServerDefeated -= OnMonsterDefeated;

        if (Instance == this)
            Instance = null;
    }

    public bool IsInDungeon(PlayerIdentity player) => player != null && _byPlayer.ContainsKey(player);

    /// <summary>
    /// Only loaded instances match, and any other scene gets an empty array rather than null.
    /// </summary>
    public IReadOnlyCollection<PlayerIdentity> PlayersInScene(Scene scene)
    {
        DungeonInstance found = _instances.Find(i => i.Loaded && i.Scene == scene);
        return found != null ? found.Players : new PlayerIdentity[0];
    }

    /// <summary>
    /// Returns a chat-ready message instead of failing. The checks run in order, so an unknown id,
    /// an existing instance or a dead player stops entry before anything changes.
    /// </summary>
    public string Enter(PlayerIdentity player, string dungeonId)
    {
        if (!DungeonCatalog.TryGet(dungeonId, out DungeonCatalog.Dungeon dungeon))
            return "The way is shut.";

        if (_byPlayer.ContainsKey(player))
            return "You're already inside.";

        if (player.TryGetComponent(out Health health) && health.IsDead)
            return "You can't go in like this.";

        // Runs before the party checks, so a refused entry below still records the find; with no
        // progression store the null-conditional yields null and no message is sent.
        if (!dungeon.Personal && ServerStorage.Progression?.UnlockDungeon(player.CharacterId, dungeon.Id) == true)
            Tell(player, "You found the " + dungeon.Name + "! Clear it once to open its queue (/queue " + dungeon.Short + ").");

        // Personal dungeons, and servers without a party manager, treat the player as a party of
        // one.
        List<PlayerIdentity> party = PartyManager.Instance != null && !dungeon.Personal
            ? PartyManager.Instance.PartyPlayersOf(player)
            : new List<PlayerIdentity> { player };

        //Join the party's open instance if there is one with room
        foreach (PlayerIdentity member in party)
        {
            // Skips the player, members in no instance, members in another dungeon, and cleared
            // instances, so a party entering after a clear gets a fresh copy.
            if (member == player || !_byPlayer.TryGetValue(member, out DungeonInstance existing)
                || existing.DungeonId != dungeon.Id || existing.Cleared)
                continue;

            // Capacity is the larger of the instance's Size and the current party count: an
            // instance made for 2 with a party grown to 3 still admits a third while 2 are inside
            // or arriving.
            if (existing.Players.Count + existing.Arriving.Count
                >= Mathf.Max(existing.Size, party.Count))
                return "Your party's instance is full.";

            Join(existing, player);
            return "You join your party in the " + dungeon.Name + ".";
        }

        //Otherwise: a new one, right-sized for the visible party, loaded for its members only
        DungeonInstance instance = new DungeonInstance
        {
            Id = _nextId++,
            DungeonId = dungeon.Id,
            Name = dungeon.Personal ? player.DisplayName + "'s " + dungeon.Name : dungeon.Name,
            Personal = dungeon.Personal,
            Size = Mathf.Clamp(party.Count, 1,
                PartyManager.Instance != null ? PartyManager.Instance.MaxSize : 4)
        };

        // Registered before the load starts so OnLoadEnd can find it by id and party members can
        // Join while it loads. Size was clamped above: a party of 6 with MaxSize 4 gets 4, and no
        // party manager caps it at 4.
        _instances.Add(instance);
        instance.Arriving.Add(player);
        _byPlayer[player] = instance;

        SceneLoadData data = new SceneLoadData(dungeon.Scene)
        {
            MovedNetworkObjects = new[] { player.NetworkObject },
            ReplaceScenes = ReplaceOption.None,
            PreferredActiveScene = new PreferredScene(new SceneLookupData(_server.MainScene))
        };
        // Stacking lets several copies of the same dungeon scene be loaded at once, and per-scene
        // 3D physics keeps those copies from colliding with each other.
        data.Options.AllowStacking = true;
        data.Options.LocalPhysics = LocalPhysicsMode.Physics3D;
        // OnLoadEnd reads this id back to tie the finished load to this instance.
        data.Params.ServerParams = new object[] { instance.Id };

        _networkManager.SceneManager.LoadConnectionScenes(player.Owner, data);

        Debug.Log($"[Dungeon] {player.DisplayName} opens {instance.Name} #{instance.Id} for {instance.Size}");
        return dungeon.Personal ? "You follow the path home." : "You step into the " + dungeon.Name + ".";
    }

    /// <summary>
    /// If the scene is still loading the player just waits in Arriving, and OnLoadEnd calls
    /// LoadInto for them once the first load finishes.
    /// </summary>
    void Join(DungeonInstance instance, PlayerIdentity player)
    {
        instance.Arriving.Add(player);
        _byPlayer[player] = instance;

        if (instance.Loaded)
            LoadInto(instance, player);
    }

    void LoadInto(DungeonInstance instance, PlayerIdentity player)
    {
        // Built from the loaded Scene rather than the dungeon's scene name, with no stacking
        // option, so the connection joins this copy instead of opening another.
        SceneLoadData data = new SceneLoadData(instance.Scene)
        {
            MovedNetworkObjects = new[] { player.NetworkObject },
            ReplaceScenes = ReplaceOption.None,
            PreferredActiveScene = new PreferredScene(new SceneLookupData(_server.MainScene))
        };
        data.Params.ServerParams = new object[] { instance.Id };

        _networkManager.SceneManager.LoadConnectionScenes(player.Owner, data);
    }

    void OnLoadEnd(SceneLoadEndEventArgs args)
    {
        // Loads finishing on clients are ignored; every server-side load reaches this handler,
        // including ones this class didn't start.
        if (!args.QueueData.AsServer)
            return;

        object[] markers = args.QueueData.SceneLoadData?.Params?.ServerParams;

        //Someone finished the trip home
        if (markers != null && markers.Length > 0 && markers[0] as string == HomeMarker)
        {
            FinishGoingHome(args.QueueData.SceneLoadData.MovedNetworkObjects);
            return;
        }

        // Loads whose first parameter isn't an int weren't started by Enter or LoadInto.
        if (markers == null || markers.Length == 0 || !(markers[0] is int id))
            return;

        DungeonInstance instance = _instances.Find(i => i.Id == id);
        if (instance == null)
            return;

        // Only the first load of an instance sets these; later LoadInto loads for the same scene
        // skip straight to placing players.
        if (!instance.Loaded)
        {
            // A failed load leaves the instance unloaded with its players still in Arriving and in
            // _byPlayer.
            if (args.LoadedScenes == null || args.LoadedScenes.Length == 0)
            {
                Debug.LogWarning($"[Dungeon] {instance.Name} #{instance.Id} failed to load.");
                return;
            }

            instance.Scene = args.LoadedScenes[0];
            instance.Loaded = true;
            instance.StartedAt = Time.time;
            ScaleMonsters(instance);
        }

        //Place whoever is waiting here; anyone not moved by this load gets loaded in
        foreach (PlayerIdentity player in instance.Arriving.ToArray())
        {
            // Iterates a copy because Place removes players from Arriving.
            if (player == null)
                continue;

            // Players moved into the scene by this load are placed. Players not moved by it, such
            // as members who joined while it loaded, get their own load. Players moved by it but
            // not yet in the scene are left waiting.
            if (player.gameObject.scene == instance.Scene)
            {
                Place(instance, player);
            }
            else if (args.QueueData.SceneLoadData.MovedNetworkObjects == null
                     || System.Array.IndexOf(args.QueueData.SceneLoadData.MovedNetworkObjects, player.NetworkObject) < 0)
            {
                LoadInto(instance, player);
            }
        }
    }

    void Place(DungeonInstance instance, PlayerIdentity player)
    {
        instance.Arriving.Remove(player);
        instance.Players.Add(player);

        // Scatters arrivals up to 1.5 units around the spawn marker; with no marker the player
        // stays wherever the load put them.
        if (DungeonSpawnPoint.TryFind(instance.Scene, out Vector3 position, out Quaternion rotation))
            Teleport(player, position + Random.insideUnitSphere.Flat() * 1.5f, rotation);

        Debug.Log($"[Dungeon] {player.DisplayName} is in {instance.Name} #{instance.Id} ({instance.Players.Count}/{instance.Size})");
        // Raised for every placement, including players loaded in later to an existing instance.
        OnPlayerArrived?.Invoke(player, instance.DungeonId);

        Tell(player, instance.Personal ? "Home. The gate at the front takes you back to the meadow."
            : instance.Players.Count == 1
                ? instance.Name + ": defeat what lurks here. The exit stone takes you back to the meadow."
                : player.DisplayName + " joined you in the " + instance.Name + ".");
    }

    /// <summary>
    /// Remove runs first so CloseIfEmpty below sees the instance without this player. With no
    /// portal return point the player lands at (0, 1, 0).
    /// </summary>
    public string Leave(PlayerIdentity player)
    {
        if (!_byPlayer.TryGetValue(player, out DungeonInstance instance))
            return "You're not in a dungeon.";

        Remove(player, instance);

        //Out the door the way you came in: the dungeon's portal back in the meadow
        Vector3 position = DungeonPortal.TryGetReturnPoint(instance.DungeonId, out Vector3 p, out Quaternion r)
            ? p : new Vector3(0, 1, 0);
        Teleport(player, position, r);

        // A live connection gets the main scene loaded with the player moved into it before the
        // instance scene is unloaded for that connection. A disconnected player's object is
        // instead moved directly and its observers rebuilt.
        if (player.Owner != null && player.Owner.IsActive)
        {
            //Load the meadow (with us in it) before pulling our instance scene out from under us
            SceneLoadData data = new SceneLoadData(_server.MainScene)
            {
                MovedNetworkObjects = new[] { player.NetworkObject },
                ReplaceScenes = ReplaceOption.None,
                PreferredActiveScene = new PreferredScene(new SceneLookupData(_server.MainScene))
            };
            // Tags this load so OnLoadEnd sends it to FinishGoingHome.
            data.Params.ServerParams = new object[] { HomeMarker };

            _networkManager.SceneManager.LoadConnectionScenes(player.Owner, data);

            if (instance.Loaded)
            {
                SceneUnloadData unload = new SceneUnloadData(instance.Scene)
                {
                    PreferredActiveScene = new PreferredScene(new SceneLookupData(_server.MainScene))
                };
                _networkManager.SceneManager.UnloadConnectionScenes(player.Owner, unload);
            }
        }
        else
        {
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(player.gameObject, _server.MainScene);
            _networkManager.ServerManager.Objects.RebuildObservers(player.NetworkObject, false);
        }

        Debug.Log($"[Dungeon] {player.DisplayName} left {instance.Name} #{instance.Id}");
        CloseIfEmpty(instance);
        return instance.Personal ? "You head down the path to the meadow." : "You climb back out into the meadow.";
    }

    /// <summary>After the trip home completes: make sure nothing still points at the old scene.</summary>
    void FinishGoingHome(NetworkObject[] moved)
    {
        // Forces every spawned moved object into the main scene if it isn't there yet, then
        // rebuilds its observers so clients in the meadow see it again.
        if (moved == null)
            return;

        foreach (NetworkObject net in moved)
        {
            if (net == null || !net.IsSpawned)
                continue;

            if (net.gameObject.scene != _server.MainScene)
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(net.gameObject, _server.MainScene);

            _networkManager.ServerManager.Objects.RebuildObservers(net, false);
            Debug.Log($"[Dungeon] {net.name} is back in {net.gameObject.scene.name}, seen by {net.Observers.Count}");
        }
    }

    /// <summary>
    /// Only bookkeeping: a player leaving the world is not teleported or moved between scenes.
    /// </summary>
    void OnPlayerLeftWorld(PlayerIdentity player)
    {
        if (player == null || !_byPlayer.TryGetValue(player, out DungeonInstance instance))
            return;

        Remove(player, instance);
        CloseIfEmpty(instance);
    }

    void Remove(PlayerIdentity player, DungeonInstance instance)
    {
        _byPlayer.Remove(player);
        instance.Players.Remove(player);
        instance.Arriving.Remove(player);
    }

    /// <summary>
    /// An instance closes only when nobody is inside or on the way in.
    /// </summary>
    void CloseIfEmpty(DungeonInstance instance)
    {
        if (instance.Players.Count > 0 || instance.Arriving.Count > 0)
            return;

        // Removed from the list before unloading so UnloadIfStillLoaded's check no longer finds
        // this instance holding the scene.
        _instances.Remove(instance);

        if (instance.Loaded && instance.Scene.IsValid() && instance.Scene.isLoaded)
        {
            SceneUnloadData data = new SceneUnloadData(instance.Scene);
            data.Options.Mode = FishNet.Managing.Scened.UnloadOptions.ServerUnloadMode.UnloadUnused;
            // An empty connection array with UnloadUnused asks FishNet to drop the scene on the
            // server once no connection uses it.
            _networkManager.SceneManager.UnloadConnectionScenes(new NetworkConnection[0], data);

            //Belt and braces if FishNet keeps the scene around
            StartCoroutine(UnloadIfStillLoaded(instance.Scene));
        }

        Debug.Log($"[Dungeon] {instance.Name} #{instance.Id} closed");
    }

    IEnumerator UnloadIfStillLoaded(Scene scene)
    {
        // After two seconds the scene is unloaded directly if it is still loaded and no open
        // instance claims it.
        yield return new WaitForSeconds(2);

        if (scene.IsValid() && scene.isLoaded && !_instances.Exists(i => i.Scene == scene))
            UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(scene);
    }

    /// <summary>
    /// Only loaded instances match, so monsters spawned before a load finishes are picked up by
    /// ScaleMonsters from OnLoadEnd instead.
    /// </summary>
    DungeonInstance InstanceFor(Scene scene) => _instances.Find(i => i.Loaded && i.Scene == scene);

    void OnMonsterSpawned(MonsterSpawner spawner, Monster monster)
    {
        DungeonInstance instance = InstanceFor(monster.gameObject.scene);
        if (instance != null)
            Scale(instance, monster);
    }

    void ScaleMonsters(DungeonInstance instance)
    {
        foreach (Monster monster in Monster.Spawned.ToArray())
        {
            if (monster != null && monster.gameObject.scene == instance.Scene)
                Scale(instance, monster);
        }
    }

    void Scale(DungeonInstance instance, Monster monster)
    {
        // HashSet.Add returns false for a monster already scaled, which stops a second scaling.
        if (!_scaled.Add(monster))
            return;

        // Prunes destroyed monsters, which Unity's null comparison reports as null, so the set
        // doesn't keep growing.
        _scaled.RemoveWhere(m => m == null);

        //Health follows the party size; damage grows a little more gently
        float health = instance.Size switch { 1 => 0.65f, 2 => 1f, 3 => 1.35f, _ => 1.7f };
        // Sizes of 4 or more share the last factors. A boss in a size 3 instance gets 1.35 × 1.5 =
        // 2.025 health and 1.1 damage; a solo instance gives 0.65 health and 0.8 damage.
        float damage = instance.Size switch { 1 => 0.8f, 2 => 1f, 3 => 1.1f, _ => 1.2f };
        monster.ApplyScaling(health * (monster.IsBoss ? _bossHealthMultiplier : 1f), damage);

        Debug.Log($"[Dungeon] {monster.DisplayName} in {instance.Name} #{instance.Id} scaled for {instance.Size}: {monster.Health.Max} HP");
    }

    void OnMonsterDefeated(Monster monster)
    {
        DungeonInstance instance = InstanceFor(monster.gameObject.scene);
        // Cleared stops a second clear, and with it duplicate rewards, when monsters die after the
        // first.
        if (instance == null || instance.Cleared)
            return;

        //The dungeon clears with its last living monster, boss or not
        foreach (Monster other in Monster.Spawned)
        {
            // Any other living monster in the same scene means the dungeon isn't cleared yet.
            if (other != null && other != monster && other.gameObject.scene == instance.Scene && !other.Health.IsDead)
                return;
        }

        instance.Cleared = true;

        float seconds = Time.time - instance.StartedAt;
        // Minutes and zero-padded seconds: 125.7 seconds becomes 125 / 60 = 2 and 125 % 60 = 5,
        // shown as "2:05".
        string time = $"{(int)seconds / 60}:{(int)seconds % 60:00}";

        IProgressionStore store = ServerStorage.Progression;
        foreach (PlayerIdentity player in instance.Players)
        {
            if (player == null)
                continue;

            // Read before recording the clear so the first-clear and best-time checks compare
            // against the earlier state.
            DungeonRecord before = store?.GetDungeon(player.CharacterId, instance.DungeonId);
            store?.RecordDungeonClear(player.CharacterId, instance.DungeonId, seconds);

            if (player.TryGetComponent(out PlayerProgress progress))
                progress.AddXp(_clearXp);

            bool first = before == null || before.Clears == 0;
            // A stored best faster than this run shows that best, e.g. best 90 and now 100 gives "
            // (best 1:30)". A first clear adds nothing, and every other case, including a best of
            // 0 after earlier clears, says it's a new best.
            string record = before != null && before.BestSeconds > 0 && before.BestSeconds < seconds
                ? $" (best {(int)before.BestSeconds / 60}:{(int)before.BestSeconds % 60:00})" : first ? "" : " (a new best!)";

            Tell(player, $"{instance.Name} cleared in {time}{record}! +{_clearXp} XP."
                + (first && DungeonCatalog.TryGet(instance.DungeonId, out DungeonCatalog.Dungeon cleared)
                    ? " Its queue is open: /queue " + cleared.Short + "." : "")
                + " Use the exit stone to leave.");
        }

        Debug.Log($"[Dungeon] {instance.Name} #{instance.Id} cleared in {time} by {instance.Players.Count}");
    }

    /// <summary>/queue [dungeon]: queue your party for a dungeon.</summary>
    public bool TryHandleChatCommand(PlayerIdentity player, string text)
    {
        // Splitting into at most two parts keeps a dungeon name with spaces whole. Any /queue
        // command returns true even when refused, so it counts as handled.
        string[] split = text.Split(new[] { ' ' }, 2, System.StringSplitOptions.RemoveEmptyEntries);
        if (split.Length == 0 || !string.Equals(split[0], "/queue", System.StringComparison.OrdinalIgnoreCase))
            return false;

        // With no argument the first catalog entry is queued.
        string name = split.Length > 1 ? split[1].Trim() : DungeonCatalog.All[0].Short;
        if (!DungeonCatalog.TryGet(name, out DungeonCatalog.Dungeon dungeon) || dungeon.Personal)
            Tell(player, "No dungeon called " + name + ".");
        else
            TryQueue(player, dungeon);

        return true;
    }

    void OnQueueRequest(NetworkConnection conn, DungeonQueueRequestBroadcast request, Channel channel)
    {
        // Unknown connections and unknown dungeon ids are ignored without a reply.
        if (_server == null || !_server.TryGetPlayer(conn, out PlayerIdentity player))
            return;

        if (DungeonCatalog.TryGet(request.DungeonId, out DungeonCatalog.Dungeon dungeon))
            TryQueue(player, dungeon);
    }

    void OnListRequest(NetworkConnection conn, DungeonListRequestBroadcast request, Channel channel)
    {
        // Personal dungeons are left out, and the parallel arrays share an index per dungeon;
        // without a store each entry uses a default DungeonRecord.
        if (_server == null || !_server.TryGetPlayer(conn, out PlayerIdentity player))
            return;

        IProgressionStore db = ServerStorage.Progression;
        DungeonCatalog.Dungeon[] dungeons = System.Array.FindAll(DungeonCatalog.All, d => !d.Personal);
        int count = dungeons.Length;

        DungeonListBroadcast list = new DungeonListBroadcast
        {
            Ids = new string[count],
            Names = new string[count],
            Found = new bool[count],
            Clears = new int[count],
            BestSeconds = new float[count],
            PartySize = PartyManager.Instance != null ? PartyManager.Instance.PartyPlayersOf(player).Count : 1,
            InDungeon = IsInDungeon(player)
        };

        for (int i = 0; i < count; i++)
        {
            DungeonCatalog.Dungeon dungeon = dungeons[i];
            DungeonRecord record = db != null ? db.GetDungeon(player.CharacterId, dungeon.Id) : new DungeonRecord();
            list.Ids[i] = dungeon.Id;
            list.Names[i] = dungeon.Name;
            list.Found[i] = record.Unlocked;
            list.Clears[i] = record.Clears;
            list.BestSeconds[i] = record.BestSeconds;
        }

        _networkManager.ServerManager.Broadcast(conn, list);
    }

    /// <summary>
    /// Denials are checked in order and only the first applies. Only the requester must have
    /// cleared the dungeon, but every party member must have unlocked it; a denial reaches only the
    /// requester.
    /// </summary>
    public void TryQueue(PlayerIdentity player, DungeonCatalog.Dungeon dungeon)
    {
        IProgressionStore db = ServerStorage.Progression;
        string denied = null;

        List<PlayerIdentity> party = PartyManager.Instance != null
            ? PartyManager.Instance.PartyPlayersOf(player)
            : new List<PlayerIdentity> { player };

        if (dungeon.Personal)
            denied = "That's your homestead: take the path from the meadow.";
        else if (IsInDungeon(player))
            denied = "You're already in a dungeon.";
        else if (party.Exists(m => InReadyCheck(m)))
            denied = "Your party already has a ready check open.";
        else if (db == null || db.GetDungeon(player.CharacterId, dungeon.Id).Clears == 0)
            denied = "Clear the " + dungeon.Name + " once (walk in at its entrance) to open its queue.";
        else
        {
            List<string> missing = new List<string>();
            foreach (PlayerIdentity member in party)
            {
                if (!db.GetDungeon(member.CharacterId, dungeon.Id).Unlocked)
                    missing.Add(member.DisplayName);
            }

            if (missing.Count > 0)
                denied = string.Join(", ", missing) + " must find the " + dungeon.Name + " first (visit its entrance once).";
        }

        if (denied != null)
        {
            Tell(player, denied);
            SendQueueStatus(player, denied, 0, Channel.Reliable);
            return;
        }

        foreach (PlayerIdentity member in party)
        {
            // Every member is told about the queue, not just the one who asked.
            Tell(member, $"Queued for the {dungeon.Name}: it pops in {_queueSeconds:0} seconds, then everyone confirms.");
            SendQueueStatus(member, "Queued for the " + dungeon.Name + ".", _queueSeconds, Channel.Reliable);
        }

        StartCoroutine(PopQueue(party, dungeon));
    }

    /// <summary>Tells the player's dungeon list what they're queued for and how long until it pops.</summary>
    void SendQueueStatus(PlayerIdentity player, string message, float seconds, Channel channel)
    {
        if (player != null && player.Owner != null && player.Owner.IsActive)
            _networkManager.ServerManager.Broadcast(player.Owner, new DungeonQueueStatusBroadcast { Message = message, Seconds = seconds }, true, channel);
    }

    IEnumerator PopQueue(List<PlayerIdentity> party, DungeonCatalog.Dungeon dungeon)
    {
        // The party list is refiltered after the wait, dropping members who despawned, became null
        // or entered a dungeon meanwhile.
        yield return new WaitForSeconds(_queueSeconds);

        party = party.FindAll(m => m != null && m.IsSpawned && !_byPlayer.ContainsKey(m));
        if (party.Count == 0)
            yield break;

        ReadyCheck check = new ReadyCheck
        {
            Id = _nextCheckId++,
            Dungeon = dungeon,
            Members = party,
            States = new byte[party.Count],
            EndsAt = Time.time + _readySeconds
        };
        _checks[check.Id] = check;

        Debug.Log($"[Dungeon] Ready check #{check.Id} for {dungeon.Name}: {string.Join(", ", party.ConvertAll(m => m.DisplayName))}");
        SendCheck(check);

        // Polls every 0.25 seconds until the check ends through EndCheck or its time runs out.
        while (!check.Over && Time.time < check.EndsAt)
        {
            //Someone walked away between popping and confirming: the queue can't form
            for (int i = 0; i < check.Members.Count; i++)
            {
                // Only members who haven't answered cancel the check by leaving; someone who
                // already accepted and then leaves doesn't.
                if (check.States[i] == 0 && (check.Members[i] == null || !check.Members[i].IsSpawned))
                {
                    EndCheck(check, false, "A party member left, so the queue was cancelled.");
                    yield break;
                }
            }

            yield return new WaitForSeconds(0.25f);
        }

        if (!check.Over)
            EndCheck(check, false, "Not everyone was ready in time, so the queue was cancelled.");
    }

    bool InReadyCheck(PlayerIdentity player)
    {
        // Checks that are still open count; TryQueue uses this to stop a party from stacking ready
        // checks.
        foreach (ReadyCheck check in _checks.Values)
        {
            if (!check.Over && check.Members.Contains(player))
                return true;
        }

        return false;
    }

    void OnReadyAnswer(NetworkConnection conn, DungeonReadyAnswerBroadcast answer, Channel channel)
    {
        // Answers to unknown or finished checks, from non-members, or repeated after a first
        // answer are dropped.
        if (_server == null || !_server.TryGetPlayer(conn, out PlayerIdentity player)
            || !_checks.TryGetValue(answer.CheckId, out ReadyCheck check) || check.Over)
            return;

        int index = check.Members.IndexOf(player);
        if (index < 0 || check.States[index] != 0)
            return;

        // A single decline ends the check at once; otherwise everyone's view is refreshed until
        // every state is 1.
        check.States[index] = answer.Accept ? (byte)1 : (byte)2;
        Debug.Log($"[Dungeon] Ready check #{check.Id}: {player.DisplayName} {(answer.Accept ? "is ready" : "declined")}");

        if (!answer.Accept)
        {
            EndCheck(check, false, player.DisplayName + " declined, so the queue was cancelled.");
            return;
        }

        if (System.Array.TrueForAll(check.States, s => s == 1))
        {
            EndCheck(check, true, "Everyone's ready: off to the " + check.Dungeon.Name + "!");
            SendParty(check.Members, check.Dungeon);
        }
        else
            SendCheck(check);
    }

    void EndCheck(ReadyCheck check, bool go, string message)
    {
        // Over is set and the check removed before broadcasting, so PopQueue's loop exits on its
        // next poll instead of timing out.
        check.Over = true;
        _checks.Remove(check.Id);
        SendCheck(check, message);

        foreach (PlayerIdentity member in check.Members)
        {
            if (member == null)
                continue;

            // On success the chat and status lines are skipped, because SendParty sends its own.
            if (go)
                continue; //they're off to the dungeon: their status lines get overwritten as they pop in

            Tell(member, message);
            SendQueueStatus(member, message, 0, Channel.Reliable);
        }

        Debug.Log($"[Dungeon] Ready check #{check.Id} {(go ? "passed" : "cancelled")}: {message}");
    }

    void SendCheck(ReadyCheck check, string doneMessage = null)
    {
        // Destroyed members appear as "?" so names stay aligned with States by index.
        string[] names = check.Members.ConvertAll(m => m != null ? m.DisplayName : "?").ToArray();
        DungeonReadyCheckBroadcast broadcast = new DungeonReadyCheckBroadcast
        {
            CheckId = check.Id,
            DungeonName = check.Dungeon.Name,
            SecondsLeft = Mathf.Max(0f, check.EndsAt - Time.time),
            Seconds = _readySeconds,
            Names = names,
            States = (byte[])check.States.Clone(),
            Done = doneMessage != null,
            Message = doneMessage ?? ""
        };

        foreach (PlayerIdentity member in check.Members)
        {
            // Members with no active connection simply miss the update.
            if (member != null && member.Owner != null && member.Owner.IsActive)
                _networkManager.ServerManager.Broadcast(member.Owner, broadcast);
        }
    }

    /// <summary>The queue popped with everyone confirmed: party members not already down a hole take the crossing.</summary>
    void SendParty(List<PlayerIdentity> party, DungeonCatalog.Dungeon dungeon)
    {
        // Members go to the portal's return point outside the dungeon rather than into an
        // instance, so they still enter themselves. Without a return point nobody moves or hears
        // anything.
        if (!DungeonPortal.TryGetReturnPoint(dungeon.Id, out Vector3 point, out Quaternion rotation))
            return;

        foreach (PlayerIdentity member in party)
        {
            if (member == null || !member.IsSpawned || _byPlayer.ContainsKey(member))
                continue;

            if (member.TryGetComponent(out Health health) && health.IsDead)
                continue;

            Teleport(member, point + Random.insideUnitSphere.Flat() * 1.5f, rotation);
            Tell(member, "The queue popped: you're at the " + dungeon.Name + ". Step in when you're ready.");
            SendQueueStatus(member, "The queue popped: you're at the " + dungeon.Name + ".", 0, Channel.Reliable);
        }

        Debug.Log($"[Dungeon] Queue popped for {dungeon.Name} ({party.Count})");
    }

    /// <summary>Where a logging-out player returns to in the meadow: the dungeon's portal.</summary>
    Vector3? SavePosition(PlayerIdentity player)
        => _byPlayer.TryGetValue(player, out DungeonInstance instance)
            && DungeonPortal.TryGetReturnPoint(instance.DungeonId, out Vector3 point) ? point : null;

    /// <summary>Where a re-attaching body wakes: back inside the instance, at the dungeon's spawn marker.</summary>
    Vector3? WakePosition(PlayerIdentity player)
        => _byPlayer.TryGetValue(player, out DungeonInstance instance)
            && DungeonSpawnPoint.TryFind(instance.Scene, out Vector3 point, out Quaternion _) ? point : null;

    static void Teleport(PlayerIdentity player, Vector3 position, Quaternion rotation)
    {
        // Flags the network transform before the position changes, so observers jump to the new
        // spot rather than smoothing towards it.
        if (player.TryGetComponent(out NetworkTransform networkTransform))
            networkTransform.Teleport();

        // Every teleport lands at height 1 whatever height the given point had.
        position.y = 1;
        player.transform.SetPositionAndRotation(position, rotation);
    }

    void Tell(PlayerIdentity player, string text)
    {
        // Without a chat component, or for a null player, the message is dropped.
        if (_chat != null && player != null)
            _chat.SendSystemTo(player.Owner, text);
    }
}
