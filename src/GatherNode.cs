using UnityEngine;

/// <summary>
/// A wooded log, a mossy stone: press E, take some, come back later. The server grants the
/// items, awards skill experience and hides the node until it regrows.
/// </summary>
public class GatherNode : Interactable
{
    [Tooltip("ItemCatalog id this gives.")]
    [SerializeField] private string _itemId;
    [SerializeField] private int _quantity = 1;
    [Tooltip("Seconds until it can be picked again.")]
    [SerializeField] private float _regrowSeconds = 120f;

    public string ItemId => _itemId;

    /// <summary>Dressing gives every instance its yield up front.</summary>
    public void SetYield(string itemId, int quantity, float regrowSeconds)
    {
        _itemId = itemId;
        _quantity = quantity;
        _regrowSeconds = regrowSeconds;
    }

    public override string ServerInteract(PlayerIdentity player, MeadowInteraction interaction)
    {
        // An unknown item id gives nothing: no XP and no regrow, and the node stays available.
        if (!ItemCatalog.TryGet(_itemId, out ItemCatalog.Item item))
        {
            return "Nothing worth taking.";
        }
        // held is the carried total GiveItem reports back, shown in the message.
        int held = interaction.GiveItem(player, _itemId, _quantity);

        // Stone is mined, not foraged; either way the same little bow.
        if (player.TryGetComponent(out PlayerProgress progress))
        {
            progress.AddSkillXp(_itemId == "mossy_stone" ? "mining" : "foraging", 10);
        }

        // Hidden even when XP could not be given, since the items were granted already.
        interaction.SetAvailable(this, false, _regrowSeconds);
        // For example, a quantity of 1 reads "a stick" and 3 reads "3 sticks", both lowercased
        // from the catalog names.
        string got = _quantity == 1 ? $"a {item.Name.ToLowerInvariant()}" : $"{_quantity} {item.PluralName.ToLowerInvariant()}";
        return $"You gathered {got}. ({held} carried)";
    }
}
