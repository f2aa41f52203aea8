using System.IO;
using UnityEngine;

/// <summary>
/// Where the server keeps its files: one "server" folder under Application.persistentDataPath,
/// and a write that never leaves a half-written file behind.
/// </summary>
public static class ServerFiles
{
    /// <summary>
    /// Path of fileName inside the server's data folder. The folder is created if it is missing,
    /// so callers can write at once.
    /// </summary>
    public static string PathFor(string fileName)
        => Path.Combine(Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "server")).FullName, fileName);

    /// <summary>
    /// Writes text to a temp file beside path, then moves it over path. The move is a rename on
    /// the same folder, so a reader sees either the old file or the new one, never half of either.
    /// </summary>
    public static void WriteAtomic(string path, string text)
    {
        string temp = path + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, overwrite: true);
    }
}
