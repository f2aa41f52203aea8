using System;
using System.Collections;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Transporting;
using GameKit.Dependencies.Utilities;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The server's authoritative character flow. When a logged-in account's client has
/// loaded the start scenes, sends back their character list and waits for them to
/// pick a character or create a new one. Creation is clamped with the player
/// prefab's <see cref="PlayerIdentity.ClampAppearance"/> so the server's idea of the
/// body matches what that class can show.
/// </summary>
public class MeadowServer : MonoBehaviour
{
    [Header("Spawning")]
    [Tooltip("Player prefab. Must have a NetworkObject component, and must be registered under NetworkManager > Spawnable Prefabs.")]
    [SerializeField] private NetworkObject _playerPrefab;

    [Tooltip("Players spawn at a random point within this radius of the origin so they don't stack.")]
    [SerializeField] private float _spawnRadius = 4f;

    [Header("Knocked out")]
    [Tooltip("Seconds a knocked-out player lies there before waking up back at the meadow.")]
    [SerializeField] private float _respawnSeconds = 4f;

    [Header("Persistence")]
    [Tooltip("How often online players' positions are written to disk, in seconds.")]
    [SerializeField] private float _autosaveSeconds = 60f;

    public NetworkObject PlayerPrefab => _playerPrefab;

    /// <summary>A player character just spawned into the shared world, so other
    /// server systems can react.</summary>
    public event Action<PlayerIdentity> OnPlayerEnteredWorld;

    /// <summary>A player character is leaving the shared world, after its
    /// position has been saved.</summary>
    public event Action<PlayerIdentity> OnPlayerLeftWorld;

    /// <summary>The scene player characters are spawned into.</summary>
    public Scene MainScene { get; private set; }

    /// <summary>The still-connected players currently with a spawned character.</summary>
    public IEnumerable<PlayerIdentity> PlayersInWorld
    {
        get
        {
            foreach (NetworkObject networkObject in _spawned.Values)
            {
                // Null and destroyed entries are skipped, as are objects without a PlayerIdentity,
                // so the count can be lower than _spawned.Count.
                if (networkObject != null && networkObject.TryGetComponent(out PlayerIdentity player))
                    yield return player;
            }
        }
    }

    /// <summary>The character a connection currently has spawned, if any.</summary>
    public bool TryGetPlayer(NetworkConnection conn, out PlayerIdentity identity)
    {
        identity = null;
        // A null connection, no entry, a destroyed object or a missing PlayerIdentity all return
        // false with identity left null.
        return conn != null && _spawned.TryGetValue(conn, out NetworkObject networkObject)
            && networkObject != null && networkObject.TryGetComponent(out identity);
    }

    private FishNet.Managing.NetworkManager _networkManager;
    private MeadowAuthenticator _authenticator;

    /// <summary>Where character records live between sessions. Assigned in
    /// <see cref="OnServerConnectionState"/> once the server has started.</summary>
    private ICharacterStore _characters;

    /// <summary>Connection -> spawned player object.</summary>
    private readonly Dictionary<FishNet.Connection.NetworkConnection, NetworkObject> _spawned
        = new Dictionary<FishNet.Connection.NetworkConnection, NetworkObject>();

    /// <summary>Test-only: overrides the transform position saved when a character
    /// leaves the world.</summary>
    public Func<PlayerIdentity, Vector3?> SavePositionOverride;

    /// <summary>Test-only: overrides the random meadow offset used when a character
    /// wakes up.</summary>
    public Func<PlayerIdentity, Vector3?> WakePositionOverride;

    /// <summary>Caches the main scene and the components this script works with.</summary>
    private void Awake()
    {
        MainScene = SceneManager.GetActiveScene();

        _networkManager = GetComponent<FishNet.Managing.NetworkManager>();
        if (_networkManager == null)
            Debug.LogError("[MeadowServer] No NetworkManager found on this GameObject. Put this script on the NetworkManager object.");

        _authenticator = GetComponent<MeadowAuthenticator>();

        // Interactive admin server: start closed and leave the real transport port
        // untouched.
        if (ServerAdminCommandLine.IsRunning && TryGetComponent(out ServerManager serverManager))
            serverManager.SetStartOnHeadless(false);
    }

    /// <summary>
    /// Hooks up the server callbacks and, when launched with -server (and not under
    /// the admin command line), starts the server itself.
    /// </summary>
    private void Start()
    {
        _networkManager.SceneManager.OnClientLoadedStartScenes += OnClientLoadedStartScenes;
        _networkManager.ServerManager.OnServerConnectionState += OnServerConnectionState;
        _networkManager.ServerManager.RegisterBroadcast<SelectCharacterBroadcast>(OnSelectCharacterBroadcast);
        _networkManager.ServerManager.RegisterBroadcast<CreateCharacterBroadcast>(OnCreateCharacterBroadcast);
        _networkManager.ServerManager.RegisterBroadcast<DeleteCharacterBroadcast>(OnDeleteCharacterBroadcast);
        _networkManager.ServerManager.RegisterBroadcast<ReturnToCharacterSelectBroadcast>(OnReturnToCharacterSelectBroadcast);

        if (IsServerLaunch && !ServerAdminCommandLine.IsRunning)
        {
            // Logged up front so the server's console log always identifies the build.
            Debug.Log($"[MeadowServer] Meadow Bound server v{Application.version} (build {Application.buildGUID})");

            // A headless server has no display to pace its frames to; without a target
            // rate it spins as fast as it can.
            Application.targetFrameRate = 60;

            // The launcher passes its pid so this instance can quit along with it;
            // see ExitWithParentRoutine.
            // The pid has to be the very next argument. "-exitWithParent" given last or with a
            // non-numeric value is ignored.
            int exitWithParentIndex = Array.IndexOf(Environment.GetCommandLineArgs(), "-exitWithParent");
            if (exitWithParentIndex >= 0
                && exitWithParentIndex + 1 < Environment.GetCommandLineArgs().Length
                && int.TryParse(Environment.GetCommandLineArgs()[exitWithParentIndex + 1], out int parentPid))
            {
                StartCoroutine(ExitWithParentRoutine(parentPid));
            }

            // -port starts the server on the given port instead of the configured one.
            if (PortArg.HasValue)
                _networkManager.ServerManager.StartConnection(PortArg.Value);
            else
                _networkManager.ServerManager.StartConnection();
            Debug.Log($"[MeadowServer] Started server from -server launch flag{(PortArg.HasValue ? $" on port {PortArg}" : "")}.");
        }
    }

    /// <summary>The -port argument's value if given, otherwise null.</summary>
    public static ushort? PortArg
    {
        get
        {
            var args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, "-port");
            // Only the first "-port" counts, and the value must parse as a ushort, so "70000" or
            // "abc" yield null.
            return index >= 0 && index + 1 < args.Length && ushort.TryParse(args[index + 1], out var port)
                ? port
                : null;
        }
    }

    /// <summary>True when this process was launched with the -server
    /// command-line flag.</summary>
    public static bool IsServerLaunch
    {
        get
        {
            var args = Environment.GetCommandLineArgs();
            return Array.IndexOf(args, "-server") >= 0;
        }
    }

    private void OnDestroy()
    {
        // Awake only logs when the NetworkManager is missing, so this guard keeps teardown from
        // throwing.
        if (_networkManager == null) return;

        _networkManager.SceneManager.OnClientLoadedStartScenes -= OnClientLoadedStartScenes;
        _networkManager.ServerManager.OnServerConnectionState -= OnServerConnectionState;
        _networkManager.ServerManager.UnregisterBroadcast<SelectCharacterBroadcast>(OnSelectCharacterBroadcast);
        _networkManager.ServerManager.UnregisterBroadcast<CreateCharacterBroadcast>(OnCreateCharacterBroadcast);
        _networkManager.ServerManager.UnregisterBroadcast<DeleteCharacterBroadcast>(OnDeleteCharacterBroadcast);
        _networkManager.ServerManager.UnregisterBroadcast<ReturnToCharacterSelectBroadcast>(OnReturnToCharacterSelectBroadcast);
    }

    /// <summary>
    /// Opens storage and starts the periodic autosave and status writes when the
    /// server starts; stops them when it stops.
    /// </summary>
    private void OnServerConnectionState(ServerConnectionStateArgs args)
    {
        if (args.ConnectionState == LocalConnectionState.Started)
        {
            ServerStorage.Initialize();
            _characters = ServerStorage.Characters;
            // The first autosave runs a full interval after start, not at once. Status is first
            // written after 1 second, then every StatusSeconds.
            InvokeRepeating(nameof(AutosavePositions), _autosaveSeconds, _autosaveSeconds);
            InvokeRepeating(nameof(WriteStatus), 1f, StatusSeconds);
        }
        else if (args.ConnectionState == LocalConnectionState.Stopped)
        {
            // Both repeating calls are cancelled on stop, so a restart doesn't run two copies of
            // each.
            CancelInvoke(nameof(AutosavePositions));
            CancelInvoke(nameof(WriteStatus));
        }
    }

    private const float StatusSeconds = 30f;

    /// <summary>Writes the server's version, player count and current time to
    /// status.json, atomically so a reader never sees half a file.</summary>
    private void WriteStatus()
    {
        try
        {
            ServerFiles.WriteAtomic(
                ServerFiles.PathFor("status.json"),
                $"{{\"version\":\"{Application.version}\",\"players\":{_spawned.Count},\"utc\":\"{System.DateTime.UtcNow:o}\"}}\n");
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"[MeadowServer] Couldn't write status.json: {exception.Message}");
        }
    }

    /// <summary>Periodically writes every online player's live position to disk, so a
    /// hard crash loses only up to one autosave interval's worth of wandering, not
    /// every move since login.</summary>
    private void AutosavePositions()
    {
        // Runs before the early return, so snapshots stay on schedule even when nobody is online
        // or storage isn't open yet.
        ServerStorage.SnapshotIfDue(false);

        if (_characters == null || _spawned.Count == 0) return;

        int saved = 0;
        foreach (NetworkObject networkObject in _spawned.Values)
        {
            if (networkObject == null || !networkObject.TryGetComponent(out PlayerIdentity identity)) continue;
            // Only writes that SetPosition reports as made are counted. Flush below runs only when
            // at least one position was written.
            if (_characters.SetPosition(identity.CharacterId, networkObject.transform.position))
                saved++;
        }

        if (saved > 0)
        {
            // Flush() makes the batched position writes durable.
            _characters.Flush();
            Debug.Log($"[MeadowServer] Autosaved {saved} player position(s).");
        }
    }

    /// <summary>
    /// Fires once the client's start scenes have loaded, after the client has passed
    /// the login authenticator. The player character is not spawned here; the client
    /// is sent its character list and picks or creates one first.
    /// </summary>
    /// <param name="conn">The connection whose start scenes just finished loading.</param>
    /// <param name="asServer">True when this is the server side.</param>
    private void OnClientLoadedStartScenes(NetworkConnection conn, bool asServer)
    {
        if (!asServer)
            return;

        // Without a prefab the list is never sent, so the client sits at loading rather than
        // selecting a character it can't spawn.
        if (_playerPrefab == null)
        {
            Debug.LogError("[MeadowServer] Player prefab is not assigned. Drag your player prefab into the MeadowServer inspector slot.");
            return;
        }

        if (!TryGetAccount(conn, out string accountName))
            return;

        SendCharacterList(conn, accountName);
    }

    /// <summary>Sends this connection their account's characters plus an optional
    /// status line (e.g. "That character no longer exists.").</summary>
    private void SendCharacterList(NetworkConnection conn, string accountName, string message = null)
    {
        List<CharacterRecord> mine = _characters.ListForAccount(accountName);
        var summaries = new CharacterSummary[mine.Count];
        for (int i = 0; i < mine.Count; i++)
        {
            summaries[i] = new CharacterSummary
            {
                Id = mine[i].Id,
                Name = mine[i].CharacterName,
                ClassIndex = mine[i].ClassIndex,
                ColorIndex = mine[i].ColorIndex
            };
        }

        _networkManager.ServerManager.Broadcast(conn, new CharacterListBroadcast
        {
            AccountName = accountName,
            Characters = summaries,
            MaxCharacters = CharacterOptions.MaxCharactersPerAccount,
            Message = message ?? string.Empty
        });
        Debug.Log($"[MeadowServer] Sent {accountName} their {summaries.Length} character(s).");
    }

    private void OnSelectCharacterBroadcast(NetworkConnection conn, SelectCharacterBroadcast request, FishNet.Transporting.Channel channel)
    {
        if (!TryGetAccount(conn, out string accountName))
            return;

        // Already sitting in-world (a duplicate click) - nothing to do.
        if (_spawned.ContainsKey(conn))
            return;

        CharacterRecord character = _characters.Get(accountName, request.CharacterId);
        if (character == null)
        {
            SendCharacterList(conn, accountName, message: "That character no longer exists.");
            return;
        }

        SpawnCharacter(conn, character);
    }

    private void OnCreateCharacterBroadcast(NetworkConnection conn, CreateCharacterBroadcast request, FishNet.Transporting.Channel channel)
    {
        if (!TryGetAccount(conn, out string accountName))
            return;

        // Refused while in-world, so creating can't spawn a second body for a connection that
        // already has one.
        if (_spawned.ContainsKey(conn))
            return;

        // Parse the client's appearance, then clamp it against the player prefab
        // for the class they asked for.
        Appearance.TryParse(request.Appearance, out Appearance parsedAppearance);

        string clampedAppearance;
        // Without a prefab PlayerIdentity the appearance is stored unclamped, exactly as parsed.
        if (_playerPrefab != null && _playerPrefab.TryGetComponent(out PlayerIdentity prefabIdentity))
        {
            Appearance clamped = prefabIdentity.ClampAppearance(request.ClassIndex, parsedAppearance);
            clampedAppearance = clamped.Format();
        }
        else
        {
            clampedAppearance = parsedAppearance.Format();
        }

        // The record is written with the clamped appearance string, never the client's raw one.
        bool passed = _characters.TryCreate(accountName, request.Name, request.ClassIndex,
            request.ColorIndex, clampedAppearance, out CharacterRecord created, out string error);

        if (passed)
        {
            // The hen name is cleaned and saved only after creation succeeds. A refused create
            // stores nothing.
            created.ChickenName = CleanHenName(request.ChickenName);
            _characters.SetChickenName(created.Id, created.ChickenName);
        }

        string feedback = passed
            ? $"Welcome to the meadow, {created.CharacterName}!"
            : error;
        _networkManager.ServerManager.Broadcast(conn, new CreateCharacterResultBroadcast { Passed = passed, Message = feedback });
        Debug.Log(passed
            ? $"[MeadowServer] {accountName} created {created.CharacterName} the {CharacterOptions.ClassName(created.ClassIndex)}."
            : $"[MeadowServer] {accountName} character creation refused: {error}");

        // Spawned only after the result broadcast, so the client hears the outcome before its
        // character appears.
        if (passed)
            SpawnCharacter(conn, created);
    }

    private void OnDeleteCharacterBroadcast(NetworkConnection conn, DeleteCharacterBroadcast request, FishNet.Transporting.Channel channel)
    {
        if (!TryGetAccount(conn, out string accountName))
            return;

        // No deleting while a character is in the world.
        if (_spawned.ContainsKey(conn))
            return;

        // Look up the name before deleting so the confirmation can say whose card
        // it is -- by the time the list is sent back below, the record is gone.
        CharacterRecord doomed = _characters.Get(accountName, request.CharacterId);
        // Delete is only tried when Get found the record. This keeps doomed non-null in the
        // messages below whenever passed is true.
        bool passed = doomed != null && _characters.Delete(accountName, request.CharacterId);

        Debug.Log(passed
            ? $"[MeadowServer] {accountName} deleted {doomed.CharacterName}."
            : $"[MeadowServer] {accountName} delete refused for {request.CharacterId}.");
        SendCharacterList(conn, accountName,
            message: passed ? $"{doomed.CharacterName} was deleted." : "Couldn't delete that character.");
    }

    /// <summary>
    /// The client is leaving the world for its character-select screen, without
    /// dropping its connection: its character is despawned and the list sent again.
    /// </summary>
    private void OnReturnToCharacterSelectBroadcast(NetworkConnection conn, ReturnToCharacterSelectBroadcast request, FishNet.Transporting.Channel channel)
    {
        if (!TryGetAccount(conn, out string accountName))
            return;

        // Despawning raises OnServerDespawning, so SaveOnDespawn saves the position and drops the
        // connection from _spawned before the list is resent. A connection with no spawned
        // character just gets its list again.
        if (_spawned.TryGetValue(conn, out NetworkObject networkObject) && networkObject != null)
            _networkManager.ServerManager.Despawn(networkObject);

        SendCharacterList(conn, accountName);
    }

    /// <summary>Spawns the player character object for a connection in the main
    /// scene and hands its identity the character record.</summary>
    private void SpawnCharacter(NetworkConnection conn, CharacterRecord character)
    {
        Vector3 spawnPosition;
        // A returning character goes back to its saved spot. Only a character with no saved
        // position gets a random point in the meadow.
        if (character.HasPosition)
        {
            spawnPosition = character.Position;
        }
        else
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * _spawnRadius;
            // The 2D offset goes on the XZ plane at height 1. For example, offset (2, -3) spawns
            // at (2, 1, -3).
            spawnPosition = new Vector3(offset.x, 1f, offset.y);
        }

        NetworkObject spawned = Instantiate(_playerPrefab, spawnPosition, Quaternion.identity);

        // The connection must be in MainScene before the spawn, so the object is created in a
        // scene this client already observes.
        _networkManager.SceneManager.AddConnectionToScene(conn, MainScene);
        _networkManager.ServerManager.Spawn(spawned, conn, MainScene);

        // Recorded before ApplyCharacter and the events below, so PlayersInWorld and TryGetPlayer
        // already see this player when OnPlayerEnteredWorld fires.
        _spawned[conn] = spawned;

        if (spawned.TryGetComponent(out PlayerIdentity identity))
        {
            identity.ApplyCharacter(character);

            // This subscription is the only path that saves the position on logout and removes the
            // entry from _spawned.
            identity.OnServerDespawning += SaveOnDespawn;

            if (spawned.TryGetComponent(out PlayerProgress progress))
                progress.ServerLoad(character);

            // Subscribed once per spawn. The health object goes away with the character on
            // despawn, so the handler doesn't pile up across sessions.
            if (spawned.TryGetComponent(out Health health))
                health.OnServerDied += OnPlayerKnockedOut;

            OnPlayerEnteredWorld?.Invoke(identity);
        }

        Debug.Log($"[MeadowServer] Spawned {character.CharacterName} ({character.AccountName}) at {spawnPosition} for connection {conn.ClientId}");
    }

    /// <summary>
    /// Called on the server the moment a player's Health reaches zero. After
    /// <see cref="_respawnSeconds"/> the player is put back at the meadow and
    /// their vitals refilled.
    /// </summary>
    private void OnPlayerKnockedOut(Health health)
    {
        if (health.TryGetComponent(out PlayerIdentity identity))
        {
            Debug.Log($"[MeadowServer] {identity.DisplayName} was knocked out.");

            MeadowChat chat = GetComponent<MeadowChat>();
            if (chat != null && identity.Owner != null)
                chat.SendSystemTo(identity.Owner, "You were knocked out! You'll wake up in a moment.");
        }

        StartCoroutine(WakeUp(health));
    }

    private IEnumerator WakeUp(Health health)
    {
        yield return new WaitForSeconds(_respawnSeconds);

        // Disconnected or logged out in the meantime; nothing to wake.
        if (health == null || !health.IsSpawned)
            yield break;

        // A one-shot teleport so the move isn't interpolated across the world.
        if (health.TryGetComponent(out FishNet.Component.Transforming.NetworkTransform networkTransform))
            networkTransform.Teleport();

        // Rolled even when an override is used, so the same random call happens whether or not a
        // test hooks in.
        Vector2 offset = UnityEngine.Random.insideUnitCircle * _spawnRadius;

        // Test-only seam: honor an override position before falling back to the
        // random meadow offset.
        Vector3? overridePosition = health.TryGetComponent(out PlayerIdentity identity)
            ? WakePositionOverride?.Invoke(identity)
            : null;
        health.transform.position = overridePosition
            ?? new Vector3(offset.x, 1f, offset.y);

        // The refills come after the move, so the player is back at full vitals only once
        // relocated.
        health.Restore();
        if (health.TryGetComponent(out Stamina stamina))
            stamina.Restore();
        if (health.TryGetComponent(out Mana mana))
            mana.Restore();

        if (health.TryGetComponent(out identity))
            Debug.Log($"[MeadowServer] {identity.DisplayName} woke up at {health.transform.position}.");
    }

    /// <summary>
    /// Watches the process that launched this one (passed via -exitWithParent) and
    /// stops the server and quits when it's gone. Polls on realtime.
    /// </summary>
    private IEnumerator ExitWithParentRoutine(int pid)
    {
        while (true)
        {
            // The first check happens 2 seconds in. Realtime waits keep polling even if
            // Time.timeScale is changed.
            yield return new WaitForSecondsRealtime(2f);
            bool parentAlive;
            try
            {
                // The using disposes the process handle on every poll, so handles don't accumulate
                // over long uptimes.
                using var parent = System.Diagnostics.Process.GetProcessById(pid);
                parentAlive = !parent.HasExited;
            }
            catch (Exception)
            {
                // GetProcessById throws ArgumentException once the pid no longer exists at all.
                parentAlive = false;
            }

            if (!parentAlive) break;
        }

        Debug.Log("[MeadowServer] The launcher window closed; shutting down.");
        // The server is stopped first, and the 1-second realtime wait gives the stop time to go
        // out to clients before the process quits.
        _networkManager.ServerManager.StopConnection(true);
        yield return new WaitForSecondsRealtime(1f);
        Application.Quit();
    }

    /// <summary>Fires at the start of a player's despawn, while their transform is
    /// still at its last server-known position, so that position is saved before the
    /// object is destroyed.</summary>
    private void SaveOnDespawn(PlayerIdentity identity)
    {
        // Unsubscribe first so a second despawn of the same identity can't save or raise
        // OnPlayerLeftWorld twice.
        identity.OnServerDespawning -= SaveOnDespawn;

        // Remove from the live map so AutosavePositions doesn't try to save a
        // despawning (or already-destroyed) object later.
        foreach (var kvp in _spawned)
        {
            // Matched by value because the connection key isn't known here. The removal is
            // followed at once by break, so the dictionary is never enumerated again after it
            // changes.
            if (kvp.Value == identity.NetworkObject)
            {
                _spawned.Remove(kvp.Key);
                break;
            }
        }

        // Test-only seam: honor an override logout position before falling back
        // to the transform's current pose.
        UnityEngine.Vector3 position = SavePositionOverride?.Invoke(identity)
            ?? identity.transform.position;
        _characters?.SavePosition(identity.CharacterId, position);
        Debug.Log($"[MeadowServer] Saved {identity.DisplayName} at {position}");
        OnPlayerLeftWorld?.Invoke(identity);
    }

    /// <summary>
    /// Normalises a hen name sent by a client: keeps letters, space and ' up to 14
    /// characters, trims, capitalises the first letter, and returns "Pip" when
    /// nothing usable survives.
    /// </summary>
    public static string CleanHenName(string name)
    {
        var kept = new System.Text.StringBuilder();
        string input = name ?? string.Empty;
        for (int index = 0; index < input.Length; index++)
        {
            char letter = input[index];
            // The limit counts kept characters, not input, so "J4ck" keeps "Jck". Trim runs after
            // the cap, so leading spaces use up part of the 14.
            if (kept.Length >= 14) break;
            if (char.IsLetter(letter) || letter == ' ' || letter == '\'')
                kept.Append(letter);
        }

        string trimmed = kept.ToString().Trim();
        // An empty, null or all-symbol name such as "123" becomes "Pip". Only the first letter is
        // changed, so "mO" becomes "MO".
        return trimmed.Length == 0
            ? "Pip"
            : char.ToUpperInvariant(trimmed[0]) + trimmed.Substring(1);
    }

    private bool TryGetAccount(NetworkConnection conn, out string accountName)
    {
        accountName = null;
        // A missing authenticator counts as no login, so every request is ignored.
        if (_authenticator != null && _authenticator.TryGetAccountName(conn, out accountName))
            return true;

        Debug.LogWarning($"[MeadowServer] Connection {conn.ClientId} has no logged-in account; ignoring.");
        return false;
    }
}
