using System;
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

/// <summary>
/// Server-side spawner for exactly one <see cref="Monster"/>. Places one in the
/// world when the server starts, waits after each defeat and spawns another.
/// </summary>
public class MonsterSpawner : MonoBehaviour
{
    /// <summary>
    /// Fired on the server right after it has spawned a monster, so the
    /// matching quest collector can attach to that instance. The spawner
    /// itself stays ignorant of quests.
    /// </summary>
    public static event Action<MonsterSpawner, Monster> OnServerSpawned;

    [Tooltip("Seconds until a defeated monster comes back; below zero = never (dungeon bosses).")]
    [SerializeField] private float _respawnSeconds = 45f;
    [SerializeField] private NetworkObject _prefab;

    private NetworkManager _networkManager;
    private NetworkObject _current;
    private bool _spawnedOnce;
    /// <summary>
    /// Below zero means no respawn is queued.
    /// </summary>
    private float _respawnAt = -1f;

    /// <summary>Sets the prefab to spawn and the respawn delay.</summary>
    public void Configure(NetworkObject prefab, float respawnSeconds)
    {
        _prefab = prefab;
        _respawnSeconds = respawnSeconds;
    }

    private void Start()
    {
        _networkManager = InstanceFinder.NetworkManager;
        // Subscribing before checking IsServerStarted covers a server that starts either before or
        // after this Start.
        _networkManager.ServerManager.OnServerConnectionState += OnServerConnectionState;
        if (_networkManager.IsServerStarted)
        {
            SpawnNow();
        }
    }

    private void OnDestroy()
    {
        if (_networkManager != null)
        {
            // Unsubscribing keeps the manager from calling into this destroyed spawner.
            _networkManager.ServerManager.OnServerConnectionState -= OnServerConnectionState;
        }
    }

    private void OnServerConnectionState(ServerConnectionStateArgs args)
    {
        // Server just started (we may have woken up after it did).
        if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Started && _current == null)
        {
            // The _current check stops a second monster when Start has already spawned one.
            SpawnNow();
        }
    }

    private void Update()
    {
        if (_networkManager == null || !_networkManager.IsServerStarted || _prefab == null)
        {
            return;
        }

        // Queue a respawn once the current one is gone.
        if (_current == null && _respawnAt < 0f && _respawnSeconds >= 0f && _spawnedOnce)
        {
            // Queued only once per defeat, since the _respawnAt guard stops the deadline moving
            // every frame. A monster gone at 100s with a 45s delay comes back at 145s.
            _respawnAt = Time.time + _respawnSeconds;
        }

        if (_respawnAt >= 0f && Time.time >= _respawnAt)
        {
            SpawnNow();
        }
    }

    private void SpawnNow()
    {
        // Cleared before the early returns, so a deadline that has passed cannot call this again
        // on every frame.
        _respawnAt = -1f;
        if (_prefab == null)
        {
            return;
        }
        // No respawn ever: a monster with a negative delay is spawned only once.
        if (_spawnedOnce && _respawnSeconds < 0f)
        {
            return;
        }
        // Set before spawning, so a negative delay blocks every later spawn, even one started by a
        // server restart.
        _spawnedOnce = true;

        _current = Instantiate(_prefab, transform.position, transform.rotation);
        // Spawn into the same scene as this object.
        _networkManager.ServerManager.Spawn(_current, null, gameObject.scene);

        if (_current.TryGetComponent(out Monster monster))
        {
            // Listeners hear only of prefabs that carry a Monster component.
            OnServerSpawned?.Invoke(this, monster);
        }
        Debug.Log($"[MonsterSpawner] Spawned {_prefab.name} at {transform.position}");
    }
}
