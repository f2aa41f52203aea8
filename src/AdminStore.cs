/*
 * Administers accounts, invite codes, one-time email tokens, an admin action log and the
 * online-session table, all through the shared SqliteDatabase. Changes that a running game server
 * must act on, such as bans, disables, kicks and deletions, are written to admin_actions with no
 * applied time. The server reads them through PendingActions and then calls MarkApplied for each
 * one. Writes that touch several tables share one transaction, so the status change and its log
 * row are saved together or not at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

/// <summary>
/// Account administration backed by SQLite: looking accounts up, banning them,
/// and the invite-code pool.
/// </summary>
public partial class AdminStore
{
    private readonly SqliteDatabase _db;
    public AdminStore(SqliteDatabase db) { _db = db; }
    public const string Active = "active", Banned = "banned", Disabled = "disabled";
    public const string VerifyEmailToken = "verify_email", ResetPasswordToken = "reset_password", GameLoginToken = "game_login";

    // ------------------------------------------------------------- bans

    public struct LoginState { public string Status, Reason; public bool EmailUnverified; }

    /// <summary>Called at login. Unknown accounts read as Active -- "does this exist"
    /// is decided later by the password, not hinted at here.</summary>
    public LoginState GetLoginState(string accountName)
    {
        using (var cmd = _db.Command("SELECT status, status_reason, email, email_verified_utc FROM accounts WHERE username = $u;", null,
            ("$u", accountName)))
        using (var r = cmd.ExecuteReader())
        {
            // An account with no row gets Active and an empty reason, so it looks the same as an
            // existing account in good standing.
            if (!r.Read()) return new LoginState { Status = Active, Reason = "" };
            // EmailUnverified is true only when an email is stored but email_verified_utc is NULL;
            // an account with no email never counts as unverified.
            return new LoginState
            {
                Status = r.GetString(0),
                Reason = r.GetString(1),
                EmailUnverified = !r.IsDBNull(2) && r.IsDBNull(3),
            };
        }
    }

    public void RecordLogin(string accountName)
    {
        // An unknown name updates no rows and raises no error.
        _db.Execute("UPDATE accounts SET last_login_utc = $t WHERE username = $u;",
            ("$t", SqliteDatabase.Now()), ("$u", accountName));
    }

    public struct AccountRow
    {
        public string Name, Email, Status, Reason, CreatedUtc, LastLoginUtc;
        public bool EmailVerified;
        public int Characters;
    }

    /// <summary>
    /// A blank or whitespace search lists every account; otherwise the text is wrapped as %search%
    /// and matched as a substring of either username or email.
    /// </summary>
    public List<AccountRow> ListAccounts(string search = null)
    {
        var list = new List<AccountRow>();
        // $s is bound even when this WHERE clause is empty; the unused parameter does not change
        // the query.
        string where = string.IsNullOrWhiteSpace(search) ? "" : "WHERE a.username LIKE $s OR a.email LIKE $s";
        using (var cmd = _db.Command(
            "SELECT a.username, a.email, a.email_verified_utc, a.status, a.status_reason, a.created_utc, a.last_login_utc,\n" +
            "                             (SELECT COUNT(*) FROM characters c WHERE c.account_id = a.id)\n" +
            "                      FROM accounts a " + where + " ORDER BY a.username;", null,
            ("$s", "%" + search + "%")))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                list.Add(new AccountRow
                {
                    // Missing email and last-login values come back as empty strings rather than
                    // null. Characters is the count from the correlated subquery.
                    Name = r.GetString(0),
                    Email = r.IsDBNull(1) ? "" : r.GetString(1),
                    EmailVerified = !r.IsDBNull(2),
                    Status = r.GetString(3),
                    Reason = r.GetString(4),
                    CreatedUtc = r.GetString(5),
                    LastLoginUtc = r.IsDBNull(6) ? "" : r.GetString(6),
                    Characters = r.GetInt32(7),
                });
        return list;
    }

    /// <summary>Ban/disable/unban by username or email. The action is written to the same
    /// log the game server tails, so a live server kicks a newly banned player.</summary>
    public bool SetStatus(string accountName, string status, string reason, string actor, out string error)
    {
        // The account may be named by username or email. The log entry records the canonical
        // username that the lookup returns.
        if (!TryFindAccount(accountName, out string id, out string name, out error)) return false;

        using (var tx = _db.Connection.BeginTransaction())
        {
            _db.Execute("UPDATE accounts SET status = $s, status_reason = $r WHERE id = $id;", tx,
                ("$s", status), ("$r", status == Active ? "" : reason ?? ""), ("$id", id));
            // Any status other than Banned or Disabled, including a value that is not one of the
            // three constants, is logged as "restore".
            string action = status == Banned ? "ban" : status == Disabled ? "disable" : "restore";
            // Left unapplied for a ban or disable so the running server picks it up.
            InsertAction(actor, action, id, name, reason, applied: status == Active, tx);
            tx.Commit();
        }
        return true;
    }

    /// <summary>Kick without banning: they can log straight back in.</summary>
    public bool Kick(string accountName, string reason, string actor, out string error)
    {
        if (!TryFindAccount(accountName, out string id, out string name, out error)) return false;
        // Only a log row is written and the account status is untouched, so the server is what
        // ends the session.
        InsertAction(actor, "kick", id, name, reason, applied: false);
        return true;
    }

    public bool DeleteAccount(string accountName, string actor, out string error)
    {
        if (!TryFindAccount(accountName, out string id, out string name, out error)) return false;
        using (var tx = _db.Connection.BeginTransaction())
        {
            // The log row is inserted before the DELETE, inside the same transaction. It keeps the
            // id and username, which can no longer be read from accounts afterwards.
            InsertAction(actor, "delete_account", id, name, "", applied: false, tx);
            _db.Execute("DELETE FROM accounts WHERE id = $id;", tx, ("$id", id));
            tx.Commit();
        }
        return true;
    }

    /// <summary>
    /// Returns the first row whose username or email equals the input, and treats null as an empty
    /// string. On failure, id and name stay null and error names the input.
    /// </summary>
    private bool TryFindAccount(string accountName, out string id, out string name, out string error)
    {
        id = name = null; error = null;
        using (var cmd = _db.Command("SELECT id, username FROM accounts WHERE username = $u OR email = $u;", null,
            ("$u", accountName ?? "")))
        using (var r = cmd.ExecuteReader())
            if (r.Read()) { id = r.GetString(0); name = r.GetString(1); return true; }
        error = "No account called '" + accountName + "'.";
        return false;
    }

    // ------------------------------------------------------------- invite codes

    const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789"; // no 0/O/1/I: codes get read aloud
    /// <summary>
    /// With 8 characters, Display splits every minted code as 4-dash-4.
    /// </summary>
    const int CodeLength = 8;

    /// <summary>Mints count fresh codes.</summary>
    public List<string> GenerateCodes(int count, string actor)
    {
        // The loop runs until count codes have actually been inserted, so an ignored duplicate is
        // simply retried. A count of zero or less mints nothing but still writes the log row.
        var made = new List<string>();
        using (var rng = RandomNumberGenerator.Create())
        using (var tx = _db.Connection.BeginTransaction())
        {
            var buf = new byte[CodeLength];
            while (made.Count < count)
            {
                rng.GetBytes(buf);
                // Each random byte picks a symbol by b % 31. For example, byte 200 gives 200 % 31
                // = 14, which is 'Q'.
                var chars = buf.Select(b => CodeAlphabet[b % CodeAlphabet.Length]).ToArray();
                var code = new string(chars);

                // Collisions at 8 chars of a 31-symbol alphabet are ~1 in a trillion, but we check anyway.
                if (_db.Execute("INSERT OR IGNORE INTO invite_codes (code, created_utc, created_by) VALUES ($c, $t, $by);", tx,
                        ("$c", code), ("$t", SqliteDatabase.Now()), ("$by", actor)) == 1)
                    made.Add(Display(code));
            }
            // The log detail records the requested count, which matches the number made because
            // the loop only stops once made.Count reaches count.
            InsertAction(actor, "codes_generate", null, "", $"{count} code(s)", applied: true, tx);
            tx.Commit();
        }
        return made;
    }

    public bool IsCodeUsable(string code)
    {
        // True only when the normalized code exists and is neither used nor revoked. Null
        // normalizes to an empty string and so never matches.
        return Convert.ToInt32(_db.Scalar(
            "SELECT COUNT(*) FROM invite_codes WHERE code = $c AND used_utc IS NULL AND revoked_utc IS NULL;",
            ("$c", Normalize(code) ?? ""))) == 1;
    }

    public bool MarkCodeUsed(string code, string accountName)
    {
        // The guarded WHERE makes redemption single-use: a second call for the same code changes
        // no rows and returns false. used_by_account_id is NULL if no account has that username
        // yet.
        return _db.Execute(
            "UPDATE invite_codes SET used_utc = $t, used_by_account_id = (SELECT id FROM accounts WHERE username = $u)\n" +
            "                      WHERE code = $c AND used_utc IS NULL AND revoked_utc IS NULL;",
            ("$t", SqliteDatabase.Now()), ("$u", accountName), ("$c", Normalize(code) ?? "")) == 1;
    }

    public bool RevokeCode(string code, string actor, out string error)
    {
        error = null;
        string norm = Normalize(code) ?? "";
        // Used, already-revoked and unknown codes all fail the same way, because none of them
        // matches the guarded UPDATE.
        if (_db.Execute("UPDATE invite_codes SET revoked_utc = $t WHERE code = $c AND used_utc IS NULL AND revoked_utc IS NULL;",
                ("$t", SqliteDatabase.Now()), ("$c", norm)) != 1)
        {
            error = "'" + code + "' isn't an unused code.";
            return false;
        }
        // It is logged as already applied, since the running server has nothing to do for a
        // revoked code.
        InsertAction(actor, "code_revoke", null, "", Display(norm), applied: true);
        return true;
    }

    public struct CodeRow
    {
        public string Code, CreatedUtc, CreatedBy, UsedBy, UsedUtc, RevokedUtc;
    }

    public List<CodeRow> ListCodes()
    {
        var list = new List<CodeRow>();
        // The LEFT JOIN keeps codes that were never used, and their UsedBy comes back empty.
        using (var cmd = _db.Command(
            "SELECT i.code, i.created_utc, i.created_by, a.username, i.used_utc, i.revoked_utc\n" +
            "                     FROM invite_codes i LEFT JOIN accounts a ON a.id = i.used_by_account_id ORDER BY i.created_utc, i.code;", null))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                list.Add(new CodeRow
                {
                    Code = Display(r.GetString(0)),
                    CreatedUtc = r.GetString(1),
                    CreatedBy = r.GetString(2),
                    UsedBy = r.IsDBNull(3) ? "" : r.GetString(3),
                    UsedUtc = r.IsDBNull(4) ? "" : r.GetString(4),
                    RevokedUtc = r.IsDBNull(5) ? "" : r.GetString(5),
                });
        return list;
    }

    /// <summary>One-time migration: the flat-file server's codes get loaded as unused DB codes,
    /// and the file is renamed so it isn't imported twice.</summary>
    public int ImportCodeFile(string path)
    {
        // A missing file returns 0 and renames nothing.
        if (!System.IO.File.Exists(path)) return 0;
        int n = 0;
        using (var tx = _db.Connection.BeginTransaction())
        {
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var code = Normalize(raw);
                // Lines starting with # after leading whitespace, and lines that normalize to
                // empty, are skipped.
                if (raw.TrimStart().StartsWith("#") || string.IsNullOrEmpty(code)) continue;
                // n counts only codes that were actually inserted; a code already in the table
                // adds 0.
                n += _db.Execute("INSERT OR IGNORE INTO invite_codes (code, created_utc, created_by) VALUES ($c, $t, 'invites.txt');",
                    tx, ("$c", code), ("$t", SqliteDatabase.Now()));
            }
            tx.Commit();
        }
        // The rename happens after the commit and adds a UTC timestamp suffix, so a later call
        // finds no file at the original path.
        System.IO.File.Move(path, path + ".imported-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
        return n;
    }

    /// <summary>
    /// An 8-character code such as ABCD2345 becomes ABCD-2345; codes of any other length are
    /// returned unchanged.
    /// </summary>
    private static string Display(string code) =>
        code.Length == CodeLength ? code.Substring(0, 4) + "-" + code.Substring(4) : code;

    // ------------------------------------------------------------- one-time tokens

    /// <summary>Consume an emailed token. Tokens are single-use and expiring, so a
    /// leaked mailbox doesn't become a standing ability to reset someone's password.</summary>
    public string RedeemToken(string token, string purpose)
    {
        // An empty or null token returns null without opening a transaction.
        if (string.IsNullOrEmpty(token)) return null;
        string hash = HashToken(token);
        using (var tx = _db.Connection.BeginTransaction())
        {
            string username = null;
            // A token matches only for the requested purpose, only while unused, and only while
            // expires_utc is later than SqliteDatabase.Now().
            using (var cmd = _db.Command(
                "SELECT a.username FROM auth_tokens t JOIN accounts a ON a.id = t.account_id\n" +
                "                         WHERE t.token_hash = $h AND t.purpose = $p AND t.used_utc IS NULL AND t.expires_utc > $now;",
                tx, ("$h", hash), ("$p", purpose), ("$now", SqliteDatabase.Now())))
            using (var r = cmd.ExecuteReader())
                if (r.Read()) username = r.GetString(0);

            // The token is marked used in the same transaction as the lookup, so redeeming it
            // again fails the used_utc IS NULL test and returns null.
            if (username != null)
                _db.Execute("UPDATE auth_tokens SET used_utc = $t WHERE token_hash = $h;", tx,
                    ("$t", SqliteDatabase.Now()), ("$h", hash));
            tx.Commit();
            return username;
        }
    }

    /// <summary>Mint a one-time token for an account. Returns the plaintext token -- it's the
    /// only chance we get to show it, since only its hash is stored.</summary>
    public string IssueToken(string accountName, string purpose, TimeSpan lifetime)
    {
        // An unknown account returns null and stores nothing.
        if (!TryFindAccount(accountName, out string id, out _, out _)) return null;
        var raw = new byte[32];
        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(raw);
        // 32 random bytes encode to 44 base64 characters ending in one '='. Trimming leaves 43
        // characters, with + and / swapped for URL-safe - and _.
        string token = Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        var now = DateTime.UtcNow;
        // Only HashToken(token) is stored. Expiry is now plus lifetime, written in round-trip "o"
        // format.
        _db.Execute("INSERT INTO auth_tokens (token_hash, account_id, purpose, created_utc, expires_utc) VALUES ($h, $a, $p, $c, $e);",
            ("$h", HashToken(token)), ("$a", id), ("$p", purpose), ("$c", now.ToString("o")), ("$e", (now + lifetime).ToString("o")));
        return token;
    }

    /// <summary>Token-at-rest hash. SHA-256 is fine here: the tokens are 256 bits of CSPRNG
    /// output, so unlike passwords they can't be brute-forced offline.</summary>
    public static string HashToken(string token)
    {
        // The result is 64 lowercase hex characters: 32 digest bytes, two characters each.
        using (var sha = SHA256.Create())
            return string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(token)).Select(b => b.ToString("x2")));
    }

    // ------------------------------------------------------------- action log

    public struct ActionRow
    {
        public long Id;
        public string CreatedUtc, Actor, Action, AccountName, Detail, AppliedUtc;
    }

    /// <summary>Unapplied actions, oldest first: the running server reads this to know who to kick/ban.</summary>
    public List<ActionRow> PendingActions() => ReadActions("WHERE applied_utc IS NULL ORDER BY id");
    /// <summary>
    /// Newest first. count is bound as the LIMIT parameter.
    /// </summary>
    public List<ActionRow> RecentActions(int count) => ReadActions("ORDER BY id DESC LIMIT $n", ("$n", count));

    /// <summary>
    /// Meant to be called by the reader of PendingActions once an action has been carried out,
    /// after which the action drops out of that list.
    /// </summary>
    public void MarkApplied(long id)
        => _db.Execute("UPDATE admin_actions SET applied_utc = $t WHERE id = $id;", ("$t", SqliteDatabase.Now()), ("$id", id));

    /// <summary>
    /// tail is appended directly after the table name, so it must start with a WHERE or ORDER BY
    /// clause. Values go in parameters.
    /// </summary>
    private List<ActionRow> ReadActions(string tail, params (string, object)[] parameters)
    {
        var list = new List<ActionRow>();
        using (var cmd = _db.Command(
            "SELECT id, created_utc, actor, action, account_name, detail, applied_utc FROM admin_actions " + tail + ";", null, parameters))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                list.Add(new ActionRow
                {
                    Id = r.GetInt64(0),
                    CreatedUtc = r.GetString(1),
                    Actor = r.GetString(2),
                    Action = r.GetString(3),
                    AccountName = r.GetString(4),
                    Detail = r.GetString(5),
                    AppliedUtc = r.IsDBNull(6) ? "" : r.GetString(6),
                });
        return list;
    }

    /// <summary>
    /// tx is optional so the log row can join a caller's transaction. When applied is true,
    /// applied_utc gets the same timestamp as created_utc; otherwise it stays NULL and the action
    /// counts as pending.
    /// </summary>
    private void InsertAction(string actor, string action, string accountId, string accountName, string detail, bool applied,
        SqliteTransaction tx = null)
    {
        string now = SqliteDatabase.Now();
        _db.Execute(
            "INSERT INTO admin_actions (created_utc, actor, action, account_id, account_name, detail, applied_utc)\n" +
            "                      VALUES ($t, $actor, $action, $aid, $name, $detail, $applied);", tx,
            ("$t", now), ("$actor", actor), ("$action", action), ("$aid", accountId), ("$name", accountName ?? ""),
            ("$detail", detail ?? ""), ("$applied", applied ? now : (object)null));
    }

    // ------------------------------------------------------------- live sessions

    /// <summary>Cleared on server start: anyone still "up" from before a crash is long gone.</summary>
    public void ClearOnline() => _db.Execute("DELETE FROM online_sessions;");

    /// <summary>
    /// account_id is resolved from the username and is NULL for an unknown name. If the insert
    /// conflicts with an existing row, INSERT OR REPLACE replaces that row instead of failing.
    /// </summary>
    public void SetOnline(int connectionId, string accountName, string address)
        => _db.Execute(
            "INSERT OR REPLACE INTO online_sessions (connection_id, account_id, account_name, address, connected_utc)\n" +
            "                      VALUES ($c, (SELECT id FROM accounts WHERE username = $u), $u, $a, $t);",
            ("$c", connectionId), ("$u", accountName), ("$a", address ?? ""), ("$t", SqliteDatabase.Now()));

    /// <summary>
    /// Updates an existing row only; if SetOnline has not run for this connection, nothing changes.
    /// </summary>
    public void SetOnlineCharacter(int connectionId, string characterName)
        => _db.Execute("UPDATE online_sessions SET character_name = $n WHERE connection_id = $c;",
            ("$n", characterName ?? ""), ("$c", connectionId));

    public void RemoveOnline(int connectionId)
        => _db.Execute("DELETE FROM online_sessions WHERE connection_id = $c;", ("$c", connectionId));

    public struct OnlineRow
    {
        public int ConnectionId;
        public string AccountName, CharacterName, Address, ConnectedUtc;
    }

    public List<OnlineRow> ListOnline()
    {
        var list = new List<OnlineRow>();
        using (var cmd = _db.Command("SELECT connection_id, account_name, character_name, address, connected_utc FROM online_sessions ORDER BY connected_utc;", null))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                list.Add(new OnlineRow
                {
                    ConnectionId = r.GetInt32(0),
                    AccountName = r.GetString(1),
                    CharacterName = r.GetString(2),
                    Address = r.GetString(3),
                    ConnectedUtc = r.GetString(4),
                });
        return list;
    }
}
