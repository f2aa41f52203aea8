using System;
using System.IO;
using FishNet.Managing;
using UnityEngine;
using UnityEngine.Console;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The game assembled once per test run the way play starts it, in a data folder of its own and
/// under open registration; the tests drive it through the console as a player would, and through
/// the in-process network for further players.
/// </summary>
public sealed class GameFixture
{
    public GameFixture()
    {
        string data = Path.Combine(Path.GetTempPath(), "meadow-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("MEADOW_DATA", data);
        Environment.SetEnvironmentVariable("MEADOW_REGISTRATION", "open");
        MeadowScenes.Boot();
        Game.Console("click host-button", "wait 0.3");
    }
}

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture> { }

/// <summary>Drives the running game: console lines, frames, and waiting on a condition.</summary>
public static class Game
{
    public static NetworkManager Network => MeadowScenes.Manager.GetComponent<NetworkManager>();

    /// <summary>Runs console lines (a player's input) until they are done; returns the last screen.</summary>
    public static string Console(params string[] lines)
    {
        foreach (string line in lines) GameConsole.Enqueue(line);
        Assert.True(EngineLoop.RunUntil(() => GameConsole.Idle, 30f), "the console did not finish");
        EngineLoop.RunFor(0.1f);
        return GameConsole.Screen();
    }

    /// <summary>Runs frames until the condition holds; fails after the timeout.</summary>
    public static void Until(Func<bool> done, float seconds = 10f, string what = "condition")
        => Assert.True(EngineLoop.RunUntil(done, seconds), "timed out waiting for " + what);

    /// <summary>Logs the UI's client in with a new account and enters the world with a new character.</summary>
    public static PlayerIdentity EnterWorld(string account, string character)
    {
        LogOut();
        Console("set server-field This PC (local)", "set username-field " + account, "set password-field secret123",
            "click create-button");
        Until(() => GameConsole.Screen().Contains("new-character-button"), what: "the character screen");
        Console("click new-character-button", "set name-field " + character, "click create-character-button");
        Until(() => CharacterScreen.InWorld, what: "entering the world");
        return PlayerIdentity.Active.Find(p => p.IsOwner);
    }

    /// <summary>Drops the UI's client connection, if any, back to the login screen.</summary>
    public static void LogOut()
    {
        if (!Network.ClientManager.Started) return;
        Network.ClientManager.StopConnection();
        Until(() => !CharacterScreen.InWorld && !Network.ClientManager.Started, what: "logging out");
        EngineLoop.RunFor(0.2f);
    }
}
