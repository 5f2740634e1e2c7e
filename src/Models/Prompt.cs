namespace Scribe0.Models;

/// <summary>
/// A saved LLM instruction that Enhance sends as the system prompt.
/// </summary>
public sealed class Prompt
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string SystemPrompt { get; set; } = string.Empty;
    public decimal Temperature { get; set; } = 0.35m;
    /// <summary>A model pinned to this prompt; null uses the global model setting.</summary>
    public string? ModelId { get; set; }
    public bool Enabled { get; set; } = true;
    public int SortOrder { get; set; }
    /// <summary>True for the built-in prompts added on first start.</summary>
    public bool IsSystem { get; set; }
    public bool IsStarred { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
