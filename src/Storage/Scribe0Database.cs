namespace Scribe0_WinUI_App.Storage;

using System.IO;
using Microsoft.Data.Sqlite;

/// <summary>
/// The app's SQLite file. Repositories ask it for a fresh connection per call; it holds none itself.
/// </summary>
public sealed class Scribe0Database
{
    private readonly string connectionString;

    public Scribe0Database(string databasePath)
    {
        this.DatabasePath = databasePath;
        this.connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            ForeignKeys = true
        }.ToString();
    }

    public string DatabasePath { get; }

    /// <summary>
    /// Foreign keys are switched on for every connection, since SQLite leaves them off by default
    /// and transcript_versions relies on ON DELETE CASCADE.
    /// </summary>
    public SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(this.connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Creates any table that is missing; existing tables and their rows are left as they are.
    /// Guids and timestamps are text, flags are 0/1 integers, segment times whole milliseconds.
    /// transcript_segments has no cascade: its rows go through DeleteForTranscript.
    /// </summary>
    public void EnsureSchema()
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(this.DatabasePath));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        using var connection = this.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
        """
        CREATE TABLE IF NOT EXISTS transcripts (
            id TEXT PRIMARY KEY,
            created_at TEXT NOT NULL,
            model TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS transcript_versions (
            id TEXT PRIMARY KEY,
            transcript_id TEXT NOT NULL REFERENCES transcripts(id) ON DELETE CASCADE,
            kind TEXT NOT NULL,
            title TEXT,
            body TEXT NOT NULL,
            prompt_id TEXT,
            sort_order INTEGER NOT NULL,
            created_at TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_transcript_versions_transcript ON transcript_versions(transcript_id);
        CREATE TABLE IF NOT EXISTS transcript_segments (
            id TEXT PRIMARY KEY,
            transcript_id TEXT NOT NULL,
            text TEXT NOT NULL,
            start_ms INTEGER NOT NULL,
            end_ms INTEGER NOT NULL,
            speaker_tag TEXT,
            confidence REAL,
            sort_order INTEGER NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_transcript_segments_transcript ON transcript_segments(transcript_id);
        CREATE TABLE IF NOT EXISTS snippets (
            id TEXT PRIMARY KEY,
            title TEXT NOT NULL,
            description TEXT,
            body TEXT NOT NULL,
            enabled INTEGER NOT NULL,
            sort_order INTEGER NOT NULL,
            is_system INTEGER NOT NULL,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS text_replacements (
            id TEXT PRIMARY KEY,
            target_text TEXT NOT NULL,
            source_terms TEXT NOT NULL,
            enabled INTEGER NOT NULL,
            sort_order INTEGER NOT NULL,
            is_system INTEGER NOT NULL,
            description TEXT,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS prompts (
            id TEXT PRIMARY KEY,
            name TEXT NOT NULL,
            description TEXT,
            system_prompt TEXT NOT NULL,
            temperature REAL NOT NULL,
            model_id TEXT,
            enabled INTEGER NOT NULL,
            sort_order INTEGER NOT NULL,
            is_system INTEGER NOT NULL,
            is_starred INTEGER NOT NULL,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        """;
        command.ExecuteNonQuery();
    }
}
