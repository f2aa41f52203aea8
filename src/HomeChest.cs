using UnityEngine;

/// <summary>
/// The chest in your own house. E asks the server to send you what your storage holds, and
/// the empty answer opens the storage panel on the client.
/// </summary>
public class HomeChest : Interactable
{
    public override string ServerInteract(PlayerIdentity player, MeadowInteraction interaction)
    {
        // The storage contents go out before the empty answer, which the client reads as "open the
        // panel".
        interaction.SendStorageTo(player);
        return string.Empty;
    }
}
