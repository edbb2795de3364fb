/*
 * Stand-in for the cloud AI gateway (ElratorAiClient.GatewayUrl): one POST endpoint taking JSON
 * with "action" (balance, redeem, tts, quiz_generate, pronunciation_pro), "hardware_id" and
 * "school_name". It keeps a credit balance per hardware id, adds a known voucher's credits once,
 * and spends credits on the other actions. Its answers are plain ones computed from the request:
 * a short tone WAV for speech, numbered questions on the topic for a quiz, and scores from the
 * target text and the recording's length for pronunciation. No recognizer, synthesizer or
 * language model stands behind it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

namespace Elrator.Stubs;

public sealed class AiGatewayStub(int port, IReadOnlyDictionary<string, int> vouchers) : StubHttpServer(port)
{
    public const int TtsCost = 1, QuizCostPerQuestion = 1, PronunciationCost = 2;
    public const string ExpiresAt = "2027-12-31";

    private readonly ConcurrentDictionary<string, int> _credits = new();
    private readonly ConcurrentDictionary<string, int> _unusedVouchers = new(vouchers, StringComparer.OrdinalIgnoreCase);

    protected override async Task HandleAsync(HttpListenerContext ctx)
    {
        using var doc = JsonDocument.Parse(await ReadBodyAsync(ctx));
        var req = doc.RootElement;
        string Str(string name) => req.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        var hw = Str("hardware_id");
        if (hw.Length == 0)
        {
            WriteJson(ctx, new { ok = false, error = "hardware_id is required" }, 400);
            return;
        }

        switch (Str("action"))
        {
            case "balance":
                WriteJson(ctx, new { ok = true, credits = _credits.GetValueOrDefault(hw), expires_at = ExpiresAt, cloud_configured = true });
                return;
            case "redeem":
                if (!_unusedVouchers.TryRemove(Str("voucher_code"), out var added))
                {
                    WriteJson(ctx, new { ok = false, error = "Voucher unknown or already used." });
                    return;
                }
                var total = _credits.AddOrUpdate(hw, added, (_, c) => c + added);
                WriteJson(ctx, new { ok = true, added_credits = added, tier_name = $"Voucher {added}", credits = total, expires_at = ExpiresAt });
                return;
            case "tts":
                if (Spend(ctx, hw, TtsCost) is int afterTts)
                {
                    var text = Str("text");
                    WriteJson(ctx, new { ok = true, audio_base64 = Convert.ToBase64String(ToneWav(0.2 + 0.05 * text.Length)), file_ext = ".wav", spoken_text = text, credits = afterTts });
                }
                return;
            case "quiz_generate":
                var count = req.TryGetProperty("count", out var cEl) && cEl.TryGetInt32(out var n) ? Math.Clamp(n, 1, 15) : 5;
                if (Spend(ctx, hw, count * QuizCostPerQuestion) is int afterQuiz)
                    WriteJson(ctx, new { ok = true, credits = afterQuiz, quiz = BuildQuiz(Str("topic"), count, req.TryGetProperty("include_audio", out var ia) && ia.ValueKind == JsonValueKind.True) });
                return;
            case "pronunciation_pro":
                if (Spend(ctx, hw, PronunciationCost) is int afterPron)
                    WriteJson(ctx, new { ok = true, credits = afterPron, result = ScoreReading(Str("target_text"), Str("audio_base64")) });
                return;
            default:
                WriteJson(ctx, new { ok = false, error = $"Unknown action '{Str("action")}'." }, 400);
                return;
        }
    }

    /// <summary>Takes the cost off the balance, or answers a refusal and returns null.</summary>
    private int? Spend(HttpListenerContext ctx, string hw, int cost)
    {
        while (true)
        {
            var have = _credits.GetValueOrDefault(hw);
            if (have < cost)
            {
                WriteJson(ctx, new { ok = false, error = $"Not enough credits: {have} left, {cost} needed.", credits = have }, 402);
                return null;
            }
            if (_credits.TryUpdate(hw, have - cost, have)) return have - cost;
        }
    }

    private static object BuildQuiz(string topic, int count, bool includeAudio) => new
    {
        title = $"{topic} quiz",
        topic,
        duration_minutes = count * 2,
        pass_percentage = 70,
        questions = Enumerable.Range(1, count).Select(i => new
        {
            question_text = $"Question {i} about {topic}",
            option_a = $"{topic} answer {i}A",
            option_b = $"{topic} answer {i}B",
            option_c = $"{topic} answer {i}C",
            option_d = $"{topic} answer {i}D",
            option_e = "",
            correct_option = "ABCD"[(i - 1) % 4].ToString(),
            audio_base64 = includeAudio ? Convert.ToBase64String(ToneWav(0.3)) : null,
            audio_ext = includeAudio ? ".wav" : null
        }).ToArray()
    };

    /// <summary>
    /// Hears the target as read, so every word is ok; fluency follows the words per minute that the
    /// recording's length gives, 100 between 90 and 180.
    /// </summary>
    private static object ScoreReading(string target, string wavBase64)
    {
        var words = target.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        double seconds = 0;
        try
        {
            var wav = Convert.FromBase64String(wavBase64);
            if (wav.Length > 44) seconds = (wav.Length - 44) / (double)BitConverter.ToInt32(wav, 28);
        }
        catch (FormatException) { }

        int wpm = seconds > 0 ? (int)Math.Round(words.Length * 60 / seconds) : 0;
        int fluency = wpm == 0 ? 0 : wpm < 90 ? Math.Max(0, 100 - (90 - wpm)) : wpm > 180 ? Math.Max(0, 100 - (wpm - 180)) : 100;
        int accuracy = words.Length == 0 ? 0 : 100;
        return new
        {
            overall_score = (accuracy + fluency) / 2,
            accuracy_score = accuracy,
            fluency_score = fluency,
            wpm,
            heard_text = string.Join(' ', words),
            feedback = $"{words.Length} words at {wpm} words per minute.",
            words = words.Select(w => new { word = w, heard = w, status = "ok", score = 100 }).ToArray()
        };
    }

    /// <summary>A 16 kHz mono 16-bit WAV of a 440 Hz tone.</summary>
    public static byte[] ToneWav(double seconds)
    {
        const int rate = 16000;
        int samples = (int)(rate * seconds);
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples * 2);
        for (int i = 0; i < samples; i++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / rate)));
        w.Flush();
        return ms.ToArray();
    }
}
