/*
 * Covers parties from the host's UI and from extra networked players. `OtherPlayer` stands for
 * another client. Its `Heard` chat lines and the broadcast lists from `Listen` fill as messages
 * arrive, and `Game.Until` polls them. The first test invites from the target frame and checks the
 * party card. The second has three extra players use chat commands to test the leader-only rules
 * and the handing on of the lead.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[Collection("Game")]
public class PartyTests
{
    [Fact]
    public void InviteFromTheTargetFrameAcceptAndLeaveOverTheNetwork()
    {
        Game.EnterWorld("party_leader", "Marigold");
        var friend = new OtherPlayer("Thistle");
        Game.Until(() => friend.Identity != null, what: "the second player entering");
        ChatLine.CloseDialogue();
        // Listening starts before the invite so every party state sent to the friend is collected.
        // `states[^1]` is the latest one.
        List<PartyStateBroadcast> states = friend.Listen<PartyStateBroadcast>();

        // Targeting the friend makes the frame's invite button act on them.
        TargetingClient.TestTarget(friend.Identity);
        Game.Console("click target-invite-button");
        Game.Until(() => friend.Heard.Exists(l => l.StartsWith("Marigold invites you")), what: "the invite");
        friend.Send(new ChatSendBroadcast { Text = "/accept" });
        Game.Until(() => PartyClient.Members.Length == 2, what: "the party forming");
        // The console's returned screen shows the new party card with the member's name and level.
        Assert.Contains("[Label name] Thistle  ·  Lv 1", Game.Console("wait 0.1"));

        // The card's health bar follows the member's health on the next refresh.
        friend.Identity.GetComponent<Health>().Damage(40);
        // This is the fill element of the first card in party-frames.
        VisualElement fill = MeadowScenes.Ui.GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>("party-frames")[0].Q<VisualElement>("fill");
        // The width drops below 100 once the damage shows.
        Game.Until(() => fill.style.width.value.value < 100f, what: "the card's health");

        ChatLine.Say("/leave");
        // The host's list must be empty and the friend's latest state must list no members.
        Game.Until(() => PartyClient.Members.Length == 0 && states.Count > 0 && states[^1].Members.Length == 0, what: "the party disbanding");
        Assert.DoesNotContain("[Label name]", Game.Console("wait 0.1"));
        friend.Client.StopConnection();
    }

    [Fact]
    public void OnlyTheLeaderKicksAndPromotesAndALeavingLeaderPassesTheLead()
    {
        var lead = new OtherPlayer("Larkspur");
        var second = new OtherPlayer("Burdock");
        var third = new OtherPlayer("Teasel");
        // Waits until the lead has seen the entry line for all three names, its own included.
        Game.Until(() => new[] { lead, second, third }.All(p => lead.Heard.Contains(p.Name + " entered the meadow.")), what: "three players entering");
        List<PartyStateBroadcast> states = third.Listen<PartyStateBroadcast>();
        // Invites go one at a time, and each member accepts only after the invite line arrives.
        foreach (OtherPlayer member in new[] { second, third })
        {
            lead.Send(new ChatSendBroadcast { Text = "/invite " + member.Name });
            Game.Until(() => member.Heard.Exists(l => l.StartsWith("Larkspur invites you")), what: "the invite");
            member.Send(new ChatSendBroadcast { Text = "/accept" });
        }
        Game.Until(() => states.Count > 0 && states[^1].Members.Length == 3, what: "a party of three");

        second.Send(new ChatSendBroadcast { Text = "/kick Teasel" });
        second.Send(new ChatSendBroadcast { Text = "/promote Burdock" });
        // The wait is on the refusal of the second command, and the kick refusal from the first is
        // then expected to be heard already.
        Game.Until(() => second.Heard.Contains("Only the party leader can hand over the lead."), what: "the refusals");
        Assert.Contains("Only the party leader can remove members.", second.Heard);

        lead.Send(new ChatSendBroadcast { Text = "/leave" });
        Game.Until(() => states[^1].Members.Length == 2, what: "the leader leaving");
        // Once the leader leaves, the first remaining member is flagged as leader.
        Assert.True(states[^1].Members[0].IsLeader && states[^1].Members[0].Name == "Burdock");

        second.Send(new ChatSendBroadcast { Text = "/kick Teasel" });
        // Kicking from a party of two also disbands it.
        Game.Until(() => second.Heard.Contains("Teasel was removed from the party. The party has disbanded."), what: "the kick");
        Assert.Contains("You were removed from the party.", third.Heard);
        foreach (OtherPlayer player in new[] { lead, second, third }) player.Client.StopConnection();
    }
}
