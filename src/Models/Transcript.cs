namespace Scribe0.Models;

/// <summary>
/// Header row of one recording or import. Its text lives in <see cref="TranscriptVersion"/> rows.
/// </summary>
public sealed class Transcript
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>Folder name of the speech model that produced the transcript.</summary>
    public string Model { get; set; } = string.Empty;
}
