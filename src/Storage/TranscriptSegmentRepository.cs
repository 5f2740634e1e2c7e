/*
 * Stores the timed text segments that belong to a transcript, keyed by transcript_id. Segments are
 * written in batches under one transaction and read back per transcript in display order. Times
 * are kept as whole milliseconds and optional fields as SQL NULL. Each method opens and disposes
 * its own connection from Scribe0Database.
 */
namespace Scribe0_WinUI_App.Storage;

using Microsoft.Data.Sqlite;
using Scribe0.Models;

public sealed class TranscriptSegmentRepository
{
    private readonly Scribe0Database database;

    public TranscriptSegmentRepository(Scribe0Database database)
    {
        this.database = database;
    }

    /// <summary>
    /// Segments are ordered by sort_order, with start_ms breaking ties. An unknown transcript id
    /// gives an empty list.
    /// </summary>
    public List<TranscriptSegment> GetForTranscript(Guid transcriptId)
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
        """
        SELECT id, transcript_id, text, start_ms, end_ms, speaker_tag, confidence, sort_order
        FROM transcript_segments
        WHERE transcript_id = $transcriptId
        ORDER BY sort_order, start_ms;
        """;
        command.Parameters.AddWithValue("$transcriptId", transcriptId.ToString());

        var segments = new List<TranscriptSegment>();
        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            segments.Add(Map(reader));
        }

        return segments;
    }

    /// <summary>
    /// An empty list returns before any connection is opened. Each segment's TranscriptId is
    /// overwritten with the given id on the caller's object, so every row belongs to that
    /// transcript whatever the segment held before. A new command per segment starts with no
    /// parameters, so nothing needs clearing. An exception before Commit rolls back the whole
    /// batch.
    /// </summary>
    public void InsertMany(Guid transcriptId, IReadOnlyList<TranscriptSegment> segments)
    {
        if (segments.Count == 0)
        {
            return;
        }

        using var connection = this.database.OpenConnection();
        using var transaction = connection.BeginTransaction();

        foreach (var segment in segments)
        {
            segment.TranscriptId = transcriptId;

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
            """
            INSERT INTO transcript_segments
                (id, transcript_id, text, start_ms, end_ms, speaker_tag, confidence, sort_order)
            VALUES
                ($id, $transcriptId, $text, $startMs, $endMs, $speakerTag, $confidence, $sortOrder);
            """;
            Bind(command, segment);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Removes every segment of the transcript in one statement. An id with no segments deletes
    /// nothing.
    /// </summary>
    public void DeleteForTranscript(Guid transcriptId)
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM transcript_segments WHERE transcript_id = $transcriptId;";
        command.Parameters.AddWithValue("$transcriptId", transcriptId.ToString());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The (long) casts drop fractional milliseconds, so a start of 1500.7 ms is stored as 1500 and
    /// reads back as 1.5 s. Confidence is cast to object? so the null check can fall back to
    /// DBNull.
    /// </summary>
    private static void Bind(SqliteCommand command, TranscriptSegment segment)
    {
        command.Parameters.AddWithValue("$id", segment.Id.ToString());
        command.Parameters.AddWithValue("$transcriptId", segment.TranscriptId.ToString());
        command.Parameters.AddWithValue("$text", segment.Text);
        command.Parameters.AddWithValue("$startMs", (long)segment.StartTime.TotalMilliseconds);
        command.Parameters.AddWithValue("$endMs", (long)segment.EndTime.TotalMilliseconds);
        command.Parameters.AddWithValue("$speakerTag", segment.SpeakerTag ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$confidence", (object?)segment.Confidence ?? DBNull.Value);
        command.Parameters.AddWithValue("$sortOrder", segment.SortOrder);
    }

    /// <summary>
    /// Columns are read by the order of the SELECT in GetForTranscript, and the millisecond
    /// integers are turned back into TimeSpans. A NULL speaker_tag or confidence comes back as
    /// null.
    /// </summary>
    private static TranscriptSegment Map(SqliteDataReader reader)
    {
        return new TranscriptSegment
        {
            Id = Guid.Parse(reader.GetString(0)),
            TranscriptId = Guid.Parse(reader.GetString(1)),
            Text = reader.GetString(2),
            StartTime = TimeSpan.FromMilliseconds(reader.GetInt64(3)),
            EndTime = TimeSpan.FromMilliseconds(reader.GetInt64(4)),
            SpeakerTag = reader.IsDBNull(5) ? null : reader.GetString(5),
            Confidence = reader.IsDBNull(6) ? null : reader.GetDouble(6),
            SortOrder = reader.GetInt32(7)
        };
    }
}
