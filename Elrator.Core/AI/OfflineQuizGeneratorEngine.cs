/*
 * Builds a multiple-choice listening quiz for a topic, language and level, trying a local
 * language-model server first and falling back to a built-in question bank. GenerateAsync
 * normalizes its inputs and probes the server with TestLocalLlmAsync, which checks a TCP connect
 * and then two model-listing endpoints. If a model is found, GenerateViaLocalLlmAsync posts a chat
 * request and turns the returned JSON into a QuizPackage. If any step fails or yields no usable
 * question, GenerateBuiltInCurriculumQuiz picks templates by theme and level, shuffles their
 * answer options and returns them. Every path returns one listening script per question, in the
 * same order as the questions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Elrator.Core.Models;

namespace Elrator.Core.AI;

/// <summary>
/// Holds only the server URL and preferred model name as instance state; the two HttpClients and
/// all quiz-building helpers are static, so the offline generator can be called without an
/// instance.
/// </summary>
public sealed class OfflineQuizGeneratorEngine
{
    /// <summary>
    /// Base URL of the local server; GenerateAsync reads it twice, once for the probe and once for
    /// the chat request, so changing it between those reads would split them across servers.
    /// </summary>
    public string LocalLlmUrl { get; set; } = DefaultLocalLlmUrl;

    /// <summary>
    /// Preferred model name; when empty or not in the server's list, PickBestLocalModel chooses one
    /// from whatever the server reports.
    /// </summary>
    public string LocalLlmModel { get; set; } = "";

    /// <summary>
    /// Loopback address used when no URL is configured; TestLocalLlmAsync appends endpoint paths to
    /// it directly, so it has no trailing slash.
    /// </summary>
    public const string DefaultLocalLlmUrl = "http://127.0.0.1:11434";

    /// <summary>
    /// Shared by every instance for chat-completion calls; the 75-second timeout gives generation a
    /// long budget, and a timeout surfaces as an exception that GenerateViaLocalLlmAsync turns into
    /// a failed result.
    /// </summary>
    private static readonly HttpClient LlmHttp = new() { Timeout = TimeSpan.FromSeconds(75) };
    /// <summary>
    /// Used only for the quick model-listing probes, so an unresponsive endpoint costs at most 1.5
    /// seconds per probe before the next one is tried.
    /// </summary>
    private static readonly HttpClient ProbeHttp = new() { Timeout = TimeSpan.FromMilliseconds(1500) };

    /// <summary>
    /// Mencari model lokal (Ollama / LM Studio) di URL yang diberikan.
    /// Engine kurikulum offline tetap aktif walau tidak ada server LLM terdeteksi.
    /// </summary>
    public async Task<(bool Connected, string SelectedModel, string Message)> TestLocalLlmAsync(
        string? customUrl = null,
        CancellationToken ct = default)
    {
        var baseUrl = NormalizeBaseUrl(customUrl ?? LocalLlmUrl);
        // Null, empty and whitespace-only URLs all normalize to an empty string, so this one check
        // covers every unusable input before any network call.
        if (string.IsNullOrWhiteSpace(baseUrl))
            return (false, "", "URL Local LLM kosong.");

        // The short TCP connect runs first so that a closed port fails within about 350 ms instead
        // of waiting for the 1.5-second HTTP probes; this returns the same message as the final
        // failure at the end of the method.
        if (!await IsTcpPortOpenAsync(baseUrl, ct))
        {
            return (false, "", "Ollama / LM Studio tidak aktif di URL ini (Engine Kurikulum Offline bawaan tetap siap 100%).");
        }

        try
        {
            // First probe: a listing that returns a "models" array whose entries carry a "name"
            // field.
            using var resp = await ProbeHttp.GetAsync(baseUrl + "/api/tags", ct);
            if (resp.IsSuccessStatusCode)
            {
                var json = await resp.Content.ReadAsStringAsync(ct);
                using var doc = JsonDocument.Parse(json);
                // Requires "models" to be a non-empty array; any other shape drops through to the
                // second probe rather than failing outright.
                if (doc.RootElement.TryGetProperty("models", out var models) && models.ValueKind == JsonValueKind.Array && models.GetArrayLength() > 0)
                {
                    var names = new List<string>();
                    foreach (var m in models.EnumerateArray())
                    {
                        // Entries without a non-blank "name" are skipped, so an array of only
                        // nameless entries leaves names empty and falls through to the next probe.
                        if (m.TryGetProperty("name", out var nameEl) && !string.IsNullOrWhiteSpace(nameEl.GetString()))
                            names.Add(nameEl.GetString()!);
                    }
                    if (names.Count > 0)
                    {
                        // names is non-empty here, which PickBestLocalModel needs because its last
                        // fallback indexes the first element.
                        var picked = PickBestLocalModel(names, LocalLlmModel);
                        return (true, picked, $"Ollama terhubung ({names.Count} model lokal: {picked})");
                    }
                }
            }
        }
        catch
        {
            // try next probe
        }

        try
        {
            // Second probe: an OpenAI-style listing whose "data" array carries model identifiers
            // in "id" rather than "name".
            using var resp = await ProbeHttp.GetAsync(baseUrl + "/v1/models", ct);
            if (resp.IsSuccessStatusCode)
            {
                var json = await resp.Content.ReadAsStringAsync(ct);
                using var doc = JsonDocument.Parse(json);
                // Same shape check as the first probe; a non-empty "data" array is needed before
                // any id is read.
                if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0)
                {
                    var names = new List<string>();
                    foreach (var m in data.EnumerateArray())
                    {
                        if (m.TryGetProperty("id", out var idEl) && !string.IsNullOrWhiteSpace(idEl.GetString()))
                            names.Add(idEl.GetString()!);
                    }
                    if (names.Count > 0)
                    {
                        var picked = PickBestLocalModel(names, LocalLlmModel);
                        return (true, picked, $"Local LLM terhubung ({names.Count} model: {picked})");
                    }
                }
            }
        }
        catch
        {
            // ignore
        }

        // Reached when the port is open but neither listing produced a model name, e.g. a
        // different HTTP service on the same port.
        return (false, "", "Ollama / LM Studio tidak aktif di URL ini (Engine Kurikulum Offline bawaan tetap siap 100%).");
    }

    /// <summary>
    /// Returns the local model's quiz only when it produced at least one valid question; every
    /// other outcome, including a server that is down, falls back to the built-in bank, so callers
    /// always get a package unless they cancel or the built-in path itself throws.
    /// </summary>
    public async Task<OfflineQuizGenResult> GenerateAsync(
        string topic,
        string language,
        string level,
        int count,
        CancellationToken ct = default)
    {
        // A blank topic becomes "Daily Conversation"; it is used in the prompt, in the fallback
        // title and in the built-in templates.
        var cleanTopic = string.IsNullOrWhiteSpace(topic) ? "Daily Conversation" : topic.Trim();
        // Both normalizers return one of a fixed set of values ("en", "ar", "id" and "Beginner",
        // "Intermediate", "Advanced"), which the switch expressions further down depend on.
        var lang = NormalizeLang(language);
        var lvl = NormalizeLevel(level);
        // Keeps the question count between 1 and 15, e.g. 0 becomes 1 and 20 becomes 15; the same
        // bound applies again inside the built-in generator.
        var targetCount = Math.Clamp(count, 1, 15);

        // Probing on every call means the server choice reflects its current state; when it is
        // down, this costs up to about 350 ms before the built-in path runs.
        var llm = await TestLocalLlmAsync(LocalLlmUrl, ct);
        if (llm.Connected && !string.IsNullOrWhiteSpace(llm.SelectedModel))
        {
            // The chat request always goes to /v1/chat/completions under this base, even when the
            // model was found through the first listing endpoint.
            var baseUrl = NormalizeBaseUrl(LocalLlmUrl);
            var result = await GenerateViaLocalLlmAsync(baseUrl, llm.SelectedModel, cleanTopic, lang, lvl, targetCount, ct);
            // A result counts only if it is Ok, has a package and holds at least one question;
            // errors from the local call are otherwise dropped and never reach the caller.
            if (result.Ok && result.Package != null && result.Package.Questions.Count > 0)
                return result;
        }

        // A cancelled call ends here instead of falling back. Passes the already normalized
        // values; the built-in generator normalizes them again, which leaves them unchanged.
        ct.ThrowIfCancellationRequested();
        return GenerateBuiltInCurriculumQuiz(cleanTopic, lang, lvl, targetCount);
    }

    /// <summary>
    /// Sends one chat request and builds a package from the JSON the model returns; any exception,
    /// from HTTP through JSON parsing, becomes a failed result labelled "Local LLM" with the
    /// exception message.
    /// </summary>
    private async Task<OfflineQuizGenResult> GenerateViaLocalLlmAsync(
        string baseUrl,
        string model,
        string topic,
        string lang,
        string level,
        int count,
        CancellationToken ct)
    {
        try
        {
            // The language code selects the language name written into the prompt; anything other
            // than "ar" or "id" asks for English.
            var langLabel = lang switch
            {
                "ar" => "Arabic (Fusha with harakat where helpful)",
                "id" => "Indonesian",
                _ => "English"
            };

            // The prompt spells out the exact field names that the parser below reads, including
            // correct_option as a single letter and listening_script as the sentence to read
            // aloud.
            var prompt = $"Create a language laboratory multiple-choice listening quiz in {langLabel} on topic \"{topic}\" (difficulty: {level}) with exactly {count} questions.\n" +
                         "Return ONLY valid raw JSON (no markdown fences, no commentary) matching this exact schema:\n" +
                         "{\"title\":\"...\",\"topic\":\"...\",\"duration_minutes\":15,\"pass_percentage\":70,\"questions\":[{\"question_text\":\"...\",\"listening_script\":\"short natural sentence to read aloud\",\"option_a\":\"...\",\"option_b\":\"...\",\"option_c\":\"...\",\"option_d\":\"...\",\"correct_option\":\"A\"}]}";

            // Anonymous object serialized with default System.Text.Json settings, so property
            // names keep their casing ("model", "temperature", "messages"), as an OpenAI-style
            // chat endpoint expects; the low temperature of 0.35 keeps output closer to the
            // requested schema.
            var payload = new
            {
                model,
                temperature = 0.35,
                messages = new object[]
                {
                    new { role = "system", content = "You are a professional language teacher. Output strictly valid JSON only." },
                    new { role = "user", content = prompt }
                }
            };

            // Each call builds a new request message because an HttpRequestMessage cannot be sent
            // twice; both it and the response are disposed when the method returns.
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/v1/chat/completions");
            req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            // Uses the 75-second client; a timeout or cancellation throws and lands in the catch
            // at the end of the method.
            using var resp = await LlmHttp.SendAsync(req, ct);
            // A non-success status returns a failure carrying the numeric status, e.g. "HTTP 404",
            // without reading the body.
            if (!resp.IsSuccessStatusCode)
                return new OfflineQuizGenResult(false, null, new List<string>(), "Local LLM", $"HTTP {(int)resp.StatusCode}");

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            // Expects the OpenAI-style response shape choices[0].message.content; a missing
            // property or empty choices array throws, which the outer catch reports as a failure.
            var content = doc.RootElement
                .GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString() ?? "";

            // The model's text may wrap the JSON in a code fence or surround it with prose, so
            // ExtractJsonObject cuts out the outermost braces before parsing.
            using var payloadDoc = JsonDocument.Parse(ExtractJsonObject(content));
            var root = payloadDoc.RootElement;
            // Each header field falls back when missing or the wrong type: the title becomes
            // "{topic} ({level})", duration is clamped to 5–120 minutes or defaults to max(10,
            // count×2), e.g. 16 for 8 questions and 10 for 3, and the pass mark is clamped to
            // 40–100 or defaults to 70.
            var pkg = new QuizPackage
            {
                Title = root.TryGetProperty("title", out var t) && !string.IsNullOrWhiteSpace(t.GetString()) ? t.GetString()! : $"{topic} ({level})",
                Topic = root.TryGetProperty("topic", out var tp) && !string.IsNullOrWhiteSpace(tp.GetString()) ? tp.GetString()! : topic,
                DurationMinutes = root.TryGetProperty("duration_minutes", out var d) && d.ValueKind == JsonValueKind.Number ? Math.Clamp(d.GetInt32(), 5, 120) : Math.Max(10, count * 2),
                PassPercentage = root.TryGetProperty("pass_percentage", out var p) && p.ValueKind == JsonValueKind.Number ? Math.Clamp(p.GetDouble(), 40, 100) : 70
            };

            // Scripts are added in step with accepted questions only, so scripts[i] always belongs
            // to the i-th question in the package.
            var scripts = new List<string>();
            if (root.TryGetProperty("questions", out var questions) && questions.ValueKind == JsonValueKind.Array)
            {
                // Numbering counts accepted questions, not array positions, so a skipped item
                // leaves no gap in OrderNumber.
                var order = 1;
                foreach (var q in questions.EnumerateArray())
                {
                    var qt = q.TryGetProperty("question_text", out var qq) ? (qq.GetString() ?? "").Trim() : "";
                    var oa = q.TryGetProperty("option_a", out var a) ? (a.GetString() ?? "").Trim() : "";
                    var ob = q.TryGetProperty("option_b", out var b) ? (b.GetString() ?? "").Trim() : "";
                    var oc = q.TryGetProperty("option_c", out var c) ? (c.GetString() ?? "").Trim() : "";
                    var od = q.TryGetProperty("option_d", out var dd) ? (dd.GetString() ?? "").Trim() : "";
                    // The letter is trimmed and upper-cased, so " b " becomes "B"; a missing or
                    // null value defaults to "A".
                    var correct = q.TryGetProperty("correct_option", out var co) ? (co.GetString() ?? "A").Trim().ToUpperInvariant() : "A";
                    // Any value outside A–D, such as "E" or "option 2", is forced to "A" so
                    // CorrectOption always names one of the four option fields.
                    if (correct is not ("A" or "B" or "C" or "D"))
                        correct = "A";

                    // When the model gives no listening script, the question text itself becomes
                    // the script to read aloud.
                    var script = q.TryGetProperty("listening_script", out var ls) && !string.IsNullOrWhiteSpace(ls.GetString())
                        ? ls.GetString()!.Trim()
                        : qt;

                    // A question needs text and at least options A and B; options C and D may stay
                    // empty, so the package can hold two- or three-option items from this path.
                    if (string.IsNullOrWhiteSpace(qt) || string.IsNullOrWhiteSpace(oa) || string.IsNullOrWhiteSpace(ob))
                        continue;

                    pkg.Questions.Add(new QuizQuestionItem
                    {
                        OrderNumber = order++,
                        QuestionText = qt,
                        OptionA = oa,
                        OptionB = ob,
                        OptionC = oc,
                        OptionD = od,
                        OptionE = "",
                        CorrectOption = correct,
                        CorrectMarks = 10
                    });
                    // Added right after its question so that the two lists stay index-aligned.
                    scripts.Add(script);

                    // Stops once the requested count is reached, so extra questions from the model
                    // are ignored; fewer than requested are returned as they are.
                    if (pkg.Questions.Count >= count)
                        break;
                }
            }

            // Reports failure when every item was skipped, which makes GenerateAsync fall back to
            // the built-in bank.
            if (pkg.Questions.Count == 0)
                return new OfflineQuizGenResult(false, null, new List<string>(), "Local LLM", "Local LLM returned 0 valid questions.");

            return new OfflineQuizGenResult(true, pkg, scripts, $"Local LLM ({model})");
        }
        catch (Exception ex)
        {
            // Catches every exception, including cancellation, so this method never throws and its
            // caller only looks at the Ok flag.
            return new OfflineQuizGenResult(false, null, new List<string>(), "Local LLM", ex.Message);
        }
    }

    /// <summary>
    /// Can be called directly, so it repeats the input normalization; it draws templates from a
    /// theme bank plus three topic-specific ones, prefers those matching the level, removes
    /// repeated question text and shuffles each question's four options.
    /// </summary>
    public static OfflineQuizGenResult GenerateBuiltInCurriculumQuiz(string topic, string language, string level, int count)
    {
        // Same defaults and 1–15 clamp as GenerateAsync, so a direct call with count 0 still
        // yields one question.
        var cleanTopic = string.IsNullOrWhiteSpace(topic) ? "Daily Conversation" : topic.Trim();
        var lang = NormalizeLang(language);
        var lvl = NormalizeLevel(level);
        var targetCount = Math.Clamp(count, 1, 15);

        // The theme comes from keywords in the topic; an unmatched topic uses the "daily" bank.
        var theme = DetectTheme(cleanTopic);
        // Seeded from a fresh GUID's hash so repeated calls in quick succession get different
        // shuffles; the same instance drives both the template order and the option shuffles.
        var rng = new Random(Guid.NewGuid().GetHashCode());

        var bank = new List<QuestionTemplate>();
        // The theme bank is added before the adaptive templates, but both lists are shuffled
        // later, so this order does not decide what is picked first.
        bank.AddRange(GetThemeBank(lang, theme));
        // Adds three templates built around the topic text, one per level, so the topic itself
        // appears in at least some of the questions.
        bank.AddRange(BuildTopicAdaptiveQuestions(lang, cleanTopic, lvl));

        // Jika topik custom dan bank tema kurang, campur dengan tema lain agar jumlah cukup
        if (bank.Count < targetCount)
        {
            // For Arabic and Indonesian, "office", "technology" and "shopping" resolve to the
            // default bank, so this loop can add the same templates twice; the duplicate check by
            // question text below drops the repeats.
            foreach (var extraTheme in new[] { "library", "airport", "restaurant", "daily", "office", "technology", "shopping" })
            {
                if (extraTheme == theme)
                    continue;
                bank.AddRange(GetThemeBank(lang, extraTheme));
                // Stops four templates past the target so the level filter and duplicate removal
                // still have spare candidates.
                if (bank.Count >= targetCount + 4)
                    break;
            }
        }

        // Templates suited to the level come first and those that are not come second, each group
        // in random order, so off-level questions are used only when the suitable ones run out.
        var levelFit = bank
            .Where(q => LevelMatches(q.MinLevel, lvl))
            .OrderBy(_ => rng.Next())
            .ToList();
        var fallback = bank
            .Where(q => !LevelMatches(q.MinLevel, lvl))
            .OrderBy(_ => rng.Next())
            .ToList();

        // Order matters: Concat keeps all level-fit templates ahead of the fallback ones for the
        // selection loop.
        var ordered = levelFit.Concat(fallback).ToList();
        var selected = new List<QuestionTemplate>();
        // Compares question text ignoring case, so the same template added from two banks is taken
        // only once.
        var seenQuestions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var template in ordered)
        {
            // HashSet.Add returns false for text already seen, which both records the text and
            // skips the duplicate in one step.
            if (seenQuestions.Add(template.QuestionText))
                selected.Add(template);

            // If the bank runs out first, fewer questions than requested are returned; no template
            // is reused to fill the gap.
            if (selected.Count >= targetCount)
                break;
        }

        // The title prefix follows the quiz language; the topic is inserted as given and is not
        // translated.
        var quizTitle = lang switch
        {
            "ar" => $"اختبار الاستماع: {cleanTopic}",
            "id" => $"Latihan Listening: {cleanTopic}",
            _ => $"Listening Quiz: {cleanTopic}"
        };

        // Duration is two minutes per question held between 10 and 45, e.g. 3 questions give 10
        // and 15 give 30; Advanced quizzes need 75 percent to pass and all others 70.
        var package = new QuizPackage
        {
            Title = $"{quizTitle} ({lvl})",
            Topic = cleanTopic,
            DurationMinutes = Math.Clamp(targetCount * 2, 10, 45),
            PassPercentage = lvl == "Advanced" ? 75 : 70
        };

        var scripts = new List<string>();
        var orderNum = 1;

        foreach (var template in selected)
        {
            // The correct answer starts at index 0 and carries an IsCorrect flag, so its final
            // position can be found after the shuffle.
            var options = new List<(string Text, bool IsCorrect)>
            {
                (template.CorrectAnswer, true),
                (template.Distractor1, false),
                (template.Distractor2, false),
                (template.Distractor3, false)
            };

            // Fisher–Yates shuffle: each pass swaps position i with a random index from 0 to i,
            // giving all 24 orders of the four options equal chance.
            for (var i = options.Count - 1; i > 0; i--)
            {
                var swapIdx = rng.Next(i + 1);
                (options[i], options[swapIdx]) = (options[swapIdx], options[i]);
            }

            // Finds where the correct answer landed after the shuffle; it is always present, so
            // the index is 0 to 3.
            var correctIdx = options.FindIndex(x => x.IsCorrect);
            // Maps the index to a letter, e.g. index 2 becomes "C"; index 0 falls to the default
            // arm and becomes "A".
            var letter = correctIdx switch
            {
                1 => "B",
                2 => "C",
                3 => "D",
                _ => "A"
            };

            package.Questions.Add(new QuizQuestionItem
            {
                OrderNumber = orderNum++,
                QuestionText = template.QuestionText,
                OptionA = options[0].Text,
                OptionB = options[1].Text,
                OptionC = options[2].Text,
                OptionD = options[3].Text,
                OptionE = "",
                CorrectOption = letter,
                CorrectMarks = 10
            });

            // Added in the same loop as the question, so scripts and package.Questions share
            // indices.
            scripts.Add(template.ListeningScript);
        }

        // Always reports success, even when the bank supplied fewer questions than requested.
        return new OfflineQuizGenResult(true, package, scripts, "Elrator Offline AI");
    }

    /// <summary>
    /// Decides which templates suit a target level: Advanced accepts Intermediate and Advanced,
    /// Intermediate accepts Beginner and Intermediate, and Beginner accepts only Beginner, so each
    /// level reaches one step below except Beginner.
    /// </summary>
    private static bool LevelMatches(string templateMinLevel, string targetLevel)
    {
        return targetLevel switch
        {
            "Advanced" => templateMinLevel is "Intermediate" or "Advanced",
            "Intermediate" => templateMinLevel is "Beginner" or "Intermediate",
            _ => templateMinLevel == "Beginner"
        };
    }

    /// <summary>
    /// Null defaults to English; matching is on the prefix, e.g. "ar-SA" gives "ar", "id-ID" gives
    /// "id", and anything else, including an empty string, gives "en".
    /// </summary>
    private static string NormalizeLang(string? language)
    {
        var l = (language ?? "en").Trim().ToLowerInvariant();
        if (l.StartsWith("ar")) return "ar";
        if (l.StartsWith("id")) return "id";
        return "en";
    }

    /// <summary>
    /// Null defaults to Intermediate; checks are substring tests on the lower-cased text in this
    /// order, e.g. "A2 learners" gives Beginner, "C1" or "TOEFL prep" gives Advanced, and text
    /// matching neither set gives Intermediate.
    /// </summary>
    private static string NormalizeLevel(string? level)
    {
        var l = (level ?? "Intermediate").Trim().ToLowerInvariant();
        if (l.Contains("beg") || l.Contains("a1") || l.Contains("a2")) return "Beginner";
        if (l.Contains("adv") || l.Contains("c1") || l.Contains("toefl") || l.Contains("toafl")) return "Advanced";
        return "Intermediate";
    }

    /// <summary>
    /// Returns an empty string for null or blank input, which TestLocalLlmAsync treats as no URL;
    /// otherwise trims spaces and every trailing slash.
    /// </summary>
    private static string NormalizeBaseUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return "";
        return url.Trim().TrimEnd('/');
    }

    /// <summary>
    /// Quick reachability check that connects to the URL's host and port and reports success only
    /// if the connection opens within 350 ms.
    /// </summary>
    private static async Task<bool> IsTcpPortOpenAsync(string baseUrl, CancellationToken ct)
    {
        try
        {
            // A URL without a scheme, such as "localhost:11434", fails absolute parsing or yields
            // a scheme with no usable host, and the method returns false or lands in the catch.
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
                return false;

            var host = uri.Host;
            // The fallback to 443 or 80 applies only if Uri reports no positive port; for http and
            // https URLs Uri already supplies the scheme's default port.
            var port = uri.Port > 0 ? uri.Port : (uri.Scheme == "https" ? 443 : 80);

            using var tcp = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source keeps the caller's cancellation working while capping the attempt
            // at 350 ms; either cancellation throws into the catch below.
            timeout.CancelAfter(350);
            await tcp.ConnectAsync(host, port, timeout.Token);
            return tcp.Connected;
        }
        catch
        {
            // Every failure, including DNS errors, a refused connection, a timeout and caller
            // cancellation, is reported as a closed port rather than thrown.
            return false;
        }
    }

    /// <summary>
    /// Requires a non-empty list; a preferred name present in the list wins, matched without regard
    /// to case and returned as the list spells it.
    /// </summary>
    private static string PickBestLocalModel(List<string> models, string? preferred)
    {
        var listed = string.IsNullOrWhiteSpace(preferred)
            ? null
            : models.FirstOrDefault(m => m.Equals(preferred, StringComparison.OrdinalIgnoreCase));
        if (listed != null)
            return listed;

        // Otherwise takes the first name not containing "embed" or "whisper", so a model listed
        // under those names is skipped in favour of one that can chat; if all names contain them,
        // the first name is used.
        var nonEmbed = models.FirstOrDefault(m =>
            !m.Contains("embed", StringComparison.OrdinalIgnoreCase) &&
            !m.Contains("whisper", StringComparison.OrdinalIgnoreCase));

        return nonEmbed ?? models[0];
    }

    /// <summary>
    /// Cuts the JSON object out of a model reply. Example: "```json\n{\"a\":1}\n```" loses the
    /// opening fence line, then the closing fence, and returns "{\"a\":1}". Text with no braces is
    /// returned unchanged and fails to parse in the caller.
    /// </summary>
    private static string ExtractJsonObject(string raw)
    {
        var text = raw.Trim();
        // A reply that starts with a fence but has no newline keeps its text unchanged here; the
        // brace search below still applies.
        if (text.StartsWith("```"))
        {
            var firstNewline = text.IndexOf('\n');
            if (firstNewline > 0)
                text = text[(firstNewline + 1)..];
            var fenceTail = text.LastIndexOf("```", StringComparison.Ordinal);
            if (fenceTail > 0)
                text = text[..fenceTail];
        }

        // Takes the span from the first '{' to the last '}', so prose before or after the object
        // is dropped; a reply holding two separate objects would yield the span covering both.
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start >= 0 && end > start)
            return text.Substring(start, end - start + 1);

        return text;
    }

    #region Theme detection & topic-adaptive questions

    /// <summary>
    /// Maps a topic to one of six themes or "daily" by keyword; the checks run in a fixed order and
    /// the first match wins, e.g. "ordering food at the office" matches "order" under restaurant
    /// before the office check is reached.
    /// </summary>
    private static string DetectTheme(string topic)
    {
        var t = topic.ToLowerInvariant();

        // Keywords in English, Indonesian and Arabic are matched as substrings, so short keywords
        // also match inside longer words; only "ai" must stand as a word, as "daily" holds it.
        if (HasAny(t, "library", "book", "read", "study", "school", "class", "exam", "campus", "university",
                   "perpustakaan", "buku", "sekolah", "kelas", "belajar", "ujian",
                   "مكتبة", "كتاب", "مدرسة", "دراسة", "فصل", "قراءة"))
            return "library";

        if (HasAny(t, "airport", "flight", "plane", "travel", "ticket", "hotel", "passport", "boarding",
                   "bandara", "pesawat", "wisata", "perjalanan", "tiket",
                   "مطار", "سفر", "طائرة", "رحلة", "فندق", "تذكرة"))
            return "airport";

        if (HasAny(t, "restaurant", "cafe", "coffee", "food", "menu", "dinner", "lunch", "order",
                   "restoran", "kafe", "makan", "minum", "kuliner",
                   "مطعم", "طعام", "مقهى", "وجبة"))
            return "restaurant";

        if (HasAny(t, "shop", "store", "market", "buy", "price", "discount", "mall",
                   "belanja", "pasar", "toko", "harga",
                   "سوق", "متجر", "شراء", "تسوق"))
            return "shopping";

        if (HasAny(t, "office", "work", "meeting", "interview", "business", "job", "career", "presentation",
                   "kantor", "kerja", "rapat", "wawancara", "bisnis",
                   "مكتب", "عمل", "اجتماع", "وظيفة"))
            return "office";

        if (HasAny(t, "tech", "computer", "internet", "digital", "science", "environment", "climate", "energy", "robot",
                   "teknologi", "komputer", "sains", "lingkungan",
                   "تقنية", "حاسوب", "علوم", "بيئة") || Regex.IsMatch(t, @"\bai\b"))
            return "technology";

        return "daily";
    }

    /// <summary>
    /// Case-insensitive substring test; returns true on the first keyword found and false for an
    /// empty keyword list.
    /// </summary>
    private static bool HasAny(string text, params string[] keywords)
        => keywords.Any(k => text.Contains(k, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// One bank entry: the sentence to read aloud, the question, the correct answer, three wrong
    /// answers and the lowest level it is meant for, which defaults to Beginner.
    /// </summary>
    private sealed record QuestionTemplate(
        string ListeningScript,
        string QuestionText,
        string CorrectAnswer,
        string Distractor1,
        string Distractor2,
        string Distractor3,
        string MinLevel = "Beginner");

    /// <summary>
    /// Soal generik yang disisipkan agar judul topik custom selalu muncul di pertanyaan.
    /// </summary>
    private static List<QuestionTemplate> BuildTopicAdaptiveQuestions(string lang, string topic, string level)
    {
        if (lang == "ar")
        {
            return new List<QuestionTemplate>
            {
                new($"يُنَاقِشُ المُعَلِّمُ وَالطُّلَّابُ اليَوْمَ مَوْضُوعَ {topic} بِتَرْكِيزٍ عَلَى الفَهْمِ وَالاسْتِمَاعِ الدَّقِيقِ فِي مَعْمَلِ اللُّغَةِ.",
                    $"مَا المَوْضُوعُ الرَّئِيسِيُّ الَّذِي يُنَاقِشُهُ المُعَلِّمُ وَالطُّلَّابُ اليَوْمَ؟",
                    topic, "إِصْلَاحُ الحَوَاسِيبِ فِي المَكْتَبِ", "تَنْظِيمُ رِحْلَةٍ بَحْرِيَّةٍ طَوِيلَةٍ", "شِرَاءُ أَثَاثٍ جَدِيدٍ لِلْمَنْزِلِ", "Beginner"),
                new($"قَبْلَ بَدْءِ التَّدْرِيبِ حَوْلَ {topic}، طَلَبَ المُعَلِّمُ مِنَ الطُّلَّابِ تَدْوِينَ الكَلِمَاتِ المِفْتَاحِيَّةِ أَثْنَاءَ الاسْتِمَاعِ إِلَى التَّسْجِيلِ.",
                    "مَاذَا طَلَبَ المُعَلِّمُ مِنَ الطُّلَّابِ أَثْنَاءَ الاسْتِمَاعِ؟",
                    "تَدْوِينَ الكَلِمَاتِ المِفْتَاحِيَّةِ", "إِغْلَاقَ السَّمَّاعَاتِ وَتَرْكَ القَاعَةِ", "قِرَاءَةَ الصَّفْحَةِ الأَخِيرَةِ بِصَوْتٍ مُرْتَفِعٍ", "تَأْجِيلَ الدَّرْسِ إِلَى الأُسْبُوعِ القَادِمِ", "Intermediate"),
                new($"أَشَارَ المُتَحَدِّثُ فِي خِتَامِ العَرْضِ حَوْلَ {topic} إِلَى أَنَّ المُمَارَسَةَ اليَوْمِيَّةَ وَطَرْحَ الأَسْئِلَةِ تُعَزِّزُ الطَّلَاقَةَ اللُّغَوِيَّةَ بِشَكْلٍ مَلْحُوظٍ.",
                    "مَا الَّذِي يُؤَكِّدُ عَلَيْهِ المُتَحَدِّثُ لِتَعْزِيزِ الطَّلَاقَةِ اللُّغَوِيَّةِ؟",
                    "المُمَارَسَةُ اليَوْمِيَّةُ وَطَرْحُ الأَسْئِلَةِ", "حِفْظُ القَامُوسِ دُونَ تَطْبِيقٍ عَمَلِيٍّ", "الاكْتِفَاءُ بِالقِرَاءَةِ الصَّامِتَةِ مَرَّةً وَاحِدَةً", "تَجَنُّبُ المُحَادَثَةِ مَعَ الزُّمَلَاءِ", "Advanced")
            };
        }

        if (lang == "id")
        {
            return new List<QuestionTemplate>
            {
                new($"Hari ini di laboratorium bahasa, guru mengajak seluruh siswa berdiskusi mengenai topik {topic} dengan melatih keterampilan menyimak secara saksama.",
                    "Apa topik utama yang dibahas guru dan siswa dalam sesi latihan hari ini?",
                    topic, "Perbaikan jaringan listrik gedung sekolah", "Jadwal pertandingan olahraga antarkelas", "Prosedur peminjaman alat musik tradisional", "Beginner"),
                new($"Sebelum memulai latihan tentang {topic}, pembicara menyarankan agar peserta mencatat tiga gagasan utama serta kosakata baru yang muncul dalam rekaman.",
                    "Apa saran pembicara kepada peserta sebelum memulai latihan menyimak?",
                    "Mencatat tiga gagasan utama dan kosakata baru", "Mematikan headset selama audio diputar", "Langsung mengumpulkan lembar jawaban tanpa mendengar", "Menghafalkan seluruh paragraf dari belakang", "Intermediate"),
                new($"Dalam kesimpulan diskusi mengenai {topic}, narasumber menegaskan bahwa evaluasi berkala dan latihan pelafalan aktif jauh lebih efektif daripada sekadar menghafal teori.",
                    "Pernyataan mana yang paling sesuai dengan kesimpulan narasumber?",
                    "Evaluasi berkala dan latihan aktif lebih efektif daripada hafalan semata", "Hafalan teori tanpa praktik sudah cukup untuk menguasai materi", "Latihan pelafalan sebaiknya hanya dilakukan menjelang ujian akhir", "Diskusi kelompok tidak berpengaruh pada pemahaman materi", "Advanced")
            };
        }

        return new List<QuestionTemplate>
        {
            new($"Today in the language laboratory, our listening session focuses on {topic}, encouraging students to identify key details and natural expressions.",
                "What is the main focus of today's language laboratory listening session?",
                topic, "Repairing laboratory computers and audio cables", "Organizing an outdoor weekend sports tournament", "Reviewing school cafeteria menus for next month", "Beginner"),
            new($"While preparing a short presentation on {topic}, the instructor reminded the class to take concise notes on main ideas rather than writing every single word.",
                "What advice did the instructor give to the class while listening?",
                "Take concise notes on the main ideas", "Write down every single word verbatim", "Skip the listening track and guess the answers", "Leave the headset unplugged during playback", "Intermediate"),
            new($"Concluding the seminar on {topic}, the keynote speaker emphasized that consistent active practice and constructive feedback yield far stronger fluency than passive memorization alone.",
                "According to the keynote speaker, what contributes most effectively to stronger fluency?",
                "Consistent active practice paired with constructive feedback", "Passive memorization without speaking practice", "Listening to recordings only once before final exams", "Avoiding collaborative discussions with classmates", "Advanced")
        };
    }

    /// <summary>
    /// Chooses the bank by the normalized language code; any code other than "ar" or "id" gets the
    /// English bank.
    /// </summary>
    private static List<QuestionTemplate> GetThemeBank(string lang, string theme)
    {
        return lang switch
        {
            "ar" => GetArabicThemeBank(theme),
            "id" => GetIndonesianThemeBank(theme),
            _ => GetEnglishThemeBank(theme)
        };
    }

    /// <summary>
    /// English has banks for all six themes plus the default; an unknown theme name, including
    /// "daily", returns the default bank.
    /// </summary>
    private static List<QuestionTemplate> GetEnglishThemeBank(string theme)
    {
        return theme switch
        {
            "library" => new List<QuestionTemplate>
            {
                new("Excuse me, I would like to renew this reference book on modern linguistics. It is due tomorrow, and I need it for three more days to finish my research paper.",
                    "Why is the student speaking to the librarian?", "To extend the borrowing period of a reference book", "To report a lost library membership card", "To reserve a private study room for a group", "To donate old textbooks to the library", "Beginner"),
                new("Attention students: the second-floor quiet reading zone will close at five thirty this afternoon for shelf reorganization, while the digital media lab remains open until eight.",
                    "Until what time does the digital media lab remain open today?", "Eight o'clock in the evening", "Five thirty in the afternoon", "Three o'clock in the afternoon", "Six fifteen in the evening", "Beginner"),
                new("I searched the online catalog for the audio-book edition, and it shows two copies available in the language archive on aisle four.",
                    "Where can the student find the audio-book copies?", "In the language archive on aisle four", "At the main reception desk near the entrance", "In the basement storage room", "On the third-floor magazine rack", "Intermediate"),
                new("Although overnight borrowing is not permitted for rare manuscripts, graduate students may request high-resolution digital scans free of charge through the library portal.",
                    "How can graduate students access rare manuscripts outside the library?", "By requesting free digital scans via the library portal", "By paying a refundable overnight deposit", "By photocopying them at an external print shop", "By borrowing them for one week during holidays", "Advanced"),
                new("Before borrowing more than five items simultaneously, make sure all overdue notices on your account are cleared at the circulation counter.",
                    "What must a student do before borrowing more than five items at once?", "Clear any overdue notices at the circulation counter", "Submit a signed letter from the school principal", "Wait until the start of the next semester", "Register a second library account online", "Intermediate"),
                new("Could you speak a bit more softly, please? Several students at the next table are preparing for their oral proficiency assessment.",
                    "Why does the speaker ask the other person to lower their voice?", "Nearby students are preparing for an oral assessment", "A recorded lecture is currently being filmed", "The library fire alarm is being tested", "The air conditioning system is being repaired", "Beginner")
            },
            "airport" => new List<QuestionTemplate>
            {
                new("Passengers on flight GA four zero two to Jakarta are kindly requested to proceed to Gate twelve B, as boarding will commence in fifteen minutes.",
                    "Which gate should passengers for flight GA 402 proceed to?", "Gate 12B", "Gate 4B", "Gate 15A", "Gate 20C", "Beginner"),
                new("Good morning. May I see your passport and boarding pass? Also, please place your carry-on laptop in a separate tray before passing through security screening.",
                    "What does the security officer ask the traveler to put in a separate tray?", "The carry-on laptop", "The checked suitcase", "The travel pillow", "The boarding pass", "Beginner"),
                new("Due to heavy crosswinds near the runway, our departure has been delayed by forty-five minutes; complimentary refreshment vouchers are available at the service desk.",
                    "What is the airline offering passengers because of the delay?", "Complimentary refreshment vouchers at the service desk", "An automatic upgrade to business class", "Free overnight hotel accommodation", "A direct refund to their bank account", "Intermediate"),
                new("If your connecting flight departs from Terminal Three, take the automated skytrain from level two—it runs every six minutes and the transfer takes under ten minutes.",
                    "How often does the automated skytrain to Terminal Three operate?", "Every six minutes", "Every ten minutes", "Every twenty minutes", "Once every half hour", "Intermediate"),
                new("Passengers carrying liquids exceeding one hundred milliliters must check those items in their hold luggage prior to clearing international customs.",
                    "What must travelers do with liquids over 100 milliliters?", "Pack them inside checked hold luggage", "Carry them in an open shopping bag", "Declare them at the boarding gate", "Keep them in their jacket pockets", "Advanced"),
                new("Welcome back! If you have nothing to declare, please follow the green signs straight ahead to baggage carousel number five.",
                    "Where should passengers with nothing to declare go?", "Follow the green signs to baggage carousel five", "Wait at the red customs inspection counter", "Return to the departure check-in hall", "Take the elevator to the observation deck", "Beginner")
            },
            "restaurant" => new List<QuestionTemplate>
            {
                new("Good evening! Our chef's special tonight is grilled salmon with roasted vegetables, and it comes with a complimentary bowl of mushroom soup.",
                    "What is included free of charge with the chef's special tonight?", "A bowl of mushroom soup", "A slice of chocolate cake", "Freshly squeezed orange juice", "Garlic bread with cheese", "Beginner"),
                new("Excuse me, I ordered the iced lemon tea without sugar, and could we also have an extra glass of warm water for our table?",
                    "How did the customer want the iced lemon tea prepared?", "Without sugar", "With extra honey", "Served hot instead of iced", "With sparkling water", "Beginner"),
                new("Because our dining room gets quite crowded on Friday evenings, we strongly recommend reserving a table at least twenty-four hours in advance.",
                    "When does the restaurant advise making a reservation?", "At least 24 hours in advance for Friday evenings", "Ten minutes before arriving on Monday mornings", "Only for groups of twenty or more guests", "Two weeks ahead for weekday lunches", "Intermediate"),
                new("Before I place your order, please let me know if anyone at the table has food allergies, particularly to peanuts, shellfish, or dairy products.",
                    "Why does the server check with the guests before submitting the order?", "To ensure no guest has allergies to specific ingredients", "To offer a student discount on the bill", "To ask whether they prefer cash or card payment", "To confirm the restaurant's closing time", "Intermediate"),
                new("Although the main course arrived promptly, the manager apologized for the mix-up on the side dish and removed it from our final invoice.",
                    "How did the manager handle the mistake with the side dish?", "Apologized and removed the item from the bill", "Asked the customers to pay double for a replacement", "Refused to change the order after serving", "Closed the kitchen early for the evening", "Advanced")
            },
            "shopping" => new List<QuestionTemplate>
            {
                new("This winter jacket is originally eighty dollars, but today it is thirty percent off for loyalty members, and exchanges are accepted within fourteen days with the receipt.",
                    "What is required to exchange the jacket within fourteen days?", "The original purchase receipt", "A photo of the store manager", "An unopened gift voucher", "A written letter from the manufacturer", "Beginner"),
                new("Excuse me, do you happen to have these running shoes in size forty-two? The pair on display feels slightly tight around the toes.",
                    "Why is the customer asking the store clerk for assistance?", "To check if a larger shoe size is in stock", "To ask for directions to the nearest bus stop", "To return a broken pair of headphones", "To compare prices with another mall", "Beginner"),
                new("Customers who spend more than fifty dollars at the bookstore today receive a complimentary tote bag and two hours of validated parking.",
                    "What benefit do shoppers receive when spending over fifty dollars?", "A free tote bag and two hours of validated parking", "A fifty percent discount on their next visit", "Free home delivery within twenty-four hours", "Two complimentary movie tickets", "Intermediate"),
                new("Before finalizing an online purchase from an unfamiliar vendor, consumer advocates recommend checking verified buyer reviews and confirming the return shipping policy.",
                    "What do consumer advocates recommend checking before buying online?", "Verified reviews and the return shipping policy", "Only the color of the website banner", "Whether the seller accepts foreign coins", "How many social media followers the courier has", "Advanced"),
                new("Cashier lane three is currently closed for a shift change; please use the self-checkout kiosks on the left for baskets with ten items or fewer.",
                    "Who is encouraged to use the self-checkout kiosks on the left?", "Shoppers with ten items or fewer", "Customers purchasing bulk furniture", "People picking up online prescriptions", "Staff members starting their shift", "Intermediate")
            },
            "office" => new List<QuestionTemplate>
            {
                new("Good morning, everyone. Please note that our weekly project briefing has been moved from Tuesday morning to Wednesday at ten o'clock in Conference Room B.",
                    "When will the weekly project briefing take place now?", "Wednesday at ten o'clock", "Tuesday at nine o'clock", "Thursday at two o'clock", "Friday at eleven o'clock", "Beginner"),
                new("Thank you for sending the quarterly report ahead of schedule. Could you attach the updated budget chart before we share it with the director?",
                    "What additional item does the colleague request before sharing the report?", "The updated budget chart", "The office seating map", "The annual holiday calendar", "The printer maintenance log", "Beginner"),
                new("During the job interview, the panel was particularly impressed by how clearly the candidate described resolving a tight deadline through team collaboration.",
                    "What impressed the interview panel most about the candidate?", "Clear explanation of solving a tight deadline through teamwork", "Memorizing every page of the company brochure", "Arriving two hours earlier than scheduled", "Asking to work without any project deadlines", "Intermediate"),
                new("To minimize communication bottlenecks across remote branches, management introduced a shared task dashboard with automated weekly progress summaries.",
                    "Why did management introduce a shared task dashboard?", "To reduce communication bottlenecks across remote branches", "To replace all video meetings with handwritten memos", "To track employees' personal weekend travel", "To reduce the number of office printers", "Advanced"),
                new("Before leaving the office for the day, please lock all confidential client folders in the cabinet and log out of shared workstations.",
                    "What should staff do with confidential folders before leaving?", "Lock them inside the cabinet", "Leave them open on the reception desk", "Take them home in a backpack", "Place them in the recycling bin", "Intermediate")
            },
            "technology" => new List<QuestionTemplate>
            {
                new("Our school recently installed solar panels on the library roof, cutting daytime electricity usage by nearly thirty-five percent while powering the computer laboratory.",
                    "What is one result of installing solar panels on the library roof?", "Daytime electricity usage dropped by nearly 35 percent", "The library had to reduce its opening hours", "Students can no longer use the computer lab", "The school closed its science department", "Beginner"),
                new("To keep your account secure, avoid reusing the same password across different websites and enable two-step verification whenever available.",
                    "Which two security habits are recommended by the speaker?", "Using unique passwords and enabling two-step verification", "Writing passwords on sticky notes on the monitor", "Sharing login details with classmates for backup", "Turning off software updates permanently", "Beginner"),
                new("Modern speech-recognition models can now run directly on local classroom computers, enabling instant pronunciation feedback without relying on an external internet connection.",
                    "What advantage of running speech-recognition models locally is mentioned?", "Instant pronunciation feedback without needing internet", "Requiring expensive monthly cloud subscriptions", "Eliminating the need for microphones in the lab", "Translating handwritten essays automatically", "Intermediate"),
                new("Urban planners argue that expanding reliable public transit alongside protected cycling lanes is significantly more effective at curbing air pollution than widening highways.",
                    "According to urban planners, what is more effective at reducing air pollution?", "Expanding public transit and protected cycling lanes", "Widening urban highways for private cars", "Removing pedestrian sidewalks downtown", "Increasing downtown parking lot capacity", "Advanced"),
                new("Before updating the laboratory operating system, the technician backed up all student portfolios onto an external solid-state drive.",
                    "What precaution did the technician take before starting the update?", "Backed up student portfolios to an external SSD", "Formatted every student computer first", "Disconnected the classroom projector", "Printed every audio file onto paper", "Intermediate")
            },
            _ => new List<QuestionTemplate>
            {
                new("Every weekday morning, Nadia wakes up at five thirty, prepares a quick breakfast, and walks twenty minutes to school with her younger brother.",
                    "How does Nadia go to school every weekday morning?", "She walks for twenty minutes with her younger brother", "She takes a commuter train alone", "Her neighbor drives her in a van", "She rides a bicycle for one hour", "Beginner"),
                new("Doctor Rahman advised Budi to drink plenty of water, get at least seven hours of sleep, and avoid looking at bright screens right before bedtime.",
                    "What did Doctor Rahman advise Budi to avoid before sleeping?", "Looking at bright screens", "Drinking a glass of water", "Reading a printed storybook", "Sleeping for seven hours", "Beginner"),
                new("Since heavy rain is forecast for this afternoon, the community clean-up event has been rescheduled from Saturday at two to Sunday at eight in the morning.",
                    "When will the community clean-up event take place instead?", "Sunday at eight in the morning", "Saturday at two in the afternoon", "Friday at five in the evening", "Monday at nine in the morning", "Intermediate"),
                new("Developing a consistent daily habit often starts small: dedicating just fifteen focused minutes to listening practice each evening produces remarkable improvement over a semester.",
                    "What strategy does the speaker recommend for building a strong listening habit?", "Practicing for fifteen focused minutes every evening", "Studying for six hours once a month", "Listening only to topics you already know perfectly", "Waiting until the night before an exam", "Advanced"),
                new("Could you remind me to pick up the dry cleaning on the way home? The shop closes at six, right after our afternoon class ends.",
                    "Why does the speaker need to stop by the dry cleaner right after class?", "Because the shop closes at six o'clock", "Because the shop offers free snacks at noon", "Because the bus only stops there once a week", "Because a friend is hosting a party inside", "Intermediate")
            }
        };
    }

    /// <summary>
    /// Arabic has banks only for library, airport and restaurant; every other theme, including
    /// shopping, office and technology, returns the default bank.
    /// </summary>
    private static List<QuestionTemplate> GetArabicThemeBank(string theme)
    {
        return theme switch
        {
            "library" => new List<QuestionTemplate>
            {
                new("السَّلَامُ عَلَيْكُمْ، أُرِيدُ اسْتِعَارَةَ كِتَابِ قَوَاعِدِ اللُّغَةِ العَرَبِيَّةِ لِمُدَّةِ أُسْبُوعٍ، وَهَذِهِ بِطَاقَةُ المَكْتَبَةِ الخَاصَّةُ بِي.",
                    "مَاذَا يُرِيدُ الطَّالِبُ مِنْ أَمِينِ المَكْتَبَةِ؟",
                    "اسْتِعَارَةَ كِتَابِ قَوَاعِدِ اللُّغَةِ العَرَبِيَّةِ لِمُدَّةِ أُسْبُوعٍ", "شِرَاءَ حَقِيبَةٍ مَدْرَسِيَّةٍ جَدِيدَةٍ", "حَجْزَ تَذْكِرَةِ سَفَرٍ إِلَى القَاهِرَةِ", "دَفْعَ رُسُومِ الامْتِحَانِ النِّهَائِيِّ", "Beginner"),
                new("تَفْتَحُ مَكْتَبَةُ المَدْرَسَةِ أَبْوَابَهَا كُلَّ يَوْمٍ مِنَ السَّاعَةِ السَّابِعَةِ صَبَاحًا حَتَّى السَّاعَةِ الرَّابِعَةِ عَصْرًا، وَيُطْلَبُ مِنَ الجَمِيعِ الحِفَاظُ عَلَى الهُدُوءِ.",
                    "مَتَى تُغْلِقُ مَكْتَبَةُ المَدْرَسَةِ أَبْوَابَهَا؟",
                    "فِي السَّاعَةِ الرَّابِعَةِ عَصْرًا", "فِي السَّاعَةِ السَّابِعَةِ صَبَاحًا", "فِي السَّاعَةِ العَاشِرَةِ صَبَاحًا", "فِي السَّاعَةِ التَّاسِعَةِ مَسَاءً", "Beginner"),
                new("يَتَوَفَّرُ فِي قِسْمِ المَرَاجِعِ الصَّوْتِيَّةِ تَسْجِيلَاتٌ لِنُطْقِ الفُصْحَى تُسَاعِدُ الطُّلَّابَ عَلَى تَحْسِينِ مَهَارَةِ الاسْتِمَاعِ.",
                    "كَيْفَ تُسَاعِدُ التَّسْجِيلَاتُ فِي قِسْمِ المَرَاجِعِ الصَّوْتِيَّةِ الطُّلَّابَ؟",
                    "تُسَاعِدُهُمْ عَلَى تَحْسِينِ مَهَارَةِ الاسْتِمَاعِ وَالنُّطْقِ", "تُعَلِّمُهُمْ كَيْفِيَّةَ طَبْخِ الوَجَبَاتِ السَّرِيعَةِ", "تُقَدِّمُ لَهُمْ أَسْعَارَ الفَنَادِقِ السِّيَاحِيَّةِ", "تُغْنِيهِمْ عَنْ حُضُورِ الدُّرُوسِ المَدْرَسِيَّةِ", "Intermediate"),
                new("أَكَّدَتْ إِدَارَةُ المَكْتَبَةِ أَنَّ تَجْدِيدَ الإِعَارَةِ مُتَاحٌ إِلكْتُرُونِيًّا قَبْلَ انْتِهَاءِ المُهْلَةِ، شَرِيطَةَ أَلَّا يَكُونَ الكِتَابُ مَحْجُوزًا لِقَارِئٍ آخَرَ.",
                    "مَا الشَّرْطُ الأَسَاسِيُّ لِتَجْدِيدِ إِعَارَةِ الكِتَابِ إِلكْتُرُونِيًّا؟",
                    "أَلَّا يَكُونَ الكِتَابُ مَحْجُوزًا لِقَارِئٍ آخَرَ", "أَنْ يَحْضُرَ الطَّالِبُ مَعَ وَلِيِّ أَمْرِهِ", "أَنْ يَشْتَرِيَ نُسْخَةً ثَانِيَةً مِنَ الكِتَابِ", "أَنْ يَنْتَظِرَ حَتَّى نِهَايَةِ الفَصْلِ الدِّرَاسِيِّ", "Advanced")
            },
            "airport" => new List<QuestionTemplate>
            {
                new("أَيُّهَا المُسَافِرُونَ عَلَى الرِّحْلَةِ رَقْمِ مِئَتَيْنِ وَخَمْسَةٍ المُتَّجِهَةِ إِلَى جَاكَرْتَا، يُرْجَى التَّوَجُّهُ إِلَى البَوَّابَةِ رَقْمِ تِسْعَةٍ.",
                    "إِلَى أَيِّ بَوَّابَةٍ يَجِبُ أَنْ يَتَوَجَّهَ المُسَافِرُونَ؟",
                    "البَوَّابَةُ رَقْمُ تِسْعَةٍ", "البَوَّابَةُ رَقْمُ خَمْسَةٍ", "البَوَّابَةُ رَقْمُ اثْنَيْنِ", "البَوَّابَةُ رَقْمُ عَشَرَةٍ", "Beginner"),
                new("صَبَاحُ الخَيْرِ، هَلْ يُمْكِنُنِي رُؤْيَةُ جَوَازِ السَّفَرِ وَبِطَاقَةِ الصُّعُودِ إِلَى الطَّائِرَةِ؟ وَكَمْ حَقِيبَةً سَتَشْحَنُ اليَوْمَ؟",
                    "أَيْنَ يَدُورُ هَذَا الحِوَارُ غَالِبًا؟",
                    "عِنْدَ مَكْتَبِ تَسْجِيلِ المُسَافِرِينَ فِي المَطَارِ", "دَاخِلَ مُخْتَبَرِ الكِيمْيَاءِ فِي الجَامِعَةِ", "فِي مَحَطَّةِ الوَقُودِ عَلَى الطَّرِيقِ السَّرِيعِ", "فِي قَاعَةِ الرِّيَاضَةِ المَدْرَسِيَّةِ", "Beginner"),
                new("بِسَبَبِ الأَحْوَالِ الجَوِّيَّةِ، تَأَخَّرَ مَوْعِدُ الإِقْلَاعِ نِصْفَ سَاعَةٍ، وَيُقَدِّمُ المَطَارُ مَشْرُوبَاتٍ مَجَّانِيَّةً لِلْمُسَافِرِينَ فِي صَالَةِ الانْتِظَارِ.",
                    "مَا سَبَبُ تَأَخُّرِ مَوْعِدِ إِقْلَاعِ الطَّائِرَةِ؟",
                    "الأَحْوَالُ الجَوِّيَّةُ", "تَأَخُّرُ حَافِلَةِ الفُنْدُقِ", "ازْدِحَامُ مَوْقِفِ السَّيَّارَاتِ", "إِغْلَاقُ مَحَلَّاتِ الهَدَايَا", "Intermediate"),
                new("يُنْصَحُ المُسَافِرُونَ الدَّوْلِيُّونَ بِالحُضُورِ قَبْلَ مَوْعِدِ الرِّحْلَةِ بِثَلَاثِ سَاعَاتٍ لِإِتْمَامِ إِجْرَاءَاتِ الجَوَازَاتِ وَالتَّفْتِيشِ الأَمْنِيِّ بِسَلَاسَةٍ.",
                    "قَبْلَ كَمْ سَاعَةٍ يُنْصَحُ المُسَافِرُونَ الدَّوْلِيُّونَ بِالحُضُورِ إِلَى المَطَارِ؟",
                    "ثَلَاثِ سَاعَاتٍ", "نِصْفِ سَاعَةٍ", "سَاعَةٍ وَاحِدَةٍ", "سِتِّ سَاعَاتٍ", "Advanced")
            },
            "restaurant" => new List<QuestionTemplate>
            {
                new("أَهْلًا وَسَهْلًا بِكُمْ، أُرِيدُ طَبَقَ أَرُزٍّ مَعَ الدَّجَاجِ المَشْوِيِّ وَكُوبَ عَصِيرِ بُرْتُقَالٍ طَازَجٍ بِدُونِ سُكَّرٍ.",
                    "أَيُّ مَشْرُوبٍ طَلَبَهُ الزَّبُونُ؟",
                    "عَصِيرُ بُرْتُقَالٍ طَازَجٍ بِدُونِ سُكَّرٍ", "قَهْوَةٌ سَاخِنَةٌ مَعَ الحَلِيبِ", "شَايٌ أَخْضَرُ مَعَ النَّعْنَاعِ", "مَاءٌ بَارِدٌ مَعَ اللَّيْمُونِ", "Beginner"),
                new("المَطْعَمُ مُزْدَحِمٌ جِدًّا فِي عُطْلَةِ نِهَايَةِ الأُسْبُوعِ، لِذَلِكَ يُفَضَّلُ حَجْزُ الطَّاوِلَةِ مُسْبَقًا عَبْرَ الهَاتِفِ.",
                    "لِمَاذَا يُفَضَّلُ حَجْزُ الطَّاوِلَةِ مُسْبَقًا فِي نِهَايَةِ الأُسْبُوعِ؟",
                    "لِأَنَّ المَطْعَمَ يَكُونُ مُزْدَحِمًا جِدًّا", "لِأَنَّ المَطْعَمَ يُغْلِقُ أَبْوَابَهُ ظُهْرًا", "لِأَنَّ قَائِمَةَ الطَّعَامِ تَتَغَيَّرُ كُلَّ سَاعَةٍ", "لِأَنَّ النَّادِلَ لَا يَعْمَلُ يَوْمَ الجُمُعَةِ", "Intermediate"),
                new("قَبْلَ إِعْدَادِ الوَجْبَةِ، سَأَلَ النَّادِلُ الضُّيُوفَ إِنْ كَانَ أَحَدُهُمْ يُعَانِي مِنْ حَسَاسِيَّةٍ تِجَاهَ المُكَسَّرَاتِ أَوْ مُنْتَجَاتِ الأَلْبَانِ.",
                    "لِمَاذَا سَأَلَ النَّادِلُ عَنِ الحَسَاسِيَّةِ الغِذَائِيَّةِ؟",
                    "لِضَمَانِ سَلَامَةِ الضُّيُوفِ قَبْلَ إِعْدَادِ الطَّعَامِ", "لِتَحْدِيدِ طَرِيقَةِ الدَّفْعِ النَّقْدِيِّ", "لِتَقْدِيمِ خَصْمٍ لِطُلَّابِ الجَامِعَةِ", "لِمَعْرِفَةِ عَدَدِ الكَرَاسِيِّ الفَارِغَةِ", "Advanced")
            },
            _ => new List<QuestionTemplate>
            {
                new("يَسْتَيْقِظُ أَحْمَدُ كُلَّ صَبَاحٍ فِي السَّاعَةِ الخَامِسَةِ، ثُمَّ يُصَلِّي الفَجْرَ وَيَتَنَاوَلُ الفَطُورَ مَعَ أُسْرَتِهِ قَبْلَ الذَّهَابِ إِلَى المَدْرَسَةِ.",
                    "مَتَى يَسْتَيْقِظُ أَحْمَدُ كُلَّ صَبَاحٍ؟",
                    "فِي السَّاعَةِ الخَامِسَةِ صَبَاحًا", "فِي السَّاعَةِ السَّابِعَةِ صَبَاحًا", "فِي السَّاعَةِ الثَّامِنَةِ صَبَاحًا", "فِي السَّاعَةِ التَّاسِعَةِ صَبَاحًا", "Beginner"),
                new("نَصَحَ الطَّبِيبُ المَرِيضَ بِشُرْبِ كَمِّيَّةٍ كَافِيَةٍ مِنَ المَاءِ وَالنَّوْمِ مُبَكِّرًا وَمُمَارَسَةِ المَشْيِ ثَلَاثِينَ دَقِيقَةً يَوْمِيًّا.",
                    "كَمْ دَقِيقَةً نَصَحَ الطَّبِيبُ بِمُمَارَسَةِ المَشْيِ يَوْمِيًّا؟",
                    "ثَلَاثِينَ دَقِيقَةً", "خَمْسَ دَقَائِقَ", "عَشْرَ دَقَائِقَ", "سَاعَتَيْنِ كَامِلَتَيْنِ", "Beginner"),
                new("قَرَّرَتِ المَدْرَسَةُ إِقَامَةَ مُسَابَقَةِ الخَطَابَةِ بِاللُّغَةِ العَرَبِيَّةِ يَوْمَ الخَمِيسِ القَادِمِ فِي القَاعَةِ الكُبْرَى بِمُشَارَكَةِ جَمِيعِ الفُصُولِ.",
                    "أَيْنَ سَتُقَامُ مُسَابَقَةُ الخَطَابَةِ بِاللُّغَةِ العَرَبِيَّةِ؟",
                    "فِي القَاعَةِ الكُبْرَى", "فِي مَلْعَبِ كُرَةِ القَدَمِ", "فِي مَوْقِفِ الحَافِلَاتِ", "فِي مَقْصَفِ المَدْرَسَةِ", "Intermediate"),
                new("تُسْهِمُ التِّقْنِيَةُ الحَدِيثَةُ فِي تَيْسِيرِ تَعَلُّمِ اللُّغَاتِ عَبْرَ تَطْبِيقَاتِ الاسْتِمَاعِ التَّفَاعُلِيَّةِ الَّتِي تَعْمَلُ حَتَّى بِدُونِ اتِّصَالٍ بِالإِنْتَرْنِتِ.",
                    "مَا المِيزَةُ المَذْكُورَةُ لِتَطْبِيقَاتِ الاسْتِمَاعِ التَّفَاعُلِيَّةِ الحَدِيثَةِ؟",
                    "تُيَسِّرُ تَعَلُّمَ اللُّغَاتِ وَتَعْمَلُ حَتَّى بِدُونِ إِنْتَرْنِتٍ", "تَتَطَلَّبُ شِرَاءَ كُتُبٍ وَرَقِيَّةٍ ضَخْمَةٍ كُلَّ شَهْرٍ", "تَعْمَلُ فَقَطْ فِي المَطَارَاتِ وَالفَنَادِقِ", "تُلْغِي دَوْرَ المُعَلِّمِ فِي الفَصْلِ الدِّرَاسِيِّ", "Advanced")
            }
        };
    }

    /// <summary>
    /// Indonesian has the same three themed banks as Arabic; every other theme returns the default
    /// bank, so those themes draw on the same templates.
    /// </summary>
    private static List<QuestionTemplate> GetIndonesianThemeBank(string theme)
    {
        return theme switch
        {
            "library" => new List<QuestionTemplate>
            {
                new("Permisi Bu, saya ingin memperpanjang peminjaman buku kamus bahasa ini selama tiga hari lagi karena tugas makalah saya belum selesai.",
                    "Apa tujuan siswa berbicara kepada petugas perpustakaan?",
                    "Memperpanjang masa peminjaman buku kamus selama tiga hari", "Melaporkan kartu anggota perpustakaan yang hilang", "Memesan ruang rapat untuk kegiatan ekstrakurikuler", "Menyumbangkan majalah lama ke perpustakaan", "Beginner"),
                new("Pengumuman bagi seluruh pengunjung: ruang baca tenang di lantai dua tutup pukul lima sore untuk penataan rak, sedangkan ruang multimedia tetap buka hingga pukul tujuh malam.",
                    "Hingga pukul berapa ruang multimedia perpustakaan tetap buka?",
                    "Pukul tujuh malam", "Pukul lima sore", "Pukul tiga sore", "Pukul enam pagi", "Beginner"),
                new("Untuk memudahkan pencarian referensi, katalog digital perpustakaan menampilkan nomor rak sekaligus status ketersediaan buku secara waktu nyata.",
                    "Informasi apa saja yang ditampilkan pada katalog digital perpustakaan?",
                    "Nomor rak dan status ketersediaan buku secara waktu nyata", "Daftar nilai ujian seluruh siswa sekolah", "Jadwal keberangkatan bus antarkota", "Harga tiket masuk museum kota", "Intermediate"),
                new("Meskipun manuskrip langka tidak diperbolehkan dibawa pulang, peneliti dapat mengajukan salinan digital beresolusi tinggi secara gratis melalui loket layanan arsip.",
                    "Bagaimana cara peneliti mengakses isi manuskrip langka dari luar perpustakaan?",
                    "Mengajukan salinan digital gratis melalui loket layanan arsip", "Membayar biaya jaminan untuk meminjam selama sebulan", "Memfotokopi langsung di toko fotokopi luar sekolah", "Menukarnya dengan dua buku pelajaran baru", "Advanced")
            },
            "airport" => new List<QuestionTemplate>
            {
                new("Perhatian bagi penumpang pesawat dengan nomor penerbangan empat nol dua tujuan Surabaya, silakan segera menuju ruang tunggu pintu tujuh B karena proses naik pesawat segera dimulai.",
                    "Ke pintu berapa penumpang tujuan Surabaya diminta menuju?",
                    "Pintu 7B", "Pintu 4A", "Pintu 2C", "Pintu 10D", "Beginner"),
                new("Selamat pagi, mohon tunjukkan kartu identitas dan boarding pass Anda, serta keluarkan laptop dari tas kabin sebelum melewati mesin pemindai keamanan.",
                    "Benda apa yang diminta petugas keamanan untuk dikeluarkan dari tas kabin?",
                    "Laptop", "Jaket tebal", "Paspor", "Koper bagasi tercatat", "Beginner"),
                new("Akibat cuaca kurang bersahabat di sekitar landasan, keberangkatan ditunda selama empat puluh lima menit dan maskapai menyediakan kupon minuman gratis di meja layanan.",
                    "Kompensasi apa yang diberikan maskapai atas penundaan keberangkatan?",
                    "Kupon minuman gratis di meja layanan", "Penginapan hotel gratis selama dua malam", "Pengembalian dana tiket seratus persen", "Perpindahan otomatis ke kelas bisnis", "Intermediate"),
                new("Penumpang penerbangan internasional disarankan tiba di bandara minimal tiga jam sebelum jadwal keberangkatan agar proses imigrasi dan pemeriksaan keamanan berjalan lancar.",
                    "Mengapa penumpang internasional disarankan datang minimal tiga jam sebelumnya?",
                    "Agar proses imigrasi dan pemeriksaan keamanan berjalan lancar", "Karena loket penjualan oleh-oleh hanya buka pagi hari", "Supaya bisa memilih warna kursi di dalam pesawat", "Karena kereta bandara hanya beroperasi sekali sehari", "Advanced")
            },
            "restaurant" => new List<QuestionTemplate>
            {
                new("Selamat malam, menu spesial koki hari ini adalah ikan bakar sambal matah yang sudah termasuk segelas es teh tawar gratis.",
                    "Minuman apa yang sudah termasuk gratis pada menu spesial hari ini?",
                    "Segelas es teh tawar", "Jus alpukat cokelat", "Kopi susu panas", "Air kelapa muda", "Beginner"),
                new("Karena ruang makan sering penuh pada malam akhir pekan, kami menyarankan pelanggan memesan meja setidaknya satu hari sebelumnya.",
                    "Kapan pihak restoran menyarankan pelanggan memesan meja terlebih dahulu?",
                    "Setidaknya satu hari sebelumnya untuk malam akhir pekan", "Lima menit sebelum datang pada pagi hari kerja", "Hanya saat memesan minuman tanpa makanan", "Dua bulan sebelum hari libur nasional", "Intermediate"),
                new("Sebelum mencatat pesanan, pramusaji selalu menanyakan apakah ada tamu yang memiliki alergi terhadap kacang, makanan laut, atau produk susu.",
                    "Apa tujuan pramusaji menanyakan riwayat alergi tamu?",
                    "Menjamin keamanan makanan sesuai kondisi kesehatan tamu", "Menentukan besaran diskon kartu pelajar", "Memastikan tamu membawa uang tunai yang cukup", "Menghitung lama waktu memasak di dapur", "Advanced")
            },
            _ => new List<QuestionTemplate>
            {
                new("Setiap pagi hari kerja, Rina bangun pukul lima, membantu menyiapkan sarapan, lalu berjalan kaki lima belas menit menuju sekolah bersama adiknya.",
                    "Bagaimana cara Rina berangkat ke sekolah setiap pagi?",
                    "Berjalan kaki lima belas menit bersama adiknya", "Naik kereta komuter seorang diri", "Diantar tetangga menggunakan mobil", "Bersepeda selama satu jam", "Beginner"),
                new("Dokter menyarankan agar siswa rutin minum air putih, tidur minimal tujuh jam setiap malam, dan mengurangi penggunaan layar gawai sebelum tidur.",
                    "Kebiasaan apa yang disarankan dokter untuk dikurangi sebelum tidur?",
                    "Penggunaan layar gawai", "Minum air putih secukupnya", "Tidur selama tujuh jam", "Merapikan buku pelajaran", "Beginner"),
                new("Karena diperkirakan turun hujan lebat pada Sabtu sore, kegiatan kerja bakti lingkungan sekolah diundur menjadi Minggu pukul tujuh pagi.",
                    "Kapan jadwal baru kegiatan kerja bakti lingkungan sekolah?",
                    "Minggu pukul tujuh pagi", "Sabtu pukul empat sore", "Jumat pukul delapan pagi", "Senin pukul sembilan pagi", "Intermediate"),
                new("Melatih kemampuan menyimak selama lima belas menit secara konsisten setiap hari terbukti jauh lebih efektif dibandingkan belajar mendadak berjam-jam menjelang ujian.",
                    "Kesimpulan mana yang paling tepat berdasarkan informasi tersebut?",
                    "Latihan singkat yang konsisten setiap hari lebih efektif daripada belajar mendadak", "Belajar semalam sebelum ujian sudah cukup untuk mahir menyimak", "Kemampuan menyimak tidak memerlukan latihan rutin", "Durasi belajar minimal harus empat jam tanpa jeda", "Advanced")
            }
        };
    }

    #endregion
}
