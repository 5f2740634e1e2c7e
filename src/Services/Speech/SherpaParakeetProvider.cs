/*
 * Runs a Parakeet transducer model through a sherpa-onnx offline recognizer. Load checks that the
 * folder holds the four required files, builds the config and replaces any earlier recognizer.
 * TranscribeBuffer decodes one buffer in a fresh stream. A realtime session only imitates
 * streaming: it keeps every sample it has received and decodes the whole buffer again on each
 * call, so each call costs more as the recording grows. Sessions hold the provider, not the
 * recognizer, so a later Load or Dispose changes what their next decode uses.
 */
namespace Scribe0_WinUI_App.Services.Speech;

using System.IO;
using SherpaOnnx;

/// <summary>
/// NeMo Parakeet TDT 0.6B v2 (int8) on a sherpa-onnx offline transducer recognizer.
/// </summary>
public sealed class SherpaParakeetProvider : ITranscriptionProvider
{
    /// <summary>
    /// Samples are passed on at this rate with no resampling here, so callers must supply 16 kHz
    /// audio.
    /// </summary>
    public const int SampleRate = 16000;

    /// <summary>The files a Parakeet int8 model folder must hold.</summary>
    public static readonly string[] RequiredFiles =
        ["encoder.int8.onnx", "decoder.int8.onnx", "joiner.int8.onnx", "tokens.txt"];

    /// <summary>
    /// Null until Load succeeds and again after Dispose; every decode path checks it.
    /// </summary>
    private OfflineRecognizer? recognizer;

    public bool IsLoaded => recognizer is not null;

    public bool UsesOfflineChunkedMode => true;

    /// <summary>
    /// Whether every required file is in <paramref name="folder"/>; if not, the error names the
    /// missing ones.
    /// </summary>
    public static bool ValidateModelDirectory(string folder, out string error)
    {
        if (!Directory.Exists(folder))
        {
            error = $"Model folder not found: {folder}";
            return false;
        }

        // Checks only that each file exists, so a zero-length file passes. Example: a folder
        // lacking the joiner and tokens gives "Missing model file(s): joiner.int8.onnx,
        // tokens.txt".
        var missing = RequiredFiles.Where(f => !File.Exists(Path.Combine(folder, f))).ToList();
        error = missing.Count == 0 ? string.Empty : $"Missing model file(s): {string.Join(", ", missing)}";
        return missing.Count == 0;
    }

    public void Load(string modelDir)
    {
        if (!ValidateModelDirectory(modelDir, out var error))
        {
            throw new FileNotFoundException(error);
        }

        var config = new OfflineRecognizerConfig();
        config.FeatConfig.SampleRate = SampleRate;
        config.FeatConfig.FeatureDim = 80;
        config.ModelConfig.Transducer.Encoder = Path.Combine(modelDir, "encoder.int8.onnx");
        config.ModelConfig.Transducer.Decoder = Path.Combine(modelDir, "decoder.int8.onnx");
        config.ModelConfig.Transducer.Joiner = Path.Combine(modelDir, "joiner.int8.onnx");
        config.ModelConfig.Tokens = Path.Combine(modelDir, "tokens.txt");
        config.ModelConfig.ModelType = "nemo_transducer";
        // Half the logical processors, with a minimum of one: 8 gives 4, and 1 gives 0, which is
        // raised to 1.
        config.ModelConfig.NumThreads = Math.Max(1, Environment.ProcessorCount / 2);
        config.DecodingMethod = "greedy_search";

        // A reload frees the previous native recognizer before it builds the new one.
        recognizer?.Dispose();
        recognizer = new OfflineRecognizer(config);
    }

    public string TranscribeBuffer(float[] samples)
    {
        var loaded = recognizer ?? throw new InvalidOperationException("The speech model is not loaded.");
        // A new stream for each call, disposed on return, so no audio carries over between calls.
        using var stream = loaded.CreateStream();
        stream.AcceptWaveform(SampleRate, samples);
        loaded.Decode(stream);
        return stream.Result.Text.Trim();
    }

    public IRealtimeTranscriptionSession CreateRealtimeSession()
    {
        if (recognizer is null)
        {
            throw new InvalidOperationException("The speech model is not loaded.");
        }

        // The loaded state is checked only here; a session's later decode throws if the provider
        // has been disposed in the meantime.
        return new Session(this);
    }

    public void Dispose()
    {
        recognizer?.Dispose();
        recognizer = null;
    }

    /// <summary>
    /// The offline recognizer has no streaming mode, so a session keeps the audio and decodes
    /// all of it each time.
    /// </summary>
    private sealed class Session(SherpaParakeetProvider provider) : IRealtimeTranscriptionSession
    {
        private readonly List<float> samples = [];

        public string? AcceptAndDecode(float[] newSamples)
        {
            samples.AddRange(newSamples);
            // Copies the whole history each time. After 10 s at 16 kHz, every call decodes 160,000
            // samples.
            var text = provider.TranscribeBuffer(samples.ToArray());
            // Blank text becomes null, as the interface promises while there is no text yet.
            return text.Length == 0 ? null : text;
        }

        /// <summary>
        /// One last full decode. With no samples, it returns empty without touching the recognizer.
        /// </summary>
        public string Finish() => samples.Count == 0 ? string.Empty : provider.TranscribeBuffer(samples.ToArray());

        /// <summary>
        /// Frees only the buffered audio; the recognizer belongs to the provider.
        /// </summary>
        public void Dispose() => samples.Clear();
    }
}
