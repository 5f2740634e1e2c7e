namespace Scribe0.Models;

/// <summary>
/// A timed stretch of a transcript, with the speaker that diarization gave it.
/// </summary>
public sealed class TranscriptSegment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TranscriptId { get; set; }
    public string Text { get; set; } = string.Empty;
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public string? SpeakerTag { get; set; }
    public double? Confidence { get; set; }
    public int SortOrder { get; set; }
}
