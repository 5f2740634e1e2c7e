using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Scribe0_WinUI_App.Storage;

namespace Scribe0_WinUI_App.Views;

public partial class AboutView : UserControl
{
    /// <summary>
    /// About page showing app, runtime, model, storage and library details; every value is read
    /// fresh each time the view loads.
    /// </summary>
    public AboutView()
    {
        InitializeComponent();
        // Populating on Loaded rather than in the constructor lets the page pick up the main
        // window's current model folder and settings each time it is shown.
        Loaded += (_, _) => Populate();
    }

    private void Populate()
    {
        VersionText.Text = ReadAppVersion();
        RuntimeText.Text = $".NET {Environment.Version} ({RuntimeInformation.FrameworkDescription})";
        OsText.Text = RuntimeInformation.OSDescription;
        ArchText.Text = RuntimeInformation.ProcessArchitecture.ToString();

        var (modelName, modelFolder, asrEngine) = ResolveActiveModelInfo();
        ActiveModelText.Text = modelName;
        ModelFolderText.Text = modelFolder;
        AsrEngineText.Text = asrEngine;

        // Both Settings and Current may be null here, so the null-conditional check guards the
        // fallback text before LlmModel is read.
        LlmModelText.Text = string.IsNullOrWhiteSpace(App.Settings?.Current?.LlmModel)
            ? "(not set)"
            : App.Settings.Current.LlmModel;

        DbPathText.Text = App.Database?.DatabasePath ?? "(unknown)";
        LogsPathText.Text = AppLogger.LogDirectory;
        RecordingsPathText.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Scribe0");

        // Matching is by name prefix, so the first loaded assembly whose name starts with the
        // prefix wins.
        SherpaVersionText.Text = ReadAssemblyVersion("sherpa-onnx");
        NaudioVersionText.Text = ReadAssemblyVersion("NAudio");
        SqliteVersionText.Text = ReadAssemblyVersion("Microsoft.Data.Sqlite");
    }

    /// <summary>
    /// Reads the assembly's <c>AssemblyInformationalVersion</c>.
    /// Falls back to the raw assembly version when the informational attribute
    /// is missing.
    /// </summary>
    private static string ReadAppVersion()
    {
        var asm = Assembly.GetExecutingAssembly();
        var attr = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(attr))
        {
            // Trim any "+sha" metadata suffix .NET may append automatically.
            var plus = attr.IndexOf('+');
            // For example "1.4.2+abc123" is shown as "1.4.2".
            return plus >= 0 ? attr[..plus] : attr;
        }
        return asm.GetName().Version?.ToString(3) ?? "(unknown)";
    }

    /// <summary>
    /// Finds a loaded assembly by name prefix and returns its version. Used to
    /// surface library versions (sherpa-onnx, NAudio, Microsoft.Data.Sqlite)
    /// without hardcoding values that could drift on package bumps.
    /// </summary>
    private static string ReadAssemblyVersion(string assemblyNamePrefix)
    {
        // A failure while enumerating assemblies shows "(unknown)" instead of breaking the page.
        try
        {
            var asm = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetName())
                .FirstOrDefault(n => n.Name != null
                    && n.Name.StartsWith(assemblyNamePrefix, StringComparison.OrdinalIgnoreCase));
            // An assembly not loaded into the domain yet shows "(not loaded)", even if the package
            // ships with the app.
            return asm?.Version?.ToString(3) ?? "(not loaded)";
        }
        catch
        {
            return "(unknown)";
        }
    }

    /// <summary>
    /// Returns a friendly display name, the full folder path and the
    /// sherpa-onnx engine annotation for the speech model folder currently
    /// held by the main window.
    /// </summary>
    private static (string ModelName, string FolderPath, string AsrEngine) ResolveActiveModelInfo()
    {
        // A null main window, or one of another type, is treated like no model selected.
        var main = Application.Current.MainWindow as MainWindow;
        var folder = main?.CurrentSpeechModelFolder;
        if (string.IsNullOrWhiteSpace(folder))
        {
            return ("(none selected)", "—", "—");
        }

        var name = Path.GetFileName(folder);
        string display;
        string engine;

        // Checks run in order and are case-insensitive, so a folder whose name contains "parakeet"
        // is labelled Parakeet even if it also contains "whisper".
        if (name.Contains("parakeet", StringComparison.OrdinalIgnoreCase))
        {
            display = "Parakeet TDT 0.6B v2 (int8)";
            engine = "sherpa-onnx (offline transducer)";
        }
        else if (name.Contains("whisper-small", StringComparison.OrdinalIgnoreCase))
        {
            display = "Whisper Small (English)";
            engine = "sherpa-onnx (offline whisper)";
        }
        else if (name.Contains("whisper-base", StringComparison.OrdinalIgnoreCase))
        {
            display = "Whisper Base (English)";
            engine = "sherpa-onnx (offline whisper)";
        }
        else
        {
            // Unrecognised folders fall back to the folder's own name with a generic engine label.
            display = name;
            engine = "sherpa-onnx";
        }

        return (display, folder, engine);
    }
}
