namespace Scribe0_WinUI_App.Services.Llm;

using System.Net.Http;
using Scribe0.Models;
using Scribe0_WinUI_App.Storage;

/// <summary>
/// Builds the enhancement service for the chosen provider from its key in Credential Manager.
/// </summary>
public static class LlmServiceFactory
{
    /// <summary>
    /// One HttpClient for the app's lifetime, so enhancements don't exhaust sockets.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>Each provider's key is kept under its own Credential Manager target.</summary>
    public static string CredentialTargetFor(LlmProvider provider) => provider switch
    {
        LlmProvider.Anthropic => "Scribe0/llm/anthropic",
        _ => "Scribe0/llm/openai"
    };

    /// <summary>
    /// A blank model, or one of the other provider's, falls back to the provider's first model.
    /// </summary>
    public static (TranscriptEnhancementService Service, LlmProvider UsedProvider) CreateFromSettings(
        LlmProvider provider,
        string model)
    {
        var key = CredentialStore.TryRead(CredentialTargetFor(provider));
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new InvalidOperationException(
                $"No {LlmModelCatalog.DisplayName(provider)} API key saved. Add one in Settings > Connection.");
        }

        var client = new OpenRouterLlmClient(SharedHttpClient, new OpenRouterOptions
        {
            ApiKey = key,
            Model = LlmModelCatalog.ResolveModel(provider, model),
            BaseUrl = LlmModelCatalog.BaseUrlFor(provider),
            AppName = "Scribe0 Win"
        });
        return (new TranscriptEnhancementService(client), provider);
    }
}
