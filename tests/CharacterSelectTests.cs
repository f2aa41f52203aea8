using Xunit;

[Collection("Game")]
public class CharacterSelectTests
{
    [Fact]
    public void CreateListAndSelectOverTheNetwork()
    {
        PlayerIdentity first = Game.EnterWorld("selector", "Bramble");
        Assert.Equal("Bramble", first.DisplayName);

        Game.LogOut();
        string screen = Game.Console("set username-field selector", "set password-field secret123", "click login-button", "wait 0.5");
        Assert.Contains("[Button] Bramble", screen);

        Game.Console("click new-character-button", "set name-field bramble", "click create-character-button", "wait 0.5");
        Assert.Contains("taken", GameConsoleStatus());

        Game.Console("click back-button", "click Bramble", "click enter-button");
        Game.Until(() => CharacterScreen.InWorld, what: "entering with the listed character");
    }

    static string GameConsoleStatus() => UnityEngine.Console.GameConsole.Screen();
}
