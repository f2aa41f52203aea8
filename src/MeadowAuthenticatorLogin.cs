using FishNet.Connection;
using FishNet.Transporting;

/// <summary>
/// The server's half of signing in: opening the account stores when the server starts, and
/// checking each login request.
/// </summary>
public partial class MeadowAuthenticator
{
    private void ServerManager_OnServerConnectionState(ServerConnectionStateArgs args)
    {
        TryGetComponent<MeadowServer>(out var server);
        if (args.ConnectionState == LocalConnectionState.Started)
        {
            ServerStorage.Initialize();
            _accounts = ServerStorage.Accounts;
            _invites = new InviteStore();
            _admin = ServerStorage.Admin;
            // Anyone still listed online from before a crash is long gone.
            SafeAdmin(() => _admin.ClearOnline());
            if (server != null)
            {
                server.OnPlayerEnteredWorld += OnPlayerEnteredWorld;
                server.OnPlayerLeftWorld += OnPlayerLeftWorld;
            }
            if (_admin != null)
                InvokeRepeating(nameof(PollAdminActions), AdminPollSeconds, AdminPollSeconds);
        }
        else if (args.ConnectionState == LocalConnectionState.Stopped)
        {
            CancelInvoke(nameof(PollAdminActions));
            if (server != null)
            {
                server.OnPlayerEnteredWorld -= OnPlayerEnteredWorld;
                server.OnPlayerLeftWorld -= OnPlayerLeftWorld;
            }
        }
    }

    /// <summary>
    /// Checks one sign-in: the address's lockout, then the login token or the name and password
    /// (making the account first when asked), then the account's status. A pass closes any older
    /// session of the same account.
    /// </summary>
    private bool TryLogin(NetworkConnection conn, LoginRequestBroadcast request, out string accountName, out string message)
    {
        accountName = null;
        var addressKey = conn.GetAddress();
        if (_guard.IsLockedOut(addressKey))
        {
            message = LoginGuard.LockedMessage(LoginGuard.Lockout);
            return false;
        }

        if (!string.IsNullOrEmpty(request.LoginToken))
        {
            accountName = _admin?.RedeemToken(request.LoginToken, AdminStore.GameLoginToken);
            message = "That sign-in link is invalid or has expired.";
        }
        else if (LauncherOnly)
        {
            message = "This realm is entered through the launcher.";
            return false;
        }
        else
        {
            if (request.CreateAccount && !TryCreateAccount(request.Username, request, addressKey, out message))
                return false;
            if (_accounts.Verify(request.Username, request.Password))
                accountName = _accounts.GetCanonicalName(request.Username);
            message = "Wrong account name or password.";
        }

        if (accountName == null)
        {
            if (_guard.RecordFailure(addressKey))
                message = LoginGuard.LockedMessage(LoginGuard.Lockout);
            return false;
        }
        if (!PassesAccountStatus(accountName, out message))
            return false;

        _guard.Clear(addressKey);
        EndExistingSession(accountName);
        message = $"Welcome, {accountName}.";
        return true;
    }
}
