using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Tells a player's client which monster attacked them, so targeting on that
/// client can react to it.
/// </summary>
public class PlayerTargeting : NetworkBehaviour
{
    /// <summary>The server uses this to show who attacked this player.</summary>
    [Server]
    public void AttackedBy(NetworkObject source)
    {
        // Nothing is sent when there is no source or no active owning connection.
        if (source != null && Owner != null && Owner.IsActive)
        {
            AttackedTargetRpc(Owner, source);
        }
    }

    [TargetRpc]
    private void AttackedTargetRpc(NetworkConnection connection, NetworkObject source)
    {
        // The source may have despawned before this arrives, or may not be a monster. Either way
        // it is ignored.
        if (source != null && source.TryGetComponent(out Monster monster))
        {
            TargetingClient.OnAttackedBy(monster);
        }
    }
}
