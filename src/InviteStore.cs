using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// The server-side invite pool. Codes live in SQLite when the server has one (so they can be
/// minted by the dashboard) and fall back to a flat file otherwise, so the server still runs
/// without Microsoft.Data.Sqlite present.
/// </summary>
public class InviteStore
{
    public enum Mode { Invite, Open, Closed, Web }

    /// <summary>Where the server sends people to make an account when Mode=Web.</summary>
    public static string SignupUrl =>
        Environment.GetEnvironmentVariable("MEADOW_SIGNUP_URL") ?? GetArg("-signupUrl");

    /// <summary>
    /// Both paths are resolved once per instance, when it is built.
    /// </summary>
    readonly string _codesPath = ServerFiles.PathFor("invites.txt");
    readonly string _usedPath = ServerFiles.PathFor("invites-used.log");

    /// <summary>
    /// "invite" (default), "open", "closed" or "web". Real operator config, not a build flag: a
    /// player handed a build's settings must never be able to turn the server wide open.
    /// </summary>
    public Mode RegistrationMode { get; } = ReadMode();

    public static Mode ReadMode()
    {
        // The command-line argument wins over the environment variable.
        string raw = GetArg("-registration") ?? Environment.GetEnvironmentVariable("MEADOW_REGISTRATION");
        if (string.IsNullOrWhiteSpace(raw)) return Mode.Invite;

        // Case-insensitive; an unknown value falls back to Invite rather than opening
        // registration.
        return Enum.TryParse(raw.Trim(), true, out Mode mode) ? mode : Mode.Invite;
    }

    /// <summary>Checks a code without spending it.</summary>
    public bool CanRedeem(string code, out string error)
    {
        error = null;

        // Null, blank or unnormalizable codes are refused before any lookup.
        if (string.IsNullOrEmpty(AdminStore.Normalize(code)))
        {
            error = "New accounts need an invite code. Ask Orrin for one.";
            return false;
        }

        // Uses SQLite when an admin store exists, otherwise the flat file; the two pools are never
        // merged.
        bool ok = ServerStorage.Admin != null
            ? ServerStorage.Admin.IsCodeUsable(code)
            : FileCodeIndex(ReadFileCodes(), code) >= 0;

        if (!ok) error = "That invite code isn't valid (or was already used).";
        return ok;
    }

    /// <summary>Marks a code used by account name.</summary>
    public void Redeem(string code, string accountName)
    {
        if (ServerStorage.Admin != null)
        {
            // The result is ignored, so redeeming an already spent code quietly does nothing.
            ServerStorage.Admin.MarkCodeUsed(code, accountName);
            return;
        }

        var lines = ReadFileCodes();
        int i = FileCodeIndex(lines, code);
        if (i < 0) return;

        // Removes only the first matching line, so one code is spent per redeem.
        lines.RemoveAt(i);
        // Keeps a trailing newline unless the file is left empty.
        ServerFiles.WriteAtomic(_codesPath, string.Join("\n", lines) + (lines.Count > 0 ? "\n" : ""));
        // The used log is appended to after the rewrite; a crash between the two loses only the
        // log line.
        File.AppendAllText(_usedPath, $"{DateTime.UtcNow:o}\t{AdminStore.Normalize(code)}\t{accountName}\n");
    }

    // ------------------------------------------------------------- flat-file fallback

    private List<string> ReadFileCodes() =>
        File.Exists(_codesPath) ? File.ReadAllLines(_codesPath).ToList() : new List<string>();

    private static int FileCodeIndex(List<string> lines, string code)
    {
        string wanted = AdminStore.Normalize(code);
        // Lines starting with # are never treated as codes, even if they normalize to one.
        return lines.FindIndex(l => !l.TrimStart().StartsWith("#") && AdminStore.Normalize(l) == wanted);
    }

    private static string GetArg(string name)
    {
        string[] a = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(a, name);
        // A flag given as the last argument, with no value after it, reads as absent.
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }
}
