using System;
using System.IO;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using UnityEngine;

/// <summary>
/// One SQLite database file holding the server's persistent state.
///
/// The server's source of truth is transactional: a crash mid-write must never
/// produce a half-written save or duplicate an item. SQLite gives ACID
/// transactions and WAL mode gives non-blocking reads.
///
/// Schema migrations are append-only and in-order: never edit a migration that
/// has shipped, add a new one. "schema_migrations" stores how far each database
/// has been upgraded.
/// </summary>
public class SqliteDatabase : IDisposable
{
    /// <summary>Ordered migrations. Index i upgrades the schema to version i+1.</summary>
    private static readonly string[] Migrations =
    {
        // v1 - accounts and the character row (position only).
        @"CREATE TABLE accounts (
              id            TEXT PRIMARY KEY,
              username      TEXT NOT NULL UNIQUE COLLATE NOCASE,
              password_salt TEXT NOT NULL,
              password_hash TEXT NOT NULL,
              created_utc   TEXT NOT NULL
          );
          CREATE TABLE characters (
              id           TEXT PRIMARY KEY,
              account_id   TEXT NOT NULL REFERENCES accounts(id) ON DELETE CASCADE,
              name         TEXT NOT NULL UNIQUE COLLATE NOCASE,
              class_index  INTEGER NOT NULL,
              color_index  INTEGER NOT NULL,
              has_position INTEGER NOT NULL DEFAULT 0,
              pos_x        REAL NOT NULL DEFAULT 0,
              pos_y        REAL NOT NULL DEFAULT 0,
              pos_z        REAL NOT NULL DEFAULT 0,
              created_utc  TEXT NOT NULL,
              updated_utc  TEXT NOT NULL
          );
          CREATE INDEX ix_characters_account ON characters(account_id);",

        // v2 - the inventory: one row per item type, quantity never negative.
        @"CREATE TABLE inventory (
              character_id TEXT NOT NULL REFERENCES characters(id) ON DELETE CASCADE,
              item_id      TEXT NOT NULL,
              quantity     INTEGER NOT NULL CHECK (quantity >= 0),
              updated_utc  TEXT NOT NULL,
              PRIMARY KEY (character_id, item_id)
          );",

        // v3 - progression - character level/xp, active garland, unlocked points per
        // garland, life-skill xp.
        @"ALTER TABLE characters ADD COLUMN level INTEGER NOT NULL DEFAULT 1;
          ALTER TABLE characters ADD COLUMN xp INTEGER NOT NULL DEFAULT 0;
          ALTER TABLE characters ADD COLUMN active_garland INTEGER NOT NULL DEFAULT 0;
          CREATE TABLE garlands (
              character_id TEXT NOT NULL REFERENCES characters(id) ON DELETE CASCADE,
              slot         INTEGER NOT NULL,
              points       TEXT NOT NULL,
              updated_utc  TEXT NOT NULL,
              PRIMARY KEY (character_id, slot)
          );
          CREATE TABLE life_skills (
              character_id TEXT NOT NULL REFERENCES characters(id) ON DELETE CASCADE,
              skill        TEXT NOT NULL,
              xp           INTEGER NOT NULL CHECK (xp >= 0),
              updated_utc  TEXT NOT NULL,
              PRIMARY KEY (character_id, skill)
          );",

        // v4 - equipment slots that persist across sessions.
        @"CREATE TABLE equipment (
              character_id TEXT NOT NULL REFERENCES characters(id) ON DELETE CASCADE,
              slot         INTEGER NOT NULL,
              item_id      TEXT NOT NULL,
              updated_utc  TEXT NOT NULL,
              PRIMARY KEY (character_id, slot)
          );",

        // v5 - dungeon progress and waystone attunement (per character).
        @"CREATE TABLE dungeon_progress (
              character_id TEXT NOT NULL REFERENCES characters(id) ON DELETE CASCADE,
              dungeon_id   TEXT NOT NULL,
              unlocked_utc TEXT NOT NULL,
              clears       INTEGER NOT NULL DEFAULT 0 CHECK (clears >= 0),
              best_seconds REAL,
              updated_utc  TEXT NOT NULL,
              PRIMARY KEY (character_id, dungeon_id)
          );",
        @"CREATE TABLE waystones (
              character_id TEXT NOT NULL REFERENCES characters(id) ON DELETE CASCADE,
              waystone_id  TEXT NOT NULL,
              attuned_utc  TEXT NOT NULL,
              PRIMARY KEY (character_id, waystone_id)
          );",

        // v6 - the character's appearance as one text blob ("" = none chosen yet).
        @"ALTER TABLE characters ADD COLUMN appearance TEXT NOT NULL DEFAULT '';",

        // v7 - the chicken's name and quest progress, keyed by quest id with a step index.
        @"ALTER TABLE characters ADD COLUMN chicken_name TEXT NOT NULL DEFAULT '';
          CREATE TABLE quests (
              character_id TEXT NOT NULL REFERENCES characters(id) ON DELETE CASCADE,
              quest_id     TEXT NOT NULL,
              step         INTEGER NOT NULL,
              updated_utc  TEXT NOT NULL,
              PRIMARY KEY (character_id, quest_id)
          );",

        // v8 - persisted farm plots. growth_seconds accumulates across server
        // restarts; watered_until_utc marks the end of the last watering.
        @"CREATE TABLE farm_plots (
              character_id      TEXT NOT NULL REFERENCES characters(id) ON DELETE CASCADE,
              plot              INTEGER NOT NULL,
              crop              TEXT NOT NULL,
              growth_seconds    REAL NOT NULL,
              updated_utc       TEXT NOT NULL,
              watered_until_utc TEXT NOT NULL,
              PRIMARY KEY (character_id, plot)
          );",

        // v9 - house storage, the chest in the personal home. Items move here
        // from the bag and back, never from mid-air.
        @"CREATE TABLE home_storage (
              character_id TEXT NOT NULL REFERENCES characters(id) ON DELETE CASCADE,
              item_id      TEXT NOT NULL,
              quantity     INTEGER NOT NULL CHECK (quantity >= 0),
              updated_utc  TEXT NOT NULL,
              PRIMARY KEY (character_id, item_id)
          );",

        // v10 - auth: email on the account record, invite codes, auth tokens
        // (stored as hashes), account status, admin actions to apply to live
        // servers, and the online-sessions snapshot.
        @"ALTER TABLE accounts ADD COLUMN email TEXT COLLATE NOCASE;
          ALTER TABLE accounts ADD COLUMN email_verified_utc TEXT;
          ALTER TABLE accounts ADD COLUMN status TEXT NOT NULL DEFAULT 'active';
          ALTER TABLE accounts ADD COLUMN status_reason TEXT NOT NULL DEFAULT '';
          ALTER TABLE accounts ADD COLUMN last_login_utc TEXT;
          CREATE UNIQUE INDEX ux_accounts_email ON accounts(email) WHERE email IS NOT NULL;
          CREATE TABLE invite_codes (
              code               TEXT PRIMARY KEY,
              created_utc        TEXT NOT NULL,
              created_by         TEXT NOT NULL,
              used_by_account_id TEXT REFERENCES accounts(id) ON DELETE SET NULL,
              used_utc           TEXT,
              revoked_utc        TEXT
          );
          CREATE TABLE auth_tokens (
              token_hash  TEXT PRIMARY KEY,
              account_id  TEXT NOT NULL REFERENCES accounts(id) ON DELETE CASCADE,
              purpose     TEXT NOT NULL,
              created_utc TEXT NOT NULL,
              expires_utc TEXT NOT NULL,
              used_utc    TEXT
          );
          CREATE INDEX ix_auth_tokens_account ON auth_tokens(account_id);
          CREATE TABLE admin_actions (
              id           INTEGER PRIMARY KEY AUTOINCREMENT,
              created_utc  TEXT NOT NULL,
              actor        TEXT NOT NULL,
              action       TEXT NOT NULL,
              account_id   TEXT REFERENCES accounts(id) ON DELETE SET NULL,
              account_name TEXT NOT NULL DEFAULT '',
              detail       TEXT NOT NULL DEFAULT '',
              applied_utc  TEXT
          );
          CREATE INDEX ix_admin_actions_pending ON admin_actions(id) WHERE applied_utc IS NULL;
          CREATE TABLE online_sessions (
              connection_id  INTEGER PRIMARY KEY,
              account_id     TEXT REFERENCES accounts(id) ON DELETE CASCADE,
              account_name   TEXT NOT NULL,
              character_name TEXT NOT NULL DEFAULT '',
              address        TEXT NOT NULL DEFAULT '',
              connected_utc  TEXT NOT NULL
          );",
    };

    /// <summary>
    /// Process-wide flag so the native SQLite provider is registered once, before the first
    /// connection opens; later instances skip the call.
    /// </summary>
    private static bool _providerSet;

    public SqliteConnection Connection { get; }
    public string Path { get; }

    public SqliteDatabase(string path)
    {
        if (!_providerSet)
        {
            SQLitePCL.raw.SetProvider(new SQLite3Provider_e_sqlite3());
            _providerSet = true;
        }
        Path = path;
        // SQLite creates the file but not its folder, so a fresh data directory would make Open
        // fail without this.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));

        Connection = new SqliteConnection("Data Source=" + path);
        Connection.Open();

        Execute("PRAGMA journal_mode = WAL;");
        Execute("PRAGMA synchronous = NORMAL;"); // durable at checkpoints, not per-fsync - right for a game server
        // SQLite leaves foreign keys off per connection; without this the ON DELETE CASCADE and
        // SET NULL clauses in the schema would not fire.
        Execute("PRAGMA foreign_keys = ON;");
        // A writer that finds the file locked waits up to 5000 ms before failing with a busy error
        // instead of failing at once.
        Execute("PRAGMA busy_timeout = 5000;");
        Migrate();
    }

    /// <summary>
    /// Schema version this database has been upgraded to.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>
    /// Applies every migration above the stored version, each in its own transaction together with
    /// its schema_migrations row, so a crash leaves the database at the last fully applied version.
    /// </summary>
    private void Migrate()
    {
        Execute("CREATE TABLE IF NOT EXISTS schema_migrations (version INTEGER PRIMARY KEY, applied_utc TEXT NOT NULL);");
        // An empty table yields 0 through COALESCE, so a new file runs every migration from index
        // 0.
        Version = Convert.ToInt32(Scalar("SELECT COALESCE(MAX(version), 0) FROM schema_migrations;"));
        // Example: stored version 7 with 11 entries in Migrations runs indices 7 to 10 and ends at
        // version 11. The count is the array length, so the v5 comment covers two entries.
        for (int target = Version + 1; target <= Migrations.Length; target++)
        {
            using var tx = Connection.BeginTransaction();
            // Each entry may hold several statements separated by semicolons; they are executed as
            // one command text.
            Execute(Migrations[target - 1], tx);
            // The version row is written in the same transaction as the schema change, so a change
            // is never recorded without being applied, or applied without being recorded.
            Execute("INSERT INTO schema_migrations (version, applied_utc) VALUES ($v, $t);", tx,
                ("$v", target), ("$t", Now()));
            tx.Commit();
            // Version only moves after Commit, so if a migration throws it still names the last
            // committed step.
            Version = target;
            Debug.Log($"[Database] Applied schema migration {target}.");
        }
        string sqliteVersion = Convert.ToString(Scalar("SELECT sqlite_version();"));
        Debug.Log($"[Database] {Path} at schema v{Version} (SQLite {sqliteVersion}).");
    }

    /// <summary>
    /// Builds a prepared command with named parameters. Always use $-parameters
    /// for values: raw item ids, account names and positions must never be
    /// spliced into SQL text.
    /// </summary>
    public SqliteCommand Command(string sql, SqliteTransaction tx, params (string name, object value)[] parameters)
    {
        // Every command shares the one connection; tx must be the transaction open on it, or null
        // when none is.
        var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Runs a non-query outside any transaction and returns the affected row count.
    /// </summary>
    public int Execute(string sql, params (string name, object value)[] parameters)
        => Execute(sql, null, parameters);

    /// <summary>
    /// With tx null the statement runs in autocommit mode, as its own transaction.
    /// </summary>
    public int Execute(string sql, SqliteTransaction tx = null, params (string name, object value)[] parameters)
    {
        using var cmd = Command(sql, tx, parameters);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Always runs without a transaction, so inside one only Command with the transaction passed
    /// may be used.
    /// </summary>
    public object Scalar(string sql, params (string name, object value)[] parameters)
    {
        using var cmd = Command(sql, null, parameters);
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// Consistent full copy of the live database (VACUUM INTO). Safe while the
    /// server is writing - this is the backup primitive, not a file copy.
    /// </summary>
    public void Snapshot(string targetPath)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(targetPath));
        // VACUUM INTO fails when the target file already exists, so any older file at that path is
        // removed first.
        if (File.Exists(targetPath))
            File.Delete(targetPath);
        // The target path is bound as a parameter, since VACUUM INTO accepts an expression for the
        // file name.
        Execute("VACUUM INTO $target;", ("$target", targetPath));
    }

    /// <summary>
    /// Round-trip ISO 8601 UTC text; all *_utc columns hold this format, so string order matches
    /// time order.
    /// </summary>
    public static string Now() => DateTime.UtcNow.ToString("o");

    public void Dispose()
    {
        try
        {
            // TRUNCATE folds the WAL into the main file and empties it, so the database file alone
            // holds every commit after close.
            Execute("PRAGMA wal_checkpoint(TRUNCATE);");
        }
        catch (Exception e)
        {
            // A failed checkpoint is only logged; committed data stays in the WAL and is recovered
            // the next time the file opens.
            Debug.LogWarning($"[Database] Checkpoint on close failed: {e.Message}");
        }
        Connection.Dispose();
    }
}
