/*
 * Stores Prompt objects in the SQLite prompts table and reads them back, converting between model
 * types and column types on the way. Each public method gets a connection from Scribe0Database,
 * runs one statement or one batch, and disposes the command and connection before returning. Bind
 * turns a Prompt into the named parameters shared by the insert and update statements, and Map
 * turns a row back into a Prompt. Both must stay in step with the column lists and the schema that
 * EnsureSchema creates.
 */
namespace Scribe0_WinUI_App.Storage;

using Microsoft.Data.Sqlite;
using Scribe0.Models;

/// <summary>
/// Data access for the prompt library. Every call opens and disposes its own connection.
/// </summary>
public sealed class PromptRepository
{
    private readonly Scribe0Database database;

    public PromptRepository(Scribe0Database database)
    {
        this.database = database;
    }

    /// <summary>
    /// SQLite returns COUNT(*) as a 64-bit integer, which Convert.ToInt32 narrows. BuiltInContent
    /// seeds the table only when this is 0.
    /// </summary>
    public int Count()
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM prompts;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Ordered by sort_order, with name breaking ties.
    /// </summary>
    public List<Prompt> GetAll()
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
        """
        SELECT id, name, description, system_prompt, temperature, model_id, enabled, sort_order,
               is_system, is_starred, created_at, updated_at
        FROM prompts
        ORDER BY sort_order, name;
        """;

        var prompts = new List<Prompt>();
        // The reader is declared after the command and the connection, so it is disposed before
        // either of them.
        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            prompts.Add(Map(reader));
        }

        return prompts;
    }

    public void Insert(Prompt prompt)
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        // A Prompt whose Id is already stored breaks the primary key, and ExecuteNonQuery then
        // throws a SqliteException.
        command.CommandText = InsertSql;
        Bind(command, prompt);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// One transaction for the whole batch, so a failing row leaves none of them stored.
    /// </summary>
    public void InsertMany(IEnumerable<Prompt> prompts)
    {
        using var connection = this.database.OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
        // transaction unless the command is enlisted in that transaction.
        command.Transaction = transaction;
        command.CommandText = InsertSql;

        foreach (var prompt in prompts)
        {
            // The command is reused, so the previous row's parameters are cleared first.
            command.Parameters.Clear();
            Bind(command, prompt);
            command.ExecuteNonQuery();
        }

        // If any insert throws, Commit is skipped and disposing the transaction rolls the batch
        // back. An empty sequence commits an empty transaction.
        transaction.Commit();
    }

    /// <summary>
    /// UpdatedAt is stamped on the caller's object before the write. A missing id updates nothing.
    /// </summary>
    public void Update(Prompt prompt)
    {
        // The stamp is set even when no row matches or the write throws.
        prompt.UpdatedAt = DateTime.UtcNow;

        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
        """
        UPDATE prompts
        SET name = $name,
            description = $description,
            system_prompt = $systemPrompt,
            temperature = $temperature,
            model_id = $modelId,
            enabled = $enabled,
            sort_order = $sortOrder,
            is_system = $isSystem,
            is_starred = $isStarred,
            updated_at = $updatedAt
        WHERE id = $id;
        """;
        // Bind also adds $createdAt, but the UPDATE never names created_at, so the stored creation
        // time stays as first inserted.
        Bind(command, prompt);
        command.ExecuteNonQuery();
    }

    public void Delete(Guid id)
    {
        using var connection = this.database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM prompts WHERE id = $id;";
        // The id is bound with Guid.ToString(), the same form Bind writes, so the text comparison
        // in WHERE matches. An unknown id deletes nothing.
        command.Parameters.AddWithValue("$id", id.ToString());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Shared by Insert and InsertMany. Its parameter names must match the ones Bind adds.
    /// </summary>
    private const string InsertSql =
    """
    INSERT INTO prompts
        (id, name, description, system_prompt, temperature, model_id, enabled, sort_order,
         is_system, is_starred, created_at, updated_at)
    VALUES
        ($id, $name, $description, $systemPrompt, $temperature, $modelId, $enabled, $sortOrder,
         $isSystem, $isStarred, $createdAt, $updatedAt);
    """;

    /// <summary>
    /// Temperature is stored as REAL; nulls become SQL NULL and flags 1/0, as in the other
    /// repositories.
    /// </summary>
    private static void Bind(SqliteCommand command, Prompt prompt)
    {
        command.Parameters.AddWithValue("$id", prompt.Id.ToString());
        command.Parameters.AddWithValue("$name", prompt.Name);
        command.Parameters.AddWithValue("$description", prompt.Description ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$systemPrompt", prompt.SystemPrompt);
        // Converts decimal to double: 0.35m is bound as the double 0.35. Map casts it back, and
        // the double-to-decimal conversion rounds to 15 significant digits, so it returns as
        // 0.35m.
        command.Parameters.AddWithValue("$temperature", (double)prompt.Temperature);
        command.Parameters.AddWithValue("$modelId", prompt.ModelId ?? (object)DBNull.Value);
        // Flags are written as 1 or 0. Map reads only 1 as true.
        command.Parameters.AddWithValue("$enabled", prompt.Enabled ? 1 : 0);
        command.Parameters.AddWithValue("$sortOrder", prompt.SortOrder);
        command.Parameters.AddWithValue("$isSystem", prompt.IsSystem ? 1 : 0);
        command.Parameters.AddWithValue("$isStarred", prompt.IsStarred ? 1 : 0);
        // The "O" round-trip format keeps the DateTimeKind marker, so a UTC time written here
        // parses back as UTC in Map.
        command.Parameters.AddWithValue("$createdAt", prompt.CreatedAt.ToString("O"));
        command.Parameters.AddWithValue("$updatedAt", prompt.UpdatedAt.ToString("O"));
    }

    /// <summary>
    /// Column indexes follow the SELECT order in GetAll.
    /// </summary>
    private static Prompt Map(SqliteDataReader reader)
    {
        // A malformed id or timestamp makes Guid.Parse or DateTime.Parse throw, which ends the
        // whole GetAll call rather than skipping the row.
        return new Prompt
        {
            Id = Guid.Parse(reader.GetString(0)),
            Name = reader.GetString(1),
            Description = reader.IsDBNull(2) ? null : reader.GetString(2),
            SystemPrompt = reader.GetString(3),
            Temperature = (decimal)reader.GetDouble(4),
            ModelId = reader.IsDBNull(5) ? null : reader.GetString(5),
            Enabled = reader.GetInt32(6) == 1,
            SortOrder = reader.GetInt32(7),
            IsSystem = reader.GetInt32(8) == 1,
            IsStarred = reader.GetInt32(9) == 1,
            CreatedAt = DateTime.Parse(reader.GetString(10), null, System.Globalization.DateTimeStyles.RoundtripKind),
            UpdatedAt = DateTime.Parse(reader.GetString(11), null, System.Globalization.DateTimeStyles.RoundtripKind)
        };
    }
}
