// STAND-IN, not the real sherpa-onnx. The real package (org.k2fsa.sherpa.onnx) wraps a native
// speech engine that this build's package feed does not serve, and no speech model is available
// here, so this file stands in for it off Windows: the same type and member names the app calls,
// with simple signal-processing bodies of its own. Its recognizer recognises no words; it reports
// the stretches of sound it heard, as "[speech 1.2 s]". Its voice activity detector works on
// window energy, and its speaker diarization splits speech at silences and groups stretches by
// pitch. Windows builds of the app reference the real package instead.

namespace SherpaOnnx;

/// <summary>Audio analysis shared by the stand-in's classes.</summary>
internal static class Signal
{
    /// <summary>RMS of samples[start..start+count); the loudness measure used throughout.</summary>
    public static double Rms(float[] samples, int start, int count)
    {
        double sum = 0;
        for (var i = start; i < start + count; i++)
        {
            sum += samples[i] * samples[i];
        }
        return count == 0 ? 0 : Math.Sqrt(sum / count);
    }

    /// <summary>
    /// Stretches, as [start, end) sample ranges, where 20 ms frames are louder than
    /// <paramref name="threshold"/>; gaps shorter than <paramref name="minGapSeconds"/> are bridged
    /// and stretches shorter than <paramref name="minLengthSeconds"/> dropped.
    /// </summary>
    public static List<(int Start, int End)> LoudStretches(
        float[] samples, int sampleRate, double threshold, double minGapSeconds, double minLengthSeconds)
    {
        var frame = sampleRate / 50;
        var stretches = new List<(int Start, int End)>();
        for (var at = 0; at + frame <= samples.Length; at += frame)
        {
            if (Rms(samples, at, frame) < threshold)
            {
                continue;
            }
            if (stretches.Count > 0 && at - stretches[^1].End < minGapSeconds * sampleRate)
            {
                stretches[^1] = (stretches[^1].Start, at + frame);
            }
            else
            {
                stretches.Add((at, at + frame));
            }
        }
        stretches.RemoveAll(s => s.End - s.Start < minLengthSeconds * sampleRate);
        return stretches;
    }

    /// <summary>Pitch in Hz from the zero-crossing rate: a periodic voice crosses zero twice a cycle.</summary>
    public static double Pitch(float[] samples, int start, int end, int sampleRate)
    {
        var crossings = 0;
        for (var i = start + 1; i < end; i++)
        {
            if ((samples[i - 1] < 0) != (samples[i] < 0))
            {
                crossings++;
            }
        }
        return crossings * sampleRate / (2.0 * Math.Max(1, end - start));
    }

    public static void RequireFile(string path, string what)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"{what} not found: {path}", path);
        }
    }
}

public struct FeatureConfig
{
    public FeatureConfig()
    {
    }

    public int SampleRate = 16000;
    public int FeatureDim = 80;
}

public struct OfflineTransducerModelConfig
{
    public OfflineTransducerModelConfig()
    {
    }

    public string Encoder = "";
    public string Decoder = "";
    public string Joiner = "";
}

public struct OfflineModelConfig
{
    public OfflineModelConfig()
    {
    }

    public OfflineTransducerModelConfig Transducer = new();
    public string Tokens = "";
    public int NumThreads = 1;
    public string ModelType = "";
}

public struct OfflineRecognizerConfig
{
    public OfflineRecognizerConfig()
    {
    }

    public FeatureConfig FeatConfig = new();
    public OfflineModelConfig ModelConfig = new();
    public string DecodingMethod = "greedy_search";
}

public class OfflineRecognizerResult
{
    internal OfflineRecognizerResult(string text)
    {
        Text = text;
    }

    public string Text { get; }
}

public class OfflineStream : IDisposable
{
    private readonly List<float> samples = [];

    internal int SampleRate { get; private set; } = 16000;

    internal float[] Samples => samples.ToArray();

    public OfflineRecognizerResult Result { get; internal set; } = new(string.Empty);

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        SampleRate = sampleRate;
        this.samples.AddRange(samples);
    }

    public void Dispose()
    {
    }
}

public class OfflineRecognizer : IDisposable
{
    /// <summary>Frames quieter than this RMS (about -34 dBFS) count as silence.</summary>
    private const double LoudnessThreshold = 0.02;

    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var model = config.ModelConfig;
        Signal.RequireFile(model.Transducer.Encoder, "Encoder");
        Signal.RequireFile(model.Transducer.Decoder, "Decoder");
        Signal.RequireFile(model.Transducer.Joiner, "Joiner");
        Signal.RequireFile(model.Tokens, "Tokens");
    }

    public OfflineStream CreateStream() => new();

    /// <summary>One "[speech N.N s]" per stretch of sound, pauses under 0.3 s bridged.</summary>
    public void Decode(OfflineStream stream)
    {
        var samples = stream.Samples;
        var stretches = Signal.LoudStretches(samples, stream.SampleRate, LoudnessThreshold, 0.3, 0.1);
        stream.Result = new OfflineRecognizerResult(string.Join(" ", stretches.Select(s =>
            FormattableString.Invariant($"[speech {(s.End - s.Start) / (double)stream.SampleRate:0.0} s]"))));
    }

    public void Dispose()
    {
    }
}

public struct SileroVadModelConfig
{
    public SileroVadModelConfig()
    {
    }

    public string Model = "";
    public float Threshold = 0.5F;
    public float MinSilenceDuration = 0.5F;
    public float MinSpeechDuration = 0.25F;
    public int WindowSize = 512;
}

public struct VadModelConfig
{
    public VadModelConfig()
    {
    }

    public SileroVadModelConfig SileroVad = new();
    public int SampleRate = 16000;
    public int NumThreads = 1;
}

public class SpeechSegment
{
    internal SpeechSegment(int start, float[] samples)
    {
        Start = start;
        Samples = samples;
    }

    /// <summary>Index of the segment's first sample since the detector started or was reset.</summary>
    public int Start { get; }

    public float[] Samples { get; }
}

/// <summary>
/// Energy detection: a window is speech when its RMS, scaled so that 0.05 (about -26 dBFS)
/// reads as 1, reaches the threshold. Speech starts after MinSpeechDuration of speech windows
/// and a segment closes after MinSilenceDuration of silent ones.
/// </summary>
public class VoiceActivityDetector : IDisposable
{
    private readonly SileroVadModelConfig config;
    private readonly int sampleRate;
    private readonly Queue<SpeechSegment> closed = new();
    private readonly List<float> pending = [];
    private readonly List<float> speech = [];
    private int processed;
    private int speechStart = -1;
    private int speechWindows;
    private int silentWindows;

    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        Signal.RequireFile(config.SileroVad.Model, "VAD model");
        this.config = config.SileroVad;
        sampleRate = config.SampleRate;
    }

    public void AcceptWaveform(float[] samples)
    {
        pending.AddRange(samples);
        var window = config.WindowSize;
        var consumed = 0;
        var buffer = pending.ToArray();
        for (; consumed + window <= buffer.Length; consumed += window)
        {
            var isSpeech = Math.Min(1.0, Signal.Rms(buffer, consumed, window) / 0.05) >= config.Threshold;
            Step(buffer.AsSpan(consumed, window), isSpeech);
            processed += window;
        }
        pending.RemoveRange(0, consumed);
    }

    private void Step(ReadOnlySpan<float> window, bool isSpeech)
    {
        var minSpeech = (int)Math.Ceiling(config.MinSpeechDuration * sampleRate / config.WindowSize);
        var minSilence = (int)Math.Ceiling(config.MinSilenceDuration * sampleRate / config.WindowSize);
        if (isSpeech)
        {
            speech.AddRange(window);
            speechWindows++;
            silentWindows = 0;
            if (speechStart < 0 && speechWindows >= minSpeech)
            {
                speechStart = processed - (speechWindows - 1) * config.WindowSize;
            }
            return;
        }

        if (speechStart < 0)
        {
            // A burst shorter than MinSpeechDuration is not speech.
            speechWindows = 0;
            speech.Clear();
            return;
        }

        // Pauses inside a segment stay in it; only the closing silence is cut off.
        speech.AddRange(window);
        silentWindows++;
        if (silentWindows >= minSilence)
        {
            var length = speech.Count - silentWindows * config.WindowSize;
            closed.Enqueue(new SpeechSegment(speechStart, speech.GetRange(0, length).ToArray()));
            speech.Clear();
            speechStart = -1;
            speechWindows = 0;
            silentWindows = 0;
        }
    }

    public bool IsEmpty() => closed.Count == 0;

    public SpeechSegment Front() => closed.Peek();

    public void Pop() => closed.Dequeue();

    public void Reset()
    {
        closed.Clear();
        pending.Clear();
        speech.Clear();
        processed = 0;
        speechStart = -1;
        speechWindows = 0;
        silentWindows = 0;
    }

    public void Dispose()
    {
    }
}

public struct OfflineSpeakerSegmentationPyannoteModelConfig
{
    public OfflineSpeakerSegmentationPyannoteModelConfig()
    {
    }

    public string Model = "";
}

public struct OfflineSpeakerSegmentationModelConfig
{
    public OfflineSpeakerSegmentationModelConfig()
    {
    }

    public OfflineSpeakerSegmentationPyannoteModelConfig Pyannote = new();
}

public struct SpeakerEmbeddingExtractorConfig
{
    public SpeakerEmbeddingExtractorConfig()
    {
    }

    public string Model = "";
}

public struct FastClusteringConfig
{
    public FastClusteringConfig()
    {
    }

    public float Threshold = 0.5F;
}

public struct OfflineSpeakerDiarizationConfig
{
    public OfflineSpeakerDiarizationConfig()
    {
    }

    public OfflineSpeakerSegmentationModelConfig Segmentation = new();
    public SpeakerEmbeddingExtractorConfig Embedding = new();
    public FastClusteringConfig Clustering = new();
    public float MinDurationOn = 0.3F;
    public float MinDurationOff = 0.5F;
}

public class OfflineSpeakerDiarizationSegment
{
    public float Start;
    public float End;
    public int Speaker;
}

/// <summary>
/// Speech is split at silences of MinDurationOff or more; each stretch joins the first speaker
/// whose average pitch lies within Clustering.Threshold octaves of its own, else starts a new one.
/// </summary>
public class OfflineSpeakerDiarization : IDisposable
{
    private readonly OfflineSpeakerDiarizationConfig config;

    public OfflineSpeakerDiarization(OfflineSpeakerDiarizationConfig config)
    {
        Signal.RequireFile(config.Segmentation.Pyannote.Model, "Segmentation model");
        Signal.RequireFile(config.Embedding.Model, "Speaker embedding model");
        this.config = config;
    }

    public int SampleRate => 16000;

    public OfflineSpeakerDiarizationSegment[] Process(float[] samples)
    {
        var speakers = new List<(double PitchSum, int Count)>();
        var result = new List<OfflineSpeakerDiarizationSegment>();
        foreach (var (start, end) in Signal.LoudStretches(samples, SampleRate, 0.02, config.MinDurationOff, config.MinDurationOn))
        {
            var pitch = Signal.Pitch(samples, start, end, SampleRate);
            var speaker = speakers.FindIndex(s =>
                Math.Abs(Math.Log2(pitch / (s.PitchSum / s.Count))) < config.Clustering.Threshold);
            if (speaker < 0)
            {
                speakers.Add((0, 0));
                speaker = speakers.Count - 1;
            }
            speakers[speaker] = (speakers[speaker].PitchSum + pitch, speakers[speaker].Count + 1);
            result.Add(new OfflineSpeakerDiarizationSegment
            {
                Start = start / (float)SampleRate,
                End = end / (float)SampleRate,
                Speaker = speaker
            });
        }
        return result.ToArray();
    }

    public void Dispose()
    {
    }
}
