/// <summary>One line of an item bag: how many of which item.</summary>
public readonly struct ItemAmount
{
    public readonly string ItemId;
    public readonly int Quantity;

    public ItemAmount(string itemId, int quantity) { ItemId = itemId; Quantity = quantity; }
}
