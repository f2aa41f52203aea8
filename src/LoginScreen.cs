using System.Collections.Generic;
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The login/register UI. Sits on the UIDocument and is switched off when the process
/// is launched as the server.
///
/// Elements are looked up only by their names in the UXML, so renaming one there breaks
/// the lookup here.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class LoginScreen : MonoBehaviour
{
    const string AddressPrefKey = "meadow.lastAddress";
    const string UsernamePrefKey = "meadow.lastUsername";

    /// <summary>
    /// The Realm's test server, offered in the server picker so a tester can reach it without
    /// typing its address; -testRealm on the command line overrides it. "localhost" reaches
    /// a server running beside the game; the -port flag picks which one.
    /// </summary>
    static readonly (string Label, string Address)[] Servers = BuildServers();
    const string OtherServer = "Other address...";

    static (string Label, string Address)[] BuildServers()
    {
        var servers = new List<(string Label, string Address)>
        {
            ("Homelab", "192.168.50.38"),
            ("This PC (local)", "localhost"),
        };
        var realm = GetArg(System.Environment.GetCommandLineArgs(), "-testRealm") ?? TestRealmAddress;
        if (!string.IsNullOrWhiteSpace(realm)) servers.Add((TestRealmLabel, realm.Trim()));

        return servers.ToArray();
    }

    NetworkManager _networkManager;
    MeadowAuthenticator _authenticator;

    VisualElement _root;
    DropdownField _server;
    TextField _address;
    TextField _username;
    TextField _password;
    TextField _invite;
    Button _login;
    Button _create;
    Button _host;
    Label _status;

    const string TestRealmAddress = "play.test-realm.example";
    const string TestRealmLabel = "Test Realm";

    bool _loggedIn;
    bool _awaitingResponse;
    bool _expectLogout;
    string _kickReason;

    /// <summary>
    /// The next disconnect was deliberate, so it reads as a logout rather than a lost
    /// connection.
    /// </summary>
    public void ExpectLogout() => _expectLogout = true;

    void Start()
    {
        if (MeadowServer.IsServerLaunch)
        {
            gameObject.SetActive(false);
            return;
        }

        _networkManager = InstanceFinder.NetworkManager;
        _authenticator = _networkManager.GetComponent<MeadowAuthenticator>();
        _authenticator.OnLoginResponse += OnLoginResponse;
        _authenticator.OnKicked += OnKicked;
        _networkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;

        var root = GetComponent<UIDocument>().rootVisualElement;
        _root = root.Q<VisualElement>("login-root");
        _address = root.Q<TextField>("address-field");
        _username = root.Q<TextField>("username-field");
        _password = root.Q<TextField>("password-field");
        _login = root.Q<Button>("login-button");
        _create = root.Q<Button>("create-button");
        _host = root.Q<Button>("host-button");
        _status = root.Q<Label>("status-label");
        _invite = root.Q<TextField>("invite-field");
        root.Q<Label>("version-label").text = $"v{MeadowAuthenticator.GameVersion}";
        _server = root.Q<DropdownField>("server-field");

        var choices = new List<string>();
        foreach (var (label, _) in Servers) choices.Add(label);
        choices.Add(OtherServer);
        _server.choices = choices;
        _server.RegisterValueChangedCallback(e => OnServerPicked(e.newValue));

        // Until a login has been saved, the first server in the list is the default.
        ShowAddress(PlayerPrefs.GetString(AddressPrefKey, Servers[0].Address));
        _username.value = PlayerPrefs.GetString(UsernamePrefKey, "");

        // Invitation codes are off for now. The field and its hint line are hidden rather
        // than deleted so they can come back without rewiring the UI.
        _invite.style.display = DisplayStyle.None;
        var inviteHint = root.Q<Label>("invite-hint");
        if (inviteHint != null) inviteHint.style.display = DisplayStyle.None;

        _login.clicked += () => Submit(createAccount: false);
        _create.clicked += () => Submit(createAccount: true);
        _host.clicked += StartLocalServer;

        // Enter in the password field submits.
        _password.RegisterCallback<KeyDownEvent>(e =>
        {
            if (e.keyCode is KeyCode.Return or KeyCode.KeypadEnter)
                Submit(createAccount: false);
        });

        // Editor and dev builds can be the server; a shipped client has to connect somewhere.
        _host.style.display = Application.isEditor || Debug.isDebugBuild
            ? DisplayStyle.Flex
            : DisplayStyle.None;

        TryAutoLogin();
    }

    /// <summary>
    /// Dev convenience for running several clients at once: `-autologin -user n` logs straight
    /// in (`-register` creates the account first, `-invite` supplies its code), and `-address`/`-port` pick the
    /// server.
    ///
    /// `-loginToken` is what the launcher passes: it logs in with the token instead of a
    /// username and password.
    /// </summary>
    void TryAutoLogin()
    {
        var args = System.Environment.GetCommandLineArgs();

        var token = GetArg(args, "-loginToken");
        if (!string.IsNullOrEmpty(token))
        {
            // The launcher's own -address wins; otherwise the token is sent to whatever the field
            // already holds.
            var tokenAddress = GetArg(args, "-address") ?? _address.value;
            ShowAddress(tokenAddress);
            // Username and password are left empty because the token stands in for them.
            _authenticator.SetCredentials(string.Empty, string.Empty, createAccount: false, inviteCode: null, loginToken: token);
            Connect(tokenAddress.Trim(), "Logging in from the launcher...");
            return;
        }

        // A token login returns before this point, so -autologin has no effect when -loginToken is
        // present.
        if (System.Array.IndexOf(args, "-autologin") < 0) return;

        _username.value = GetArg(args, "-user") ?? _username.value;
        // Only -user falls back to the remembered name; a missing -pass or -invite leaves the
        // field empty, and Submit then asks for a password.
        _password.value = GetArg(args, "-pass") ?? "";
        _invite.value = GetArg(args, "-invite") ?? "";

        ShowAddress(GetArg(args, "-address") ?? _address.value);

        Submit(createAccount: System.Array.IndexOf(args, "-register") >= 0);
    }

    static string GetArg(string[] args, string name)
    {
        var i = System.Array.IndexOf(args, name);
        // A flag given as the last argument has no value after it and counts as absent.
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }

    void OnDestroy()
    {
        if (_authenticator != null)
        {
            _authenticator.OnLoginResponse -= OnLoginResponse;
            _authenticator.OnKicked -= OnKicked;
        }

        if (_networkManager != null)
            _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
    }

    // --- Actions ---

    void Submit(bool createAccount)
    {
        // Clicks while a response is pending or the client is already started are dropped, so
        // Enter and the buttons cannot open a second connection.
        if (_awaitingResponse || _networkManager.ClientManager.Started) return;

        var address = _address.value.Trim();
        var username = _username.value.Trim();
        var password = _password.value;

        if (string.IsNullOrEmpty(address))
        {
            SetStatus("Enter the server address.");
            return;
        }

        // Signing in with an email skips the account-name rules.
        if (!createAccount && username.Contains("@"))
        {
            // Sign-in only ever compares this against the email on file.
        }
        else if (!AccountRules.IsValidUsername(username, out var problem))
        {
            SetStatus(problem);
            return;
        }

        if (string.IsNullOrEmpty(password))
        {
            SetStatus("Enter your password.");
            return;
        }

        // Address and username are saved only after every check has passed, so a rejected attempt
        // never replaces the last good values.
        PlayerPrefs.SetString(AddressPrefKey, address);
        PlayerPrefs.SetString(UsernamePrefKey, username);

        _authenticator.SetCredentials(username, password, createAccount,
            createAccount ? _invite.value.Trim() : null, loginToken: null);

        // Never leave the password sitting in the UI after it has been handed over.
        _password.value = string.Empty;

        Connect(address, createAccount ? "Creating account..." : "Connecting...");
    }

    void Connect(string address, string status)
    {
        // The flag is set before the connection starts, so a Stopped state from a failed connect
        // is read as an unreachable server.
        _awaitingResponse = true;
        SetInteractable(false);
        SetStatus(status);

        if (MeadowServer.PortArg.HasValue)
            _networkManager.ClientManager.StartConnection(address, MeadowServer.PortArg.Value);
        else
            _networkManager.ClientManager.StartConnection(address);
    }

    /// <summary>
    /// Put an address in the field, and select the matching server if there is one.
    /// "127.0.0.1" is shown as "localhost".
    /// </summary>
    void ShowAddress(string address)
    {
        if (address == "127.0.0.1") address = "localhost";

        _address.value = address;

        var label = OtherServer;
        // Comparison ignores case, and when two servers share an address the last one in the list
        // is selected.
        foreach (var (name, serverAddress) in Servers)
            if (string.Equals(serverAddress, address, System.StringComparison.OrdinalIgnoreCase))
                label = name;

        // Without the silence, choosing a server would write its own name back into _address.
        _server.SetValueWithoutNotify(label);
        // The typed-address box only shows for Other address; a listed server is picked from the
        // dropdown alone.
        _address.style.display = label == OtherServer ? DisplayStyle.Flex : DisplayStyle.None;
    }

    void OnServerPicked(string pick)
    {
        foreach (var (label, address) in Servers)
        {
            if (label != pick) continue;

            ShowAddress(address);
            return;
        }

        // "Other address...": open the box for one the player types themselves.
        _address.style.display = DisplayStyle.Flex;

        // A preset address left in the field is cleared, so the box opens empty instead of showing
        // a listed server.
        foreach (var (_, address) in Servers)
            if (_address.value == address) _address.value = string.Empty;

        _address.Focus();
    }

    void StartLocalServer()
    {
        // A second click would try to start a server that is already running.
        if (_networkManager.ServerManager.Started) return;

        _networkManager.ServerManager.StartConnection();
        ShowAddress("localhost");
        _host.SetEnabled(false);
        SetStatus("Local server running. Log in or create an account.");
    }

    // --- Network responses ---

    void OnLoginResponse(bool passed, string message)
    {
        _awaitingResponse = false;

        if (passed)
        {
            _loggedIn = true;

            // Only close our own panel.
            _root.style.display = DisplayStyle.None;
            Debug.Log($"[Login] {message}");
        }
        else
        {
            SetStatus(message);
            Debug.Log($"[Login] Refused: {message}");
        }
    }

    void OnClientConnectionState(ClientConnectionStateArgs args)
    {
        // Only a full stop matters here; Starting and Stopping are in-between states.
        if (args.ConnectionState != LocalConnectionState.Stopped) return;

        if (_loggedIn)
        {
            _loggedIn = false;
            _root.style.display = DisplayStyle.Flex;
            // A kick reason from the server takes priority over the logout and lost-connection
            // messages.
            SetStatus(_kickReason ?? (_expectLogout ? "You logged out." : "Disconnected from the server."));
        }
        else if (_awaitingResponse)
        {
            SetStatus("Couldn't reach the server. Check the address and that the server is running.");
        }

        // These flags are cleared on every stop, so a logout notice or kick reason cannot carry
        // over into the next session.
        _expectLogout = false;

        _kickReason = null;
        _awaitingResponse = false;
        SetInteractable(true);
    }

    void OnKicked(string reason)
    {
        _kickReason = reason;
        Debug.Log($"[Login] Kicked: {reason}");
    }

    void SetInteractable(bool value)
    {
        _login.SetEnabled(value);
        _create.SetEnabled(value);
    }

    void SetStatus(string message) => _status.text = message;
}
