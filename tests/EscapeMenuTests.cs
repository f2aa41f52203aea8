/*
 * Tests the escape menu and the panels that share the Escape key, with each test using a new
 * character. The first test opens the menu after walking, cycles the tab-targeting option, goes to
 * character select to check the saved position, and logs out. The second checks that Escape shuts
 * the chat line or the bag without opening the menu, and opens the menu only when nothing else is
 * open.
 */
using UnityEngine;
using UnityEngine.Console;
using Xunit;

[Collection("Game")]
public class EscapeMenuTests
{
    [Fact]
    public void CharacterSelectSavesThePositionAndLogOutShowsTheLoginScreen()
    {
        PlayerIdentity me = EnterAndCloseTheMorningDialogue("escaper", "Runaway");
        // Walking first means the position saved on leaving differs from the spawn point.
        Game.Console("hold W 0.5", "wait 0.2", "key Escape");
        Assert.True(EscapeMenu.IsOpen);
        Vector3 left = me.transform.position;

        TargetPriority before = TargetingClient.TabPriority;
        // Each click cycles the tab priority and stores it under targeting.tab.
        Game.Console("click escape-tab-button");
        Assert.NotEqual(before, TargetingClient.TabPriority);
        Assert.Equal((int)TargetingClient.TabPriority, PlayerPrefs.GetInt("targeting.tab", -1));
        while (TargetingClient.TabPriority != before) Game.Console("click escape-tab-button");

        // The saved position is compared with where the menu was opened, so leaving must store it.
        Game.Console("click escape-character-button");
        Game.Until(() => !CharacterScreen.InWorld && GameConsole.Screen().Contains("[Button] Runaway"), what: "the character list");
        Assert.True(Vector3.Distance(left, ServerStorage.Characters.Get("escaper", me.CharacterId).Position) < 0.01f);

        Game.Console("click enter-button");
        Game.Until(() => CharacterScreen.InWorld, what: "entering again");
        Game.Console("key Escape", "click escape-logout-button");
        Game.Until(() => GameConsole.Screen().Contains("You logged out."), what: "the login screen");
        // Logging out stops the client connection as well as showing the login screen.
        Assert.False(Game.Network.ClientManager.Started);
    }

    [Fact]
    public void EscapeThatClosesTheChatLineOrTheBagLeavesTheMenuShut()
    {
        EnterAndCloseTheMorningDialogue("escbag", "Pocket");
        Game.Console("key Enter");
        Assert.True(ChatBox.IsTyping);
        Game.Console("key Escape");
        // The first Escape is taken by the chat line and does not reach the menu.
        Assert.False(ChatBox.IsTyping || EscapeMenu.IsOpen);

        Game.Console("key I");
        Assert.True(BagPanel.IsOpen);
        Game.Console("key Escape");
        Assert.False(BagPanel.IsOpen || EscapeMenu.IsOpen);

        // With nothing else open, Escape opens the menu.
        Game.Console("key Escape");
        Assert.True(EscapeMenu.IsOpen);
        Game.Console("click escape-resume-button");
        Assert.False(EscapeMenu.IsOpen);
    }

    /// <summary>A new character is greeted by the quest's morning dialogue, which takes the first Escape.</summary>
    static PlayerIdentity EnterAndCloseTheMorningDialogue(string account, string character)
    {
        PlayerIdentity me = Game.EnterWorld(account, character);
        Game.Until(() => QuestClient.IsOpen, what: "the morning dialogue");
        // The short wait lets the dialogue take the Escape.
        Game.Console("wait 0.3", "key Escape");
        Assert.False(QuestClient.IsOpen || EscapeMenu.IsOpen);
        return me;
    }
}
