using System;
using System.Collections;
using System.Collections.Generic;
using FishNet;
using FishNet.Authenticating;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;


/// <summary>
/// Decides who is allowed into the realm. Each player chooses an account name and password,
/// matched against the server's account database.
/// </summary>
public partial class MeadowAuthenticator : Authenticator
{
    /// <summary>The client's game version, from Project Settings > Player > Version.</summary>
    public static string GameVersion => Application.version;

    /// <summary>True when started with "-login launcher" or MEADOW_LOGIN=launcher.</summary>
    private static bool LauncherOnly
    {
        get
        {
            var args = Environment.GetCommandLineArgs();
            var index = Array.IndexOf(args, "-login");
            // The value after "-login" takes priority over MEADOW_LOGIN. A trailing "-login" with
            // no value after it falls back to the environment variable.
            var value = index >= 0 && index + 1 < args.Length
                ? args[index + 1]
                : Environment.GetEnvironmentVariable("MEADOW_LOGIN");
            // Surrounding whitespace and letter case are ignored, so " Launcher " also counts. A
            // missing value counts as false.
            return string.Equals(value?.Trim(), "launcher", StringComparison.OrdinalIgnoreCase);
        }
    }

    private string _username;
    private string _password;
    private bool _createAccount;
    private string _inviteCode;

    /// <summary>A token from an earlier login, to reconnect as that account without a password.</summary>
    private string _loginToken;

    private readonly LoginGuard _guard = new LoginGuard();
    private readonly Dictionary<NetworkConnection, string> _accountByConnection = new Dictionary<NetworkConnection, string>();
    private IAccountStore _accounts;
    private InviteStore _invites;

    /// <summary>Connections that announced the same version as this server.</summary>
    private readonly HashSet<NetworkConnection> _helloOk = new HashSet<NetworkConnection>();

    /// <summary>Connections we refused and are waiting to drop; no second login or refusal for them.</summary>
    private readonly HashSet<NetworkConnection> _rejecting = new HashSet<NetworkConnection>();

    private const float RejectGraceSeconds = 1f;
    private const float HelloTimeoutSeconds = 3f;
    private const float AdminPollSeconds = 2f;
    private const float KickGraceSeconds = 0.5f;
    private AdminStore _admin;

    public override event Action<NetworkConnection, bool> OnAuthenticationResult;

    /// <summary>A sign-in was answered: whether it passed, and why not. The UI listens here.</summary>
    public event Action<bool, string> OnLoginResponse;

    /// <summary>The server sent us away, with a reason.</summary>
    public event Action<string> OnKicked;

    public override void InitializeOnce(NetworkManager networkManager)
    {
        base.InitializeOnce(networkManager);

        NetworkManager.ClientManager.OnClientConnectionState += ClientManager_OnClientConnectionState;
        NetworkManager.ClientManager.RegisterBroadcast<LoginResponseBroadcast>(OnLoginResponseBroadcast);
        NetworkManager.ClientManager.RegisterBroadcast<KickBroadcast>(OnKickBroadcast);

        NetworkManager.ServerManager.OnServerConnectionState += ServerManager_OnServerConnectionState;
        NetworkManager.ServerManager.OnRemoteConnectionState += ServerManager_OnRemoteConnectionState;
        NetworkManager.ServerManager.RegisterBroadcast<ClientHelloBroadcast>(OnClientHelloBroadcast, false);
        NetworkManager.ServerManager.RegisterBroadcast<LoginRequestBroadcast>(OnLoginRequestBroadcast, false);
    }

    private void OnDestroy()
    {
        // If InitializeOnce never ran, nothing was subscribed, so there is nothing to remove.
        if (NetworkManager == null) return;

        NetworkManager.ClientManager.OnClientConnectionState -= ClientManager_OnClientConnectionState;
        NetworkManager.ServerManager.OnServerConnectionState -= ServerManager_OnServerConnectionState;
        NetworkManager.ServerManager.OnRemoteConnectionState -= ServerManager_OnRemoteConnectionState;

        if (TryGetComponent<MeadowServer>(out var server))
        {
            server.OnPlayerEnteredWorld -= OnPlayerEnteredWorld;
            server.OnPlayerLeftWorld -= OnPlayerLeftWorld;
        }
    }

    /// <summary>Set the account to log in as, before the client connects.</summary>
    /// <param name="loginToken">An unexpired token to log in with instead of the password.</param>
    public void SetCredentials(string username, string password, bool createAccount,
        string inviteCode = null, string loginToken = null)
    {
        _username = username;
        _password = password;
        _createAccount = createAccount;
        _inviteCode = inviteCode;
        _loginToken = loginToken;
    }

    /// <summary>The account a server connection logged in as; false if it hasn't passed login.</summary>
    public bool TryGetAccountName(NetworkConnection conn, out string accountName)
        => _accountByConnection.TryGetValue(conn, out accountName);

    #region Client

    private void ClientManager_OnClientConnectionState(ClientConnectionStateArgs args)
    {
        if (args.ConnectionState != LocalConnectionState.Started)
            return;

        // Announce the version first, then sign in.
        NetworkManager.ClientManager.Broadcast(new ClientHelloBroadcast { GameVersion = GameVersion });
        NetworkManager.ClientManager.Broadcast(new LoginRequestBroadcast
        {
            Username = _username,
            Password = _password,
            CreateAccount = _createAccount,
            InviteCode = _inviteCode ?? string.Empty,
            LoginToken = _loginToken ?? string.Empty
        });

        // The password has been handed over; don't keep it around.
        _password = null;
        _loginToken = null;
    }

    private void OnKickBroadcast(KickBroadcast kick, Channel channel)
    {
        OnKicked?.Invoke(kick.Reason);
    }

    private void OnLoginResponseBroadcast(LoginResponseBroadcast response, Channel channel)
    {
        OnLoginResponse?.Invoke(response.Passed, response.Message);
        // On a failed sign-in, the client closes its own connection once it has shown the message.
        if (!response.Passed)
            NetworkManager.ClientManager.StopConnection();
    }

    #endregion

    #region Server

    private void ServerManager_OnRemoteConnectionState(NetworkConnection conn, RemoteConnectionStateArgs args)
    {
        if (args.ConnectionState == RemoteConnectionState.Started)
        {
            StartCoroutine(RequireHello(conn));
        }
        else if (args.ConnectionState == RemoteConnectionState.Stopped)
        {
            _helloOk.Remove(conn);
            // Only connections that passed login have a row in the online table, so only those are
            // logged out and removed.
            if (_accountByConnection.TryGetValue(conn, out var loggedOut))
            {
                _accountByConnection.Remove(conn);
                Debug.Log($"[Auth] {loggedOut} logged out (connection {conn.ClientId}).");
                SafeAdmin(() => _admin.RemoveOnline(conn.ClientId));
            }
        }
    }

    /// <summary>
    /// A connection that doesn't announce its version soon enough is almost certainly from a build
    /// without these broadcasts: say why and drop it, instead of staring at a black screen.
    /// </summary>
    private IEnumerator RequireHello(NetworkConnection conn)
    {
        yield return new WaitForSecondsRealtime(HelloTimeoutSeconds);

        // All four checks are needed. A connection that has left, has signed in, has sent a
        // matching hello, or is already being refused must not get the outdated-client refusal
        // after the timeout.
        if (conn.IsActive && !conn.IsAuthenticated && !_helloOk.Contains(conn) && !_rejecting.Contains(conn))
            Reject(conn, null, OutdatedMessage(null));
    }

    private void OnClientHelloBroadcast(NetworkConnection conn, ClientHelloBroadcast hello, Channel channel)
    {
        if (conn.IsAuthenticated || _rejecting.Contains(conn))
            return;

        // The versions must match exactly, character for character. Anything else, including an
        // empty version, is refused with both versions shown.
        if (hello.GameVersion == GameVersion)
            _helloOk.Add(conn);
        else
            Reject(conn, null, OutdatedMessage(hello.GameVersion));
    }

    private static string OutdatedMessage(string clientVersion)
        => clientVersion == null
            ? $"Your game is out of date (server is v{GameVersion}). Download the latest client from the GitHub release."
            : $"Your game is v{clientVersion}, but the server is v{GameVersion}. Download the matching client from the GitHub release.";

    private void OnLoginRequestBroadcast(NetworkConnection conn, LoginRequestBroadcast request, Channel channel)
    {
        // A second login on a connection that has already signed in is dropped at once, with no
        // refusal message and no grace period.
        if (conn.IsAuthenticated)
        {
            // Sent a second login on a connection that already has one.
            conn.Disconnect(immediately: true);
            return;
        }
        if (_rejecting.Contains(conn))
            return;

        // The hello is sent ahead of the login request, so a missing hello at this point means the
        // client never announced a version. The client is treated as outdated.
        if (!_helloOk.Contains(conn))
        {
            Reject(conn, request.Username, OutdatedMessage(null));
            return;
        }

        if (!TryLogin(conn, request, out var accountName, out var message))
        {
            Reject(conn, request.Username, message);
            return;
        }

        // The indexer overwrites any earlier entry for this connection rather than throwing on a
        // duplicate key.
        _accountByConnection[conn] = accountName;
        Debug.Log($"[Auth] {accountName} logged in (connection {conn.ClientId}).");
        SafeAdmin(() =>
        {
            _admin.RecordLogin(accountName);
            _admin.SetOnline(conn.ClientId, accountName, conn.GetAddress());
        });

        // The success message from TryLogin is passed on to the client, and it may be null.
        NetworkManager.ServerManager.Broadcast(conn, new LoginResponseBroadcast { Passed = true, Message = message }, false);
        OnAuthenticationResult?.Invoke(conn, true);
    }

    /// <summary>End a connection that failed its sign-in, with a reason it can show.</summary>
    private void Reject(NetworkConnection conn, string username, string message)
    {
        Debug.Log($"[Auth] Login refused for '{username ?? "?"}' (connection {conn.ClientId}): {message}");

        // The refusal is sent right away. The drop comes RejectGraceSeconds (1 s) later, when
        // OnAuthenticationResult reports a failure.
        NetworkManager.ServerManager.Broadcast(conn, new LoginResponseBroadcast { Passed = false, Message = message }, false);

        // Give the connection time to read the reason before it's dropped.
        StartCoroutine(RejectAfterGracePeriod(conn));
    }

    private IEnumerator RejectAfterGracePeriod(NetworkConnection conn)
    {
        // The connection is marked before the wait starts. During the grace period, RequireHello,
        // the hello handler and the login handler all skip it, so it gets neither a second refusal
        // nor a second login attempt.
        _rejecting.Add(conn);
        yield return new WaitForSecondsRealtime(RejectGraceSeconds);
        _rejecting.Remove(conn);

        // A connection that has already dropped has nothing left to refuse, so the failed result
        // is reported only while it is still active.
        if (conn.IsActive)
            OnAuthenticationResult?.Invoke(conn, false);
    }

    private bool TryCreateAccount(string username, LoginRequestBroadcast request, string addressKey, out string message)
    {
        switch (_invites.RegistrationMode)
        {
            case InviteStore.Mode.Closed:
                message = "New accounts are closed right now.";
                return false;

            case InviteStore.Mode.Web:
                var signupUrl = InviteStore.SignupUrl;
                message = string.IsNullOrEmpty(signupUrl)
                    ? "Accounts for this realm are made on the website, with your invite code."
                    : $"Accounts for this realm are made on the website: {signupUrl}";
                return false;

            case InviteStore.Mode.Invite:
                // Check everything before spending either, so a typo in the password doesn't
                // burn somebody's invite code.
                if (!_accounts.CanCreate(username, request.Password, out message))
                    return false;

                if (!_invites.CanRedeem(request.InviteCode, out message))
                {
                    // Guessing at codes is the same attack as guessing at passwords.
                    if (!string.IsNullOrWhiteSpace(request.InviteCode) && _guard.RecordFailure(addressKey))
                        message = LoginGuard.LockedMessage(LoginGuard.Lockout);
                    return false;
                }
                break;
        }

        // This is where Invite mode falls through to after its checks pass. Mode values with no
        // case also arrive here, and so does Open mode.
        if (!_accounts.TryCreate(username, request.Password, out message))
            return false;

        // The code is redeemed only after the account exists, so a failed creation never uses up
        // an invite.
        if (_invites.RegistrationMode == InviteStore.Mode.Invite)
            _invites.Redeem(request.InviteCode, username);

        Debug.Log($"[Auth] Created account '{username}'" +
            (_invites.RegistrationMode == InviteStore.Mode.Invite ? " with an invite code." : "."));
        return true;
    }

    /// <summary>
    /// Reads the website's admin tables, if this realm has them. A realm without them still
    /// works on the account database alone.
    /// </summary>
    /// <param name="message">Why the account can't sign in, or nothing when it can.</param>
    private bool PassesAccountStatus(string accountName, out string message)
    {
        message = null;
        // A realm with no admin store skips the ban, disable and email checks completely.
        if (_admin == null)
            return true;

        var state = _admin.GetLoginState(accountName);
        // The status is compared exactly as stored. A value other than "banned" or "disabled" lets
        // the account through to the email check.
        if (state.Status == "banned" || state.Status == "disabled")
        {
            message = StatusMessage(state.Status, state.Reason);
            return false;
        }

        // Until the email on the account has been confirmed, not even the account's own
        // password gets in.
        if (state.EmailUnverified)
        {
            message = "Please confirm your email first: we sent you a link when you signed up. Check your inbox (and spam).";
            return false;
        }

        return true;
    }

    /// <summary>What a player is shown when the website has kept them out.</summary>
    private static string StatusMessage(string status, string reason)
    {
        var head = status == "banned"
            ? "This account is banned."
            : "This account is disabled.";
        // A blank reason shows only the headline. For example, status "banned" with reason "spam"
        // produces "This account is banned. Reason: spam".
        return string.IsNullOrWhiteSpace(reason) ? head : $"{head} Reason: {reason}";
    }

    /// <summary>
    /// Runs one write against the admin tables, so a tooling fault can never be the reason
    /// somebody can't log in.
    /// </summary>
    private void SafeAdmin(System.Action write)
    {
        if (_admin == null)
            return;
        // Any exception from the admin write is logged and swallowed, so the login or logout that
        // triggered it still goes ahead.
        try
        {
            write();
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning($"[Auth] Admin tables: {exception.Message}");
        }
    }

    private void OnPlayerEnteredWorld(PlayerIdentity player)
    {
        SafeAdmin(() => _admin.SetOnlineCharacter(player.Owner.ClientId, player.DisplayName));
    }

    /// <summary>
    /// Back to the character screen clears the character shown for the connection.
    /// Skipped once the connection is gone, since the line for that is already cleared.
    /// </summary>
    private void OnPlayerLeftWorld(PlayerIdentity player)
    {
        // When the connection has already closed, the logout handler has removed its online row,
        // so there is nothing here to clear.
        if (player.Owner != null && player.Owner.IsActive)
            SafeAdmin(() => _admin.SetOnlineCharacter(player.Owner.ClientId, ""));
    }

    /// <summary>
    /// Carries out what the website's admins have asked for, against the accounts that are
    /// online right now, and marks each action applied.
    /// </summary>
    private void PollAdminActions()
    {
        IList<AdminStore.ActionRow> pending;
        try
        {
            // If the pending actions can't be read, this poll is skipped completely and nothing is
            // applied.
            pending = _admin.PendingActions();
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning($"[Admin] Couldn't read admin actions: {exception.Message}");
            return;
        }

        foreach (var action in pending)
        {
            string reason = null;
            switch (action.Action)
            {
                case "kick":
                    reason = string.IsNullOrWhiteSpace(action.Detail)
                        ? "You were removed from the realm by an admin."
                        : $"You were removed from the realm by an admin. Reason: {action.Detail}";
                    break;

                case "ban":
                    reason = StatusMessage("banned", action.Detail);
                    break;

                case "disable":
                    reason = StatusMessage("disabled", action.Detail);
                    break;

                case "delete_account":
                    reason = "This account was deleted.";
                    break;
            }

            // An action type not listed above leaves the reason null. Nobody is disconnected, but
            // the action is still marked applied, so it won't be read again on the next poll.
            var closed = reason != null ? KickAccount(action.AccountName, reason) : 0;

            // The applied mark goes through SafeAdmin. If that write fails, only a warning is
            // logged, and the same action can come back in a later poll.
            SafeAdmin(() => _admin.MarkApplied(action.Id));
            Debug.Log($"[Admin] Applied #{action.Id} {action.Action} {action.AccountName} by {action.Actor}" +
                (reason == null ? "." : $": {closed} session(s) closed."));
        }
    }

    /// <summary>Sends every session under the account away, with its reason.</summary>
    private int KickAccount(string accountName, string reason)
    {
        // The matching connections are copied into a list before any are acted on. This keeps the
        // broadcasts and coroutines apart from the enumeration of the dictionary.
        var connections = new List<NetworkConnection>();
        foreach (var pair in _accountByConnection)
            if (string.Equals(pair.Value, accountName, System.StringComparison.OrdinalIgnoreCase))
                connections.Add(pair.Key);

        foreach (var conn in connections)
        {
            NetworkManager.ServerManager.Broadcast(conn, new KickBroadcast { Reason = reason }, false);
            // The kick message is sent now and the disconnect follows KickGraceSeconds (0.5 s)
            // later. This gives the client time to read the reason.
            StartCoroutine(DisconnectAfterGrace(conn));
        }
        return connections.Count;
    }

    /// <summary>Delayed rather than same-frame, so the client has time to see the reason.</summary>
    private IEnumerator DisconnectAfterGrace(NetworkConnection conn)
    {
        yield return new WaitForSecondsRealtime(KickGraceSeconds);
        if (conn.IsActive)
            conn.Disconnect(immediately: true);
    }

    /// <summary>
    /// Closes any session already logged in as this account, so a second login doesn't
    /// leave the first one in the realm as a ghost.
    /// </summary>
    private bool EndExistingSession(string accountName)
    {
        foreach (var pair in _accountByConnection)
        {
            // Account names are compared here case-sensitively, while KickAccount matches them
            // ignoring case. Removing the entry and returning right away keeps the dictionary from
            // being changed in the middle of the enumeration.
            if (pair.Value != accountName)
                continue;

            var existing = pair.Key;
            _accountByConnection.Remove(existing);
            // With the entry gone, the logout handler won't remove the online row: remove it here.
            SafeAdmin(() => _admin.RemoveOnline(existing.ClientId));
            Debug.Log($"[Auth] {accountName} logged in again; closing previous session (connection {existing.ClientId}).");

            if (existing.IsActive)
                existing.Disconnect(immediately: true);
            // Only the first matching session is closed. The result tells the caller whether one
            // existed.
            return true;
        }

        return false;
    }

    #endregion
}
