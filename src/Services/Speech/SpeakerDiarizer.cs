namespace Scribe0_WinUI_App.Services.Speech;

using SherpaOnnx;

/// <summary>
/// Who spoke when: <paramref name="Start"/> and <paramref name="End"/> in seconds, speakers
/// numbered from 0.
/// </summary>
public readonly record struct SpeakerSpan(double Start, double End, int Speaker);

/// <summary>
/// sherpa-onnx speaker diarization: pyannote segmentation, a speaker embedding model and
/// clustering by distance threshold, so the number of speakers need not be known.
/// </summary>
public sealed class SpeakerDiarizer : IDisposable
{
    private OfflineSpeakerDiarization? diarization;

    public bool IsLoaded => diarization is not null;

    public void Load(string segmentationModelPath, string embeddingModelPath)
    {
        var config = new OfflineSpeakerDiarizationConfig();
        config.Segmentation.Pyannote.Model = segmentationModelPath;
        config.Embedding.Model = embeddingModelPath;
        config.Clustering.Threshold = 0.5F;
        config.MinDurationOn = 0.3F;
        config.MinDurationOff = 0.5F;

        diarization?.Dispose();
        diarization = new OfflineSpeakerDiarization(config);
    }

    /// <summary>Spans in time order, for 16 kHz mono audio.</summary>
    public List<SpeakerSpan> Diarize(float[] samples)
    {
        var loaded = diarization ?? throw new InvalidOperationException("The diarization models are not loaded.");
        return loaded.Process(samples)
            .Select(s => new SpeakerSpan(s.Start, s.End, s.Speaker))
            .OrderBy(s => s.Start)
            .ToList();
    }

    public void Dispose()
    {
        diarization?.Dispose();
        diarization = null;
    }
}
