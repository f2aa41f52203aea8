using UnityEngine;

/// <summary>
/// An outcrop, ore vein, or tree. Mining or chopping it yields items
/// straight into the bags and a bit of the matching skill; the spot then
/// goes away until ResourceSpawner opens another of its kind.
/// </summary>
public class ResourceNode : Interactable
{
    /// <summary>
    /// Empty kind keeps the spot out of the spawner, so after one harvest it never reopens.
    /// </summary>
    [Tooltip("Groups spots that share a pool, e.g. \"copper_vein\" (ResourceSpawner keeps a few of each out).")]
    [SerializeField]
    private string _kind;
    [Tooltip("ItemCatalog id this gives.")]
    [SerializeField]
    private string _itemId;
    [SerializeField]
    private int _minQuantity = 1;
    [SerializeField]
    private int _maxQuantity = 2;
    [Tooltip("LifeSkills id it levels.")]
    [SerializeField]
    private string _skill = "mining";
    [SerializeField]
    private int _xp = 12;

    public string Kind => _kind;
    public string ItemId => _itemId;
    public string Skill => _skill;

    public void SetYield(string kind, string itemId, int minQuantity, int maxQuantity,
        string skill, int xp)
    {
        _kind = kind;
        _itemId = itemId;
        _minQuantity = minQuantity;
        _maxQuantity = maxQuantity;
        _skill = skill;
        _xp = xp;
    }

    public override string ServerInteract(PlayerIdentity player, MeadowInteraction interaction)
    {
        // An unknown item id gives nothing, no xp and leaves the spot open.
        if (!ItemCatalog.TryGet(_itemId, out var item))
            return "Nothing worth taking.";
        // Random.Range excludes its int max, so +1 makes the bounds inclusive: 1..2 gives 1 or 2.
        var quantity = Random.Range(_minQuantity, _maxQuantity + 1);
        // carried is what GiveItem reports, which may differ from quantity; the message shows
        // both.
        var carried = interaction.GiveItem(player, _itemId, quantity);
        if (player.TryGetComponent(out PlayerProgress progress))
            progress.AddSkillXp(_skill, _xp);
        // Closes the spot before the spawner is told, so its respawn pick sees it closed.
        interaction.SetAvailable(this, false, 0f);
        ResourceSpawner.Instance?.Harvested(this);
        // Only woodcutting reads as "cut"; every other skill says "mined".
        var verb = _skill == "woodcutting" ? "cut" : "mined";
        var amount = quantity == 1
            ? $"a {item.Name.ToLowerInvariant()}" : $"{quantity} {item.PluralName.ToLowerInvariant()}";
        return $"You {verb} {amount}. ({carried} carried)";
    }
}
