using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The server's stores, opened once per process. SQLite (meadow.db in the server's data folder)
/// when it opens; otherwise the JSON files beside it, so the server still runs without
/// Microsoft.Data.Sqlite or its native library.
/// </summary>
public static class ServerStorage
{
    /// <summary>Daily snapshots kept in the snapshots folder; older ones are deleted.</summary>
    private const int SnapshotsKept = 7;

    private static SqliteDatabase _db;

    /// <summary>Accounts: names, password hashes.</summary>
    public static IAccountStore Accounts { get; private set; }

    /// <summary>The character roster.</summary>
    public static ICharacterStore Characters { get; private set; }

    /// <summary>Bags, gear and the home chest.</summary>
    public static IInventoryStore Inventory { get; private set; }

    /// <summary>Levels, talents, skills, dungeons, waystones, quests and farms.</summary>
    public static IProgressionStore Progression { get; private set; }

    /// <summary>Bans, invite codes, tokens, admin actions and the online list; null on the JSON files.</summary>
    public static AdminStore Admin { get; private set; }

    /// <summary>
    /// Opens storage. Called on every server start: once open, later calls keep what is open.
    /// </summary>
    public static void Initialize()
    {
        if (Accounts != null) return;
        try
        {
            OpenSqlite();
            Debug.Log($"[Storage] Opened SQLite stores in {_db.Path}");
        }
        catch (Exception e)
        {
            // Any failure (missing assembly or native library, unopenable file, failed migration)
            // drops the whole SQLite side, so no store mixes the two backends.
            _db?.Dispose();
            _db = null;
            Admin = null;
            Debug.LogWarning($"[Storage] SQLite unavailable ({e.GetType().Name}: {e.Message}); opening JSON stores in {ServerFiles.PathFor("")}");
            Accounts = new JsonAccountStore(ServerFiles.PathFor("accounts.json"));
            Characters = new JsonCharacterStore(ServerFiles.PathFor("characters.json"));
            Inventory = new JsonInventoryStore(ServerFiles.PathFor("inventory.json"));
            Progression = new JsonProgressionStore(ServerFiles.PathFor("progression.json"));
        }
    }

    /// <summary>
    /// Kept out of Initialize so that a missing Microsoft.Data.Sqlite assembly fails when this
    /// method is compiled, inside Initialize's try, not when Initialize itself is.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void OpenSqlite()
    {
        _db = new SqliteDatabase(ServerFiles.PathFor("meadow.db"));
        Admin = new AdminStore(_db);
        Characters = new SqliteCharacterStore(_db);
        Inventory = new SqliteInventoryStore(_db);
        Progression = new SqliteProgressionStore(_db);
        Accounts = new SqliteAccountStore(_db);
    }

    /// <summary>
    /// Takes a consistent copy of the database (SqliteDatabase.Snapshot) into
    /// snapshots/meadow-YYYYMMDD.db when today's (UTC) copy doesn't exist yet, or always when
    /// force is set; keeps the newest seven. Does nothing before storage opens or on the JSON files.
    /// A failure is logged, never thrown, so the autosave that calls this still runs.
    /// </summary>
    public static void SnapshotIfDue(bool force)
    {
        if (_db == null) return;
        string folder = ServerFiles.PathFor("snapshots");
        string target = Path.Combine(folder, $"meadow-{DateTime.UtcNow:yyyyMMdd}.db");
        if (!force && File.Exists(target)) return;
        try
        {
            _db.Snapshot(target);
            Debug.Log($"[Storage] Snapshot {target}");
            // The names sort by date, so everything past the newest SnapshotsKept is older.
            foreach (string old in Directory.GetFiles(folder, "meadow-*.db").OrderByDescending(f => f).Skip(SnapshotsKept))
                File.Delete(old);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Storage] Snapshot failed: {e.Message}");
        }
    }
}
