namespace Scribe0.Tests;

using Microsoft.Data.Sqlite;
using Scribe0_WinUI_App.Storage;

/// <summary>
/// A fresh database file with the app's schema, deleted again when the test ends.
/// </summary>
public sealed class TempDatabase : IDisposable
{
    public TempDatabase()
    {
        Folder = Directory.CreateTempSubdirectory("scribe0-test-").FullName;
        Database = new Scribe0Database(Path.Combine(Folder, "scribe0.db"));
        Database.EnsureSchema();
    }

    public string Folder { get; }

    public Scribe0Database Database { get; }

    public void Dispose()
    {
        // Pooled connections keep the file open; release them so the folder can go.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}
