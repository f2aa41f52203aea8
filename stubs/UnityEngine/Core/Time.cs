// Stand-in for UnityEngine's Time, Application and Debug (real clock; logs print to stdout/stderr).
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch _clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// This cap is fixed here; Unity's matching cap is the settable Time.maximumDeltaTime,
        /// which has this same default.
        /// </summary>
        const float MaximumDeltaTime = 1f / 3f;
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;

        internal static void Tick()
        {
            float now = realtimeSinceStartup;
            unscaledDeltaTime = frameCount == 0 ? 0f : now - unscaledTime;
            unscaledTime = now;
            deltaTime = Math.Min(unscaledDeltaTime, MaximumDeltaTime) * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }

    public static class Application
    {
        public static string version => "0.1.0";
        public static string buildGUID => "00000000000000000000000000000000";
        /// <summary>
        /// Always false here; Unity gives true while running inside the editor.
        /// </summary>
        public static bool isEditor => false;
        public static int targetFrameRate { get; set; } = -1;
        public static void Quit() => EngineLoop.QuitRequested = true;

        // MEADOW_DATA, else a "-dataPath DIR" argument, else ./data; created when read.
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("MEADOW_DATA");
                if (string.IsNullOrEmpty(path))
                {
                    string[] args = Environment.GetCommandLineArgs();
                    int i = Array.IndexOf(args, "-dataPath");
                    path = i >= 0 && i + 1 < args.Length ? args[i + 1] : "data";
                }
                path = Path.GetFullPath(path);
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Always true here; Unity gives true only in the editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => true;
        public static void Log(object message) => System.Console.Out.WriteLine(message);
        public static void LogWarning(object message) => System.Console.Error.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => System.Console.Error.WriteLine("Exception: " + exception);
    }
}
