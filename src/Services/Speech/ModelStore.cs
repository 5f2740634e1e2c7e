namespace Scribe0_WinUI_App.Services.Speech;

using System.IO;
using System.Net.Http;

/// <summary>
/// One file of a model: its name in the model folder, where to download it from, and its size
/// (used for progress until the server says otherwise).
/// </summary>
public sealed record ModelFile(string FileName, string Url, long ExpectedBytes);

/// <summary>
/// A model kept as files in one folder, downloaded over HTTP when any of them is missing.
/// </summary>
public class ModelStore
{
    private const string PartialSuffix = ".part";

    /// <summary>
    /// Headers only are bound by the timeout, so a slow multi-hundred-MB body still completes.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new();

    private readonly IReadOnlyList<ModelFile> files;

    /// <summary>Startup prefetch and the Live button may both ask for the VAD model at once.</summary>
    private readonly SemaphoreSlim downloadLock = new(1, 1);

    public ModelStore(string modelFolder, IReadOnlyList<ModelFile> files)
    {
        ModelFolder = modelFolder;
        this.files = files;
    }

    public string ModelFolder { get; }

    public long ExpectedTotalBytes => files.Sum(f => f.ExpectedBytes);

    public bool IsInstalled() => ListMissingFiles().Count == 0;

    /// <summary>Names of the files not in the folder; an empty file counts as missing.</summary>
    public List<string> ListMissingFiles() => files
        .Where(f => !File.Exists(PathOf(f.FileName)) || new FileInfo(PathOf(f.FileName)).Length == 0)
        .Select(f => f.FileName)
        .ToList();

    /// <summary>
    /// Downloads each missing file under a temporary name and renames it only once it is complete,
    /// so a cancelled or failed download never leaves a file that looks installed.
    /// </summary>
    public async Task EnsureAvailableAsync(IProgress<ModelDownloadProgress>? progress = null, CancellationToken ct = default)
    {
        await downloadLock.WaitAsync(ct);
        try
        {
            var missing = ListMissingFiles();
            if (missing.Count == 0)
            {
                return;
            }

            Directory.CreateDirectory(ModelFolder);
            var sizes = files.ToDictionary(f => f.FileName, f => f.ExpectedBytes);
            long done = files.Where(f => !missing.Contains(f.FileName)).Sum(f => new FileInfo(PathOf(f.FileName)).Length);
            foreach (var file in files.Where(f => missing.Contains(f.FileName)))
            {
                done = await DownloadAsync(file, sizes, done, progress, ct);
            }
        }
        finally
        {
            downloadLock.Release();
        }
    }

    protected string PathOf(string fileName) => Path.Combine(ModelFolder, fileName);

    private async Task<long> DownloadAsync(
        ModelFile file,
        Dictionary<string, long> sizes,
        long done,
        IProgress<ModelDownloadProgress>? progress,
        CancellationToken ct)
    {
        var partialPath = PathOf(file.FileName) + PartialSuffix;
        try
        {
            using var response = await SharedHttpClient.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength is long length)
            {
                sizes[file.FileName] = length;
            }

            var totalSize = sizes.Values.Sum();
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var target = File.Create(partialPath))
            {
                var buffer = new byte[81920];
                long lastReported = -1;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    // One report a MiB is plenty for a progress bar and spares the UI thread.
                    if (done - lastReported >= 1 << 20)
                    {
                        progress?.Report(new ModelDownloadProgress(file.FileName, done, totalSize));
                        lastReported = done;
                    }
                }
            }

            File.Move(partialPath, PathOf(file.FileName), overwrite: true);
            progress?.Report(new ModelDownloadProgress(file.FileName, done, totalSize));
            return done;
        }
        catch
        {
            File.Delete(partialPath);
            throw;
        }
    }
}

/// <summary>The Silero VAD model: one file.</summary>
public sealed class VadModelStore(string modelFolder, ModelFile model) : ModelStore(modelFolder, [model])
{
    public string ModelPath => PathOf(model.FileName);
}

/// <summary>The speaker diarization models: pyannote segmentation and a speaker embedding model.</summary>
public sealed class DiarizationModelStore(string modelFolder, ModelFile segmentation, ModelFile embedding)
    : ModelStore(modelFolder, [segmentation, embedding])
{
    public string SegmentationModelPath => PathOf(segmentation.FileName);

    public string EmbeddingModelPath => PathOf(embedding.FileName);
}
