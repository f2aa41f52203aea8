using System;
using UnityEngine;
using UnityEngine.Console;

/// <summary>
/// The start: does the engine player's part and no more. It boots the engine stand-in, builds the
/// main scene as the engine would load it (<see cref="MeadowScenes"/>), and runs the frame loop,
/// with the console as the screen and the input devices on a client. With the admin console's flag
/// it runs that console over the data folder instead.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (ServerAdminCommandLine.IsRunning)
        {
            ServerAdminCommandLine.Run(Console.In, Console.Out);
            return 0;
        }

        MeadowScenes.Boot();
        if (!MeadowServer.IsServerLaunch)
            GameConsole.AttachStdin();
        EngineLoop.Run();
        return 0;
    }
}
