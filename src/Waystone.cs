using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The wayshrine: a stone at a world point. Interact with it once and you've attuned — the place
/// is then a travel destination from any other waystone.
/// </summary>
public class Waystone : Interactable
{
    // World ids of every enabled stone in the scene, for reverse lookup by travel requests.
    private static readonly Dictionary<string, Waystone> ById = new Dictionary<string, Waystone>();

    /// <summary>
    /// A null id is looked up as an empty string, which is never registered, so it finds nothing
    /// rather than throwing.
    /// </summary>
    public static bool TryGetStone(string id, out Waystone stone) =>
        ById.TryGetValue(id ?? "", out stone) && stone != null;

    public static IEnumerable<Waystone> AllStones => ById.Values;

    /// <summary>Where travellers arrive: a couple of steps in front of the stone, not on it.</summary>
    public Vector3 ArrivalPoint
    {
        get
        {
            Vector3 p = transform.position + transform.forward * 2.5f;
            // Height is fixed at 1 rather than taken from the stone, so every arrival lands at the
            // same height.
            p.y = 1f;
            return p;
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Stones with no id are never registered, so they can't be listed or travelled to.
        if (!string.IsNullOrEmpty(Id)) ById[Id] = this;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // Only remove the entry if it still points at this stone.
        if (!string.IsNullOrEmpty(Id) && ById.TryGetValue(Id, out Waystone stone) && stone == this)
            ById.Remove(Id);
    }

    public override string ServerInteract(PlayerIdentity player, MeadowInteraction interaction)
    {
        TravelManager travel = TravelManager.Instance;
        // Without a TravelManager in the scene the stone neither attunes nor opens a menu.
        if (travel == null) return "The stone is silent.";

        return travel.OpenFor(player, this);
    }
}
