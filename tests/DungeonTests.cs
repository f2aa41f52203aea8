/*
 * Tests the Golem Cave dungeon instance and its party queue. One test enters through the meadow
 * entrance, kills everything in the cave's own scene, and checks the timed clear line, the stored
 * record and the dungeon finder. It then leaves and waits for the empty instance to unload. The
 * other test forms a party over chat commands, is refused queueing until both members qualify, and
 * runs a ready check that is accepted once and declined once. Use and EnterWorld are internal so
 * the farm test reuses them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[Collection("Game")]
public class DungeonTests
{
    /// <summary>
    /// Height is dropped so distances compare positions on the ground only.
    /// </summary>
    static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

    /// <summary>Stands the player by an interactable of its own scene, closes any dialogue and presses the use key.</summary>
    internal static string Use(PlayerIdentity player, string id)
    {
        // The lookup is limited to the player's own scene, so an interactable with the same id in
        // another loaded scene is not picked.
        Assert.True(Interactable.TryGet(id, player.gameObject.scene, out Interactable target), id + " in " + player.gameObject.scene.name);
        // The player stands one unit in front of the target and one unit up.
        player.transform.position = target.transform.position + target.transform.forward + Vector3.up;
        // Standing there can open a dialogue; Escape closes it so R reaches the interactable.
        if (Game.Console("wait 0.3").Contains("dialogue-continue")) Game.Console("key Escape");
        return Game.Console("key R", "wait 0.3");
    }

    /// <summary>Enters the world and closes the morning's opening dialogue, which holds the keys.</summary>
    internal static PlayerIdentity EnterWorld(string account, string character)
    {
        PlayerIdentity player = Game.EnterWorld(account, character);
        Game.Until(() => QuestClient.IsOpen, what: "the opening dialogue");
        Game.Console("wait 0.3", "key Escape");
        Assert.False(QuestClient.IsOpen);
        return player;
    }

    static bool InCave(PlayerIdentity player) => player.gameObject.scene.name == "GolemCave";

    /// <summary>
    /// True when the player is within 2 m, on the ground plane, of the cave's return point.
    /// </summary>
    static bool AtEntrance(PlayerIdentity player)
        => DungeonPortal.TryGetReturnPoint(DungeonCatalog.GolemCave, out Vector3 point)
           && Vector3.Distance(Flat(player.transform.position), Flat(point)) < 2f;

    [Fact]
    public void EnterClearAndLeaveTheGolemCave()
    {
        PlayerIdentity player = EnterWorld("delver", "Delver");
        Scene meadow = player.gameObject.scene;

        Use(player, "golem-cave-entrance");
        Game.Until(() => InCave(player) && DungeonManager.Instance.IsInDungeon(player), what: "entering the cave");
        Game.Until(() => Monster.Spawned.Exists(m => m.gameObject.scene == player.gameObject.scene && m.IsBoss), what: "the cave's monsters");
        // Entering places the player at (300, 280) on the ground plane, within 2 m.
        Assert.True(Vector3.Distance(Flat(player.transform.position), new Vector3(300f, 0f, 280f)) < 2f, $"placed at {player.transform.position}");
        Assert.Contains("Golem Cave: defeat what lurks here.", Game.Console("wait 0.2"));

        // The clear falls past the half second, where cutting and rounding the time differ.
        object instance = ((IDictionary)typeof(DungeonManager).GetField("_byPlayer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(DungeonManager.Instance))[player];
        float startedAt = (float)instance.GetType().GetField("StartedAt").GetValue(instance);
        // For example, 65.7 s shows as 1:05 when cut and 1:06 when rounded, so the clear is timed
        // inside that window.
        Game.Until(() => (Time.time - startedAt) % 1f is > 0.55f and < 0.85f, what: "half past a second");
        foreach (Monster monster in Monster.Spawned.ToArray())
            if (monster.gameObject.scene == player.gameObject.scene) monster.Health.Damage(100000, player);
        string clear = null;
        // Polls until the line appears and captures its m:ss time.
        Game.Until(() => (clear = Regex.Match(Game.Console("wait 0.1"), @"Golem Cave cleared in (\d+:\d\d)").Groups[1].Value) != "", what: "the clear line");
        Assert.Contains("+200 XP.", Game.Console("wait 0.1"));
        DungeonRecord record = ServerStorage.Progression.GetDungeon(player.CharacterId, DungeonCatalog.GolemCave);
        Assert.Equal(1, record.Clears);
        Assert.True(record.Unlocked && record.BestSeconds > 0f);

        string finder = Game.Console("key J");
        // The finder must show the same best time as the clear line.
        Game.Until(() => (finder = Game.Console("wait 0.1")).Contains("Cleared 1× · best " + clear), what: "the finder's record");
        Assert.Contains("On your own · you are in a dungeon", finder);
        Game.Console("key J");

        Scene cave = player.gameObject.scene;
        Use(player, "golem-cave-exit");
        Game.Until(() => player.gameObject.scene == meadow && AtEntrance(player), what: "coming back out");
        Assert.False(DungeonManager.Instance.IsInDungeon(player));
        // The cave scene is kept to unload once it is empty.
        Game.Until(() => !cave.isLoaded, 5f, "the empty instance to unload");
        Game.LogOut();
    }

    [Fact]
    public void AQueuedPartyIsAskedAndBroughtToTheEntranceOrCancelled()
    {
        PlayerIdentity leader = EnterWorld("queueleader", "Lark");
        var mate = new OtherPlayer("QueueMate");
        Game.Until(() => mate.Identity != null, what: "the mate entering the world");
        List<DungeonReadyCheckBroadcast> mateChecks = mate.Listen<DungeonReadyCheckBroadcast>();
        // The queue wait is cut to half a second and restored to 5 s in the finally block.
        MeadowScenes.Set(DungeonManager.Instance, "_queueSeconds", 0.5f);
        try
        {
            // Chat commands from the UI client stand in for the leader typing them.
            Game.Network.ClientManager.Broadcast(new ChatSendBroadcast { Text = "/invite QueueMate" });
            Game.Console("wait 0.3");
            mate.Send(new ChatSendBroadcast { Text = "/accept" });
            Game.Until(() => PartyManager.Instance.PartyPlayersOf(leader).Count == 2, what: "the party");

            // The first queue is refused because the leader has no clear yet.
            Assert.Contains("Clear the Golem Cave once", Game.Console("key J", "wait 0.3", "click dungeon-queue-golem_cave", "wait 0.3"));
            // With the leader's clear recorded, the refusal moves on to the mate, who has not yet
            // unlocked the cave.
            ServerStorage.Progression.RecordDungeonClear(leader.CharacterId, DungeonCatalog.GolemCave, 90f);
            Assert.Contains("QueueMate must find the Golem Cave first", Game.Console("click dungeon-queue-golem_cave", "wait 0.3"));
            ServerStorage.Progression.UnlockDungeon(mate.Identity.CharacterId, DungeonCatalog.GolemCave);
            Game.Console("key J");

            // Accepted by both: the party stands at the entrance.
            Game.Network.ClientManager.Broadcast(new ChatSendBroadcast { Text = "/queue golem" });
            Game.Until(() => mateChecks.Count > 0 && Game.Console("wait 0.1").Contains("DUTY READY"), what: "the ready check on both");
            Game.Console("click Accept");
            // The mate answers the latest check by its id.
            mate.Send(new DungeonReadyAnswerBroadcast { CheckId = mateChecks[^1].CheckId, Accept = true });
            Game.Until(() => AtEntrance(leader) && AtEntrance(mate.Identity), what: "both at the entrance");
            Assert.Contains("Everyone's ready", Game.Console("wait 0.1"));

            // Declined by one: cancelled, and nobody moves.
            leader.transform.position = new Vector3(0f, 1f, 0f);
            // Clearing the list makes the next wait see only the new check.
            mateChecks.Clear();
            Game.Network.ClientManager.Broadcast(new ChatSendBroadcast { Text = "/queue golem" });
            Game.Until(() => mateChecks.Count > 0, what: "the second ready check");
            mate.Send(new DungeonReadyAnswerBroadcast { CheckId = mateChecks[^1].CheckId, Accept = false });
            Game.Until(() => Game.Console("wait 0.1").Contains("QueueMate declined, so the queue was cancelled."), what: "the cancel");
            Assert.False(AtEntrance(leader));
        }
        finally
        {
            MeadowScenes.Set(DungeonManager.Instance, "_queueSeconds", 5f);
            mate.Client.StopConnection();
            Game.LogOut();
        }
    }
}
