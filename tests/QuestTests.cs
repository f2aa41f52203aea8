/*
 * Walks the first act of the quest over the network and checks its guards. `Talk` uses an object
 * through `World.Use`, asserts the server's reply text, and then waits until the on-screen
 * objective label shows the expected step. The second test talks out of order and defeats the boss
 * early, then checks that the stored quest step has not moved.
 */
using UnityEngine;
using UnityEngine.Console;
using UnityEngine.UIElements;
using Xunit;

[Collection("Game")]
public class QuestTests
{
    [Fact]
    public void TheStepsInOrderOverTheNetwork()
    {
        PlayerIdentity me = Game.EnterWorld("questrunner", "Quillwort");
        Game.Until(() => Objective() == "Ask Elder Maple on the hamlet green what happened", what: "the quest starting");
        // Each `Talk` pairs the reply to expect with the objective that should follow it.
        Talk(me, QuestManager.Maple, "Elder Maple looks worn out.", "Ask Hollis the smith, by the anvil");
        Assert.Contains("[Label dialogue-text] Oh, love. You too?", GameConsole.Screen());
        Talk(me, QuestManager.Hollis, "Hollis sets down his hammer.", "Ask Nettle at the cooking pot, west of the green");
        Talk(me, QuestManager.Nettle, "Nettle points west with her ladle.", "Follow the trail of feathers west");
        // By this step the character has reached level 2.
        Assert.Equal(2, me.GetComponent<PlayerProgress>().Level);
        // The clue answers with an empty message but still advances the tracker.
        Talk(me, QuestManager.FeathersClue, "", "Enter the Golem Cave and defeat the Bandit Leader");

        Assert.Equal("You step into the Golem Cave.", World.Use(me, "golem-cave-entrance").Message);
        // The boss is looked up in the player's own scene, which is the cave the player just
        // entered.
        Monster leader = Monster.Spawned.Find(m => m != null && m.IsBoss && m.gameObject.scene == me.gameObject.scene);
        // The damage is credited to the player.
        leader.Health.Damage(100000, me);
        Game.Until(() => Objective() == "Free " + me.ChickenName + " from the bandits' cage", what: "the leader's hoard");
        Game.Until(() => ClientInventory.Count("heirloom_hoe") == 1 && ClientInventory.Count("stolen_goods") == 1, what: "the hoe and the goods");
        Talk(me, "chicken-cage", "You free " + me.ChickenName + "!", "Bring " + me.ChickenName + " and the town's goods back to Elder Maple");
        Assert.True(me.ChickenHome);

        World.Use(me, "golem-cave-exit");
        Game.Until(() => Interactable.TryGet(QuestManager.Maple, me.gameObject.scene, out _), what: "leaving the cave");
        // XP is noted here so the wait below can tell when the reward has arrived.
        int xp = me.GetComponent<PlayerProgress>().ClientXp;
        Talk(me, QuestManager.Maple, "Quest complete: Stolen in the Night. +300 XP.", "Complete. Who buys what the bandits steal?");
        Game.Until(() => ClientInventory.Count("stolen_goods") == 0 && me.GetComponent<PlayerProgress>().ClientXp != xp, what: "the goods handed in and the reward");
        Assert.True(me.ChickenHome);
    }

    [Fact]
    public void TalkingOutOfOrderGivesIdleLinesAndNoProgress()
    {
        PlayerIdentity me = Game.EnterWorld("questskipper", "Skipjack");
        // Hollis before Maple gives an idle line and leaves the objective unchanged.
        Talk(me, QuestManager.Hollis, "", "Ask Elder Maple on the hamlet green what happened");
        Assert.Contains("[Label dialogue-text] Anvil's hot if you've something to make.", GameConsole.Screen());
        Talk(me, QuestManager.FeathersClue, "", "Ask Elder Maple on the hamlet green what happened");
        Assert.Contains("[Label dialogue-text] Feathers, scattered along the path west. Odd.", GameConsole.Screen());
        // The server's stored step confirms that nothing advanced.
        Assert.Equal(QuestManager.AskMaple, ServerStorage.Progression.GetQuestStep(me.CharacterId, QuestManager.Act1));

        // Present at the leader's defeat before following the clues: no hoard, and no step skipped.
        Assert.Equal("You step into the Golem Cave.", World.Use(me, "golem-cave-entrance").Message);
        Monster.Spawned.Find(m => m != null && m.IsBoss && m.gameObject.scene == me.gameObject.scene).Health.Damage(100000, me);
        // A fixed wait is used here, because the expected result is that nothing changes and so
        // there is no condition to poll.
        Game.Console("wait 0.5");
        Assert.Equal(QuestManager.AskMaple, ServerStorage.Progression.GetQuestStep(me.CharacterId, QuestManager.Act1));
        Assert.Equal(0, ClientInventory.Count("heirloom_hoe"));
    }

    /// <summary>
    /// Asserts the exact reply, then polls the objective label until it matches.
    /// </summary>
    static void Talk(PlayerIdentity me, string id, string reply, string objective)
    {
        Assert.Equal(reply, World.Use(me, id).Message);
        Game.Until(() => Objective() == objective, what: "the tracker: " + objective);
    }

    /// <summary>
    /// Reads the text of the quest-objective label from the UI document.
    /// </summary>
    static string Objective() => MeadowScenes.Ui.GetComponent<UIDocument>().rootVisualElement.Q<Label>("quest-objective").text;
}
