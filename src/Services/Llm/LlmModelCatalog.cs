namespace Scribe0_WinUI_App.Services.Llm;

using Scribe0.Models;

/// <summary>
/// The providers' display names, endpoints and a short list of current models. Both providers
/// are reached on their OpenAI-compatible chat completions endpoint.
/// </summary>
public static class LlmModelCatalog
{
    private static readonly string[] OpenAiModels = ["gpt-4o-mini", "gpt-4o", "gpt-4.1-mini", "gpt-4.1"];

    private static readonly string[] AnthropicModels = ["claude-sonnet-4-5", "claude-haiku-4-5", "claude-opus-4-1"];

    /// <summary>Every model of every provider, for the prompt editor's list.</summary>
    public static IReadOnlyList<string> Curated { get; } = [.. OpenAiModels, .. AnthropicModels];

    public static string DisplayName(LlmProvider provider) => provider switch
    {
        LlmProvider.Anthropic => "Anthropic",
        _ => "OpenAI"
    };

    public static string BaseUrlFor(LlmProvider provider) => provider switch
    {
        LlmProvider.Anthropic => "https://api.anthropic.com/v1",
        _ => "https://api.openai.com/v1"
    };

    public static IReadOnlyList<string> ModelsFor(LlmProvider provider) => provider switch
    {
        LlmProvider.Anthropic => AnthropicModels,
        _ => OpenAiModels
    };

    /// <summary>
    /// Keeps a typed model, including one not in the catalog, unless it is blank or belongs to
    /// the other provider (left over from a provider switch); then the provider's first model.
    /// </summary>
    public static string ResolveModel(LlmProvider provider, string? model)
    {
        var trimmed = model?.Trim();
        var other = provider == LlmProvider.Anthropic ? OpenAiModels : AnthropicModels;
        if (string.IsNullOrEmpty(trimmed) || other.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
        {
            return ModelsFor(provider)[0];
        }

        return trimmed;
    }
}
