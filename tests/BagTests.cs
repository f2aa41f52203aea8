using UnityEngine;
using Xunit;

[Collection("Game")]
public class BagTests
{
    [Fact]
    public void EquipAndUseOverTheNetwork()
    {
        PlayerIdentity me = Game.EnterWorld("bagger", "Tilly");
        Health health = me.GetComponent<Health>();
        var interaction = MeadowScenes.Manager.GetComponent<MeadowInteraction>();
        interaction.GiveItem(me, "stoneleaf_circlet", 1);
        interaction.GiveItem(me, "healing_draught", 2);
        Game.Until(() => ClientInventory.Count("healing_draught") == 2, what: "the given items");

        // Worn gear leaves the bag for WORN and its +12 max health reaches the HUD.
        string screen = Game.Console("key I", "click Equip", "wait 0.3");
        Assert.Equal("stoneleaf_circlet", ClientInventory.Equipped[GearSlot.Head]);
        Assert.Contains("[Label hud-health-text] 112 / 112", screen);
        Assert.Contains("[Button] Unequip", screen);
        Assert.Contains("Bag: 2 items", screen);

        // Food at full health is refused and kept; hurt, it heals and one is taken.
        Assert.Contains("You're already feeling fine.", Game.Console("click Use", "wait 0.3"));
        Assert.Equal(2, ClientInventory.Count("healing_draught"));
        health.Damage(50);
        Game.Console("wait 0.3", "click Use", "wait 0.3");
        Assert.Equal(97, health.Current);
        Assert.Equal(1, ClientInventory.Count("healing_draught"));

        // Hurt within 6 s, gear stays on.
        Assert.Contains("in the middle of a fight", Game.Console("click Unequip", "wait 0.3"));
        Assert.Equal(112, health.Max);

        // Hovered in the bag, 1 puts it on the belt (kept for the character); Ctrl+1 uses it.
        Game.Console("hover Healing draught", "key 1", "key I", "wait 0.3");
        Assert.Equal("healing_draught,,,", PlayerPrefs.GetString("quickslots.Tilly"));
        health.Damage(20);
        Game.Console("key Ctrl+1", "wait 0.3");
        Assert.Equal(112, health.Current);
        Assert.Equal(0, ClientInventory.Count("healing_draught"));
        Game.LogOut();
    }
}
