namespace Scribe0_WinUI_App.Services.Speech;

using SherpaOnnx;

/// <summary>
/// Silero VAD on sherpa-onnx: cuts live audio where speech ends, so each utterance can be
/// decoded as soon as the speaker pauses.
/// </summary>
public sealed class VadSegmenter : IDisposable
{
    private const int SampleRate = 16000;

    private VoiceActivityDetector? detector;

    public bool IsLoaded => detector is not null;

    public void Load(string sileroModelPath)
    {
        var config = new VadModelConfig();
        config.SileroVad.Model = sileroModelPath;
        config.SileroVad.Threshold = 0.5F;
        config.SileroVad.MinSilenceDuration = 0.5F;
        config.SileroVad.MinSpeechDuration = 0.25F;
        config.SileroVad.WindowSize = 512;
        config.SampleRate = SampleRate;
        config.NumThreads = 1;

        detector?.Dispose();
        detector = new VoiceActivityDetector(config, 60);
    }

    /// <summary>
    /// Feeds audio in and returns the speech segments it closed; empty while speech goes on.
    /// </summary>
    public List<SpeechSegment> Accept(float[] samples)
    {
        var loaded = detector ?? throw new InvalidOperationException("The VAD model is not loaded.");
        loaded.AcceptWaveform(samples);
        var closed = new List<SpeechSegment>();
        while (!loaded.IsEmpty())
        {
            closed.Add(loaded.Front());
            loaded.Pop();
        }

        return closed;
    }

    public void Reset() => detector?.Reset();

    public void Dispose()
    {
        detector?.Dispose();
        detector = null;
    }
}
