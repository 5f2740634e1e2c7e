namespace Scribe0_WinUI_App.Services.Llm;

/// <summary>
/// Where and as whom <see cref="OpenRouterLlmClient"/> calls an OpenAI-compatible endpoint.
/// </summary>
public sealed class OpenRouterOptions
{
    public string ApiKey { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    /// <summary>The API root, without the trailing /chat/completions.</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>Sent as the X-Title header so the provider's dashboard can name the app.</summary>
    public string AppName { get; set; } = string.Empty;
}
