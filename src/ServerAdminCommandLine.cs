/*
 * Runs a read-evaluate-print loop for operators over the admin store. Run opens storage, stops
 * early when the SQLite-backed admin store is missing, then splits each input line into words and
 * hands them to Execute. Execute matches the lowercased first word against guarded switch cases
 * and returns the text to print. A command whose guard fails falls through to a usage line taken
 * from the help text itself, so help entries and case labels must keep the same leading word.
 */
using System;
using System.IO;
using System.Linq;

/// <summary>
/// The operator's typed-command front end to <see cref="AdminStore"/>: one command a line, results
/// printed back. It opens storage itself and never starts the network; a running server picks up
/// kicks, bans and deletions from the admin action log.
/// </summary>
public static class ServerAdminCommandLine
{
    /// <summary>The command-line flag that starts the admin console instead of the game.</summary>
    public const string Flag = "-admin";

    /// <summary>Recorded as the actor of every action taken here.</summary>
    private const string Actor = "console";

    /// <summary>True when this process was started with <see cref="Flag"/>.</summary>
    public static bool IsRunning => Array.IndexOf(Environment.GetCommandLineArgs(), Flag) >= 0;

    /// <summary>
    /// Each entry begins with its command word and a space; the usage lookup at the end of Execute
    /// depends on that prefix.
    /// </summary>
    private const string Help =
        "accounts [SEARCH]         list accounts (search matches name or email)\n" +
        "ban NAME REASON           ban an account and kick it\n" +
        "disable NAME [REASON]     disable an account and kick it\n" +
        "restore NAME              make a banned or disabled account active again\n" +
        "kick NAME [REASON]        send an online account away (it may log back in)\n" +
        "delete NAME               delete an account and its characters\n" +
        "gencodes COUNT            make COUNT invite codes\n" +
        "codes                     list invite codes\n" +
        "revoke CODE               revoke an unused invite code\n" +
        "import [PATH]             load the codes of a flat invites.txt file\n" +
        "token NAME [MINUTES]      a one-time game login token (default 60 minutes)\n" +
        "online                    list online sessions\n" +
        "actions [COUNT]           the latest admin actions (default 20)\n" +
        "help                      this list\n" +
        "quit                      leave";

    /// <summary>Opens storage, then runs commands read from input until quit or end of input.</summary>
    public static void Run(TextReader input, TextWriter output)
    {
        ServerStorage.Initialize();
        AdminStore admin = ServerStorage.Admin;
        // The JSON fallback in ServerStorage leaves Admin null, so there is nothing to drive here.
        if (admin == null)
        {
            output.WriteLine("The admin console needs the SQLite store, and it isn't available.");
            return;
        }

        output.WriteLine("Admin console. Type 'help' for the commands.");
        string line;
        // A null from ReadLine means input has ended, which ends the console like quit.
        while ((line = input.ReadLine()) != null)
        {
            // A null separator array splits on any whitespace, and RemoveEmptyEntries drops runs
            // of it, so blank or space-only lines give no words.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            // Only the command is lowercased; names, codes and reasons keep the case they were
            // typed in.
            string command = words[0].ToLowerInvariant();
            if (command == "quit" || command == "exit") break;
            try
            {
                output.WriteLine(Execute(admin, command, words));
            }
            catch (Exception exception)
            {
                // A throwing store call is reported and the loop carries on with the next line.
                output.WriteLine($"Failed: {exception.Message}");
            }
        }
    }

    private static string Execute(AdminStore admin, string command, string[] words)
    {
        string arg = words.Length > 1 ? words[1] : null;
        // The reason is rebuilt from the third word onward with single spaces, so "ban bob  too
        // rude" records "too rude".
        string rest = words.Length > 2 ? string.Join(" ", words.Skip(2)) : null;
        string error;
        switch (command)
        {
            case "accounts":
                var accounts = admin.ListAccounts(arg);
                return accounts.Count == 0 ? "No accounts." : string.Join("\n", accounts.Select(a =>
                    $"{a.Name}  {a.Status}{(a.Reason == "" ? "" : $" ({a.Reason})")}  characters {a.Characters}" +
                    $"  email {(a.Email == "" ? "-" : a.Email + (a.EmailVerified ? "" : " (unverified)"))}" +
                    $"  created {a.CreatedUtc}  last login {(a.LastLoginUtc == "" ? "never" : a.LastLoginUtc)}"));

            // Both labels share one body. "ban bob" has no reason, so its guard fails; the disable
            // label does not match "ban", so it drops to the usage line "ban NAME REASON ...".
            case "ban" when arg != null && rest != null:
            case "disable" when arg != null:
                return admin.SetStatus(arg, command == "ban" ? AdminStore.Banned : AdminStore.Disabled, rest, Actor, out error)
                    ? $"{arg} is {(command == "ban" ? "banned" : "disabled")}." : error;

            case "restore" when arg != null:
                return admin.SetStatus(arg, AdminStore.Active, null, Actor, out error) ? $"{arg} is active." : error;

            case "kick" when arg != null:
                return admin.Kick(arg, rest, Actor, out error) ? $"{arg} will be kicked by the running server." : error;

            case "delete" when arg != null:
                return admin.DeleteAccount(arg, Actor, out error) ? $"{arg} is deleted." : error;

            // A missing, non-numeric, zero or negative count fails the guard and prints the
            // gencodes usage line.
            case "gencodes" when int.TryParse(arg, out int count) && count > 0:
                return string.Join("\n", admin.GenerateCodes(count, Actor));

            case "codes":
                var codes = admin.ListCodes();
                return codes.Count == 0 ? "No invite codes." : string.Join("\n", codes.Select(c =>
                    $"{c.Code}  " + (c.RevokedUtc != "" ? $"revoked {c.RevokedUtc}"
                        : c.UsedUtc != "" ? $"used by {(c.UsedBy == "" ? "(deleted account)" : c.UsedBy)} {c.UsedUtc}"
                        : "unused") + $"  made by {c.CreatedBy} {c.CreatedUtc}"));

            case "revoke" when arg != null:
                return admin.RevokeCode(arg, Actor, out error) ? $"{arg} is revoked." : error;

            case "import":
                // With no path given, the file is looked up in the server data folder.
                string path = arg ?? ServerFiles.PathFor("invites.txt");
                return $"Imported {admin.ImportCodeFile(path)} code(s) from {path}.";

            // The guard accepts a missing minutes word or one that parses as an int, so the
            // int.Parse below cannot throw; "token bob soon" gets the usage line.
            case "token" when arg != null && (words.Length < 3 || int.TryParse(words[2], out _)):
                int minutes = words.Length > 2 ? int.Parse(words[2]) : 60;
                return admin.IssueToken(arg, AdminStore.GameLoginToken, TimeSpan.FromMinutes(minutes))
                    ?? $"No account called '{arg}'.";

            case "online":
                var online = admin.ListOnline();
                return online.Count == 0 ? "Nobody is online." : string.Join("\n", online.Select(o =>
                    $"#{o.ConnectionId}  {o.AccountName}  {(o.CharacterName == "" ? "(choosing a character)" : o.CharacterName)}" +
                    $"  {o.Address}  since {o.ConnectedUtc}"));

            // As with token, the guard makes the int.Parse below safe; with no argument the last
            // 20 actions are listed.
            case "actions" when arg == null || int.TryParse(arg, out _):
                var actions = admin.RecentActions(arg == null ? 20 : int.Parse(arg));
                return actions.Count == 0 ? "No actions yet." : string.Join("\n", actions.Select(a =>
                    $"#{a.Id}  {a.CreatedUtc}  {a.Actor}  {a.Action} {a.AccountName}" +
                    $"{(a.Detail == "" ? "" : $" ({a.Detail})")}  {(a.AppliedUtc == "" ? "pending" : "applied")}"));

            case "help":
                return Help;
        }

        // An unknown command, or a known one missing its arguments.
        var usage = Help.Split('\n').FirstOrDefault(l => l.StartsWith(command + " "));
        // For example, "kick" alone matches the "kick NAME [REASON]" entry, while "foo" matches
        // none and gets the full list.
        return usage != null ? "Usage: " + usage : $"Unknown command '{command}'. Commands:\n{Help}";
    }
}
