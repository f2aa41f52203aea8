using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A one-way portal. An entrance portal starts a trip into its dungeon; an exit portal takes
/// whoever uses it back out.
/// </summary>
public class DungeonPortal : Interactable
{
    [SerializeField] string _dungeonId = DungeonCatalog.GolemCave;
    [SerializeField] bool _isExit;

    /// <summary>Each dungeon's entrance, registered as it switches in, so an exit can find its way back.</summary>
    static readonly Dictionary<string, DungeonPortal> Entrances = new();

    public string DungeonId => _dungeonId;
    public bool IsExit => _isExit;

    /// <summary>Where a player leaving the dungeon is put back.</summary>
    public static bool TryGetReturnPoint(string dungeonId, out Vector3 position)
        => TryGetReturnPoint(dungeonId, out position, out _);

    /// <summary>Where and which way: in front of the entrance, facing the way it faces.</summary>
    public static bool TryGetReturnPoint(string dungeonId, out Vector3 position, out Quaternion facing)
    {
        position = default;
        facing = Quaternion.identity;
        // Also false when the registered portal has been destroyed without being disabled first.
        if (!Entrances.TryGetValue(dungeonId, out DungeonPortal entrance) || entrance == null)
        {
            return false;
        }

        // Seven units out along the entrance's forward, at a fixed height of 1, whatever the
        // entrance's own height.
        position = entrance.transform.position + entrance.transform.forward * 7f;
        position.y = 1f;
        facing = Quaternion.LookRotation(entrance.transform.forward, Vector3.up);
        return true;
    }

    public void ConfigurePortal(string dungeonId, bool isExit)
    {
        // An enabled portal is registered under what it was: it moves to what it is now.
        bool enabledNow = isActiveAndEnabled;
        if (enabledNow) OnDisable();
        _dungeonId = dungeonId;
        _isExit = isExit;
        if (enabledNow) OnEnable();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        if (!_isExit)
        {
            // Last enabled wins: a second entrance for the same id replaces the first.
            Entrances[_dungeonId] = this;
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // Removes the entry only if it still points at this portal, so disabling a replaced
        // entrance leaves the newer one registered.
        if (!_isExit && Entrances.TryGetValue(_dungeonId, out DungeonPortal entrance) && entrance == this)
        {
            Entrances.Remove(_dungeonId);
        }
    }

    public override string ServerInteract(PlayerIdentity player, MeadowInteraction interaction)
    {
        DungeonManager manager = DungeonManager.Instance;
        if (manager == null)
        {
            return "The way is shut.";
        }

        // Exit portals ignore their own dungeon id and leave whatever the manager has the player
        // in.
        return _isExit ? manager.Leave(player) : manager.Enter(player, _dungeonId);
    }
}
