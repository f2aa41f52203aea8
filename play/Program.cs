using UnityEngine;
using UnityEngine.Console;

/// <summary>
/// The start: does the engine player's part and no more. It boots the engine stand-in, builds the
/// main scene as the engine would load it (<see cref="MeadowScenes"/>), and runs the frame loop,
/// with the console as the screen and the input devices on a client.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        MeadowScenes.Boot();
        if (!MeadowServer.IsServerLaunch)
            GameConsole.AttachStdin();
        EngineLoop.Run();
        return 0;
    }
}
