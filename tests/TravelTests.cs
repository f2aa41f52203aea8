/*
 * Tests waystone travel through the UI. `Use` places the player on a stone's arrival point,
 * presses R and returns the console screen. The first test uses two stones, travels back and opens
 * the map. The second records a dungeon clear so the cave shows as a destination, then checks that
 * a damaged player is refused.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[Collection("Game")]
public class TravelTests
{
    /// <summary>Stands the player in front of a waystone and presses the use key.</summary>
    static string Use(PlayerIdentity player, string id)
    {
        // Fails the test if the id names no stone, rather than moving the player nowhere.
        Assert.True(Waystone.TryGetStone(id, out Waystone stone));
        player.transform.position = stone.ArrivalPoint;
        return Game.Console("wait 0.3", "key R", "wait 0.3");
    }

    [Fact]
    public void AttuneTwoStonesAndTravelBetweenThem()
    {
        PlayerIdentity player = MovementTests.EnterWorld("traveller", "Wayfarer");

        // With only this stone used so far, the menu offers no destinations.
        Assert.Contains("No other places yet", Use(player, "waystone-green"));
        Game.Console("click travel-close-button");
        // Using a second stone lists the first as a destination.
        string menu = Use(player, "waystone-southfield");
        Assert.Contains("[Label travel-title] Southfield Waystone", menu);
        Assert.Contains("[Label] Green Waystone", menu);

        // Travel goes to the listed destination, so the player must end up on the Green stone's
        // arrival point.
        string screen = Game.Console("click Travel", "wait 0.3");
        Assert.True(Waystone.TryGetStone("waystone-green", out Waystone green));
        Assert.True(Vector3.Distance(green.ArrivalPoint, player.transform.position) < 0.01f, $"at {player.transform.position}");
        Assert.Contains("You travel to the Green Waystone.", screen);
        Assert.Contains("[Label] 6, 8", screen);

        Game.Console("key M", "wait 0.3");
        Assert.True(MapSystem.IsOpen);
        VisualElement dots = MeadowScenes.Ui.GetComponent<UIDocument>().rootVisualElement.Q(className: "map-dots");
        // At least one dot on the map is displayed.
        Assert.Contains(dots.Children(), dot => dot.style.display.value == DisplayStyle.Flex);
        Game.Console("key Esc");
        Assert.False(MapSystem.IsOpen);
        Game.LogOut();
    }

    [Fact]
    public void ClearedDungeonsAreOfferedAndTheHurtAreRefused()
    {
        PlayerIdentity player = MovementTests.EnterWorld("cavetraveller", "Rambler");
        // The clear is written straight to storage, so the cave is offered without running it.
        ServerStorage.Progression.RecordDungeonClear(player.CharacterId, DungeonCatalog.GolemCave, 60f);

        Assert.Contains("[Label] Golem Cave (entrance)", Use(player, "waystone-green"));
        Game.Console("click Travel", "wait 0.3");
        Assert.True(DungeonPortal.TryGetReturnPoint(DungeonCatalog.GolemCave, out Vector3 entrance));
        Assert.True(Vector3.Distance(entrance, player.transform.position) < 0.01f, $"at {player.transform.position}");

        Use(player, "waystone-southfield");
        // Taking damage puts the player in a fight, which the travel check refuses.
        player.GetComponent<Health>().Damage(5);
        Vector3 before = player.transform.position;
        Assert.Contains("You can't travel in the middle of a fight.", Game.Console("click Travel", "wait 0.3"));
        Assert.Equal(before, player.transform.position);
        Game.LogOut();
    }
}
