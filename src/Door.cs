using FishNet.Component.Transforming;
using UnityEngine;

/// <summary>
/// A door that leads to the other door, in the same scene. Interact sends the one who used
/// it through; nothing else happens, because a door that yells over chat is doing the wrong
/// job.
/// </summary>
public class Door : Interactable
{
    [Tooltip("Id of the door on the other side, in the same scene.")]
    [SerializeField] private string _targetId;
    [Tooltip("How far in front of the other door you arrive, in metres.")]
    [SerializeField] private float _arriveDistance = 1.6f;

    /// <summary>Dressing gives every instance its target up front.</summary>
    public void SetTarget(string targetId) => _targetId = targetId;

    /// <summary>Where a player who comes through here stands: just ahead of this door.</summary>
    public Vector3 ArrivalPoint => transform.position + transform.forward * _arriveDistance;

    public override string ServerInteract(PlayerIdentity player, MeadowInteraction interaction)
    {
        // The target must be a Door in the player's own scene; a copy of the same id in another
        // scene does not count.
        if (!Interactable.TryGet(_targetId, player.gameObject.scene, out Interactable other)
            || other is not Door target)
        {
            Debug.LogWarning($"[Door] {Id} leads to {_targetId}, which isn't in {player.gameObject.scene.name}.");
            return "It's locked.";
        }

        // The player's NetworkTransform interpolates movement over a few snapshots, so a
        // plain SetPositionAndRotation gets chewed back toward where they walked from.
        if (player.TryGetComponent(out NetworkTransform network))
        {
            // Must come before the move, or the interpolation pulls the player back toward the old
            // spot.
            network.Teleport();
        }

        // Keep the height they walked in at and stand just ahead of the other door, facing
        // away from its threshold.
        Vector3 arrival = target.ArrivalPoint;
        // ArrivalPoint's height comes from the door's pivot, so the player's own height is kept in
        // its place.
        arrival.y = player.transform.position.y;
        player.transform.SetPositionAndRotation(arrival, Quaternion.LookRotation(target.transform.forward, Vector3.up));
        Debug.Log($"[Door] {player.DisplayName} went through {Id} to {target.Id}");
        return string.Empty;
    }
}
