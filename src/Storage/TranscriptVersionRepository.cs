namespace Scribe0_WinUI_App.Storage;

using Microsoft.Data.Sqlite;
using Scribe0.Models;

/// <summary>
/// Data access for the texts of a transcript: its original and every enhancement.
/// </summary>
public sealed class TranscriptVersionRepository
{
    private readonly Scribe0Database database;

    public TranscriptVersionRepository(Scribe0Database database)
    {
        this.database = database;
    }

    /// <summary>
    /// Oldest first, so the last item is the latest version (the workbench binds versions[^1]).
    /// </summary>
    public List<TranscriptVersion> GetForTranscript(Guid transcriptId)
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
        """
        SELECT id, transcript_id, kind, title, body, prompt_id, sort_order, created_at
        FROM transcript_versions
        WHERE transcript_id = $transcriptId
        ORDER BY sort_order, created_at;
        """;
        command.Parameters.AddWithValue("$transcriptId", transcriptId.ToString());

        var versions = new List<TranscriptVersion>();
        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            versions.Add(Map(reader));
        }

        return versions;
    }

    /// <summary>
    /// Kind is stored by name, which History shows as it is.
    /// </summary>
    public void Insert(TranscriptVersion version)
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
        """
        INSERT INTO transcript_versions
            (id, transcript_id, kind, title, body, prompt_id, sort_order, created_at)
        VALUES
            ($id, $transcriptId, $kind, $title, $body, $promptId, $sortOrder, $createdAt);
        """;
        command.Parameters.AddWithValue("$id", version.Id.ToString());
        command.Parameters.AddWithValue("$transcriptId", version.TranscriptId.ToString());
        command.Parameters.AddWithValue("$kind", version.Kind.ToString());
        command.Parameters.AddWithValue("$title", version.Title ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$body", version.Body);
        command.Parameters.AddWithValue("$promptId", version.PromptId?.ToString() ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$sortOrder", version.SortOrder);
        command.Parameters.AddWithValue("$createdAt", version.CreatedAt.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The workbench's auto-save: only the body changes. A missing id updates nothing.
    /// </summary>
    public void UpdateBody(Guid versionId, string body)
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE transcript_versions SET body = $body WHERE id = $id;";
        command.Parameters.AddWithValue("$body", body);
        command.Parameters.AddWithValue("$id", versionId.ToString());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// One above the transcript's highest sort_order, or 0 when it has no versions yet.
    /// </summary>
    public int NextSortOrder(Guid transcriptId)
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT COALESCE(MAX(sort_order) + 1, 0) FROM transcript_versions WHERE transcript_id = $transcriptId;";
        command.Parameters.AddWithValue("$transcriptId", transcriptId.ToString());
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Column indexes follow the SELECT order in GetForTranscript.
    /// </summary>
    private static TranscriptVersion Map(SqliteDataReader reader)
    {
        return new TranscriptVersion
        {
            Id = Guid.Parse(reader.GetString(0)),
            TranscriptId = Guid.Parse(reader.GetString(1)),
            Kind = Enum.Parse<TranscriptVersionKind>(reader.GetString(2)),
            Title = reader.IsDBNull(3) ? null : reader.GetString(3),
            Body = reader.GetString(4),
            PromptId = reader.IsDBNull(5) ? null : Guid.Parse(reader.GetString(5)),
            SortOrder = reader.GetInt32(6),
            CreatedAt = DateTime.Parse(reader.GetString(7), null, System.Globalization.DateTimeStyles.RoundtripKind)
        };
    }
}
