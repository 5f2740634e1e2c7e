/*
 * Stores and loads Snippet records in the snippets table, opening a fresh connection from the
 * shared Scribe0Database for each call and disposing it before returning. All writes go through
 * Bind and all reads go through Map, so the parameter names in the SQL texts and the column order
 * in the SELECT must stay in step with those two helpers. Booleans are kept as 1/0 integers, the
 * Guid id as text, and timestamps as round-trip strings.
 */
namespace Scribe0_WinUI_App.Storage;

using Microsoft.Data.Sqlite;
using Scribe0.Models;

public sealed class SnippetRepository
{
    private readonly Scribe0Database database;

    public SnippetRepository(Scribe0Database database)
    {
        this.database = database;
    }

    /// <summary>
    /// COUNT(*) comes back as a 64-bit integer, and Convert.ToInt32 throws OverflowException if it
    /// exceeds int.MaxValue.
    /// </summary>
    public int Count()
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM snippets;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Rows are ordered by sort_order with title as the tie-break, so two snippets that both have
    /// sort_order 0 come back in title order. An empty table yields an empty list.
    /// </summary>
    public List<Snippet> GetAll()
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
        """
        SELECT id, title, description, body, enabled, sort_order, is_system, created_at, updated_at
        FROM snippets
        ORDER BY sort_order, title;
        """;

        var snippets = new List<Snippet>();
        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            snippets.Add(Map(reader));
        }

        return snippets;
    }

    public void Insert(Snippet snippet)
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = InsertSql;
        Bind(command, snippet);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// All inserts run in one transaction. If any insert throws, Commit is skipped and disposing
    /// the transaction rolls back the whole batch, so none of the snippets are kept.
    /// </summary>
    public void InsertMany(IEnumerable<Snippet> snippets)
    {
        using var connection = this.database.OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = InsertSql;

        foreach (var snippet in snippets)
        {
            // Bind adds parameters rather than replacing them. Without clearing, each pass would
            // stack a second set of the same names on top of the previous snippet's values.
            command.Parameters.Clear();
            Bind(command, snippet);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// UpdatedAt is stamped on the caller's object before writing, so the caller sees the new time,
    /// while created_at keeps its stored value. An id with no matching row changes nothing and
    /// raises no error.
    /// </summary>
    public void Update(Snippet snippet)
    {
        snippet.UpdatedAt = DateTime.UtcNow;

        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
        """
        UPDATE snippets
        SET title = $title,
            description = $description,
            body = $body,
            enabled = $enabled,
            sort_order = $sortOrder,
            is_system = $isSystem,
            updated_at = $updatedAt
        WHERE id = $id;
        """;
        Bind(command, snippet);
        command.ExecuteNonQuery();
    }

    public void Delete(Guid id)
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM snippets WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id.ToString());
        command.ExecuteNonQuery();
    }

    private const string InsertSql =
    """
    INSERT INTO snippets
        (id, title, description, body, enabled, sort_order, is_system, created_at, updated_at)
    VALUES
        ($id, $title, $description, $body, $enabled, $sortOrder, $isSystem, $createdAt, $updatedAt);
    """;

    /// <summary>
    /// Insert and Update both use this helper. A null Description is written as SQL NULL, and both
    /// timestamps use the "O" round-trip format, so a UTC value keeps its Z suffix.
    /// </summary>
    private static void Bind(SqliteCommand command, Snippet snippet)
    {
        command.Parameters.AddWithValue("$id", snippet.Id.ToString());
        command.Parameters.AddWithValue("$title", snippet.Title);
        command.Parameters.AddWithValue("$description", snippet.Description ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$body", snippet.Body);
        command.Parameters.AddWithValue("$enabled", snippet.Enabled ? 1 : 0);
        command.Parameters.AddWithValue("$sortOrder", snippet.SortOrder);
        command.Parameters.AddWithValue("$isSystem", snippet.IsSystem ? 1 : 0);
        command.Parameters.AddWithValue("$createdAt", snippet.CreatedAt.ToString("O"));
        command.Parameters.AddWithValue("$updatedAt", snippet.UpdatedAt.ToString("O"));
    }

    /// <summary>
    /// Columns are read by position, so this order must match the SELECT in GetAll. Enabled and
    /// IsSystem are true only when the stored value is exactly 1, so a stored 2 reads as false.
    /// RoundtripKind restores each timestamp with the Kind it was saved with.
    /// </summary>
    private static Snippet Map(SqliteDataReader reader)
    {
        return new Snippet
        {
            Id = Guid.Parse(reader.GetString(0)),
            Title = reader.GetString(1),
            Description = reader.IsDBNull(2) ? null : reader.GetString(2),
            Body = reader.GetString(3),
            Enabled = reader.GetInt32(4) == 1,
            SortOrder = reader.GetInt32(5),
            IsSystem = reader.GetInt32(6) == 1,
            CreatedAt = DateTime.Parse(reader.GetString(7), null, System.Globalization.DateTimeStyles.RoundtripKind),
            UpdatedAt = DateTime.Parse(reader.GetString(8), null, System.Globalization.DateTimeStyles.RoundtripKind)
        };
    }
}
