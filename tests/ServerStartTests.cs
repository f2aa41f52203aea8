/*
 * Checks that a running server writes status.json as a single line of JSON ending in a newline,
 * and that accounts and characters go through the SQLite stores. It then reopens the database file
 * directly and checks its version.
 */
using System.IO;
using Xunit;

[Collection("Game")]
public class ServerStartTests
{
    [Fact]
    public void StartedServerWritesStatusAndOpensTheSqliteStores()
    {
        string status = ServerFiles.PathFor("status.json");
        Game.Until(() => File.Exists(status), 5f, "status.json");
        // players must be digits, and utc is any run of characters without quotes.
        Assert.Matches("^\\{\"version\":\"0.1.0\",\"players\":\\d+,\"utc\":\"[^\"]+\"\\}\n$", File.ReadAllText(status));

        // Account and character go through the SQLite stores: the admin tables see both.
        Game.EnterWorld("storage_check", "Stowe");
        Assert.IsType<SqliteCharacterStore>(ServerStorage.Characters);
        Assert.Equal("Stowe", ServerStorage.Characters.ListForAccount("storage_check")[0].CharacterName);
        Assert.Equal(1, ServerStorage.Admin.ListAccounts("storage_check")[0].Characters);
        Game.LogOut();

        // `using var` disposes the reopened database when the method ends.
        using var reopened = new SqliteDatabase(ServerFiles.PathFor("meadow.db"));
        Assert.Equal(11, reopened.Version);
    }
}
