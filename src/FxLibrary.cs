using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Reusable one-off game effects, in the scene.  FxLibrary.Play("impact", pos, rot) throws one of the
/// configured prefabs down and it deletes itself when done.  A monster's death drops coins, and fireflies
/// gather around the local player at night.</summary>
public class FxLibrary : MonoBehaviour
{
    [SerializeField] Entry[] _effects = System.Array.Empty<Entry>();

    readonly Dictionary<string, Entry> _byId = new();
    readonly List<GameObject> _fireflies = new();
    float _nextNightCheck;

    /// <summary>Sets the effect list from code.</summary>
    public void Configure(Entry[] effects)
    {
        _effects = effects;
        // Awake may have run already, on the old list: the lookup follows the new one.
        _byId.Clear();
        foreach (var e in _effects)
        {
            // Entries without a prefab or id are skipped; on a repeated id the later entry wins.
            if (e.Prefab != null && !string.IsNullOrEmpty(e.Id)) _byId[e.Id] = e;
        }
    }

    void Awake()
    {
        if (MeadowServer.IsServerLaunch) { enabled = false; return; }   // no client art on the server build
        _instance = this;
        Configure(_effects);
        Health.OnClientDied += OnSomethingDied;
    }

    static void OnSomethingDied(Health health)
    {
        // Only monsters drop coins; other deaths raised by Health play nothing here.
        if (health != null && health.TryGetComponent(out Monster _))
        {
            Play("coins", health.transform.position + Vector3.up * 0.8f, Quaternion.identity);
        }
    }

    void OnDestroy()
    {
        Health.OnClientDied -= OnSomethingDied;
        // Only clears the static if it still points here, so a newer library is not unset.
        if (_instance == this) _instance = null;
    }

    static FxLibrary _instance;

    /// <summary>Play the effect with that Id at a point (seconds = how long an endless one lasts, scale and an
    /// optional object to follow).</summary>
    public static GameObject Play(string id, Vector3 position, Quaternion rotation, float seconds = 0f, float scale = 1f, Transform follow = null)
    {
        // Returns null, with nothing spawned, when no library is live (server build or before
        // Awake), the id is empty, or no usable entry has that id.
        if (_instance == null || string.IsNullOrEmpty(id) || !_instance._byId.TryGetValue(id, out var entry)) return null;
        var fx = Instantiate(entry.Prefab, position, rotation, follow);
        // Caller scale times the entry's own, with 0 or below treated as 1: scale 2 on an entry of
        // 1.5 grows the prefab's scale by 3.
        fx.transform.localScale *= scale * (entry.Scale > 0 ? entry.Scale : 1f);
        if (seconds <= 0f)
        {
            // Half a second is the minimum life, even for a prefab with no particle systems.
            float longest = 0.5f;
            foreach (var particles in fx.GetComponentsInChildren<ParticleSystem>())
            {
                var m = particles.main;
                // A looping system would never finish, so it counts as 3 s; otherwise the last
                // particle dies at duration plus its longest lifetime.
                longest = Mathf.Max(longest, m.loop ? 3f : m.duration + m.startLifetime.constantMax);
            }
            // Capped at 5 s, so a long non-looping system is cut off early unless the caller gives
            // seconds.
            seconds = Mathf.Min(longest, 5f);
        }
        Destroy(fx, seconds);
        return fx;
    }

    /// <summary>Same, on top of someone.</summary>
    public static GameObject On(string id, Transform who, float seconds = 0f, float scale = 1f, float height = 1f)
        => who == null ? null : Play(id, who.position + Vector3.up * height, who.rotation, seconds, scale, who);

    /// <summary>A little bolt that travels from here to there and pops an effect.</summary>
    public static void Projectile(string bolt, string impact, Transform from, Transform to, float speed = 20f)
    {
        if (_instance == null || from == null || to == null) return;
        var start = from.position + Vector3.up * 1.2f + from.forward * 0.5f;
        var direction = (to.position + Vector3.up * 1f) - start;
        // Bolt life is the flight time plus 0.3 s, held to 0.4–2.5 s; at 20 m/s over 10 m that is
        // 0.8 s. Under 0.1 m apart it faces the caster's way.
        Play(bolt, start, direction.sqrMagnitude > 0.01f ? Quaternion.LookRotation(direction) : from.rotation,
            Mathf.Clamp(direction.magnitude / speed + 0.3f, 0.4f, 2.5f));
        // The impact is timed to the unclamped flight time, so it can land after a far bolt has
        // already vanished.
        _instance.StartCoroutine(_instance.ImpactLater(impact, to, direction.magnitude / speed));
    }

    IEnumerator ImpactLater(string impact, Transform to, float delay)
    {
        yield return new WaitForSeconds(delay);
        // If the target was destroyed meanwhile, On receives null and plays nothing.
        On(impact, to);
    }

    /// <summary>Fireflies around the local player at night (after 20:30 or before 5:30), outside shared
    /// dungeons; checked once a second, far ones are dropped and up to six are kept around.</summary>
    void Update()
    {
        // Runs once a second on unscaled time, so a paused or slowed game still checks.
        if (Time.unscaledTime < _nextNightCheck) return;
        _nextNightCheck = Time.unscaledTime + 1f;
        Transform me = null;
        foreach (var identity in PlayerIdentity.Active)
        {
            // The last owned identity in the list is taken as the local player.
            if (identity != null && identity.IsOwner) me = identity.transform;
        }
        float hour = DayNightCycle.Hour;
        // The hour compare only covers the night because it wraps through midnight: 21.0 and 3.0
        // pass, 12.0 fails.
        bool firefliesOut = me != null && CharacterScreen.InWorld
            && (hour > 20.5f || hour < 5.5f)
            && (!DungeonCatalog.TryGetAt(me.position, out var dungeon) || dungeon.Personal);
        if (!firefliesOut)
        {
            foreach (var fly in _fireflies) if (fly != null) Destroy(fly);
            _fireflies.Clear();
            return;
        }
        // Removes flies already destroyed elsewhere before their positions are read below.
        _fireflies.RemoveAll(f => f == null);
        for (int i = _fireflies.Count - 1; i >= 0; i--)
        {
            if (Vector3.Distance(_fireflies[i].transform.position, me.position) > 25f)
            {
                Destroy(_fireflies[i]);
                _fireflies.RemoveAt(i);
            }
        }
        while (_fireflies.Count < 6)
        {
            // A random direction at 6–16 m, always outside 6 m; a zero vector from
            // insideUnitCircle normalizes to zero and lands on the player.
            var spot = Random.insideUnitCircle.normalized * Random.Range(6f, 16f);
            // 600 s life; night flies are normally replaced or cleared well before.
            var firefly = Play("fireflies", me.position + new Vector3(spot.x, 0.8f, spot.y), Quaternion.identity, 600f);
            // Stops when no "fireflies" effect is configured, so the loop cannot spin forever.
            if (firefly == null) break;
            _fireflies.Add(firefly);
        }
    }

    /// <summary>One effect: an id, the prefab, and how big to play it.</summary>
    [System.Serializable] public struct Entry
    {
        public string Id;
        public GameObject Prefab;
        [Tooltip("Size multiplier for this effect.")] public float Scale;
    }
}
