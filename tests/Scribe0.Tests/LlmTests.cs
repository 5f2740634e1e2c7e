/*
 * Checks the chat client and the transcript enhancement service against a local HTTP server, and
 * checks the model catalogue's fallback rules. EchoServer records each request's method, path and
 * Authorization header. It answers with a chat completion whose content spells out the model, both
 * messages and the temperature it was sent, so comparing the returned text checks the whole
 * request body. Other tests give the server a fixed error or a blank reply to check how failures
 * surface.
 */
namespace Scribe0.Tests;

using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Scribe0.Models;
using Scribe0_WinUI_App.Services.Llm;

public sealed class LlmTests
{
    /// <summary>
    /// Answers with a reply built from what it received, so each assertion checks the request.
    /// </summary>
    private static LoopbackServer EchoServer(List<string> seen, string replySuffix = "")
        => new(async context =>
        {
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            var json = JsonNode.Parse(body)!;
            // One entry per request, as "METHOD path header", so a test can assert both that
            // exactly one call was made and how it was addressed.
            seen.Add($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} {context.Request.Headers["Authorization"]}");
            var messages = json["messages"]!.AsArray();
            // The reply reads "model|role:content|role:content|temperature", followed by the
            // optional suffix. The temperature is printed as the JSON number text the client sent.
            var content = $"{json["model"]}|{messages[0]!["role"]}:{messages[0]!["content"]}|{messages[1]!["role"]}:{messages[1]!["content"]}|{json["temperature"]}{replySuffix}";
            // Only choices[0].message.content carries the answer, which is the shape the client
            // reads.
            var reply = new JsonObject { ["choices"] = new JsonArray { new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content } } } };
            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
        });

    /// <summary>
    /// BaseUrl ends in "/v1/", so the trailing slash lets "chat/completions" resolve to
    /// "/v1/chat/completions" as asserted below.
    /// </summary>
    private static OpenRouterLlmClient Client(LoopbackServer server, HttpClient http) =>
        new(http, new OpenRouterOptions { ApiKey = "sk-test", Model = "gpt-4o-mini", BaseUrl = server.BaseUrl + "/v1/", AppName = "Scribe0 Win" });

    [Fact]
    public async Task Test_connection_posts_a_chat_completion_and_returns_the_first_choice()
    {
        var seen = new List<string>();
        using var server = EchoServer(seen);
        using var http = new HttpClient();

        var reply = await Client(server, http).CompleteAsync("Reply with just the word OK.", "ping", 0.0, CancellationToken.None);

        // The API key must arrive as a Bearer token on a POST to the completions path.
        Assert.Equal("POST /v1/chat/completions Bearer sk-test", Assert.Single(seen));
        // A temperature of 0.0 must be serialised as the JSON number 0 to echo as "0".
        Assert.Equal("gpt-4o-mini|system:Reply with just the word OK.|user:ping|0", reply);
    }

    [Fact]
    public async Task An_error_status_throws_with_the_servers_message()
    {
        using var server = new LoopbackServer(async context =>
        {
            // No content type and a JSON error body: the client must still pull the message out
            // for the exception text.
            context.Response.StatusCode = 401;
            var bytes = Encoding.UTF8.GetBytes("""{"error":{"message":"Incorrect API key provided","type":"invalid_request_error"}}""");
            await context.Response.OutputStream.WriteAsync(bytes);
        });
        using var http = new HttpClient();

        var ex = await Assert.ThrowsAsync<HttpRequestException>(
            () => Client(server, http).CompleteAsync("s", "u", 0.0, CancellationToken.None));

        // The exception carries the HTTP status as well as a message naming both the code and the
        // server's own explanation.
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        Assert.Contains("401", ex.Message);
        Assert.Contains("Incorrect API key provided", ex.Message);
    }

    [Fact]
    public async Task Enhance_uses_the_prompt_or_the_default_clean_up_and_trims_the_reply()
    {
        var seen = new List<string>();
        // A trailing "  \n" is added to every reply, so equality below only holds if EnhanceAsync
        // trims it.
        using var server = EchoServer(seen, "  \n");
        using var http = new HttpClient();
        var service = new TranscriptEnhancementService(Client(server, http));

        // The prompt's own system text and decimal temperature 0.7 are sent, and the temperature
        // echoes as 0.7.
        var withPrompt = await service.EnhanceAsync("um hello", new Prompt { Name = "Summary", SystemPrompt = "Summarise.", Temperature = 0.7m });
        // With no prompt, the service falls back to DefaultSystemPrompt at temperature 0.35.
        var withDefault = await service.EnhanceAsync("um hello", null);

        Assert.Equal("gpt-4o-mini|system:Summarise.|user:um hello|0.7", withPrompt);
        Assert.Equal($"gpt-4o-mini|system:{TranscriptEnhancementService.DefaultSystemPrompt}|user:um hello|0.35", withDefault);
    }

    [Fact]
    public async Task Enhance_throws_on_an_empty_reply()
    {
        // The content is only whitespace and there is no role field; once trimmed, the reply is
        // empty and must be rejected.
        using var server = new LoopbackServer(async context =>
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("""{"choices":[{"message":{"content":"  "}}]}""")));
        using var http = new HttpClient();

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => new TranscriptEnhancementService(Client(server, http)).EnhanceAsync("text", null));
    }

    /// <summary>
    /// A typed model is kept unless it is blank or belongs to the other provider. In those cases
    /// the provider's default is used: gpt-4o-mini for OpenAi, claude-sonnet-4-5 for Anthropic.
    /// </summary>
    [Theory]
    [InlineData(LlmProvider.OpenAi, "my-fine-tune", "my-fine-tune")]
    [InlineData(LlmProvider.OpenAi, "  ", "gpt-4o-mini")]
    [InlineData(LlmProvider.OpenAi, "claude-haiku-4-5", "gpt-4o-mini")]
    [InlineData(LlmProvider.Anthropic, "gpt-4o", "claude-sonnet-4-5")]
    public void ResolveModel_keeps_a_typed_model_unless_blank_or_the_other_providers(LlmProvider provider, string? typed, string expected)
        => Assert.Equal(expected, LlmModelCatalog.ResolveModel(provider, typed));
}
