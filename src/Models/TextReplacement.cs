namespace Scribe0.Models;

/// <summary>
/// A rule that rewrites each of its source terms, as whole words, to the target text.
/// </summary>
public sealed class TextReplacement
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string TargetText { get; set; } = string.Empty;
    public List<string> SourceTerms { get; set; } = [];
    public bool Enabled { get; set; } = true;
    public int SortOrder { get; set; }
    /// <summary>True for the built-in rules added on first start.</summary>
    public bool IsSystem { get; set; }
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
