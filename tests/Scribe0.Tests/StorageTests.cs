/*
 * Checks the SQLite repositories against a temporary database for each test. It covers
 * transcripts, their versions and segments, text replacements and prompts, and the seeding of
 * built-in content. Transcripts are inserted first so that versions and segments can refer to
 * their Id. The tests pin the ordering rules each repository's reads keep, which fields round-trip
 * and how, and which deletes cascade and which do not.
 */
namespace Scribe0.Tests;

using Scribe0.Models;
using Scribe0_WinUI_App.Storage;

public sealed class StorageTests : IDisposable
{
    /// <summary>
    /// A new database for every test instance; Dispose removes it.
    /// </summary>
    private readonly TempDatabase temp = new();
    private readonly TranscriptRepository transcripts;
    private readonly TranscriptVersionRepository versions;
    private readonly TranscriptSegmentRepository segments;

    public StorageTests()
    {
        transcripts = new TranscriptRepository(temp.Database);
        versions = new TranscriptVersionRepository(temp.Database);
        segments = new TranscriptSegmentRepository(temp.Database);
    }

    public void Dispose() => temp.Dispose();

    private Transcript AddTranscript(DateTime createdAt)
    {
        // Insert must assign the Id that the tests then use as TranscriptId.
        var transcript = new Transcript { CreatedAt = createdAt, Model = "parakeet" };
        transcripts.Insert(transcript);
        return transcript;
    }

    [Fact]
    public void History_lists_newest_first_with_the_highest_sort_order_version_and_keeps_empty_transcripts()
    {
        var older = AddTranscript(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        var newer = AddTranscript(new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc));
        // The Enhanced version is inserted before the Original but has the higher SortOrder. The
        // latest body is therefore chosen by SortOrder, not by insertion order.
        versions.Insert(new TranscriptVersion { TranscriptId = older.Id, Kind = TranscriptVersionKind.Enhanced, Title = "Enhanced", Body = "latest", SortOrder = 1 });
        versions.Insert(new TranscriptVersion { TranscriptId = older.Id, Kind = TranscriptVersionKind.Original, Body = "first", SortOrder = 0 });

        var rows = transcripts.GetAllWithLatestBody();

        // The transcript created later comes first, and a transcript with no versions is still
        // listed.
        Assert.Equal([newer.Id, older.Id], rows.Select(r => r.Transcript.Id));
        // Without versions, the body is an empty string and the kind is null.
        Assert.Equal(("", null), (rows[0].LatestBody, rows[0].LatestKind));
        // The kind is reported by its name, "Enhanced", alongside the title.
        Assert.Equal(("latest", "Enhanced", "Enhanced"), (rows[1].LatestBody, rows[1].LatestKind, rows[1].LatestTitle));
    }

    [Fact]
    public void Versions_come_oldest_first_take_the_next_sort_order_and_auto_save_their_body()
    {
        var transcript = AddTranscript(DateTime.UtcNow);
        // With no versions yet, the first sort order is 0.
        Assert.Equal(0, versions.NextSortOrder(transcript.Id));

        var original = new TranscriptVersion { TranscriptId = transcript.Id, Kind = TranscriptVersionKind.Original, Title = "Original", Body = "raw", SortOrder = 0 };
        versions.Insert(original);
        var promptId = Guid.NewGuid();
        versions.Insert(new TranscriptVersion { TranscriptId = transcript.Id, Kind = TranscriptVersionKind.Enhanced, Body = "clean", PromptId = promptId, SortOrder = versions.NextSortOrder(transcript.Id) });
        // UpdateBody changes only the body. The version keeps its place and its null PromptId.
        versions.UpdateBody(original.Id, "edited");

        var stored = versions.GetForTranscript(transcript.Id);
        // NextSortOrder is one past the highest stored value: 1 + 1 = 2.
        Assert.Equal(2, versions.NextSortOrder(transcript.Id));
        Assert.Equal(["edited", "clean"], stored.Select(v => v.Body));
        Assert.Equal((TranscriptVersionKind.Enhanced, promptId, 1), (stored[^1].Kind, stored[^1].PromptId, stored[^1].SortOrder));
        Assert.Null(stored[0].PromptId);
    }

    [Fact]
    public void Deleting_a_transcript_cascades_to_its_versions_but_segments_need_DeleteForTranscript()
    {
        var transcript = AddTranscript(DateTime.UtcNow);
        // A version with default fields is enough to show the cascade.
        versions.Insert(new TranscriptVersion { TranscriptId = transcript.Id, Body = "text" });
        segments.InsertMany(transcript.Id, [new TranscriptSegment { Text = "hi" }]);

        transcripts.Delete(transcript.Id);

        Assert.Empty(transcripts.GetAll());
        Assert.Empty(versions.GetForTranscript(transcript.Id));
        // Segments are not removed with their transcript and remain until DeleteForTranscript
        // clears them.
        Assert.Single(segments.GetForTranscript(transcript.Id));
        segments.DeleteForTranscript(transcript.Id);
        Assert.Empty(segments.GetForTranscript(transcript.Id));
    }

    [Fact]
    public void Segments_keep_whole_milliseconds_speaker_and_order()
    {
        var transcript = AddTranscript(DateTime.UtcNow);
        // Segments are inserted in reverse order, with fractional milliseconds.
        segments.InsertMany(transcript.Id,
        [
            new TranscriptSegment { Text = "second", StartTime = TimeSpan.FromMilliseconds(2000), EndTime = TimeSpan.FromMilliseconds(2500.9), SortOrder = 1 },
            new TranscriptSegment { Text = "first", StartTime = TimeSpan.FromMilliseconds(1234.7), EndTime = TimeSpan.FromMilliseconds(1900), SpeakerTag = "Speaker 1", Confidence = 0.5, SortOrder = 0 }
        ]);

        var stored = segments.GetForTranscript(transcript.Id);

        // Reads come back ordered by SortOrder.
        Assert.Equal(["first", "second"], stored.Select(s => s.Text));
        // 1234.7 ms is stored as 1234 (truncated, not rounded); the speaker tag and confidence
        // survive.
        Assert.Equal((1234d, "Speaker 1", (double?)0.5), (stored[0].StartTime.TotalMilliseconds, stored[0].SpeakerTag, stored[0].Confidence));
        // 2500.9 ms comes back as 2500, and the unset speaker and confidence come back as null.
        Assert.Equal((2500d, null, null), (stored[1].EndTime.TotalMilliseconds, stored[1].SpeakerTag, stored[1].Confidence));
    }

    [Fact]
    public void Replacements_keep_their_source_terms_as_json_and_sort_by_order_then_target()
    {
        var repository = new TextReplacementRepository(temp.Database);
        // SourceTerms is a list stored as JSON, and its order must survive the round trip.
        repository.Insert(new TextReplacement { TargetText = "b", SourceTerms = ["bee", "b e"], SortOrder = 1 });
        repository.Insert(new TextReplacement { TargetText = "z", SourceTerms = [], SortOrder = 0, Enabled = false });
        repository.Insert(new TextReplacement { TargetText = "a", SourceTerms = ["ay"], SortOrder = 1 });

        var stored = repository.GetAll();

        // Sorted by SortOrder, then TargetText: z (0) first, then a and b, which share 1 and are
        // ordered alphabetically.
        Assert.Equal(["z", "a", "b"], stored.Select(r => r.TargetText));
        Assert.Equal(["bee", "b e"], stored[2].SourceTerms);
        Assert.False(stored[0].Enabled);
    }

    [Fact]
    public void Prompts_round_trip_sort_by_order_then_name_and_update_stamps_UpdatedAt()
    {
        var repository = new PromptRepository(temp.Database);
        var old = DateTime.UtcNow.AddDays(-1);
        var summary = new Prompt { Name = "Summary", SystemPrompt = "sum", Temperature = 0.35m, SortOrder = 1, UpdatedAt = old };
        // Alpha has no temperature set but keeps its ModelId; Summary keeps its decimal
        // temperature and a null ModelId.
        repository.InsertMany([summary, new Prompt { Name = "Alpha", SystemPrompt = "a", SortOrder = 1, ModelId = "gpt-4o" }]);
        repository.Insert(new Prompt { Name = "Zulu", SystemPrompt = "z", SortOrder = 0, IsStarred = true });

        summary.IsStarred = true;
        // Update must stamp UpdatedAt with the current time, replacing the day-old value, which is
        // checked below.
        repository.Update(summary);
        var stored = repository.GetAll();

        // Zulu has SortOrder 0; Alpha and Summary share 1 and fall back to name order.
        Assert.Equal(["Zulu", "Alpha", "Summary"], stored.Select(p => p.Name));
        Assert.Equal((0.35m, true, (string?)null), (stored[2].Temperature, stored[2].IsStarred, stored[2].ModelId));
        Assert.Equal("gpt-4o", stored[1].ModelId);
        Assert.True(stored[2].UpdatedAt > old);
        repository.Delete(summary.Id);
        // After deleting Summary, two prompts remain.
        Assert.Equal(2, repository.Count());
    }

    [Fact]
    public void Built_in_content_fills_only_empty_tables_and_only_once()
    {
        var prompts = new PromptRepository(temp.Database);
        var snippets = new SnippetRepository(temp.Database);
        var replacements = new TextReplacementRepository(temp.Database);
        // The prompts table already holds a user prompt, so seeding must leave it alone and fill
        // only the two empty tables.
        prompts.Insert(new Prompt { Name = "Mine", SystemPrompt = "x" });

        BuiltInContent.SeedEmptyTables(prompts, snippets, replacements);
        var snippetCount = snippets.Count();
        var replacementCount = replacements.Count();
        // A second seed finds every table non-empty and adds nothing, which the equal counts below
        // confirm.
        BuiltInContent.SeedEmptyTables(prompts, snippets, replacements);

        Assert.Equal("Mine", Assert.Single(prompts.GetAll()).Name);
        Assert.InRange(snippetCount, 1, 3);
        Assert.All(snippets.GetAll(), s => Assert.True(s.IsSystem));
        Assert.InRange(replacementCount, 1, 3);
        Assert.Equal((snippetCount, replacementCount), (snippets.Count(), replacements.Count()));

        // On a fresh database, seeding fills the prompts table too, with two or three built-in
        // prompts, all marked IsSystem.
        var fresh = new TempDatabase();
        try
        {
            var freshPrompts = new PromptRepository(fresh.Database);
            BuiltInContent.SeedEmptyTables(freshPrompts, new SnippetRepository(fresh.Database), new TextReplacementRepository(fresh.Database));
            Assert.InRange(freshPrompts.Count(), 2, 3);
            Assert.All(freshPrompts.GetAll(), p => Assert.True(p.IsSystem));
        }
        finally
        {
            // Disposed in finally so that the extra database is removed even when an assertion
            // fails.
            fresh.Dispose();
        }
    }
}
