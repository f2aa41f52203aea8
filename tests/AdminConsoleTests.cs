/*
 * Drives the server admin command line by feeding it newline-joined command text and reading back
 * everything it writes, then checks the effects on the running game and its stored accounts. One
 * test lists an account, sends bad commands, kicks, bans and restores it, and follows each change
 * through the login screen and the online list. The other checks how invite codes are normalized
 * and that a revoked code is no longer accepted. Both tests sit in the shared "Game" collection,
 * so they run one at a time against the same booted game.
 */
using System.IO;
using System.Linq;
using UnityEngine.Console;
using Xunit;

[Collection("Game")]
public class AdminConsoleTests
{
    static string Admin(params string[] lines)
    {
        // Every command's output and error lines land in this one writer, so a single returned
        // string holds the whole session.
        var output = new StringWriter();
        ServerAdminCommandLine.Run(new StringReader(string.Join("\n", lines)), output);
        return output.ToString();
    }

    static void LogIn(string account)
    {
        // Kicks and bans drop the UI client, so the login form is filled only once that connection
        // is fully down.
        Game.Until(() => !Game.Network.ClientManager.Started, what: "the client to stop");
        Game.Console("set server-field This PC (local)", "set username-field " + account, "set password-field secret123", "click login-button");
    }

    [Fact]
    public void CommandsFedAsLinesChangeAndListTheStore()
    {
        Game.EnterWorld("admin_target", "Tarquin");
        // The unknown command and the one-word ban each write an error, and the kick after them
        // still runs, so one bad line does not end the session.
        string listed = Admin("accounts admin_target", "online", "frobnicate", "ban admin_target", "kick admin_target Be nice");
        Assert.Contains("admin_target  active  characters 1", listed);
        Assert.Contains("admin_target  Tarquin", listed);
        Assert.Contains("Unknown command 'frobnicate'", listed);
        Assert.Contains("Usage: ban NAME REASON", listed);
        // The live server polls admin_actions and sends the player away with the reason.
        Game.Until(() => GameConsole.Screen().Contains("Reason: Be nice"), what: "the kick");

        // With a reason given, the ban is accepted, and that reason appears later on the refused
        // login.
        Assert.Contains("admin_target is banned.", Admin("ban admin_target spamming"));
        LogIn("admin_target");
        Game.Until(() => GameConsole.Screen().Contains("This account is banned. Reason: spamming"), what: "the refusal");

        Assert.Contains("admin_target is active.", Admin("restore admin_target"));
        LogIn("admin_target");
        Game.Until(() => GameConsole.Screen().Contains("[Button] Tarquin"), what: "the character list");

        // Logging in again elsewhere closes the first session, and its online row goes with it.
        var again = new OtherPlayer("admin_target");
        // The second login for the same account stops the UI client's session.
        Game.Until(() => !Game.Network.ClientManager.Started && again.Client.Started, what: "the second login");
        // Waits for the new connection's row; the single row for the account that follows shows
        // the old session's row was removed.
        Game.Until(() => ServerStorage.Admin.ListOnline().Any(o => o.ConnectionId == again.Client.Connection.ClientId), what: "its online row");
        Assert.Single(ServerStorage.Admin.ListOnline(), o => o.AccountName == "admin_target");
        again.Client.StopConnection();
    }

    [Fact]
    public void CodesNormalizeAndARevokedCodeNoLongerRegisters()
    {
        // Surrounding spaces and the one middle hyphen go, and letters are uppercased.
        Assert.Equal("ABCDEFGH", AdminStore.Normalize(" abcd-efgh "));
        Assert.Equal("ABCDEFGH", AdminStore.Normalize("ABCDEFGH"));
        // Rejected are null, blank, wrong length, a hyphen out of place, a doubled hyphen and a
        // zero.
        foreach (string bad in new[] { null, " ", "ABCD-EFG", "ABC-DEFGH", "ABCDEFG0", "ABCD--EFGH" })
            Assert.Null(AdminStore.Normalize(bad));

        // Only lines that normalize count as codes, which filters out any heading or blank lines
        // in the output.
        string[] codes = Admin("gencodes 2").Split('\n').Select(l => l.Trim()).Where(l => AdminStore.Normalize(l) != null).ToArray();
        Assert.Equal(2, codes.Length);
        Assert.Contains($"{codes[0]} is revoked.", Admin("revoke " + codes[0]));
        Assert.Contains($"{codes[0]}  revoked", Admin("codes"));

        var invites = new InviteStore();
        Assert.False(invites.CanRedeem(codes[0], out string error));
        Assert.Contains("isn't valid", error);
        // The unrevoked code still redeems after its hyphen is dropped and it is lowercased,
        // because redemption goes through normalization.
        Assert.True(invites.CanRedeem(codes[1].Replace("-", "").ToLowerInvariant(), out _));
    }
}
