/*
 * Checks that keys held through the console move the owned character, and that chat typing and the
 * escape menu swallow those keys. Each check compares transform positions or yaw before and after
 * `hold`, `key` and `wait` commands. `EnterWorld` here also closes the opening dialogue, and
 * TravelTests reuses it.
 */
using UnityEngine;
using Xunit;

[Collection("Game")]
public class MovementTests
{
    /// <summary>Enters the world and closes the morning's opening dialogue, which holds Enter and the use key.</summary>
    internal static PlayerIdentity EnterWorld(string account, string character)
    {
        PlayerIdentity player = Game.EnterWorld(account, character);
        Game.Until(() => QuestClient.IsOpen, what: "the opening dialogue");
        // Esc closes the dialogue, and the short waits give the key frames to land before the
        // check.
        Game.Console("wait 0.3", "key Esc", "wait 0.1");
        Assert.False(QuestClient.IsOpen);
        return player;
    }

    [Fact]
    public void HeldKeysMoveTheCharacterOnTheServer()
    {
        PlayerIdentity player = Game.EnterWorld("mover", "Mover");
        Transform body = player.transform;
        Vector3 start = body.position;

        Game.Console("hold w 0.5", "wait 0.2");
        // Holding W for 0.5 s must carry the character more than 2 units along +z, with under 0.3
        // units of sideways drift.
        Assert.True(body.position.z - start.z > 2f && Mathf.Abs(body.position.x - start.x) < 0.3f, $"W: {start} -> {body.position}");

        Game.Console("hold a 0.5", "wait 0.2");
        // A turns the character. DeltaAngle maps a yaw of 270 to -90, which lies inside the -120
        // to -60 range.
        Assert.InRange(Mathf.DeltaAngle(0f, body.eulerAngles.y), -120f, -60f);
        Vector3 turned = body.position;
        Game.Console("hold w 0.5", "wait 0.2");
        // Facing the new way, W must lower x by more than 2.
        Assert.True(turned.x - body.position.x > 2f, $"W after A: {turned} -> {body.position}");

        Game.Console("key Space");
        Game.Until(() => body.position.y > 1.5f, what: "the jump");
        // Landing counts as height settling back to 1.
        Game.Until(() => Mathf.Approximately(body.position.y, 1f), what: "landing");

        Vector3 before = body.position;
        // NumLock starts autorun, so the character moves with no key held.
        Game.Console("key NumLock", "wait 0.5");
        Assert.True(Vector3.Distance(before, body.position) > 2f, "autorun");
        Game.Console("key s", "wait 0.2");
        // The position is sampled only after S has had 0.2 s to take effect, then must stay within
        // 0.01 over the next 0.3 s.
        before = body.position;
        Game.Console("wait 0.3");
        Assert.True(Vector3.Distance(before, body.position) < 0.01f, "S ends autorun");
        Game.LogOut();
    }

    [Fact]
    public void KeysAreIgnoredWhileChatTypesOrTheMenuIsOpen()
    {
        PlayerIdentity player = EnterWorld("idler", "Idler");
        Vector3 start = player.transform.position;

        // Enter opens chat, and W is held while chat is typing.
        Game.Console("key Enter", "hold w 0.4", "wait 0.2");
        Assert.True(ChatBox.IsTyping);
        // The first Esc leaves chat, the second opens the menu, and W is held again.
        Game.Console("key Esc", "wait 0.1", "key Esc", "hold w 0.4", "wait 0.2");
        Assert.True(EscapeMenu.IsOpen);
        Assert.True(Vector3.Distance(start, player.transform.position) < 0.01f, $"moved to {player.transform.position}");
        Game.Console("key Esc");
        Game.LogOut();
    }
}
