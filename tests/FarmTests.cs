/*
 * Tests the homestead farm: going home gives a seed pouch, and a plot is planted, watered and
 * harvested. The crop is stored in the cottage chest, where a refused item stays out, and one
 * cabbage is taken back. Going out and home again checks that the pouch is not given a second
 * time. Plot state is read and rewritten in server storage to skip growing time, and the
 * interaction helpers come from DungeonTests.
 */
using System;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class FarmTests
{
    [Fact]
    public void PlantWaterAndHarvestAPlotThenStoreTheCropInTheChest()
    {
        PlayerIdentity farmer = DungeonTests.EnterWorld("farmer", "Furrow");
        DungeonTests.Use(farmer, "homestead-path");
        Game.Until(() => farmer.gameObject.scene.name == "Homestead", what: "going home");
        // Arriving home gives a pouch of 4 cabbage seeds and 4 wheat seeds.
        Game.Until(() => ClientInventory.Count("cabbage_seeds") == 4 && ClientInventory.Count("wheat_seeds") == 4, what: "the seed pouch");

        // The first plot gets cabbages.
        Assert.Contains("You plant cabbages.", DungeonTests.Use(farmer, "farm-plot-0"));
        // The plot's prompt changes to watering while it is dry.
        Assert.Contains("Water Cabbages (dry)", Game.Console("wait 0.2"));
        Assert.Contains("You water the cabbages.", Game.Console("key R", "wait 0.3"));
        FarmPlotRecord plot = ServerStorage.Progression.GetFarm(farmer.CharacterId)[0];
        Assert.Equal("cabbage", plot.Crop);
        Assert.True(plot.WateredUntilUtc > DateTime.UtcNow);

        // Saving the plot with its growth advanced and UpdatedUtc set to now makes it ripe on the
        // next use.
        plot.GrowthSeconds = 300;                      // five wet minutes on
        plot.UpdatedUtc = DateTime.UtcNow;
        ServerStorage.Progression.SaveFarmPlot(farmer.CharacterId, plot);
        Assert.Contains("You harvest 2", Game.Console("key R", "wait 0.3"));
        // Two cabbages come in and the seed count reads 4 again.
        Game.Until(() => ClientInventory.Count("cabbage") == 2 && ClientInventory.Count("cabbage_seeds") == 4, what: "the yield and seeds back");
        // One harvest is worth 15 farming XP.
        Game.Until(() => farmer.GetComponent<PlayerProgress>().ClientSkillXpFor(LifeSkills.Farming) == 15, what: "the farming XP");

        DungeonTests.Use(farmer, "cottage-door-out");
        Game.Until(() => InteriorCatalog.TryGetAt(farmer.transform.position, out InteriorCatalog.Interior room) && room.Id == InteriorCatalog.Cottage, what: "stepping into the cottage");
        DungeonTests.Use(farmer, "home-chest");
        Game.Until(() => StoragePanel.IsOpen, what: "the chest window");
        StoragePanel.Store("cabbage", 2);
        Game.Until(() => ClientStorage.Count("cabbage") == 2 && ClientInventory.Count("cabbage") == 0, what: "storing the cabbages");
        // The item is added in storage directly, then offered to the chest, which refuses it.
        ServerStorage.Inventory.Add(farmer.CharacterId, "stolen_goods", 1);
        StoragePanel.Store("stolen_goods", 1);
        Assert.Contains("with you.", Game.Console("wait 0.3"));
        // The refusal leaves the stored chest without it.
        Assert.False(ServerStorage.Inventory.LoadStorage(farmer.CharacterId).ContainsKey("stolen_goods"));
        Game.Console("click Take");
        // Take moves one cabbage back, leaving one in each.
        Game.Until(() => ClientStorage.Count("cabbage") == 1 && ClientInventory.Count("cabbage") == 1, what: "taking one back");

        // Out through the gate and home again: the pouch was a one-off.
        DungeonTests.Use(farmer, "cottage-door-in");
        DungeonTests.Use(farmer, "homestead-gate");
        Game.Until(() => farmer.gameObject.scene.name != "Homestead", what: "leaving by the gate");
        DungeonTests.Use(farmer, "homestead-path");
        Game.Until(() => farmer.gameObject.scene.name == "Homestead", what: "going home again");
        Game.Console("wait 0.5");
        // Still 4 seeds after coming home again, so no second pouch was given.
        Assert.Equal(4, ClientInventory.Count("cabbage_seeds"));
        Game.LogOut();
    }
}
