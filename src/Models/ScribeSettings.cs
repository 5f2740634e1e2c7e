namespace Scribe0.Models;

/// <summary>
/// The transcript font families; the names match the tags of the Appearance page's combo box.
/// </summary>
public enum FontDesign
{
    Default,
    Rounded,
    Serif,
    Monospaced
}

public enum LlmProvider
{
    OpenAi,
    Anthropic
}

/// <summary>
/// User preferences, saved as JSON in the app's data folder.
/// </summary>
public sealed class ScribeSettings
{
    public FontDesign FontDesign { get; set; } = FontDesign.Default;
    /// <summary>Points; the Appearance slider runs from 10 to 24.</summary>
    public double FontSize { get; set; } = 14;
    public LlmProvider LlmProvider { get; set; } = LlmProvider.OpenAi;
    public string LlmModel { get; set; } = string.Empty;
    public Guid? PreferredPromptId { get; set; }
    /// <summary>Live transcription is on until the user turns it off.</summary>
    public bool LiveTranscriptionEnabled { get; set; } = true;
}
