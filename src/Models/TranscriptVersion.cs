namespace Scribe0.Models;

/// <summary>
/// Stored by name in transcript_versions.kind, which History shows as it is.
/// </summary>
public enum TranscriptVersionKind
{
    Original,
    Enhanced
}

/// <summary>
/// One text of a transcript: the original decode or an LLM enhancement of it.
/// </summary>
public sealed class TranscriptVersion
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TranscriptId { get; set; }
    public TranscriptVersionKind Kind { get; set; }
    public string? Title { get; set; }
    public string Body { get; set; } = string.Empty;
    /// <summary>The prompt an enhancement was made with; null for the original.</summary>
    public Guid? PromptId { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
