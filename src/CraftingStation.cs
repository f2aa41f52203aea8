using UnityEngine;

/// <summary>
/// A workbench, a cooking pot, later a forge. The station says what it is (its RecipeCatalog
/// key); the recipe list and every crafting rule live on the server. E sends the same
/// InteractBroadcast every interactable takes, and InteractionClient turns a good answer
/// into CraftingPanel.OnStationOpened.
/// </summary>
public class CraftingStation : Interactable
{
    [Tooltip("RecipeCatalog station id, e.g. crafting_table or cooking_pot.")]
    [SerializeField] private string _station;

    public string Station => _station;

    /// <summary>Dressing gives every instance its station up front.</summary>
    public void SetStation(string station) => _station = station;

    /// <summary>
    /// Nothing happens here beyond answering; the recipe check and the craft itself come with
    /// CraftBroadcast.
    /// </summary>
    public override string ServerInteract(PlayerIdentity player, MeadowInteraction interaction)
    {
        // An empty answer is what tells the client to open its crafting panel.
        return string.Empty;
    }
}
