/*
 * Reads and writes transcript header rows (id, creation time, model) and offers a listing that
 * pairs each transcript with its newest entry from transcript_versions. Each method opens and
 * disposes its own connection from Scribe0Database. Ids are stored as text and times in the "O"
 * round-trip format, parsed back with RoundtripKind.
 */
namespace Scribe0_WinUI_App.Storage;

using Microsoft.Data.Sqlite;
using Scribe0.Models;

public sealed class TranscriptRepository
{
    private readonly Scribe0Database database;

    public TranscriptRepository(Scribe0Database database)
    {
        this.database = database;
    }

    /// <summary>
    /// Transcripts are listed newest first, and only the header columns are read. No version text
    /// is loaded here.
    /// </summary>
    public List<Transcript> GetAll()
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
        """
        SELECT id, created_at, model
        FROM transcripts
        ORDER BY created_at DESC;
        """;

        var transcripts = new List<Transcript>();

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            transcripts.Add(
                new Transcript
                {
                    Id = Guid.Parse(reader.GetString(0)),
                    CreatedAt = DateTime.Parse(reader.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind),
                    Model = reader.GetString(2)
                });
        }

        return transcripts;
    }

    /// <summary>
    /// The correlated subquery picks one version per transcript: the highest sort_order, with the
    /// latest created_at as the tie-break. For example, versions at sort_order 0 and 1 yield the
    /// one at 1. The LEFT JOIN keeps transcripts that have no version at all.
    /// </summary>
    public List<TranscriptWithLatestBody> GetAllWithLatestBody()
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
        """
        SELECT t.id, t.created_at, t.model, v.body, v.kind, v.title
        FROM transcripts t
        LEFT JOIN transcript_versions v ON v.id = (
            SELECT id FROM transcript_versions
            WHERE transcript_id = t.id
            ORDER BY sort_order DESC, created_at DESC
            LIMIT 1
        )
        ORDER BY t.created_at DESC;
        """;

        var items = new List<TranscriptWithLatestBody>();

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // For a transcript without versions, the joined columns are NULL. This gives an empty
            // LatestBody and a null LatestKind and LatestTitle.
            items.Add(
                new TranscriptWithLatestBody
                {
                    Transcript = new Transcript
                    {
                        Id = Guid.Parse(reader.GetString(0)),
                        CreatedAt = DateTime.Parse(reader.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind),
                        Model = reader.GetString(2)
                    },
                    LatestBody = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                    LatestKind = reader.IsDBNull(4) ? null : reader.GetString(4),
                    LatestTitle = reader.IsDBNull(5) ? null : reader.GetString(5)
                });
        }

        return items;
    }

    /// <summary>
    /// Only the header row is written here, with no versions or segments.
    /// </summary>
    public void Insert(Transcript transcript)
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
        """
        INSERT INTO transcripts (id, created_at, model)
        VALUES ($id, $createdAt, $model);
        """;
        command.Parameters.AddWithValue("$id", transcript.Id.ToString());
        command.Parameters.AddWithValue("$createdAt", transcript.CreatedAt.ToString("O"));
        command.Parameters.AddWithValue("$model", transcript.Model);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes by id. An unknown id deletes nothing and raises no error.
    /// </summary>
    public void Delete(Guid id)
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM transcripts WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id.ToString());
        command.ExecuteNonQuery();
    }
}

/// <summary>
/// This is the flat result row for GetAllWithLatestBody. Transcript and LatestBody default to
/// non-null values, so a transcript with no version still has a usable Transcript and an empty
/// body.
/// </summary>
public sealed class TranscriptWithLatestBody
{
    public Transcript Transcript { get; set; } = new();
    public string LatestBody { get; set; } = string.Empty;
    public string? LatestKind { get; set; }
    public string? LatestTitle { get; set; }
}
