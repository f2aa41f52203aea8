using UnityEngine;
using Xunit;

[Collection("Game")]
public class ChatTests
{
    [Fact]
    public void SayCarriesWithinRangeAndTheSixthLineInFiveSecondsIsRefused()
    {
        PlayerIdentity me = Game.EnterWorld("chat_speaker", "Rosalind");
        var other = new OtherPlayer("Wrenfield");
        Game.Until(() => other.Identity != null, what: "the second player entering");
        ChatLine.CloseDialogue();

        ChatLine.Say("hello there");
        Game.Until(() => other.Heard.Contains("Rosalind: hello there"), what: "the Say line");

        // 100 m off, a Say line doesn't carry; a world line still does, and comes after it.
        other.Identity.transform.position = me.transform.position + new Vector3(100f, 0f, 0f);
        ChatLine.Say("too far to hear");
        ChatLine.Say("/1 heard everywhere");
        Game.Until(() => other.Heard.Contains("Rosalind: heard everywhere"), what: "the world line");
        Assert.DoesNotContain("Rosalind: too far to hear", other.Heard);

        for (int i = 1; i <= 6; i++) other.Send(new ChatSendBroadcast { Text = "line " + i });
        Game.Until(() => other.Heard.Contains("You're sending messages too quickly."), what: "the refusal");
        Assert.Contains("Wrenfield: line 5", other.Heard);
        Assert.DoesNotContain("Wrenfield: line 6", other.Heard);
        other.Client.StopConnection();
    }
}

/// <summary>The UI player's chat line, driven through the console as a player types.</summary>
public static class ChatLine
{
    /// <summary>Enter opens the line, the text goes in as keyboard text, Enter sends it.</summary>
    public static void Say(string text) => Game.Console("key Enter", "wait 0.1", "type " + text, "wait 0.2", "key Enter", "wait 0.1");

    /// <summary>A new character's opening dialogue holds Enter; it is read through first.</summary>
    public static void CloseDialogue()
    {
        EngineLoop.RunUntil(() => QuestClient.IsOpen, 3f);
        for (int i = 0; i < 10 && QuestClient.IsOpen; i++) Game.Console("click dialogue-continue");
    }
}
