/*
 * Sets up everything the app shares, at startup. It roots all per-user data in one Scribe0 folder
 * under local application data, which holds the logs, the settings JSON, the database file and a
 * models subfolder. The database schema is ensured before the six repositories are created over
 * the one database instance. The prompt, snippet and replacement repositories are then handed to
 * the built-in seeding. Next come three model stores, each naming its folder and download URLs.
 * Startup is logged, and only then does base.OnStartup run.
 */
using System.IO;
using System.Windows;
using Scribe0_WinUI_App.Services.Speech;
using Scribe0_WinUI_App.Settings;
using Scribe0_WinUI_App.Storage;

namespace Scribe0_WinUI_App;

/// <summary>
/// Composition root: builds the settings, database, repositories and model stores that the
/// windows reach through these static members, before the main window opens.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The null! initialisers leave each member null until OnStartup assigns it, so code that reads
    /// these members earlier gets null.
    /// </summary>
    public static SettingsStore Settings { get; private set; } = null!;
    public static Scribe0Database Database { get; private set; } = null!;
    public static PromptRepository Prompts { get; private set; } = null!;
    public static SnippetRepository Snippets { get; private set; } = null!;
    public static TextReplacementRepository TextReplacements { get; private set; } = null!;
    public static TranscriptRepository Transcripts { get; private set; } = null!;
    public static TranscriptVersionRepository TranscriptVersions { get; private set; } = null!;
    public static TranscriptSegmentRepository TranscriptSegments { get; private set; } = null!;
    public static ModelStore SpeechModel { get; private set; } = null!;
    public static VadModelStore VadModel { get; private set; } = null!;
    public static DiarizationModelStore DiarizationModel { get; private set; } = null!;

    /// <summary>
    /// Each Parakeet file's URL is this base plus the file's name, so the trailing slash must stay.
    /// </summary>
    private const string ParakeetUrl =
        "https://huggingface.co/csukuangfj/sherpa-onnx-nemo-parakeet-tdt-0.6b-v2-int8/resolve/main/";

    protected override void OnStartup(StartupEventArgs e)
    {
        var dataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Scribe0");
        var modelsFolder = Path.Combine(dataFolder, "models");
        AppLogger.LogDirectory = Path.Combine(dataFolder, "logs");

        Settings = new SettingsStore(Path.Combine(dataFolder, "settings.json"));
        Database = new Scribe0Database(Path.Combine(dataFolder, "scribe0.db"));
        // Runs right after the database is opened, ahead of every repository, and above all ahead
        // of SeedEmptyTables, which writes through them.
        Database.EnsureSchema();
        Prompts = new PromptRepository(Database);
        Snippets = new SnippetRepository(Database);
        TextReplacements = new TextReplacementRepository(Database);
        Transcripts = new TranscriptRepository(Database);
        TranscriptVersions = new TranscriptVersionRepository(Database);
        TranscriptSegments = new TranscriptSegmentRepository(Database);
        BuiltInContent.SeedEmptyTables(Prompts, Snippets, TextReplacements);

        // Expected sizes only drive the progress bar until the server sends its own lengths.
        SpeechModel = new ModelStore(
            Path.Combine(modelsFolder, "sherpa-onnx-nemo-parakeet-tdt-0.6b-v2-int8"),
            [
                new ModelFile("encoder.int8.onnx", ParakeetUrl + "encoder.int8.onnx", 652_000_000),
                new ModelFile("decoder.int8.onnx", ParakeetUrl + "decoder.int8.onnx", 7_235_000),
                new ModelFile("joiner.int8.onnx", ParakeetUrl + "joiner.int8.onnx", 1_783_000),
                new ModelFile("tokens.txt", ParakeetUrl + "tokens.txt", 9_400)
            ]);
        // Same download logic as SpeechModel; the subclasses add the path properties that the
        // engines load from.
        VadModel = new VadModelStore(
            Path.Combine(modelsFolder, "silero-vad"),
            new ModelFile("silero_vad.onnx",
                "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/silero_vad.onnx", 629_000));
        // The embedding file is saved as embedding.onnx although its URL names another file: the
        // first ModelFile argument is the name on disk and the one the path properties return.
        DiarizationModel = new DiarizationModelStore(
            Path.Combine(modelsFolder, "speaker-diarization"),
            new ModelFile("segmentation.onnx",
                "https://huggingface.co/csukuangfj/sherpa-onnx-pyannote-segmentation-3-0/resolve/main/model.onnx", 5_900_000),
            new ModelFile("embedding.onnx",
                "https://github.com/k2-fsa/sherpa-onnx/releases/download/speaker-recongition-models/nemo_en_titanet_small.onnx", 40_000_000));

        // Records the resolved folder and database path, so a log shows where this run kept its
        // data.
        AppLogger.Info("Scribe0 started.", ("dataFolder", dataFolder), ("database", Database.DatabasePath));
        base.OnStartup(e);
    }
}
