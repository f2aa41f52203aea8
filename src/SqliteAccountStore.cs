/// <summary>
/// The account registry in SQLite's accounts table, with the rules <see cref="JsonAccountStore"/>
/// applies. The username column is COLLATE NOCASE, so "Bob" finds "bob" and blocks it.
/// </summary>
public class SqliteAccountStore : IAccountStore
{
    private readonly SqliteDatabase _db;

    public SqliteAccountStore(SqliteDatabase db) => _db = db;

    /// <summary>
    /// Checks the name and password rules and that the name is free; creates nothing.
    /// </summary>
    public bool CanCreate(string username, string password, out string error)
    {
        if (!AccountRules.IsValidNewAccount(username, password, out error))
            return false;

        if (GetCanonicalName(username) != null)
        {
            error = "That name is already taken.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Adds the account with a salted hash of the password; the password itself is never stored.
    /// </summary>
    public bool TryCreate(string username, string password, out string error)
    {
        if (!CanCreate(username, password, out error))
            return false;

        var (salt, hash) = PasswordHasher.Create(password);
        _db.Execute(
            "INSERT INTO accounts (id, username, password_salt, password_hash, created_utc) VALUES ($id, $u, $s, $h, $t);",
            ("$id", JsonCharacterStore.NewId()), ("$u", username), ("$s", salt), ("$h", hash), ("$t", SqliteDatabase.Now()));
        return true;
    }

    /// <summary>
    /// False for an unknown name, the same answer as for a wrong password.
    /// </summary>
    public bool Verify(string username, string password)
    {
        if (string.IsNullOrEmpty(username)) return false;
        using var cmd = _db.Command("SELECT password_salt, password_hash FROM accounts WHERE username = $u;", null, ("$u", username));
        using var reader = cmd.ExecuteReader();
        return reader.Read() && PasswordHasher.Verify(password, reader.GetString(0), reader.GetString(1));
    }

    /// <summary>
    /// The spelling as stored, e.g. "bob" gives "Bob"; unknown or empty names give null.
    /// </summary>
    public string GetCanonicalName(string username)
        => string.IsNullOrEmpty(username)
            ? null
            : _db.Scalar("SELECT username FROM accounts WHERE username = $u;", ("$u", username)) as string;
}
