namespace Scribe0_WinUI_App.Settings;

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Scribe0.Models;

/// <summary>
/// Holds the user's settings in memory and keeps them in one JSON file. Views change
/// <see cref="Current"/>, call <see cref="Save"/>, then <see cref="NotifyChanged"/> so the other
/// windows pick the change up.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>
    /// Enums are written by name so the file stays readable and survives reordering.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string filePath;

    /// <summary>
    /// Loads the file; a missing or unreadable file gives the defaults, which are written on the
    /// next Save.
    /// </summary>
    public SettingsStore(string filePath)
    {
        this.filePath = filePath;
        this.Current = Load(filePath);
    }

    public event EventHandler? Changed;

    public ScribeSettings Current { get; }

    public void Save()
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(this.filePath));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        File.WriteAllText(this.filePath, JsonSerializer.Serialize(this.Current, JsonOptions));
    }

    public void NotifyChanged() => this.Changed?.Invoke(this, EventArgs.Empty);

    private static ScribeSettings Load(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                return JsonSerializer.Deserialize<ScribeSettings>(File.ReadAllText(filePath), JsonOptions)
                    ?? new ScribeSettings();
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A damaged settings file should not stop the app from starting.
        }

        return new ScribeSettings();
    }
}
