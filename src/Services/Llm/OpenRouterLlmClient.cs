namespace Scribe0_WinUI_App.Services.Llm;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// A chat completions client for any OpenAI-compatible endpoint: one system and one user message
/// in, the first choice's text out.
/// </summary>
public sealed class OpenRouterLlmClient
{
    private readonly HttpClient httpClient;
    private readonly OpenRouterOptions options;

    public OpenRouterLlmClient(HttpClient httpClient, OpenRouterOptions options)
    {
        this.httpClient = httpClient;
        this.options = options;
    }

    /// <summary>
    /// A non-success status throws an <see cref="HttpRequestException"/> whose message carries the
    /// status and the error text the server sent, since the caller shows that message as it is.
    /// </summary>
    public async Task<string> CompleteAsync(
        string systemPrompt,
        string userMessage,
        double temperature,
        CancellationToken cancellationToken)
    {
        var payload = new JsonObject
        {
            ["model"] = this.options.Model,
            ["messages"] = new JsonArray
            {
                new JsonObject { ["role"] = "system", ["content"] = systemPrompt },
                new JsonObject { ["role"] = "user", ["content"] = userMessage }
            },
            ["temperature"] = temperature
        };

        // Headers go on the request, not the shared HttpClient, so clients for different providers
        // can share one HttpClient.
        using var request = new HttpRequestMessage(HttpMethod.Post, this.options.BaseUrl.TrimEnd('/') + "/chat/completions")
        {
            Content = JsonContent.Create(payload)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.options.ApiKey);
        if (!string.IsNullOrWhiteSpace(this.options.AppName))
        {
            request.Headers.TryAddWithoutValidation("X-Title", this.options.AppName);
        }

        using var response = await this.httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"{(int)response.StatusCode} {response.StatusCode}: {ReadErrorMessage(body, response.ReasonPhrase)}",
                null,
                response.StatusCode);
        }

        var content = JsonNode.Parse(body)?["choices"]?[0]?["message"]?["content"];
        return content?.GetValue<string>() ?? string.Empty;
    }

    /// <summary>
    /// Both providers answer errors as {"error": {"message": "..."}}; anything else is shown raw.
    /// </summary>
    private static string ReadErrorMessage(string body, string? reasonPhrase)
    {
        try
        {
            if (JsonNode.Parse(body)?["error"]?["message"] is JsonValue message)
            {
                return message.GetValue<string>();
            }
        }
        catch (JsonException)
        {
        }

        return string.IsNullOrWhiteSpace(body) ? reasonPhrase ?? "no details" : body.Trim();
    }
}
