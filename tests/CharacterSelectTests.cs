/*
 * Creates a character over the network under a Swedish culture, then logs out and back in to find
 * it listed. It checks that the same name is refused when typed in lowercase, and enters again
 * with the listed character at its saved position. Appearance and position are read straight from
 * server storage to compare with what the client shows.
 */
using UnityEngine;
using Xunit;

[Collection("Game")]
public class CharacterSelectTests
{
    [Fact]
    public void CreateListAndSelectOverTheNetwork()
    {
        // Made under a locale whose minus sign is not the hyphen: the look's empty beard (-1) is kept.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // The previous culture is restored in the finally block, so only this one creation runs
        // under sv-SE.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("sv-SE");
        PlayerIdentity first;
        try { first = Game.EnterWorld("selector", "Bramble"); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        Assert.Equal("Bramble", first.DisplayName);
        string id = first.CharacterId;
        string look = ServerStorage.Characters.Get("selector", id).Appearance;
        // The stored look string is the failure message, so a parse failure shows what was saved.
        Assert.True(Appearance.TryParse(look, out Appearance parsed) && parsed.Beard == Appearance.None, look);

        Game.LogOut();
        // The record is read after logging out, since that is when the position has been saved.
        CharacterRecord saved = ServerStorage.Characters.Get("selector", id);
        Assert.True(saved.HasPosition);
        Game.Console("set username-field selector", "set password-field secret123", "click login-button");
        Game.Until(() => GameConsoleStatus().Contains("[Button] Bramble"), what: "the character list");

        // "bramble" differs from "Bramble" only in case, so the refusal shows names are compared
        // without regard to case.
        Game.Console("click new-character-button", "set name-field bramble", "click create-character-button");
        Game.Until(() => GameConsoleStatus().Contains("taken"), what: "the refusal");

        Game.Console("click back-button", "click Bramble", "click enter-button");
        Game.Until(() => CharacterScreen.InWorld, what: "entering with the listed character");
        PlayerIdentity again = PlayerIdentity.Active.Find(p => p.IsOwner);
        System.Console.WriteLine($"saved {saved.Position} now {again.transform.position}");
        // The distance is allowed 0.01 of drift; both positions are printed above and in the
        // message for diagnosis.
        Assert.True(Vector3.Distance(saved.Position, again.transform.position) < 0.01f, $"spawned at {again.transform.position}, saved {saved.Position}");
    }

    static string GameConsoleStatus() => UnityEngine.Console.GameConsole.Screen();
}
