namespace Scribe0_WinUI_App.Services.Llm;

using Scribe0.Models;

/// <summary>
/// Rewrites a transcript with the LLM: the prompt's instruction is the system message and the
/// transcript the user message.
/// </summary>
public sealed class TranscriptEnhancementService
{
    /// <summary>Used when the user has no preferred or starred prompt.</summary>
    public const string DefaultSystemPrompt =
        "You clean up speech-to-text transcripts. Fix punctuation, capitalisation and obvious recognition errors, and remove filler words, while keeping the speaker's wording and meaning. Reply with the cleaned transcript only.";

    public const double DefaultTemperature = 0.35;

    private readonly OpenRouterLlmClient client;

    public TranscriptEnhancementService(OpenRouterLlmClient client)
    {
        this.client = client;
    }

    /// <summary>
    /// An empty reply throws, so the workbench never stores a blank enhanced version.
    /// </summary>
    public async Task<string> EnhanceAsync(string transcript, Prompt? prompt)
    {
        var reply = await this.client.CompleteAsync(
            prompt?.SystemPrompt ?? DefaultSystemPrompt,
            transcript,
            prompt is null ? DefaultTemperature : (double)prompt.Temperature,
            CancellationToken.None);

        var enhanced = reply.Trim();
        if (enhanced.Length == 0)
        {
            throw new InvalidOperationException("The model returned an empty reply.");
        }

        return enhanced;
    }
}
