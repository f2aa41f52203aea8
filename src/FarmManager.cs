using System;
using FishNet;
using FishNet.Transporting;
using UnityEngine;

/// <summary>
/// The farm and the hen: per player and entirely server-side. A plot is a stored record and a
/// few rules; the egg clock is kept as a quest step.
/// </summary>
public class FarmManager : MonoBehaviour
{
    public static FarmManager Instance { get; private set; }

    /// <summary>
    /// Quest step 0 means the pouch hasn't been given; it is set to 1 before the items are handed
    /// out.
    /// </summary>
    const string StarterFlag = "homestead_seeds";        // the pouch is one-off
    /// <summary>
    /// Holds whole minutes since the Unix epoch, stored in an int quest step.
    /// </summary>
    const string EggClock = "pip_eggs";                  // the minute the egg count runs from

    FishNet.Managing.NetworkManager _networkManager;
    MeadowInteraction _interaction;
    MeadowChat _chat;

    void Awake()
    {
        _networkManager = GetComponent<FishNet.Managing.NetworkManager>();
        _interaction = GetComponent<MeadowInteraction>();
        _chat = GetComponent<MeadowChat>();
        Instance = this;
    }

    void Start()
    {
        DungeonManager.OnPlayerArrived += OnArrived;
    }

    void OnDestroy()
    {
        DungeonManager.OnPlayerArrived -= OnArrived;
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>Arrived on the homestead proper: the seed pouch's one-off, and the farm for the HUD.</summary>
    void OnArrived(PlayerIdentity player, string dungeonId)
    {
        if (dungeonId != DungeonCatalog.Homestead)
        {
            return;
        }

        IProgressionStore store = ServerStorage.Progression;
        if (store != null && store.GetQuestStep(player.CharacterId, StarterFlag) == 0)
        {
            store.SetQuestStep(player.CharacterId, StarterFlag, 1);
            _interaction?.GiveItem(player, "cabbage_seeds", 4);
            _interaction?.GiveItem(player, "wheat_seeds", 4);
            Tell(player, "There's a pouch of seeds on the doorstep: 4 cabbage, 4 wheat. Plant them in the field, then water them.");
        }

        SendFarm(player);
    }

    /// <summary>One interaction with a plot: plants, harvests or waters it, whichever it needs.</summary>
    public string Use(PlayerIdentity player, int plotIndex)
    {
        IProgressionStore store = ServerStorage.Progression;
        if (store == null || plotIndex < 0 || plotIndex >= FarmCatalog.PlotCount)
        {
            return "";
        }

        DateTime now = DateTime.UtcNow;
        FarmPlotRecord plot = Load(store, player, plotIndex, now);

        // An unknown or empty crop id is treated as an empty plot, so planting is tried.
        if (!FarmCatalog.TryGet(plot.Crop, out FarmCatalog.Crop crop))
        {
            return Save(store, player, plot, Plant(player, plot, now));
        }

        // Harvest is checked before watering, so a ripe plot is never watered again.
        if (plot.GrowthSeconds >= crop.GrowSeconds)
        {
            _interaction?.GiveItem(player, crop.YieldItem, crop.YieldCount);
            if (crop.SeedsBack > 0)
            {
                _interaction?.GiveItem(player, crop.SeedItem, crop.SeedsBack);
            }

            if (player.TryGetComponent(out PlayerProgress progress))
            {
                progress.AddSkillXp("farming", 15);
            }

            plot.Crop = "";
            string summary = "You harvest " + crop.YieldCount + " " + ItemCatalog.DisplayName(crop.YieldItem, crop.YieldCount).ToLowerInvariant()
                + (crop.SeedsBack > 0 ? " and save " + crop.SeedsBack + " " + ItemCatalog.DisplayName(crop.SeedItem, crop.SeedsBack).ToLowerInvariant() + "." : ".");

            Debug.Log($"[Farm] {player.DisplayName} harvested {crop.Id} from plot {plotIndex}");
            return Save(store, player, plot, summary);
        }

        // Watering only when dry, so a wet plot can't be topped up to push its end time later.
        if (now >= plot.WateredUntilUtc)
        {
            plot.WateredUntilUtc = now.AddSeconds(FarmCatalog.WaterSeconds);
            Debug.Log($"[Farm] {player.DisplayName} watered plot {plotIndex} ({crop.Id})");
            return Save(store, player, plot, "You water the " + crop.Name.ToLowerInvariant() + ". Ripe in about " + Minutes(crop.GrowSeconds - plot.GrowthSeconds) + ".");
        }

        return Save(store, player, plot, "The " + crop.Name.ToLowerInvariant() + " are coming along: ripe in about " + Minutes(crop.GrowSeconds - plot.GrowthSeconds) + ".");
    }

    /// <summary>Stores the plot, sends the farm, and passes the message on.</summary>
    string Save(IProgressionStore store, PlayerIdentity player, FarmPlotRecord plot, string message)
    {
        store.SaveFarmPlot(player.CharacterId, plot);
        SendFarm(player);
        return message;
    }

    /// <summary>Planting takes a seed of whatever you hold most of.</summary>
    string Plant(PlayerIdentity player, FarmPlotRecord plot, DateTime now)
    {
        FarmCatalog.Crop best = null;
        int bestCount = 0;
        // With no inventory store, holdings are empty and planting reports no seeds.
        System.Collections.Generic.Dictionary<string, int> holdings = ServerStorage.Inventory?.Load(player.CharacterId) ?? new();
        foreach (FarmCatalog.Crop crop in FarmCatalog.All)
        {
            int have = holdings.TryGetValue(crop.SeedItem, out int count) ? count : 0;
            // Strictly greater, so on a tie the crop earlier in All is chosen.
            if (have > bestCount)
            {
                best = crop;
                bestCount = have;
            }
        }

        if (best == null)
        {
            return "You've no seeds to plant. Every harvest gives some back.";
        }

        if (ServerStorage.Inventory == null || !ServerStorage.Inventory.TryExchange(
            player.CharacterId, new[] { new ItemAmount(best.SeedItem, 1) }, Array.Empty<ItemAmount>()))
        {
            return "You've no seeds to plant.";
        }
        _interaction?.SendInventoryTo(player);

        plot.Crop = best.Id;
        plot.GrowthSeconds = 0;
        plot.UpdatedUtc = now;
        // A new patch starts dry: Advance adds nothing until it is watered.
        plot.WateredUntilUtc = now;          // a patch starts dry: ripening takes attention

        Debug.Log($"[Farm] {player.DisplayName} planted {best.Id} in plot {plot.Plot}");
        return "You plant " + best.Name.ToLowerInvariant() + ". Water them to get them growing.";
    }

    /// <summary>The plot with its growth since the last update folded in.</summary>
    static FarmPlotRecord Load(IProgressionStore store, PlayerIdentity player, int plotIndex, DateTime now)
    {
        FarmPlotRecord found = null;
        foreach (FarmPlotRecord plot in store.GetFarm(player.CharacterId))
        {
            // No break, so if the store holds duplicates for the same plot, the last one is used.
            if (plot.Plot == plotIndex)
            {
                found = plot;
            }
        }

        // An unknown plot starts empty and dry at now.
        found ??= new FarmPlotRecord { Plot = plotIndex, UpdatedUtc = now, WateredUntilUtc = now };
        Advance(found, now);
        return found;
    }

    /// <summary>Growth accrues for however long the plot spent wet since the last update, and is
    /// capped at ripe.</summary>
    static void Advance(FarmPlotRecord plot, DateTime now)
    {
        // Growth counts only up to the earlier of drying out and now. For example, updated at
        // 10:00, wet until 10:05 and checked at 10:20 adds 300 seconds.
        DateTime wet = plot.WateredUntilUtc < now ? plot.WateredUntilUtc : now;
        if (wet > plot.UpdatedUtc)
        {
            plot.GrowthSeconds += (wet - plot.UpdatedUtc).TotalSeconds;
        }

        if (FarmCatalog.TryGet(plot.Crop, out FarmCatalog.Crop crop))
        {
            // The cap applies only when the crop is known; an empty plot keeps whatever it had.
            plot.GrowthSeconds = Math.Min(plot.GrowthSeconds, crop.GrowSeconds);
        }
        // Always moves to now, so a dry stretch is never counted later.
        plot.UpdatedUtc = now;
    }

    /// <summary>Counted on the server clock: the stored step is the minute the count runs from, with
    /// one egg per EggSeconds, up to MaxEggs. Returns the eggs waiting and the seconds to the next one.</summary>
    static (int eggs, float nextIn) Eggs(IProgressionStore store, PlayerIdentity player, DateTime now)
    {
        if (!player.ChickenHome)
        {
            return (0, 0f);
        }

        long minutesNow = (long)(now - DateTime.UnixEpoch).TotalMinutes;
        int counted = store.GetQuestStep(player.CharacterId, EggClock);
        // Zero stands for never counted, and the clock is started there.
        if (counted == 0)
        {
            // A hen that has never been counted starts ten minutes back.
            counted = (int)(minutesNow - 10);
            store.SetQuestStep(player.CharacterId, EggClock, counted);
        }

        double seconds = (minutesNow - counted) * 60.0;
        // For example, 25 minutes counted is 1500 seconds: 2 eggs, and 300 seconds to the next.
        int waiting = Math.Min(FarmCatalog.MaxEggs, (int)(seconds / FarmCatalog.EggSeconds));
        float nextIn = waiting >= FarmCatalog.MaxEggs ? 0f : (float)(FarmCatalog.EggSeconds - seconds % FarmCatalog.EggSeconds);
        return (waiting, nextIn);
    }

    public string CollectEggs(PlayerIdentity player)
    {
        IProgressionStore store = ServerStorage.Progression;
        if (store == null)
        {
            return "";
        }

        string hen = string.IsNullOrEmpty(player.ChickenName) ? "your hen" : player.ChickenName;
        if (!player.ChickenHome)
        {
            return "An empty nest, still warm with hay. Without your hen it's just a box.";
        }

        DateTime now = DateTime.UtcNow;
        (int waiting, float nextIn) = Eggs(store, player, now);
        if (waiting == 0)
        {
            return "No eggs yet. " + hen + " gives you a look that says: give it " + Minutes(nextIn) + ".";
        }

        _interaction?.GiveItem(player, "egg", waiting);

        // The clock restarts from now, keeping the whole minutes already made towards the next
        // egg; a full nest has none.
        long minutesNow = (long)(now - DateTime.UnixEpoch).TotalMinutes;
        // Keeps the partial progress in whole minutes, rounding down. With 300 seconds to the next
        // egg, 5 minutes are kept.
        int inFlight = waiting >= FarmCatalog.MaxEggs ? 0 : (int)((FarmCatalog.EggSeconds - nextIn) / 60f);
        store.SetQuestStep(player.CharacterId, EggClock, (int)(minutesNow - inFlight));

        Debug.Log($"[Farm] {player.DisplayName} collected {waiting} egg(s)");
        SendFarm(player);                     // the nest, at once

        return waiting == 1
            ? "You collect an egg from " + hen + "'s nest."
            : "You collect " + waiting + " eggs from " + hen + "'s nest. " + hen + " looks very pleased with herself.";
    }

    /// <summary>Folds growth to now, then sends everything one HUD needs: crops, eggs, and whether
    /// there is a hen at all.</summary>
    public void SendFarm(PlayerIdentity player)
    {
        IProgressionStore store = ServerStorage.Progression;
        // Skips players with no active connection, such as those who have disconnected.
        if (store == null || player.Owner == null || !player.Owner.IsActive)
        {
            return;
        }

        DateTime now = DateTime.UtcNow;
        FarmStateBroadcast state = new()
        {
            Crops = new string[FarmCatalog.PlotCount],
            Growth = new float[FarmCatalog.PlotCount],
            WetFor = new float[FarmCatalog.PlotCount],
        };
        for (int i = 0; i < FarmCatalog.PlotCount; i++)
        {
            // Empty strings rather than nulls for plots with no crop.
            state.Crops[i] = "";
        }

        foreach (FarmPlotRecord plot in store.GetFarm(player.CharacterId))
        {
            // Plots out of range or with an unknown crop are left as empty slots.
            if (plot.Plot < 0 || plot.Plot >= FarmCatalog.PlotCount || !FarmCatalog.TryGet(plot.Crop, out FarmCatalog.Crop crop))
            {
                continue;
            }

            // Advance changes only this broadcast's copy; nothing is saved here.
            Advance(plot, now);
            state.Crops[plot.Plot] = crop.Id;
            state.Growth[plot.Plot] = (float)(plot.GrowthSeconds / crop.GrowSeconds);
            // Seconds of water left; zero when dry.
            state.WetFor[plot.Plot] = Math.Max(0f, (float)(plot.WateredUntilUtc - now).TotalSeconds);
        }

        (state.Eggs, state.NextEggIn) = Eggs(store, player, now);
        state.HenHome = player.ChickenHome;

        _networkManager.ServerManager.Broadcast(player.Owner, state, true, Channel.Reliable);
    }

    static string Minutes(double seconds)
    {
        // Rounds up and is never below one. For example, 61 seconds reads "2 minutes" and 0 reads
        // "a minute".
        int m = Mathf.Max(1, Mathf.CeilToInt((float)seconds / 60f));
        return m == 1 ? "a minute" : m + " minutes";
    }

    void Tell(PlayerIdentity player, string text)
    {
        if (_chat != null && player.Owner != null)
        {
            _chat.SendSystemTo(player.Owner, text);
        }
    }
}
