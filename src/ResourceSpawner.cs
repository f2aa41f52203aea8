using System.Collections;
using System.Collections.Generic;
using FishNet.Managing;
using UnityEngine;

/// <summary>
/// Keeps the world supplied. Each gathering spot belongs to a kind (a vein
/// of copper, a patch of pine): at any time only a few of each kind are out,
/// so players have to go looking for them. After a spot is harvested, and a
/// random wait, another spot of the same kind opens.
/// Starts once the server is running, a frame after, so every spot has
/// been placed before the kind lists are built.
/// </summary>
public class ResourceSpawner : MonoBehaviour
{
    /// <summary>
    /// Set only after the server is up and kinds are grouped; null on clients and before then.
    /// </summary>
    public static ResourceSpawner Instance { get; private set; }

    [System.Serializable]
    public struct Pool
    {
        public string Kind;
        [Tooltip("How many of this kind are out at once.")]
        public int Out;
        public float MinRespawnSeconds;
        public float MaxRespawnSeconds;
    }

    [SerializeField]
    private Pool[] _pools =
    {
        new() { Kind = "meadowstone_outcrop", Out = 5,
            MinRespawnSeconds = 60, MaxRespawnSeconds = 180 },
        new() { Kind = "copper_vein", Out = 3,
            MinRespawnSeconds = 90, MaxRespawnSeconds = 240 },
        new() { Kind = "tin_vein", Out = 3,
            MinRespawnSeconds = 90, MaxRespawnSeconds = 240 },
        new() { Kind = "glimmer_deposit", Out = 1,
            MinRespawnSeconds = 300, MaxRespawnSeconds = 600 },
        new() { Kind = "pine_tree", Out = 6,
            MinRespawnSeconds = 60, MaxRespawnSeconds = 180 },
        new() { Kind = "oak_tree", Out = 4,
            MinRespawnSeconds = 90, MaxRespawnSeconds = 240 },
        new() { Kind = "birch_tree", Out = 3,
            MinRespawnSeconds = 90, MaxRespawnSeconds = 240 },
    };

    private readonly Dictionary<string, List<ResourceNode>> _byKind = new();
    private NetworkManager _networkManager;
    private MeadowInteraction _interaction;
    private MeadowServer _server;
    private bool _started;

    private void Awake()
    {
        _networkManager = GetComponent<NetworkManager>();
        _interaction = GetComponent<MeadowInteraction>();
        _server = GetComponent<MeadowServer>();
    }

    private IEnumerator Start()
    {
        yield return new WaitUntil(() => _networkManager.IsServerStarted);
        // The extra frame lets every spot register in Interactable.All first.
        yield return null;
        Instance = this;
        foreach (var interactable in Interactable.All)
            if (interactable is ResourceNode node && !string.IsNullOrEmpty(node.Kind))
            {
                if (!_byKind.TryGetValue(node.Kind, out var list)) _byKind[node.Kind] = list = new List<ResourceNode>();
                list.Add(node);
            }

        var pooled = 0;
        foreach (var pool in _pools)
        {
            if (!_byKind.TryGetValue(pool.Kind, out var spots)) continue;
            // Every spot of a pooled kind starts closed; kinds without a pool entry keep their
            // placed state.
            foreach (var spot in spots) spot.SetAvailable(false);
            // A random few of each kind start out.
            var shuffled = new List<ResourceNode>(spots);
            Shuffle(shuffled);
            // Opens up to Out spots; a kind with 2 spots and Out 3 opens both.
            for (var i = 0; i < Mathf.Min(pool.Out, shuffled.Count); i++)
                shuffled[i].SetAvailable(true);
            pooled += spots.Count;
            Debug.Log($"[Resources] {pool.Kind}: {Mathf.Min(pool.Out, spots.Count)} of {spots.Count} spots out");
        }
        // With no pooled spots at all, harvests never schedule respawns.
        _started = pooled > 0;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Called after a harvest; schedules another spot of the same
    /// kind to open after a random wait.</summary>
    public void Harvested(ResourceNode node)
    {
        if (!_started) return;
        var pool = System.Array.Find(_pools, p => p.Kind == node.Kind);
        // A kind with no pool entry matches the default struct, whose Kind is null, so nothing
        // respawns.
        if (string.IsNullOrEmpty(pool.Kind)) return;
        // Float Random.Range includes both ends, e.g. 90..240 seconds.
        StartCoroutine(Respawn(pool, node, Random.Range(
            pool.MinRespawnSeconds, pool.MaxRespawnSeconds)));
    }

    private IEnumerator Respawn(Pool pool, ResourceNode used, float seconds)
    {
        // Scaled time, so pausing time scale also delays respawns.
        yield return new WaitForSeconds(seconds);
        if (!_byKind.TryGetValue(pool.Kind, out var spots)) yield break;
        // Prefer another spot nobody's standing at; failing that, any closed one.
        var idle = spots.FindAll(s => s != null && !s.Available && s != used && !SomeoneNear(s.transform.position));
        if (idle.Count == 0)
            idle = spots.FindAll(s => s != null && !s.Available);
        // All spots already open: the count stays as is.
        if (idle.Count == 0) yield break;
        var pick = idle[Random.Range(0, idle.Count)];
        _interaction.SetAvailable(pick, true, 0f);
        Debug.Log($"[Resources] A {pool.Kind} appeared at {pick.Id} after {seconds:0} s");
    }

    private bool SomeoneNear(Vector3 position)
    {
        if (_server == null) return false;
        foreach (var player in _server.PlayersInWorld)
            if (player != null && (player.transform.position - position).sqrMagnitude < 36f)
                return true;
        return false;
    }

    private static void Shuffle<T>(List<T> list)
    {
        // Fisher–Yates; j includes i so every order is equally likely.
        for (var i = list.Count - 1; i > 0; i--)
        {
            var j = Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}
