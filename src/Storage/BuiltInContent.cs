/*
 * Seeds the prompt, snippet and text-replacement tables with starter rows. Each repository's row
 * count is checked on its own, and a table that is empty gets a fixed batch through that
 * repository's InsertMany. Because the three checks are independent, clearing one table reseeds
 * only that table on the next call. Existing rows are never read or changed here.
 */
namespace Scribe0_WinUI_App.Storage;

using Scribe0.Models;

/// <summary>
/// The prompts, snippets and text replacements a new library starts with. They are marked
/// IsSystem and only go into an empty table, so deleting a built-in does not bring it back until
/// the whole table is cleared.
/// </summary>
public static class BuiltInContent
{
    /// <summary>
    /// Fills each of the three tables that has no rows; a table with rows is left alone.
    /// </summary>
    public static void SeedEmptyTables(
        PromptRepository prompts,
        SnippetRepository snippets,
        TextReplacementRepository replacements)
    {
        // Count runs SELECT COUNT(*), so a single row of any kind, built-in or user-made, skips
        // the whole prompt batch.
        if (prompts.Count() == 0)
        {
            // PromptRepository.InsertMany writes this batch in one transaction, so either all
            // three prompts are stored or none of them is.
            prompts.InsertMany(
            [
                new Prompt
                {
                    // SortOrder 0, 1 and 2 make GetAll list these as Clean up, Summary, Email.
                    // Clean up is the only starred one. Temperature is a decimal that the
                    // repository stores as REAL and reads back as decimal.
                    Name = "Clean up",
                    Description = "Fix punctuation, casing and filler words without changing the meaning.",
                    SystemPrompt = "You clean up speech-to-text transcripts. Fix punctuation, capitalisation and obvious recognition errors, remove filler words such as \"um\" and \"uh\", and keep the speaker's wording and meaning. Reply with the cleaned transcript only.",
                    Temperature = 0.2m,
                    SortOrder = 0,
                    IsSystem = true,
                    IsStarred = true
                },
                new Prompt
                {
                    Name = "Summary",
                    Description = "A short summary with the key points as bullets.",
                    SystemPrompt = "Summarise the transcript you are given. Start with one or two sentences, then list the key points and any action items as bullets. Reply with the summary only.",
                    Temperature = 0.35m,
                    SortOrder = 1,
                    IsSystem = true
                },
                new Prompt
                {
                    Name = "Email",
                    Description = "Turn dictation into a clear, polite email.",
                    SystemPrompt = "Rewrite the dictated transcript as a clear, polite email with a greeting and a sign-off. Keep every fact the speaker gave. Reply with the email only.",
                    Temperature = 0.5m,
                    SortOrder = 2,
                    IsSystem = true
                }
            ]);
        }

        // Checked separately from prompts, so a user who deleted every snippet gets these two back
        // while the prompts stay as they are.
        if (snippets.Count() == 0)
        {
            snippets.InsertMany(
            [
                new Snippet
                {
                    // Sort orders start again at 0 because each table has its own sort_order
                    // column. The Action items body ends in a line break and "- ", which leaves an
                    // open bullet on a new line.
                    Title = "Sign-off",
                    Description = "A closing line for messages.",
                    Body = "Best regards,",
                    SortOrder = 0,
                    IsSystem = true
                },
                new Snippet
                {
                    Title = "Action items",
                    Description = "A heading to list follow-ups under.",
                    Body = "Action items:\n- ",
                    SortOrder = 1,
                    IsSystem = true
                }
            ]);
        }

        // Checked on its own, like the other two tables, so existing replacements block only this
        // batch.
        if (replacements.Count() == 0)
        {
            replacements.InsertMany(
            [
                new TextReplacement
                {
                    // Each seeded replacement pairs one source term with its TargetText, for
                    // example "okay" with "OK". SourceTerms is still a list with one entry.
                    TargetText = "OK",
                    SourceTerms = ["okay"],
                    SortOrder = 0,
                    IsSystem = true,
                    Description = "One spelling of OK."
                },
                new TextReplacement
                {
                    TargetText = "email",
                    SourceTerms = ["e-mail"],
                    SortOrder = 1,
                    IsSystem = true,
                    Description = "One spelling of email."
                }
            ]);
        }
    }
}
