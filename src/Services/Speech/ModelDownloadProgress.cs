namespace Scribe0_WinUI_App.Services.Speech;

/// <summary>
/// A model download's state: <see cref="TotalBytes"/> done so far out of <see cref="TotalSize"/>.
/// </summary>
public sealed record ModelDownloadProgress(string CurrentFile, long TotalBytes, long TotalSize)
{
    public double PercentComplete => TotalSize <= 0 ? 0 : Math.Min(100.0, TotalBytes * 100.0 / TotalSize);
}
