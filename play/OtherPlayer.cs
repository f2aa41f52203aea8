using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Broadcast;
using FishNet.Managing.Client;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.Console;

/// <summary>
/// A further player in this process: an extra client of the in-process network that logs in (creating
/// its account when it has none), enters the world with its first character (creating one named as
/// the account when it has none), and prints the chat lines it is sent. The UI follows the first
/// client only, so this player is driven by the console's `bot` command or by tests.
/// </summary>
public sealed class OtherPlayer
{
    /// <summary>The players started with the console's `bot NAME join`.</summary>
    public static readonly Dictionary<string, OtherPlayer> Started = new(StringComparer.OrdinalIgnoreCase);

    public readonly string Name;
    public readonly ClientManager Client;
    /// <summary>Every chat line sent to this player, as "Sender: Text".</summary>
    public readonly List<string> Heard = new();
    private bool _triedCreate;
    private int _readyCheckId;

    public OtherPlayer(string name)
    {
        Name = name;
        Client = InstanceFinder.NetworkManager.ClientManager.CreateExtraClient();
        Client.OnClientConnectionState += args =>
        {
            if (args.ConnectionState == LocalConnectionState.Started) LogIn(createAccount: false);
        };
        Client.RegisterBroadcast<LoginResponseBroadcast>((response, _) =>
        {
            if (!response.Passed && !_triedCreate) { _triedCreate = true; Client.StopConnection(); Client.StartConnection(); }
        });
        Client.RegisterBroadcast<CharacterListBroadcast>((list, _) =>
        {
            if (list.Characters != null && list.Characters.Length > 0)
                Client.Broadcast(new SelectCharacterBroadcast { CharacterId = list.Characters[0].Id });
            else
                Client.Broadcast(new CreateCharacterBroadcast { Name = Name, Appearance = string.Empty, ChickenName = "Pip" });
        });
        Client.RegisterBroadcast<DungeonReadyCheckBroadcast>((check, _) => _readyCheckId = check.CheckId);
        Client.RegisterBroadcast<ChatMessageBroadcast>((message, _) =>
        {
            string line = string.IsNullOrEmpty(message.Sender) ? message.Text : $"{message.Sender}: {message.Text}";
            Heard.Add(line);
            Debug.Log($"[{Name} hears] {line}");
        });
        Client.StartConnection();
    }

    /// <summary>This player's character, once it is in the world.</summary>
    public PlayerIdentity Identity => PlayerIdentity.Active.Find(p => p != null && p.Owner == Client.Connection);

    /// <summary>Sends a message to the server as this player.</summary>
    public void Send<T>(T message) where T : struct, IBroadcast => Client.Broadcast(message);

    /// <summary>Records every message of a kind sent to this player.</summary>
    public List<T> Listen<T>() where T : struct, IBroadcast
    {
        var got = new List<T>();
        Client.RegisterBroadcast<T>((message, _) => got.Add(message));
        return got;
    }

    private void LogIn(bool createAccount)
    {
        Client.Broadcast(new ClientHelloBroadcast { GameVersion = MeadowAuthenticator.GameVersion });
        Client.Broadcast(new LoginRequestBroadcast
        {
            Username = Name, Password = "secret123", CreateAccount = createAccount || _triedCreate,
            InviteCode = string.Empty, LoginToken = string.Empty
        });
    }

    /// <summary>
    /// The console's `bot` command: `bot NAME join` starts a player, `bot NAME say TEXT` sends a chat
    /// line as it, `bot NAME where` prints its position, `bot NAME ready yes|no` answers the last dungeon
    /// ready check, `bot NAME use ID` walks up to an interactable and uses it.
    /// </summary>
    public static void AddConsoleCommand()
    {
        GameConsole.AddCommand("bot", rest =>
        {
            string[] words = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2) return "usage: bot NAME join | bot NAME say TEXT | bot NAME where | bot NAME ready yes|no | bot NAME use ID";
            if (words[1] == "join")
            {
                Started[words[0]] = new OtherPlayer(words[0]);
                return $"{words[0]} is joining";
            }
            if (!Started.TryGetValue(words[0], out OtherPlayer player)) return $"no player {words[0]}; bot {words[0]} join";
            switch (words[1])
            {
                case "say": player.Send(new ChatSendBroadcast { Text = words.Length > 2 ? words[2] : string.Empty }); return "";
                case "where": return player.Identity != null ? $"{player.Name} at {player.Identity.transform.position}" : $"{player.Name} is not in the world";
                case "ready":
                    player.Send(new DungeonReadyAnswerBroadcast { CheckId = player._readyCheckId, Accept = words.Length > 2 && words[2] == "yes" });
                    return "";
                case "use":
                    // Walks up to the thing in its own scene (placed beside it: it has no keys) and uses it.
                    if (player.Identity == null || words.Length < 3
                        || !Interactable.TryGet(words[2], player.Identity.gameObject.scene, out Interactable target)) return $"{player.Name} sees no {(words.Length > 2 ? words[2] : "thing")}";
                    player.Identity.transform.position = target.transform.position + target.transform.forward + Vector3.up;
                    player.Send(new InteractBroadcast { Id = target.Id });
                    return "";
                default: return "usage: bot NAME join | bot NAME say TEXT | bot NAME where | bot NAME ready yes|no | bot NAME use ID";
            }
        });
    }
}
