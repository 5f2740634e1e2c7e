/*
 * Persists TextReplacement rules in the text_replacements table, with each call opening and
 * disposing its own connection from the shared Scribe0Database. A rule's SourceTerms list is
 * stored as one JSON text column and rebuilt on read. The other fields become 1/0 booleans, text
 * ids and round-trip timestamps. Bind and Map are the only conversion points, so any new column
 * must be handled in both and in the matching SQL texts.
 */
namespace Scribe0_WinUI_App.Storage;

using Microsoft.Data.Sqlite;
using Scribe0.Models;

public sealed class TextReplacementRepository
{
    private readonly Scribe0Database database;

    public TextReplacementRepository(Scribe0Database database)
    {
        this.database = database;
    }

    /// <summary>
    /// The count arrives as a 64-bit integer, and Convert.ToInt32 throws OverflowException above
    /// int.MaxValue.
    /// </summary>
    public int Count()
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM text_replacements;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Rules come back ordered by sort_order, then by target_text when sort orders are equal. An
    /// empty table gives an empty list.
    /// </summary>
    public List<TextReplacement> GetAll()
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
        """
        SELECT id, target_text, source_terms, enabled, sort_order, is_system, description, created_at, updated_at
        FROM text_replacements
        ORDER BY sort_order, target_text;
        """;

        var replacements = new List<TextReplacement>();
        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            replacements.Add(Map(reader));
        }

        return replacements;
    }

    public void Insert(TextReplacement replacement)
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = InsertSql;
        Bind(command, replacement);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// One transaction covers the whole batch. An exception before Commit leaves the transaction
    /// uncommitted, and disposing it rolls back every insert made so far.
    /// </summary>
    public void InsertMany(IEnumerable<TextReplacement> replacements)
    {
        using var connection = this.database.OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = InsertSql;

        foreach (var replacement in replacements)
        {
            // Clearing is required because Bind appends parameters, and reusing the command would
            // otherwise carry the previous rule's set alongside the new one.
            command.Parameters.Clear();
            Bind(command, replacement);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// UpdatedAt is set on the caller's object before the write, so the caller sees the new time.
    /// created_at is not in the SET list and keeps its stored value. An unknown id updates no rows
    /// without any error.
    /// </summary>
    public void Update(TextReplacement replacement)
    {
        replacement.UpdatedAt = DateTime.UtcNow;

        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
        """
        UPDATE text_replacements
        SET target_text = $targetText,
            source_terms = $sourceTerms,
            enabled = $enabled,
            sort_order = $sortOrder,
            is_system = $isSystem,
            description = $description,
            updated_at = $updatedAt
        WHERE id = $id;
        """;
        Bind(command, replacement);
        command.ExecuteNonQuery();
    }

    public void Delete(Guid id)
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM text_replacements WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id.ToString());
        command.ExecuteNonQuery();
    }

    private const string InsertSql =
    """
    INSERT INTO text_replacements
        (id, target_text, source_terms, enabled, sort_order, is_system, description, created_at, updated_at)
    VALUES
        ($id, $targetText, $sourceTerms, $enabled, $sortOrder, $isSystem, $description, $createdAt, $updatedAt);
    """;

    /// <summary>
    /// Insert and Update both use this helper, so it supplies every parameter either statement
    /// names. A null Description becomes SQL NULL, and timestamps use the "O" round-trip format.
    /// </summary>
    private static void Bind(SqliteCommand command, TextReplacement replacement)
    {
        command.Parameters.AddWithValue("$id", replacement.Id.ToString());
        command.Parameters.AddWithValue("$targetText", replacement.TargetText);
        // The list is stored as a JSON array: terms "teh" and "hte" become ["teh","hte"]. A null
        // list is written as the JSON literal null.
        command.Parameters.AddWithValue("$sourceTerms", System.Text.Json.JsonSerializer.Serialize(replacement.SourceTerms));
        command.Parameters.AddWithValue("$enabled", replacement.Enabled ? 1 : 0);
        command.Parameters.AddWithValue("$sortOrder", replacement.SortOrder);
        command.Parameters.AddWithValue("$isSystem", replacement.IsSystem ? 1 : 0);
        command.Parameters.AddWithValue("$description", replacement.Description ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$createdAt", replacement.CreatedAt.ToString("O"));
        command.Parameters.AddWithValue("$updatedAt", replacement.UpdatedAt.ToString("O"));
    }

    /// <summary>
    /// Column positions follow the SELECT in GetAll. If the stored JSON is the literal null,
    /// Deserialize returns null and the ?? fallback supplies an empty list, so SourceTerms is never
    /// null after a read. Malformed JSON throws JsonException. Booleans are true only for exactly
    /// 1.
    /// </summary>
    private static TextReplacement Map(SqliteDataReader reader)
    {
        return new TextReplacement
        {
            Id = Guid.Parse(reader.GetString(0)),
            TargetText = reader.GetString(1),
            SourceTerms = System.Text.Json.JsonSerializer.Deserialize<List<string>>(reader.GetString(2)) ?? [],
            Enabled = reader.GetInt32(3) == 1,
            SortOrder = reader.GetInt32(4),
            IsSystem = reader.GetInt32(5) == 1,
            Description = reader.IsDBNull(6) ? null : reader.GetString(6),
            CreatedAt = DateTime.Parse(reader.GetString(7), null, System.Globalization.DateTimeStyles.RoundtripKind),
            UpdatedAt = DateTime.Parse(reader.GetString(8), null, System.Globalization.DateTimeStyles.RoundtripKind)
        };
    }
}
