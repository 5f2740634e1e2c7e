/*
 * Exercises the speech pipeline on synthetic audio. Sine tones and silences are joined into
 * buffers and fed through model loading, transcription, voice activity segmentation, speaker
 * diarization, speaker-turn building and WAV loading. Model files are empty placeholders written
 * to a temporary folder, so these tests depend only on the files existing. The last two tests
 * download models from a LoopbackServer to check progress reporting and that cancellation cleans
 * up.
 */
namespace Scribe0.Tests;

using NAudio.Wave;
using Scribe0.Models;
using Scribe0_WinUI_App.Services.Speech;

public sealed class SpeechTests : IDisposable
{
    private const int Rate = 16000;
    private readonly string folder = Directory.CreateTempSubdirectory("scribe0-speech-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>
    /// A sine wave at the given amplitude. At 0.3 its RMS is about 0.21, far above the 0.02
    /// loudness threshold used by the SherpaOnnx classes.
    /// </summary>
    private static float[] Tone(double seconds, double hz, double amplitude = 0.3, int rate = Rate) =>
        Enumerable.Range(0, (int)(seconds * rate)).Select(i => (float)(amplitude * Math.Sin(2 * Math.PI * hz * i / rate))).ToArray();

    private static float[] Silence(double seconds) => new float[(int)(seconds * Rate)];

    private static float[] Join(params float[][] parts) => parts.SelectMany(p => p).ToArray();

    /// <summary>
    /// Writes placeholder files and returns the folder, so a test can create only the files it
    /// wants present.
    /// </summary>
    private string ModelFiles(params string[] names)
    {
        foreach (var name in names)
        {
            File.WriteAllText(Path.Combine(folder, name), "model");
        }
        return folder;
    }

    private SherpaParakeetProvider LoadedProvider()
    {
        var provider = new SherpaParakeetProvider();
        provider.Load(ModelFiles("encoder.int8.onnx", "decoder.int8.onnx", "joiner.int8.onnx", "tokens.txt"));
        return provider;
    }

    [Fact]
    public void Provider_validation_names_the_missing_files()
    {
        // Decoder and joiner are left out, so validation must name exactly those two and not the
        // tokens file.
        ModelFiles("encoder.int8.onnx", "tokens.txt");

        Assert.False(SherpaParakeetProvider.ValidateModelDirectory(folder, out var error));
        Assert.Contains("decoder.int8.onnx", error);
        Assert.Contains("joiner.int8.onnx", error);
        Assert.DoesNotContain("tokens.txt", error);
        Assert.Throws<FileNotFoundException>(() => new SherpaParakeetProvider().Load(folder));
    }

    [Fact]
    public void Recording_is_transcribed_through_the_loaded_provider()
    {
        using var provider = LoadedProvider();

        // One second of tone, one second of silence, then half a second of tone. The silence is
        // longer than the 0.3 s gap that OfflineRecognizer.Decode bridges, so two stretches are
        // reported.
        var text = provider.TranscribeBuffer(Join(Tone(1.0, 200), Silence(1.0), Tone(0.5, 200)));

        Assert.True(provider.IsLoaded);
        Assert.Equal("[speech 1.0 s] [speech 0.5 s]", text);
        // Silence yields no stretches, so the joined text is empty.
        Assert.Equal(string.Empty, provider.TranscribeBuffer(Silence(1.0)));
    }

    [Fact]
    public void Vad_closes_a_segment_after_speech_then_silence_and_Reset_forgets_open_speech()
    {
        using var vad = new VadSegmenter();
        vad.Load(Path.Combine(ModelFiles("silero_vad.onnx"), "silero_vad.onnx"));

        // Speech that is still open produces no segment; one only closes after enough trailing
        // silence.
        Assert.Empty(vad.Accept(Tone(1.0, 200)));
        // 0.7 s of silence is longer than the 0.5 s default MinSilenceDuration, so the one-second
        // segment closes here.
        var closed = vad.Accept(Silence(0.7));
        var segment = Assert.Single(closed);
        // The ±512 range allows one 512-sample window of slack, since segments are cut on window
        // boundaries.
        Assert.InRange(segment.Samples.Length, Rate - 512, Rate + 512);

        vad.Accept(Tone(1.0, 200));
        // Reset drops the open speech, so the silence that follows has nothing to close.
        vad.Reset();
        Assert.Empty(vad.Accept(Silence(1.0)));
    }

    [Fact]
    public void Builder_merges_one_speakers_spans_drops_blank_turns_and_labels_from_one()
    {
        var audio = new float[5 * Rate];
        // Spans are given out of order. Sorted, spans 0–1 and 1–2 belong to speaker 0 and merge
        // into one two-second slice, which is why the first slice length is 2 × Rate.
        var spans = new List<SpeakerSpan> { new(1, 2, 0), new(0, 1, 0), new(2, 3, 1), new(3, 4, 2), new(4, 5, 0) };
        var sliceLengths = new List<int>();

        var segments = DiarizedTranscriptBuilder.Build(audio, spans, slice =>
        {
            sliceLengths.Add(slice.Length);
            // The third slice returns only spaces, so that turn (speaker 2, 3–4 s) is dropped. The
            // trailing space on the other turns must be trimmed.
            return sliceLengths.Count == 3 ? "  " : $"turn {sliceLengths.Count} ";
        }, Rate);

        Assert.Equal([2 * Rate, Rate, Rate, Rate], sliceLengths);
        Assert.Equal(["turn 1", "turn 2", "turn 4"], segments.Select(s => s.Text));
        Assert.Equal(["Speaker 1", "Speaker 2", "Speaker 1"], segments.Select(s => s.SpeakerTag));
        // Sort orders are renumbered after the blank turn is dropped, leaving no gap.
        Assert.Equal([0, 1, 2], segments.Select(s => s.SortOrder));
        Assert.Equal((TimeSpan.Zero, TimeSpan.FromSeconds(2)), (segments[0].StartTime, segments[0].EndTime));
        // Turns are written as "Tag: text" and separated by a blank line.
        Assert.Equal(
            $"Speaker 1: turn 1{Environment.NewLine}{Environment.NewLine}Speaker 2: turn 2{Environment.NewLine}{Environment.NewLine}Speaker 1: turn 4",
            DiarizedTranscriptBuilder.ToLabeledText(segments));
    }

    [Fact]
    public void Import_with_speakers_tells_two_voices_of_different_pitch_apart()
    {
        ModelFiles("segmentation.onnx", "embedding.onnx");
        using var diarizer = new SpeakerDiarizer();
        diarizer.Load(Path.Combine(folder, "segmentation.onnx"), Path.Combine(folder, "embedding.onnx"));
        using var provider = LoadedProvider();
        // Pitches are 140, 300 and 150 Hz. 150 Hz is log2(150/140) ≈ 0.1 octave from the first
        // voice and 300 Hz is about 1.1 octaves away, so with a half-octave threshold the third
        // stretch rejoins speaker 0. The 0.8 s silences keep the three stretches apart.
        var audio = Join(Tone(1.5, 140), Silence(0.8), Tone(1.0, 300), Silence(0.8), Tone(1.5, 150));

        var spans = diarizer.Diarize(audio);
        var segments = DiarizedTranscriptBuilder.Build(audio, spans, provider.TranscribeBuffer, Rate);

        Assert.Equal([0, 1, 0], spans.Select(s => s.Speaker));
        Assert.Equal(["Speaker 1", "Speaker 2", "Speaker 1"], segments.Select(s => s.SpeakerTag));
        Assert.Equal(["[speech 1.5 s]", "[speech 1.0 s]", "[speech 1.5 s]"], segments.Select(s => s.Text));
    }

    [Fact]
    public void A_44k_stereo_wav_loads_as_16k_mono_of_the_same_length()
    {
        var path = Path.Combine(folder, "stereo.wav");
        // The file is written at 44.1 kHz in 32-bit float stereo. The right channel is the left
        // channel inverted and halved.
        using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)))
        {
            foreach (var sample in Tone(2.0, 220, 0.5, 44100))
            {
                writer.WriteSample(sample);
                writer.WriteSample(-sample / 2);
            }
        }

        var mono = AudioFileLoader.LoadMono16k(path);

        // Two seconds of audio should come out as about 32,000 samples at 16 kHz.
        Assert.InRange(mono.Length, 2 * Rate - 50, 2 * Rate + 50);
        // If the two channels are averaged, each mono sample is (s − s/2) / 2 = s/4, so the 0.5
        // peak becomes 0.125. The range leaves room for resampling.
        Assert.InRange(mono.Max(), 0.11f, 0.14f);
    }

    /// <summary>Reports synchronously, so a test can act on the first report.</summary>
    private sealed class InlineProgress(Action<ModelDownloadProgress> onReport) : IProgress<ModelDownloadProgress>
    {
        public void Report(ModelDownloadProgress value) => onReport(value);
    }

    [Fact]
    public async Task A_model_store_downloads_missing_files_with_progress()
    {
        // A 3 MiB random body, so the download must be written in several chunks and report
        // progress more than once.
        var big = new byte[3 << 20];
        new Random(1).NextBytes(big);
        using var server = new LoopbackServer(async context =>
        {
            // Any path other than /big.onnx gets the 6-byte body "tokens".
            var body = context.Request.Url!.AbsolutePath == "/big.onnx" ? big : "tokens"u8.ToArray();
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
        });
        var store = new DiarizationModelStore(Path.Combine(folder, "models"),
            new ModelFile("segmentation.onnx", server.BaseUrl + "/big.onnx", 1000),
            new ModelFile("embedding.onnx", server.BaseUrl + "/small.onnx", 1000));
        var reports = new List<ModelDownloadProgress>();
        // Both files are missing at the start and are listed in the order they were given.
        Assert.Equal(["segmentation.onnx", "embedding.onnx"], store.ListMissingFiles());

        await store.EnsureAvailableAsync(new InlineProgress(reports.Add));

        Assert.True(store.IsInstalled());
        Assert.Equal(big, File.ReadAllBytes(store.SegmentationModelPath));
        Assert.Equal("tokens", File.ReadAllText(store.EmbeddingModelPath));
        Assert.True(reports.Count >= 3);
        // The last report counts bytes across both files, so done and total are both 3 MiB plus 6.
        Assert.Equal(new ModelDownloadProgress("embedding.onnx", big.Length + 6, big.Length + 6), reports[^1]);
        Assert.Equal(100, reports[^1].PercentComplete);
    }

    [Fact]
    public async Task A_cancelled_download_leaves_no_file_behind()
    {
        using var server = new LoopbackServer(async context =>
        {
            // The response promises 10 MiB but sends only 2 MiB and then stalls. The first
            // progress report cancels, and the download must stop without waiting out the delay.
            context.Response.ContentLength64 = 10 << 20;
            await context.Response.OutputStream.WriteAsync(new byte[2 << 20]);
            await Task.Delay(TimeSpan.FromSeconds(10));
        });
        var store = new VadModelStore(Path.Combine(folder, "vad"), new ModelFile("silero_vad.onnx", server.BaseUrl + "/silero_vad.onnx", 640_000));
        using var cts = new CancellationTokenSource();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => store.EnsureAvailableAsync(new InlineProgress(_ => cts.Cancel()), cts.Token));

        Assert.False(store.IsInstalled());
        // No partial file may remain in the model folder after cancelling.
        Assert.Empty(Directory.GetFiles(store.ModelFolder));
    }
}
