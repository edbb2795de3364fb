/*
 * Stand-in for a local LLM server (OfflineQuizGeneratorEngine.LocalLlmUrl): GET /api/tags and
 * GET /v1/models list one model, and POST /v1/chat/completions answers a quiz JSON built from the
 * topic and question count named in the prompt, in the OpenAI chat shape the engine parses. No
 * language model stands behind it.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Elrator.Stubs;

public sealed partial class LocalLlmStub(int port) : StubHttpServer(port)
{
    public const string ModelName = "stub-llm:1b";

    [GeneratedRegex("topic \"(?<topic>[^\"]*)\".*?exactly (?<count>\\d+) questions", RegexOptions.Singleline)]
    private static partial Regex PromptRegex();

    protected override async Task HandleAsync(HttpListenerContext ctx)
    {
        switch (ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath)
        {
            case ("GET", "/api/tags"):
                WriteJson(ctx, new { models = new[] { new { name = ModelName } } });
                return;
            case ("GET", "/v1/models"):
                WriteJson(ctx, new { data = new[] { new { id = ModelName } } });
                return;
            case ("POST", "/v1/chat/completions"):
                using (var doc = JsonDocument.Parse(await ReadBodyAsync(ctx)))
                {
                    var prompt = string.Join("\n", doc.RootElement.GetProperty("messages").EnumerateArray()
                        .Select(m => m.GetProperty("content").GetString()));
                    // A real server writes the reply with a model, but this one builds it from the
                    // topic and count its regex finds, or General and 3. It also sends back only
                    // model and choices, without the id, usage and finish_reason fields that an
                    // OpenAI-style server adds.
                    var match = PromptRegex().Match(prompt);
                    var topic = match.Success ? match.Groups["topic"].Value : "General";
                    var count = match.Success ? int.Parse(match.Groups["count"].Value) : 3;
                    var quiz = new
                    {
                        title = $"{topic} listening",
                        topic,
                        duration_minutes = count * 2,
                        pass_percentage = 75,
                        questions = Enumerable.Range(1, count).Select(i => new
                        {
                            question_text = $"What did the speaker say about {topic} ({i})?",
                            listening_script = $"This is sentence {i} about {topic}.",
                            option_a = $"Sentence {i} about {topic}",
                            option_b = $"Nothing about {topic}",
                            option_c = "Something else",
                            option_d = "I did not hear",
                            correct_option = "A"
                        }).ToArray()
                    };
                    WriteJson(ctx, new
                    {
                        model = ModelName,
                        choices = new[] { new { index = 0, message = new { role = "assistant", content = JsonSerializer.Serialize(quiz) } } }
                    });
                }
                return;
            default:
                WriteJson(ctx, new { error = "not found" }, 404);
                return;
        }
    }
}
