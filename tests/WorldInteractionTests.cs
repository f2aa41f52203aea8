/*
 * Tests gathering, crafting, pooled resource spots and availability timers over the network. The
 * `World` helper finds an interactable in the player's scene, moves the player one unit to its +x
 * side, and sends a request through the host's client. It then waits for the
 * `InteractResultBroadcast` reply. Inventory and skill XP reach the client after that reply, so
 * the tests poll for them with `Game.Until`.
 */
using System.Reflection;
using FishNet.Broadcast;
using FishNet.Transporting;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class WorldInteractionTests
{
    [Fact]
    public void GatherThenCraftOverTheNetwork()
    {
        PlayerIdentity me = Game.EnterWorld("gatherer", "Heddle");
        var bot = new OtherPlayer("gatherbot");
        // Listening starts before gathering so the node's state change sent to the second client
        // is caught.
        var states = bot.Listen<InteractableStateBroadcast>();
        Game.Until(() => bot.Identity != null, what: "the other player entering");

        Assert.Equal("You gathered 2 lavender sprigs. (2 carried)", World.Use(me, "gather-lavender").Message);
        // Only the first id and flag of each state broadcast are checked.
        Game.Until(() => states.Exists(s => s.Ids[0] == "gather-lavender" && !s.Available[0]), what: "the node gone for the other player");
        Assert.Equal("You gathered a daisy. (1 carried)", World.Use(me, "gather-daisy").Message);
        var progress = me.GetComponent<PlayerProgress>();
        // Gathering leaves 2 lavender in the bag and gives 20 Foraging XP.
        Game.Until(() => ClientInventory.Count("lavender") == 2 && progress.ClientSkillXpFor(LifeSkills.Foraging) == 20, what: "the bag and the XP");

        Assert.Equal("You made a lavender sachet.", World.Craft(me, "station-crafting-table", "lavender_sachet").Message);
        // The craft uses up both the lavender and the daisy and gives 15 Crafting XP.
        Game.Until(() => ClientInventory.Count("lavender_sachet") == 1 && ClientInventory.Count("lavender") == 0
            && ClientInventory.Count("daisy") == 0 && progress.ClientSkillXpFor(LifeSkills.Crafting) == 15, what: "the craft landing");
        bot.Client.StopConnection();
    }

    [Fact]
    public void CraftIsRefusedShortFarOrAtTheWrongStation()
    {
        PlayerIdentity me = Game.EnterWorld("crafter", "Tansy");
        // With an empty bag the recipe is refused for missing ingredients.
        InteractResultBroadcast refused = World.Craft(me, "station-crafting-table", "lavender_sachet");
        Assert.False(refused.Passed);
        Assert.Equal("You don't have everything you need.", refused.Message);
        // The recipe exists but belongs to another station.
        Assert.Equal("You can't make that here.", World.Craft(me, "station-crafting-table", "copper_ingot").Message);
        // The player is now 4 units from the station. `Send` is called directly because `Craft`
        // would move the player back next to it.
        me.transform.position += new Vector3(3f, 0f, 0f);
        Assert.Equal("You're too far away.", World.Send(new CraftBroadcast { StationId = "station-crafting-table", RecipeId = "lavender_sachet" }).Message);
    }

    [Fact]
    public void AHarvestedSpotClosesAndAnotherOfItsKindOpens()
    {
        PlayerIdentity me = Game.EnterWorld("miner", "Flint");
        // The pool keeps 5 of its 6 spots out, also after a client on the host joined.
        Assert.Equal(5, World.Spots("meadowstone_outcrop").FindAll(s => s.Available).Count);
        ResourceNode mined = World.Spots("meadowstone_outcrop").Find(s => s.Available);
        ResourceNode closed = World.Spots("meadowstone_outcrop").Find(s => !s.Available);

        var spawner = MeadowScenes.Manager.GetComponent<ResourceSpawner>();
        // The private pool list is swapped for one pool with the same kind and count but a fixed
        // 0.5 s respawn, so a spot reopens within the wait. The original list is put back in
        // finally.
        FieldInfo pools = typeof(ResourceSpawner).GetField("_pools", BindingFlags.Instance | BindingFlags.NonPublic);
        object kept = pools.GetValue(spawner);
        pools.SetValue(spawner, new[] { new ResourceSpawner.Pool { Kind = "meadowstone_outcrop", Out = 5, MinRespawnSeconds = 0.5f, MaxRespawnSeconds = 0.5f } });
        try
        {
            Assert.StartsWith("You mined", World.Use(me, mined.Id).Message);
            me.transform.position = Vector3.zero;
            Assert.False(mined.Available);
            // A different, closed spot opens while the mined one stays shut.
            Game.Until(() => closed.Available, what: "another spot opening");
            Assert.False(mined.Available);
        }
        finally
        {
            pools.SetValue(spawner, kept);
        }
    }

    [Fact]
    public void ACopyTakenInAnotherSceneComesBackItself()
    {
        Assert.True(Interactable.TryGet("gather-foxglove", out Interactable meadowCopy));
        // The copy is moved into a new scene, and its timer must still bring it back within 3 s.
        GameObject copied = Object.Instantiate(meadowCopy.gameObject, meadowCopy.transform.position, Quaternion.identity);
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(copied, UnityEngine.SceneManagement.SceneManager.CreateScene("Copy"));
        Interactable copy = copied.GetComponent<Interactable>();
        MeadowScenes.Manager.GetComponent<MeadowInteraction>().SetAvailable(copy, false, 0.5f);
        Game.Until(() => copy.Available, 3f, "the copy coming back");
        // The copy is destroyed so later tests don't find it.
        Object.Destroy(copied);
    }
}

/// <summary>Uses the world's things as the UI's client does: next to them, over the network.</summary>
static class World
{
    /// <summary>Stands the player a metre from the interactable and presses use on it.</summary>
    public static InteractResultBroadcast Use(PlayerIdentity me, string id)
    {
        StandBy(me, id);
        return Send(new InteractBroadcast { Id = id });
    }

    /// <summary>Stands the player by the station and asks for the recipe.</summary>
    public static InteractResultBroadcast Craft(PlayerIdentity me, string stationId, string recipeId)
    {
        StandBy(me, stationId);
        return Send(new CraftBroadcast { StationId = stationId, RecipeId = recipeId });
    }

    /// <summary>Sends a request from the UI's client and returns the server's reply.</summary>
    public static InteractResultBroadcast Send<T>(T request) where T : struct, IBroadcast
    {
        // A null reply means no answer yet. The handler is registered before sending so the reply
        // can't be missed, and removed afterwards so later sends don't stack handlers.
        InteractResultBroadcast? reply = null;
        System.Action<InteractResultBroadcast, Channel> heard = (result, _) => reply = result;
        EngineLoop.RunFor(0.3f); // the server's cooldown between uses
        Game.Network.ClientManager.RegisterBroadcast(heard);
        Game.Network.ClientManager.Broadcast(request);
        Game.Until(() => reply.HasValue, what: "the server's reply");
        Game.Network.ClientManager.UnregisterBroadcast(heard);
        return reply.Value;
    }

    /// <summary>The resource spots of one pool kind.</summary>
    public static System.Collections.Generic.List<ResourceNode> Spots(string kind)
    {
        // Scans Interactable.All for resource nodes of the given kind and keeps them in the order
        // found.
        var spots = new System.Collections.Generic.List<ResourceNode>();
        foreach (Interactable interactable in Interactable.All)
            if (interactable is ResourceNode node && node.Kind == kind) spots.Add(node);
        return spots;
    }

    static void StandBy(PlayerIdentity me, string id)
    {
        // The lookup is limited to the player's scene, so cave copies of a point are told apart.
        Assert.True(Interactable.TryGet(id, me.gameObject.scene, out Interactable target), id + " is not in " + me.gameObject.scene.name);
        // The player keeps their own height and moves one unit along +x from the target.
        Vector3 at = target.transform.position + Vector3.right;
        me.transform.position = new Vector3(at.x, me.transform.position.y, at.z);
    }
}
