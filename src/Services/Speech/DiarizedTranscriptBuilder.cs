namespace Scribe0_WinUI_App.Services.Speech;

using Scribe0.Models;

/// <summary>
/// Turns speaker spans into a speaker-labelled transcript by transcribing each speaker turn's
/// own slice of the audio.
/// </summary>
public static class DiarizedTranscriptBuilder
{
    /// <summary>
    /// Consecutive spans of one speaker make one turn. Turns whose text is blank are dropped, and
    /// the rest are numbered in order with SpeakerTag "Speaker N" (N from 1).
    /// </summary>
    public static List<TranscriptSegment> Build(
        float[] audio,
        IReadOnlyList<SpeakerSpan> spans,
        Func<float[], string> transcribe,
        int sampleRate)
    {
        var turns = new List<SpeakerSpan>();
        foreach (var span in spans.OrderBy(s => s.Start))
        {
            if (turns.Count > 0 && turns[^1].Speaker == span.Speaker)
            {
                turns[^1] = turns[^1] with { End = Math.Max(turns[^1].End, span.End) };
            }
            else
            {
                turns.Add(span);
            }
        }

        var segments = new List<TranscriptSegment>();
        foreach (var turn in turns)
        {
            var from = Math.Clamp((int)(turn.Start * sampleRate), 0, audio.Length);
            var to = Math.Clamp((int)(turn.End * sampleRate), from, audio.Length);
            var text = transcribe(audio[from..to]).Trim();
            if (text.Length == 0)
            {
                continue;
            }

            segments.Add(new TranscriptSegment
            {
                Text = text,
                StartTime = TimeSpan.FromSeconds(turn.Start),
                EndTime = TimeSpan.FromSeconds(turn.End),
                SpeakerTag = $"Speaker {turn.Speaker + 1}",
                SortOrder = segments.Count
            });
        }

        return segments;
    }

    /// <summary>One "Speaker N: text" paragraph per segment.</summary>
    public static string ToLabeledText(IEnumerable<TranscriptSegment> segments)
        => string.Join(Environment.NewLine + Environment.NewLine, segments.Select(s => $"{s.SpeakerTag}: {s.Text}"));
}
