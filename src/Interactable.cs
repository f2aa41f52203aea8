using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A thing a player can press E on: a signpost, a door, a workbench, a gathering spot.
/// The id is the contract: the world has the same id on server and client, the server
/// decides what happens, and the client only ever asks by id.
/// </summary>
public abstract class Interactable : MonoBehaviour
{
    /// <summary>Instances register by id for the server's lookups. Several copies of an id
    /// may live in different scenes, so server-side lookups are scene-scoped.</summary>
    private static readonly Dictionary<string, List<Interactable>> ById = new();

    /// <summary>Every registered interactable, in every scene.</summary>
    public static IEnumerable<Interactable> All
    {
        // Lazy: adding or removing an interactable while this is being walked would break the
        // enumeration, so callers must not enable or disable interactables during the loop.
        get
        {
            foreach (List<Interactable> instances in ById.Values)
            {
                foreach (Interactable interactable in instances)
                {
                    yield return interactable;
                }
            }
        }
    }

    [Tooltip("Stable id, the same on server and clients. Set by Meadow Bound > Rebuild Meadow Dressing.")]
    [SerializeField] private string _id;
    [Tooltip("What the prompt calls this, e.g. \"Signpost\".")]
    [SerializeField] private string _label = "Thing";
    [Tooltip("The prompt's verb, e.g. \"Read\".")]
    [SerializeField] private string _verb = "Use";
    [Tooltip("How close a player must be, in metres from the player's centre.")]
    [SerializeField] private float _range = 2.5f;

    public string Id => _id;
    public virtual string Label => _label;
    public virtual string Verb => _verb;
    public float Range => _range;

    /// <summary>Whether this can be used right now; unavailable ones get no prompt.</summary>
    public bool Available { get; private set; } = true;

    /// <summary>Looks an interactable up by id alone; the first live copy wins.</summary>
    public static bool TryGet(string id, out Interactable interactable)
    {
        interactable = null;
        // A null or empty id never matches anything.
        if (string.IsNullOrEmpty(id) || !ById.TryGetValue(id, out List<Interactable> instances))
        {
            return false;
        }

        foreach (Interactable instance in instances)
        {
            // Unity-destroyed entries can linger until OnDisable runs; they compare equal to null
            // and are skipped.
            if (instance != null)
            {
                interactable = instance;
                return true;
            }
        }
        return false;
    }

    /// <summary>Looks an interactable up in one scene: where the server's answers live.</summary>
    public static bool TryGet(string id, UnityEngine.SceneManagement.Scene scene, out Interactable interactable)
    {
        interactable = null;
        if (string.IsNullOrEmpty(id) || !ById.TryGetValue(id, out List<Interactable> instances))
        {
            return false;
        }

        foreach (Interactable instance in instances)
        {
            // Scene equality tells apart copies of the same id in separate loaded scenes.
            if (instance != null && instance.gameObject.scene == scene)
            {
                interactable = instance;
                return true;
            }
        }
        return false;
    }

    /// <summary>Where each copy of an id lives, for the log.</summary>
    public static string DescribeCopies(string id)
    {
        if (string.IsNullOrEmpty(id) || !ById.TryGetValue(id, out List<Interactable> instances))
        {
            return "none";
        }
        List<string> names = new();
        foreach (Interactable instance in instances)
        {
            names.Add(instance != null ? $"{instance.gameObject.scene.name}#{instance.gameObject.scene.handle}" : "(destroyed)");
        }
        return string.Join(", ", names);
    }

    /// <summary>The dressing rebuild gives every instance its reading up front.</summary>
    public void Configure(string id, string label, string verb, float range)
    {
        _id = id;
        _label = label;
        _verb = verb;
        _range = range;
    }

    /// <summary>Server-only. The server's words to the player who used this.</summary>
    public abstract string ServerInteract(PlayerIdentity player, MeadowInteraction interaction);

    protected virtual void OnEnable()
    {
        // An interactable without an id is never registered, so it can get no prompt and no
        // lookup.
        if (string.IsNullOrEmpty(_id))
        {
            Debug.LogWarning($"[Interactable] {name} has no id; it can't be used.", this);
            return;
        }
        if (!ById.TryGetValue(_id, out List<Interactable> instances))
        {
            ById[_id] = instances = new List<Interactable>();
        }
        foreach (Interactable other in instances)
        {
            // A duplicate in the same scene is only logged; both stay registered, and lookups
            // return whichever registered first.
            if (other != null && other != this && other.gameObject.scene == gameObject.scene)
            {
                Debug.LogWarning($"[Interactable] Duplicate id {_id} on {name} and {other.name}.", this);
            }
        }
        // OnEnable can run again after a disable, so this avoids a double entry.
        if (!instances.Contains(this))
        {
            instances.Add(this);
        }
    }

    protected virtual void OnDisable()
    {
        if (!string.IsNullOrEmpty(_id) && ById.TryGetValue(_id, out List<Interactable> instances))
        {
            instances.Remove(this);
            if (instances.Count == 0)
            {
                // Empty lists are dropped so All and the lookups never see a dead key.
                ById.Remove(_id);
            }
        }
    }

    /// <summary>Hides or shows this interactable's visible parts. Server-authoritative:
    /// the server remembers it (MeadowInteraction) and tells clients.</summary>
    public void SetAvailable(bool available)
    {
        Available = available;
        // Includes inactive children, so renderers under disabled objects follow the state too.
        // Colliders and other components are left as they are.
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = available;
        }
    }
}
