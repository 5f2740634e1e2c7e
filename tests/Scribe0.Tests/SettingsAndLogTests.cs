/*
 * Checks that SettingsStore starts from defaults, saves and reloads values, falls back to defaults
 * on a corrupt file, and raises Changed on request. It also checks that AppLogger.ReadRecent
 * returns the newest log entries, each flattened to one line. Every test instance writes into its
 * own temporary folder, which Dispose removes.
 */
namespace Scribe0.Tests;

using Scribe0.Models;
using Scribe0_WinUI_App.Settings;
using Scribe0_WinUI_App.Storage;

public sealed class SettingsAndLogTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("scribe0-settings-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void Settings_start_from_defaults_and_read_back_what_was_saved()
    {
        // The "sub" folder does not exist yet, so Save has to create it for the reload below to
        // see the values.
        var path = Path.Combine(folder, "sub", "settings.json");
        var store = new SettingsStore(path);
        // Defaults are Default font design, size 14, live transcription on, and no preferred
        // prompt.
        Assert.Equal((FontDesign.Default, 14d, true, (Guid?)null), (store.Current.FontDesign, store.Current.FontSize, store.Current.LiveTranscriptionEnabled, store.Current.PreferredPromptId));

        var promptId = Guid.NewGuid();
        store.Current.FontDesign = FontDesign.Serif;
        store.Current.LlmProvider = LlmProvider.Anthropic;
        store.Current.LiveTranscriptionEnabled = false;
        store.Current.PreferredPromptId = promptId;
        store.Save();

        var reloaded = new SettingsStore(path).Current;
        Assert.Equal((FontDesign.Serif, LlmProvider.Anthropic, false, (Guid?)promptId), (reloaded.FontDesign, reloaded.LlmProvider, reloaded.LiveTranscriptionEnabled, reloaded.PreferredPromptId));
    }

    [Fact]
    public void An_unreadable_settings_file_gives_defaults_and_NotifyChanged_raises_Changed()
    {
        var path = Path.Combine(folder, "settings.json");
        // Invalid JSON must not throw; the store starts from defaults, which the size 14 check
        // below confirms.
        File.WriteAllText(path, "{ not json");
        var store = new SettingsStore(path);
        var raised = 0;
        store.Changed += (_, _) => raised++;

        // NotifyChanged raises Changed once per call, with no save involved.
        store.NotifyChanged();

        Assert.Equal(14d, store.Current.FontSize);
        Assert.Equal(1, raised);
    }

    [Fact]
    public void ReadRecent_returns_the_newest_entries_one_line_each()
    {
        // LogDirectory is static, so pointing it into this test's folder keeps the entries apart
        // from other runs.
        AppLogger.LogDirectory = Path.Combine(folder, "logs");
        // Before anything is logged, the result is an empty string rather than an error.
        Assert.Equal(string.Empty, AppLogger.ReadRecent(10));

        AppLogger.Info("first");
        // The newline inside the value must come out as a space, so each entry stays on a single
        // line.
        AppLogger.Warning("second", ("key", "a\nb"));
        AppLogger.Error("third", new InvalidOperationException("boom"), ("file", null));

        // Of the three entries written, only the newest two come back, oldest first.
        var lines = AppLogger.ReadRecent(2).Split(Environment.NewLine);
        Assert.Equal(2, lines.Length);
        Assert.Contains("second", lines[0]);
        Assert.Contains("key=a b", lines[0]);
        Assert.Contains("third", lines[1]);
        Assert.Contains("boom", lines[1]);
    }
}
