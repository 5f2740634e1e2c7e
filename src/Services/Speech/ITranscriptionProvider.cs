namespace Scribe0_WinUI_App.Services.Speech;

/// <summary>
/// A speech-to-text engine working on 16 kHz mono float samples.
/// </summary>
public interface ITranscriptionProvider : IDisposable
{
    bool IsLoaded { get; }

    /// <summary>
    /// True when the engine decodes whole buffers (offline), so live text comes from decoding
    /// VAD-cut windows rather than from a streaming session.
    /// </summary>
    bool UsesOfflineChunkedMode { get; }

    void Load(string modelDir);

    string TranscribeBuffer(float[] samples);

    IRealtimeTranscriptionSession CreateRealtimeSession();
}

/// <summary>
/// One recording fed to the engine piece by piece.
/// </summary>
public interface IRealtimeTranscriptionSession : IDisposable
{
    /// <summary>The text of everything accepted so far, or null when there is none yet.</summary>
    string? AcceptAndDecode(float[] samples);

    string Finish();
}
