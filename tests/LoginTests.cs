/*
 * Exercises sign-in three ways: through the login screen with console commands, and through a
 * second raw network client that `Ask` drives directly. The screen test reads screen text and the
 * client's started flag while `Game.Until` polls. `Ask` keeps one extra client in static fields
 * across calls, and its connection handler sends a hello and then the current `_request` once the
 * connection starts. `Guard` reads the authenticator's private lockout object by reflection, so
 * the lockout test can reset it around its run.
 */
using System;
using System.Reflection;
using FishNet.Managing.Client;
using FishNet.Transporting;
using UnityEngine.Console;
using Xunit;

[Collection("Game")]
public class LoginTests
{
    [Fact]
    public void LoginFromTheScreenPassesAndIsRefused()
    {
        Game.EnterWorld("login_ok", "Loginia");
        Game.LogOut();
        // After the successful entry and logout, the same account is tried with a wrong password.
        Game.Console("set username-field login_ok", "set password-field wrongpass1", "click login-button");
        Game.Until(() => GameConsole.Screen().Contains("Wrong account name or password."), what: "the refusal");
        // The wait for the client to stop means the next click starts a new connection instead of
        // overlapping the refused one.
        Game.Until(() => !Game.Network.ClientManager.Started, what: "the client to stop");

        // A name that breaks AccountRules is refused by the screen itself: no connection is made.
        string screen = Game.Console("set username-field bad name", "set password-field secret123", "click login-button");
        Assert.Contains("Name can only use letters, numbers and _.", screen);
        Assert.DoesNotContain("Connecting...", screen);

        Game.Console("set username-field login_ok", "set password-field secret123", "click login-button");
        Game.Until(() => GameConsole.Screen().Contains("[Button] Loginia"), what: "the character list");
        Game.LogOut();
    }

    [Fact]
    public void RepeatedFailuresLockTheAddressOutEvenForTheRightPassword()
    {
        // The guard is cleared before the run so earlier failures don't count, and again in
        // finally so later tests aren't locked out.
        Guard().Clear("127.0.0.1");
        try
        {
            Assert.True(Ask("lockme", "secret123", create: true).Passed);
            // The loop makes MaxFailures - 1 wrong attempts, each answered with the plain refusal.
            // If MaxFailures were 5, attempts one to four get the refusal and the fifth, on the
            // next line, gets the locked message.
            for (int i = 1; i < LoginGuard.MaxFailures; i++)
                Assert.Equal("Wrong account name or password.", Ask("lockme", "wrongpass1").Message);
            string locked = LoginGuard.LockedMessage(LoginGuard.Lockout);
            Assert.Equal(locked, Ask("lockme", "wrongpass1").Message);
            // While locked, the correct password gets the locked message too.
            Assert.Equal(locked, Ask("lockme", "secret123").Message);
        }
        finally { Guard().Clear("127.0.0.1"); }
    }

    [Fact]
    public void InviteModeCreatesAnAccountOnlyWithACode()
    {
        var auth = MeadowScenes.Manager.GetComponent<MeadowAuthenticator>();
        // Invite mode is switched on for this test only, with an empty invite store, and both are
        // put back to open mode and a new store in finally.
        Environment.SetEnvironmentVariable("MEADOW_REGISTRATION", "invite");
        MeadowScenes.Set(auth, "_invites", new InviteStore());
        try
        {
            Assert.Equal("New accounts need an invite code. Ask Orrin for one.", Ask("invitee", "secret123", create: true).Message);
            // One code is generated through the admin storage and passed in the create request.
            string code = ServerStorage.Admin.GenerateCodes(1, "test")[0];
            Assert.True(Ask("invitee", "secret123", create: true, invite: code).Passed);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MEADOW_REGISTRATION", "open");
            MeadowScenes.Set(auth, "_invites", new InviteStore());
        }
    }

    /// <summary>
    /// Reads the private `_guard` field of the manager's authenticator.
    /// </summary>
    static LoginGuard Guard() => (LoginGuard)typeof(MeadowAuthenticator)
        .GetField("_guard", BindingFlags.Instance | BindingFlags.NonPublic)
        .GetValue(MeadowScenes.Manager.GetComponent<MeadowAuthenticator>());

    /// <summary>
    /// This state is shared by every `Ask` call. The connection handler reads `_request`, so it
    /// must be set before StartConnection, and a null `_response` means no answer has come yet.
    /// </summary>
    static ClientManager _client;
    static LoginRequestBroadcast _request;
    static LoginResponseBroadcast? _response;

    /// <summary>One sign-in from a further client of the in-process network, as the game's client sends it.</summary>
    static LoginResponseBroadcast Ask(string user, string password, bool create = false, string invite = "")
    {
        // The client and its handlers are made only once, so repeated calls don't stack duplicate
        // handlers.
        if (_client == null)
        {
            _client = Game.Network.ClientManager.CreateExtraClient();
            _client.OnClientConnectionState += args =>
            {
                // Only the Started state sends anything, and it sends the hello before the login
                // request.
                if (args.ConnectionState != LocalConnectionState.Started) return;
                _client.Broadcast(new ClientHelloBroadcast { GameVersion = MeadowAuthenticator.GameVersion });
                _client.Broadcast(_request);
            };
            _client.RegisterBroadcast<LoginResponseBroadcast>((response, _) => _response = response);
        }
        _request = new LoginRequestBroadcast { Username = user, Password = password, CreateAccount = create, InviteCode = invite, LoginToken = "" };
        // Clearing the old response makes the wait below see only this call's answer.
        _response = null;
        _client.StartConnection();
        Game.Until(() => _response != null, what: "the login response");
        // Stopping the connection lets the next call's StartConnection reach Started again and
        // resend.
        _client.StopConnection();
        return _response.Value;
    }
}
