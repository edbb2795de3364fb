/*
 * Routes three AI tasks (speech synthesis, multiple-choice quiz generation and pronunciation
 * scoring) to one of two places: a gateway that answers in JSON and keeps a credit count, or, when
 * direct mode is on and a key is set, straight to Gemini, OpenAI or Azure Speech. Each public
 * method first checks IsDirectApiActive and then picks a provider with IsDirectAzure and
 * IsDirectGemini. The private helpers return result records or ok/text/error tuples instead of
 * throwing. Every gateway call goes through PostAsync, which sends an action name and returns a
 * cloned JSON root. Quiz generation writes one audio file per question into a folder, and in
 * direct mode it calls back into GenerateNativeAudioAsync for each question.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Elrator.Core.Models;

namespace Elrator.Core.AI;

/// <summary>
/// Client gateway AI Elrator — Hybrid A (Server) + B (Direct API Key):
/// A) Server gateway + voucher
/// B) Direct: Gemini (AIza...), OpenAI (sk-...) atau Azure Speech langsung ke provider
/// </summary>
public sealed class ElratorAiClient
{
    /// <summary>
    /// One HttpClient serves every instance and every provider, so the 85-second timeout covers all
    /// calls, including TTS and audio evaluation. A timeout throws, and the catch blocks in the
    /// helpers turn it into a failed result that carries the exception message.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(85) };

    public const string DefaultGatewayUrl = "https://gateway.example/elrator/api/ai-gateway.php";
    /// <summary>
    /// PostAsync sends this value as the X-Elrator-Key header on every gateway request.
    /// </summary>
    private const string GatewayHeaderKey = "YOUR_GATEWAY_KEY";
    /// <summary>
    /// PostAsync reads this on each call, so a change takes effect from the next gateway request.
    /// </summary>
    public string GatewayUrl { get; set; } = DefaultGatewayUrl;

    /// <summary>
    /// Direct API Key BYOK — tdk melalui server gateway.
    /// Gemini jika DirectProvider = "gemini" atau key berawalan AIza, Azure jika DirectProvider = "azure"
    /// (format region|KEY), selain itu OpenAI.
    /// </summary>
    public bool UseDirectApi { get; set; }

    /// <summary>
    /// Compared case-insensitively with "azure" and "gemini". Any other value means OpenAI, unless
    /// the key itself starts with "AIza".
    /// </summary>
    public string DirectProvider { get; set; } = "gemini";
    public string DirectApiKey { get; set; } = "";
    /// <summary>
    /// Used only for text generation. The Gemini text call falls back to gemini-2.5-flash when this
    /// does not name a Gemini chat model. The OpenAI chat call falls back to gpt-4o-mini when this
    /// is blank or contains "gemini", which is what happens with the default value. The TTS paths
    /// never read it.
    /// </summary>
    public string DirectModel { get; set; } = "gemini-2.5-flash";

    /// <summary>
    /// Direct mode needs both the switch and a non-blank key. With the switch on but a blank key,
    /// every public method goes to the gateway.
    /// </summary>
    public bool IsDirectApiActive => UseDirectApi && !string.IsNullOrWhiteSpace(DirectApiKey);
    /// <summary>
    /// Azure is checked first and overrides the key prefix: with DirectProvider "azure", a key
    /// starting with "AIza" still goes to Azure Speech.
    /// </summary>
    public bool IsDirectAzure => string.Equals(DirectProvider, "azure", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Example: provider "openai" with key "AIzaXYZ" resolves to Gemini, while provider "openai"
    /// with any other key resolves to OpenAI, because OpenAI is whatever is neither Azure nor
    /// Gemini.
    /// </summary>
    public bool IsDirectGemini =>
        !IsDirectAzure &&
        (string.Equals(DirectProvider, "gemini", StringComparison.OrdinalIgnoreCase) ||
         (DirectApiKey ?? "").Trim().StartsWith("AIza", StringComparison.Ordinal));

    /// <summary>
    /// Splits the input at the first pipe, so "westeurope|abc" gives ("westeurope", "abc"). With no
    /// pipe, or a pipe at index 0, the whole trimmed value becomes the key and the region is
    /// southeastasia, so "|abc" keeps the pipe in the key. A null input gives an empty key, which
    /// callers report as a missing key.
    /// </summary>
    private static (string region, string key) ParseAzureRegionAndKey(string raw)
    {
        var value = (raw ?? "").Trim();
        var pipe = value.IndexOf('|');
        if (pipe > 0)
            return (value[..pipe].Trim(), value[(pipe + 1)..].Trim());
        return ("southeastasia", value);
    }

    /// <summary>
    /// Shortens response bodies for error messages. A 300-character body with max 220 becomes its
    /// first 220 characters plus "...". Null or empty input is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max)
        => string.IsNullOrEmpty(s) ? s : (s.Length <= max ? s : s[..max] + "...");

    /// <summary>
    /// Accepts a gateway-supplied extension only if it is non-blank and contains no invalid
    /// file-name character and no slash or backslash, so the value stays part of the file name
    /// built with Path.Combine. No dot is added: the value is appended exactly as given, and ".wav"
    /// or ".mp3" is expected to include its own dot.
    /// </summary>
    private static string AudioExtOrDefault(string? ext, string fallback)
    {
        var value = (ext ?? "").Trim();
        if (value.Length == 0 || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || value.IndexOf('/') >= 0 || value.IndexOf('\\') >= 0)
            return fallback;
        return value;
    }

    /// <summary>Bersihkan tag markdown JSON AI Gemini/OpenAI dan ekstrak objek { ... }.</summary>
    private static string ExtractJsonObject(string raw)
    {
        // A blank reply becomes "{}". That parses to an object with no properties, so quiz
        // generation then fails with zero questions and pronunciation scoring yields all-zero
        // scores.
        if (string.IsNullOrWhiteSpace(raw)) return "{}";
        var text = raw.Trim();
        // For a fenced reply, the first line (the fence plus any language tag) is dropped, along
        // with everything from the last fence on. For example, "```json\n{...}\n```" becomes
        // "{...}".
        if (text.StartsWith("```"))
        {
            var nl = text.IndexOf('\n');
            if (nl >= 0) text = text[(nl + 1)..];
            var end = text.LastIndexOf("```", StringComparison.Ordinal);
            if (end >= 0) text = text[..end];
            text = text.Trim();
        }

        // Keeps everything from the first "{" to the last "}", dropping any prose around it. With
        // no such pair the text is returned as is, and the caller's JsonDocument.Parse throws,
        // which is reported as a parsing failure.
        var start = text.IndexOf('{');
        var stop = text.LastIndexOf('}');
        if (start >= 0 && stop > start)
            return text[start..(stop + 1)];
        return text;
    }

    /// <summary>
    /// Puts the standard 44-byte RIFF/WAVE header in front of raw 16-bit mono samples, which have
    /// no header of their own that players could read. BinaryWriter writes integers little-endian,
    /// the byte order WAV expects.
    /// </summary>
    private static byte[] WrapPcm16MonoAsWav(byte[] pcm, int sampleRate = 24000)
    {
        using var ms = new System.IO.MemoryStream(44 + pcm.Length);
        using var bw = new System.IO.BinaryWriter(ms, System.Text.Encoding.ASCII, leaveOpen: true);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF chunk size is the file length minus 8: a 44-byte header minus 8 is 36, plus the
        // sample data.
        bw.Write(36 + pcm.Length);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        bw.Write(16);
        bw.Write((short)1); // PCM
        bw.Write((short)1); // mono
        bw.Write(sampleRate);
        // Byte rate is sample rate × channels × bytes per sample, so 24000 × 1 × 2 = 48000.
        bw.Write(sampleRate * 2);
        // Block align is the bytes in one sample frame: 1 channel × 2 bytes.
        bw.Write((short)2);
        bw.Write((short)16);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        bw.Write(pcm.Length);
        bw.Write(pcm);
        return ms.ToArray();
    }

    /// <summary>
    /// Checks the direct key with a cheap listing request to the chosen provider and returns labels
    /// for display. Any exception after the blank-key check becomes a failed result carrying its
    /// message.
    /// </summary>
    public async Task<AiDirectTestResult> TestDirectCloudKeyAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(DirectApiKey))
            return new AiDirectTestResult(false, new List<string>(), "API Key wajib diisi.");

        try
        {
            var models = new List<string>();
            if (IsDirectAzure)
            {
                // Listing voices at the regional endpoint succeeds only if both the region and the
                // key are accepted. On success the list is a fixed set of voice labels matching
                // the voices GenerateAzureDirectTtsAsync picks; it is not parsed from the
                // response.
                var (region, key) = ParseAzureRegionAndKey(DirectApiKey);
                // The key is blank for input such as "southeastasia|" or whitespace.
                if (string.IsNullOrWhiteSpace(key))
                    return new AiDirectTestResult(false, models,
                        "Format Azure Speech: region|KEY (contoh: southeastasia|xxxx).");
                using var azReq = new HttpRequestMessage(HttpMethod.Get,
                    $"https://{region}.tts.speech.microsoft.com/cognitiveservices/voices/list");
                azReq.Headers.Add("Ocp-Apim-Subscription-Key", key);
                using var azResp = await SharedHttp.SendAsync(azReq, ct);
                var azBody = await azResp.Content.ReadAsStringAsync(ct);
                if (!azResp.IsSuccessStatusCode)
                    return new AiDirectTestResult(false, models,
                        $"Azure Neural HTTP {(int)azResp.StatusCode} ({region}): {Truncate(azBody, 220)}");
                models.Add("en-US-JennyNeural / GuyNeural");
                models.Add("ar-SA-ZariyahNeural / HamedNeural");
                models.Add("id-ID-GadisNeural / ArdiNeural");
                return new AiDirectTestResult(true, models);
            }

            if (IsDirectGemini)
            {
                // The Gemini key goes in the query string, trimmed and URL-escaped, on this
                // request and on both generateContent calls.
                var q = $"https://generativelanguage.googleapis.com/v1beta/models?key={Uri.EscapeDataString(DirectApiKey.Trim())}";
                using var gem = await SharedHttp.GetAsync(q, ct);
                var gemBody = await gem.Content.ReadAsStringAsync(ct);
                if (!gem.IsSuccessStatusCode)
                    return new AiDirectTestResult(false, models,
                        $"Gemini HTTP {(int)gem.StatusCode}: {Truncate(gemBody, 220)}");
                using var doc = JsonDocument.Parse(gemBody);
                // Names arrive as "models/xxx". The prefix is stripped, and only Gemini models
                // without the tts, image, embedding, vision or aqa markers are kept, so the list
                // only offers candidates for DirectModel.
                if (doc.RootElement.TryGetProperty("models", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var m in arr.EnumerateArray())
                    {
                        var id = m.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                        if (id.StartsWith("models/", StringComparison.OrdinalIgnoreCase))
                            id = id["models/".Length..];
                        if (!id.Contains("gemini", StringComparison.OrdinalIgnoreCase)) continue;
                        if (id.Contains("tts", StringComparison.OrdinalIgnoreCase)) continue; // skip TTS model for chat tests
                        if (id.Contains("image", StringComparison.OrdinalIgnoreCase)) continue;
                        if (id.Contains("embedding", StringComparison.OrdinalIgnoreCase)) continue;
                        if (id.Contains("vision", StringComparison.OrdinalIgnoreCase)) continue;
                        if (id.Contains("aqa", StringComparison.OrdinalIgnoreCase)) continue;
                        models.Add(id);
                    }
                }
                // Duplicates are removed case-insensitively, then gemini-2.5-flash is moved to the
                // front, or inserted if the listing lacked it, so the default model is always the
                // first entry. For example, [a, gemini-2.5-flash, b] becomes [gemini-2.5-flash, a,
                // b].
                models = models.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                models.RemoveAll(m => m.Equals("gemini-2.5-flash", StringComparison.OrdinalIgnoreCase));
                models.Insert(0, "gemini-2.5-flash");
                return new AiDirectTestResult(true, models);
            }

            // For OpenAI, any success status from the model listing counts as a valid key, and the
            // returned list is fixed.
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.openai.com/v1/models");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", DirectApiKey.Trim());
            using var resp = await SharedHttp.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return new AiDirectTestResult(false, models,
                    $"OpenAI HTTP {(int)resp.StatusCode}: {Truncate(body, 220)}");
            models.Add("gpt-4o-mini");
            models.Add("gpt-4o");
            return new AiDirectTestResult(true, models);
        }
        catch (Exception ex)
        {
            return new AiDirectTestResult(false, new List<string>(), ex.Message);
        }
    }

    /// <summary>
    /// DirectModel is used only if it contains "gemini" and none of tts, image or embedding. For
    /// example, "gpt-4o" or "gemini-2.5-flash-preview-tts" both fall back to gemini-2.5-flash. The
    /// model name appears in error texts so the user can see which model was actually called.
    /// </summary>
    private async Task<(bool ok, string text, string error)> DirectGeminiGenerateTextAsync(
        string prompt, string? audioWavBase64, CancellationToken ct)
    {
        try
        {
            var modelRaw = (DirectModel ?? "").Trim();
            var useModel = !string.IsNullOrWhiteSpace(modelRaw)
                        && modelRaw.Contains("gemini", StringComparison.OrdinalIgnoreCase)
                        && !modelRaw.Contains("tts", StringComparison.OrdinalIgnoreCase)
                        && !modelRaw.Contains("image", StringComparison.OrdinalIgnoreCase)
                        && !modelRaw.Contains("embedding", StringComparison.OrdinalIgnoreCase);
            var model = useModel ? modelRaw : "gemini-2.5-flash";
            var url = $"https://generativelanguage.googleapis.com/v1beta/models/{Uri.EscapeDataString(model)}:generateContent?key={Uri.EscapeDataString(DirectApiKey.Trim())}";
            // The prompt always comes first. Pronunciation scoring adds the student's WAV as a
            // base64 inline part after it; quiz generation passes null and sends text only.
            var parts = new List<object> { new { text = prompt } };
            if (!string.IsNullOrWhiteSpace(audioWavBase64))
                parts.Add(new { inline_data = new { mime_type = "audio/wav", data = audioWavBase64 } });
            // A low temperature and a JSON response MIME type ask for structured output. Callers
            // still pass the reply through ExtractJsonObject before parsing.
            var payload = new
            {
                contents = new[] { new { parts } },
                generationConfig = new
                {
                    temperature = 0.25,
                    responseMimeType = "application/json"
                }
            };
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
            using var resp = await SharedHttp.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return (false, "", $"Gemini HTTP {(int)resp.StatusCode} ({model}): {Truncate(body, 260)}");
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("candidates", out var cand) && cand.ValueKind == JsonValueKind.Array && cand.GetArrayLength() > 0)
            {
                if (cand[0].TryGetProperty("content", out var content)
                    && content.TryGetProperty("parts", out var pArr)
                    && pArr.ValueKind == JsonValueKind.Array)
                {
                    // Parts flagged thought:true are collected separately and used only when no
                    // ordinary text part exists. Blank parts are skipped. For example, [thought
                    // "plan", text "{...}"] yields "{...}".
                    var textParts = new List<string>();
                    var thoughtParts = new List<string>();
                    foreach (var p in pArr.EnumerateArray())
                    {
                        if (p.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
                        {
                            var s = t.GetString() ?? "";
                            if (string.IsNullOrWhiteSpace(s)) continue;
                            if (p.TryGetProperty("thought", out var th) && th.ValueKind == JsonValueKind.True)
                                thoughtParts.Add(s);
                            else
                                textParts.Add(s);
                        }
                    }
                    var merged = string.Join("\n", textParts.Count > 0 ? textParts : thoughtParts).Trim();
                    if (!string.IsNullOrEmpty(merged)) return (true, merged, null);
                }
            }
            // Reached when there are no candidates, no parts array, or only blank parts. The body
            // snippet shows the reason.
            return (false, "", "Respons Gemini kosong (" + model + "): " + Truncate(body, 200));
        }
        catch (Exception ex)
        {
            return (false, "", ex.Message);
        }
    }

    // ==========================================
    // NATIVE TTS AI
    // ==========================================

    private async Task<AiTtsResult> GenerateGeminiDirectTtsAsync(string text, string language, string voiceGender, CancellationToken ct)
    {
        // The voice is Charon for "male" (any case) and Kore for anything else, including null.
        // Language codes other than "ar" and "id" get the English reading instruction. The
        // result's text slot holds the trimmed input, not the instruction text.
        try
        {
            var cleanText = text.Trim();
            var voice = string.Equals(voiceGender, "male", StringComparison.OrdinalIgnoreCase) ? "Charon" : "Kore";
            var langLabel = language switch
            {
                "ar" => "Arabic (Fusha, clear native accent)",
                "id" => "Indonesian (natural clear pronunciation)",
                _ => "English (clear native teacher accent)"
            };

            // TTS uses a dedicated preview model; DirectModel is not reused here.
            var url = $"https://generativelanguage.googleapis.com/v1beta/models/gemini-2.5-flash-preview-tts:generateContent?key={Uri.EscapeDataString(DirectApiKey.Trim())}";
            // The request asks for audio-only output with a prebuilt voice, and the reading
            // instruction sits in front of the text in the same part.
            var payload = new
            {
                contents = new[] { new { parts = new[] { new { text = $"Read the following {langLabel} text clearly and naturally at a language-learning pace:\n\n" + cleanText } } } },
                generationConfig = new
                {
                    responseModalities = new[] { "AUDIO" },
                    speechConfig = new
                    {
                        voiceConfig = new
                        {
                            prebuiltVoiceConfig = new
                            {
                                voiceName = voice
                            }
                        }
                    }
                }
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
            using var resp = await SharedHttp.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return new AiTtsResult(false, null, ".wav", cleanText, -1, $"Gemini TTS HTTP {(int)resp.StatusCode}: {Truncate(body, 220)}");

            using var doc = JsonDocument.Parse(body);
            string b64 = "";
            // If the reply names no mimeType, the audio is assumed to be raw 16-bit PCM at 24 kHz.
            string mime = "audio/L16;rate=24000";
            // Takes the first part whose inlineData.data is non-blank and ignores later parts. A
            // candidates value that is not an array makes GetArrayLength throw, which the catch
            // below reports.
            if (doc.RootElement.TryGetProperty("candidates", out var cand) && cand.GetArrayLength() > 0)
            {
                if (cand[0].TryGetProperty("content", out var content) && content.TryGetProperty("parts", out var parts) && parts.ValueKind == JsonValueKind.Array)
                {
                    foreach (var p in parts.EnumerateArray())
                    {
                        if (p.TryGetProperty("inlineData", out var inline)
                            && inline.TryGetProperty("data", out var dataEl)
                            && !string.IsNullOrWhiteSpace(dataEl.GetString()))
                        {
                            b64 = dataEl.GetString()!;
                            if (inline.TryGetProperty("mimeType", out var mimeTypeEl) && !string.IsNullOrWhiteSpace(mimeTypeEl.GetString()))
                                mime = mimeTypeEl.GetString()!;
                            break;
                        }
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(b64))
                return new AiTtsResult(false, null, ".wav", cleanText, -1, "Gemini TTS mengembalikan audio kosong: " + Truncate(body, 180));

            var rawBytes = Convert.FromBase64String(b64);
            // Raw PCM (L16 or pcm) is wrapped as WAV. The rate is read from the digits after
            // "rate=", so "audio/L16;codec=pcm;rate=24000" gives 24000. A rate that does not parse
            // or is below 8000 keeps the 24000 default.
            if (mime.Contains("L16", StringComparison.OrdinalIgnoreCase) || mime.Contains("pcm", StringComparison.OrdinalIgnoreCase))
            {
                var sampleRate = 24000;
                var rateIdx = mime.IndexOf("rate=", StringComparison.OrdinalIgnoreCase);
                if (rateIdx >= 0
                    && int.TryParse(new string(mime[(rateIdx + 5)..].TakeWhile(char.IsDigit).ToArray()), out var parsedRate)
                    && parsedRate >= 8000)
                    sampleRate = parsedRate;
                var wav = WrapPcm16MonoAsWav(rawBytes, sampleRate);
                // 9999 fills the credits slot in direct mode, where no balance is counted.
                return new AiTtsResult(true, wav, ".wav", cleanText, 9999);
            }

            // Any other MIME type is returned as raw bytes: mpeg or mp3 types are labelled .mp3,
            // and everything else .wav.
            var ext = mime.Contains("mpeg", StringComparison.OrdinalIgnoreCase) || mime.Contains("mp3", StringComparison.OrdinalIgnoreCase) ? ".mp3" : ".wav";
            return new AiTtsResult(true, rawBytes, ext, cleanText, 9999);
        }
        catch (Exception ex)
        {
            return new AiTtsResult(false, null, ".wav", text, -1, ex.Message);
        }
    }

    /// <summary>
    /// The messages array is serialized as given, so callers can send plain string contents or
    /// multimodal content arrays.
    /// </summary>
    private async Task<(bool ok, string text, string error)> DirectOpenAiChatAsync(object[] messages, CancellationToken ct)
    {
        try
        {
            var model = string.IsNullOrWhiteSpace(DirectModel) || DirectModel.Contains("gemini", StringComparison.OrdinalIgnoreCase)
                ? "gpt-4o-mini" : DirectModel.Trim();
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/chat/completions");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", DirectApiKey.Trim());
            var payload = new { model, temperature = 0.25, messages };
            req.Content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
            using var resp = await SharedHttp.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return (false, "", $"OpenAI HTTP {(int)resp.StatusCode}: {Truncate(body, 240)}");
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
            {
                // GetProperty throws if message or content is missing, and GetString throws if
                // content is not a string. The catch below reports either as the exception
                // message; a JSON null content becomes "" and is reported as an empty reply.
                var text = choices[0].GetProperty("message").GetProperty("content").GetString() ?? "";
                if (!string.IsNullOrWhiteSpace(text))
                    return (true, text, null);
            }
            return (false, "", "Respons OpenAI kosong.");
        }
        catch (Exception ex)
        {
            return (false, "", ex.Message);
        }
    }

    /// <summary>
    /// The voice is onyx for "male" and nova otherwise. No language is sent, so the same voice
    /// reads Arabic, Indonesian or English text, and the output is always MP3.
    /// </summary>
    private async Task<AiTtsResult> GenerateOpenAiDirectTtsAsync(string text, string voiceGender, CancellationToken ct)
    {
        try
        {
            var cleanText = text.Trim();
            var voice = string.Equals(voiceGender, "male", StringComparison.OrdinalIgnoreCase) ? "onyx" : "nova";
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/audio/speech");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", DirectApiKey.Trim());
            var payload = new
            {
                model = "gpt-4o-mini-tts",
                voice,
                input = cleanText,
                instructions = "Speak clearly at a natural language-teacher pace with accurate native pronunciation.",
                response_format = "mp3"
            };
            req.Content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
            using var resp = await SharedHttp.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync(ct);
                return new AiTtsResult(false, null, ".mp3", cleanText, -1,
                    $"OpenAI TTS HTTP {(int)resp.StatusCode}: {Truncate(err, 200)}");
            }
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            // Any body under 100 bytes is treated as empty audio rather than saved as a file.
            if (bytes.Length < 100)
                return new AiTtsResult(false, null, ".mp3", cleanText, -1, "OpenAI TTS mengembalikan audio kosong.");
            return new AiTtsResult(true, bytes, ".mp3", cleanText, 9999);
        }
        catch (Exception ex)
        {
            return new AiTtsResult(false, null, ".mp3", text, -1, ex.Message);
        }
    }

    /// <summary>
    /// The voice comes from language and gender, and xmlLang is the first five characters of the
    /// voice name, so "ar-SA-HamedNeural" gives "ar-SA". Any language other than "ar" and "id" uses
    /// an en-US voice.
    /// </summary>
    private async Task<AiTtsResult> GenerateAzureDirectTtsAsync(string text, string language, string voiceGender, CancellationToken ct)
    {
        try
        {
            var cleanText = text.Trim();
            var (region, key) = ParseAzureRegionAndKey(DirectApiKey);
            if (string.IsNullOrWhiteSpace(key))
                return new AiTtsResult(false, null, ".mp3", cleanText, -1, "Azure Speech Key belum diisi (format: southeastasia|KEY).");

            var isMale = string.Equals(voiceGender, "male", StringComparison.OrdinalIgnoreCase);
            var voice = language switch
            {
                "ar" => isMale ? "ar-SA-HamedNeural" : "ar-SA-ZariyahNeural",
                "id" => isMale ? "id-ID-ArdiNeural" : "id-ID-GadisNeural",
                _ => isMale ? "en-US-GuyNeural" : "en-US-JennyNeural"
            };
            var xmlLang = voice.Substring(0, 5);
            // Escaping turns characters such as & and < into entities, so "Tom & Jerry" becomes
            // "Tom &amp; Jerry" and the SSML stays well-formed.
            var esc = System.Security.SecurityElement.Escape(cleanText) ?? cleanText;
            var ssml =
                $"<speak version='1.0' xml:lang='{xmlLang}'><voice name='{voice}'>{esc}</voice></speak>";

            var endpoint = $"https://{region}.tts.speech.microsoft.com/cognitiveservices/v1";
            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
            req.Headers.Add("Ocp-Apim-Subscription-Key", key);
            // Asks for 24 kHz 96 kbit/s mono MP3, which matches the ".mp3" extension this method
            // returns.
            req.Headers.Add("X-Microsoft-OutputFormat", "audio-24khz-96kbitrate-mono-mp3");
            req.Headers.UserAgent.ParseAdd("ElratorLab/5.2");
            req.Content = new StringContent(ssml, System.Text.Encoding.UTF8, "application/ssml+xml");
            using var resp = await SharedHttp.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync(ct);
                return new AiTtsResult(false, null, ".mp3", cleanText, -1,
                    $"Azure Neural TTS HTTP {(int)resp.StatusCode} ({region}): {Truncate(err, 200)}");
            }
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            if (bytes.Length < 100)
                return new AiTtsResult(false, null, ".mp3", cleanText, -1, "Azure Neural TTS mengembalikan audio kosong.");
            return new AiTtsResult(true, bytes, ".mp3", cleanText, 9999);
        }
        catch (Exception ex)
        {
            return new AiTtsResult(false, null, ".mp3", text, -1, ex.Message);
        }
    }

    /// <summary>
    /// The body is parsed whatever the HTTP status, because the gateway signals success through its
    /// "ok" field. The root is cloned because the JsonDocument is disposed when the method returns;
    /// the clone stays readable afterwards. A non-JSON body throws and returns (false, default,
    /// message), so callers must not read rootEl unless ok is true.
    /// </summary>
    private async Task<(bool ok, JsonElement rootEl, string error)> PostAsync(object payload, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, GatewayUrl);
            req.Headers.Add("X-Elrator-Key", GatewayHeaderKey);
            req.Content = new StringContent(
                JsonSerializer.Serialize(payload),
                System.Text.Encoding.UTF8,
                "application/json");

            using var resp = await SharedHttp.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);

            using var doc = JsonDocument.Parse(body);
            var clone = doc.RootElement.Clone();

            // "ok" must be a JSON boolean, because GetBoolean throws on other kinds and the catch
            // turns that into a failure. The error is the gateway's "error" string, or "HTTP nnn"
            // when it has none.
            var ok = clone.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
            var error = clone.TryGetProperty("error", out var err) ? err.GetString() : null;
            return (ok, clone, ok ? null : error ?? $"HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex)
        {
            return (false, default, ex.Message);
        }
    }

    /// <summary>Cek saldo kredit & masa aktif Elrator AI.</summary>
    public async Task<AiBalanceResult> GetBalanceAsync(string hardwareId, string schoolName, CancellationToken ct = default)
    {
        // In direct mode the balance check is just the key test. Success reports 9999 credits and
        // puts the mode label in the slot that otherwise holds expires_at.
        if (IsDirectApiActive)
        {
            var test = await TestDirectCloudKeyAsync(ct);
            if (!test.Ok) return new AiBalanceResult(false, 0, "", false, test.Error);
            var mode = IsDirectAzure ? "Azure Neural" : (IsDirectGemini ? "Gemini Direct" : "OpenAI Direct");
            return new AiBalanceResult(true, 9999, mode, true);
        }

        var (ok, rootEl, error) = await PostAsync(new
        {
            action = "balance",
            hardware_id = hardwareId,
            school_name = schoolName
        }, ct);

        if (!ok) return new AiBalanceResult(false, 0, "", false, error);

        // Missing fields default to 0 credits, an empty expiry and not configured. A credits value
        // that is not an integer throws out of this method, since only PostAsync catches.
        var credits = rootEl.TryGetProperty("credits", out var c) ? c.GetInt32() : 0;
        var expiresAt = rootEl.TryGetProperty("expires_at", out var e) ? e.GetString() ?? "" : "";
        var configured = rootEl.TryGetProperty("cloud_configured", out var cc) && cc.GetBoolean();

        return new AiBalanceResult(true, credits, expiresAt, configured);
    }

    /// <summary>Redeem kode voucher kredit/lisensi AI.</summary>
    public async Task<AiRedeemResult> RedeemVoucherAsync(string hardwareId, string schoolName, string voucherCode, CancellationToken ct = default)
    {
        // Vouchers always go through the gateway, even when direct mode is active. The code is
        // trimmed before sending.
        var (ok, rootEl, error) = await PostAsync(new
        {
            action = "redeem",
            hardware_id = hardwareId,
            school_name = schoolName,
            voucher_code = voucherCode.Trim()
        }, ct);

        if (!ok) return new AiRedeemResult(false, 0, "", 0, "", error);

        // Missing fields default to 0 or an empty string, and the total comes from the gateway's
        // "credits" field after redemption.
        var added = rootEl.TryGetProperty("added_credits", out var a) ? a.GetInt32() : 0;
        var tier = rootEl.TryGetProperty("tier_name", out var t) ? t.GetString() ?? "" : "";
        var total = rootEl.TryGetProperty("credits", out var cr) ? cr.GetInt32() : 0;
        var expiresAt = rootEl.TryGetProperty("expires_at", out var e) ? e.GetString() ?? "" : "";

        return new AiRedeemResult(true, added, tier, total, expiresAt);
    }

    /// <summary>
    /// Generate AUDIO suara native AI (cloud MP3/WAV via Azure/Gemini/OpenAI TTS).
    /// JANGAN PERNAH fallback ke Windows SAPI5.
    /// </summary>
    public async Task<AiTtsResult> GenerateNativeAudioAsync(
        string hardwareId, string schoolName, string text, string language = "en", string voiceGender = "female", CancellationToken ct = default)
    {
        // Direct dispatch order is Azure, then Gemini, then OpenAI. The OpenAI path receives no
        // language.
        if (IsDirectApiActive)
        {
            if (IsDirectAzure)
                return await GenerateAzureDirectTtsAsync(text, language, voiceGender, ct);
            if (IsDirectGemini)
                return await GenerateGeminiDirectTtsAsync(text, language, voiceGender, ct);
            return await GenerateOpenAiDirectTtsAsync(text, voiceGender, ct);
        }

        var (ok, rootEl, error) = await PostAsync(new
        {
            action = "tts",
            hardware_id = hardwareId,
            school_name = schoolName,
            text,
            language,
            voice_gender = voiceGender
        }, ct);

        // A gateway failure reports ".wav", the original text and -1 credits.
        if (!ok) return new AiTtsResult(false, null, ".wav", text, -1, error);

        // The extension is checked by AudioExtOrDefault and defaults to ".wav". spoken_text may
        // differ from the input and falls back to it when absent. Credits are -1 when the field is
        // absent.
        var audioB64 = rootEl.TryGetProperty("audio_base64", out var ab64) ? ab64.GetString() ?? "" : "";
        var ext = AudioExtOrDefault(rootEl.TryGetProperty("file_ext", out var extEl) ? extEl.GetString() : null, ".wav");
        var spokenText = rootEl.TryGetProperty("spoken_text", out var st) ? st.GetString() ?? text : text;
        var credits = rootEl.TryGetProperty("credits", out var c) ? c.GetInt32() : -1;

        if (string.IsNullOrEmpty(audioB64))
            return new AiTtsResult(false, null, ext, spokenText, credits, "Empty audio returned from gateway.");

        // Malformed base64 makes FromBase64String throw out of this method.
        var bytes = Convert.FromBase64String(audioB64);
        return new AiTtsResult(true, bytes, ext, spokenText, credits);
    }

    /// <summary>Generate quiz laboratorium otomatis berbasis topik, tingkat, dan bahasa.</summary>
    public async Task<AiQuizGenResult> GenerateQuizPackageAsync(
        string hardwareId, string schoolName, string topic, string language, string level,
        int count, bool includeAudio, string audioSaveDir, CancellationToken ct = default)
    {
        if (IsDirectApiActive)
        {
            // Azure direct keys only support speech, so quiz generation is refused before any
            // request is sent.
            if (IsDirectAzure)
                return new AiQuizGenResult(false, null, -1,
                    "Azure Neural khusus untuk Suara Native TTS (Jenny/Guy, Zariyah/Hamed, Gadis/Ardi). " + "Untuk Generate Paket Quiz AI, pilih Google Gemini (AIza...) atau OpenAI (sk-...).");
            // Only the direct prompt clamps count to 1..15, so 0 becomes 1 and 40 becomes 15; the
            // gateway path sends count unchanged.
            var langLabel = language switch { "ar" => "Arabic (with harakat where helpful)", "id" => "Indonesian", _ => "English" };
            var prompt =
                $"Create a language laboratory multiple-choice quiz in {langLabel} on topic \"{topic}\" (level: {level}) with exactly {Math.Clamp(count, 1, 15)} questions.\n" +
                "Return ONLY valid raw JSON (no markdown, no explanation) matching this exact schema:\n" +
                "{\"title\":\"...\",\"topic\":\"...\",\"duration_minutes\":15,\"pass_percentage\":70,\"questions\":[{\"question_text\":\"...\",\"listening_script\":\"short natural sentence to read aloud\",\"option_a\":\"...\",\"option_b\":\"...\",\"option_c\":\"...\",\"option_d\":\"...\",\"option_e\":\"\",\"correct_option\":\"A\"}]}";

            string raw;
            if (IsDirectGemini)
            {
                var (ok, text, error) = await DirectGeminiGenerateTextAsync(prompt, null, ct);
                if (!ok) return new AiQuizGenResult(false, null, -1, error ?? "");
                raw = text;
            }
            else
            {
                var (ok, text, error) = await DirectOpenAiChatAsync(new[]
                {
                    new { role = "system", content = "You are a professional language teacher. Output strictly valid JSON only." },
                    new { role = "user", content = prompt }
                }, ct);
                if (!ok) return new AiQuizGenResult(false, null, -1, error ?? "");
                raw = text;
            }

            try
            {
                // Any exception in this block is reported with the JSON-parsing prefix, including
                // a non-integer duration, malformed structure, file writes and audio decoding.
                // Top-level fields fall back to the topic, 15 minutes and 70 percent.
                using var doc = JsonDocument.Parse(ExtractJsonObject(raw));
                var el = doc.RootElement;
                var title = el.TryGetProperty("title", out var t) ? t.GetString() ?? topic : topic;
                var qTopic = el.TryGetProperty("topic", out var tp) ? tp.GetString() ?? topic : topic;

                var pkg = new QuizPackage
                {
                    Title = title,
                    Topic = qTopic,
                    DurationMinutes = el.TryGetProperty("duration_minutes", out var dur) && dur.ValueKind == JsonValueKind.Number ? dur.GetInt32() : 15,
                    PassPercentage = el.TryGetProperty("pass_percentage", out var pp) && pp.ValueKind == JsonValueKind.Number ? pp.GetDouble() : 70
                };

                // The folder is created even when includeAudio is false. One timestamp is shared
                // by the whole run, so files are named like AIQuiz_<timestamp>_Q03.mp3.
                Directory.CreateDirectory(audioSaveDir);
                var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var order = 1;

                if (el.TryGetProperty("questions", out var qArr) && qArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var qEl in qArr.EnumerateArray())
                    {
                        string? audioFile = null;
                        if (includeAudio)
                        {
                            // The spoken script is listening_script if present and non-blank,
                            // otherwise question_text.
                            var script = qEl.TryGetProperty("listening_script", out var ls) && !string.IsNullOrWhiteSpace(ls.GetString())
                                ? ls.GetString()!
                                : (qEl.TryGetProperty("question_text", out var qtxt) ? qtxt.GetString() ?? "" : "");

                            if (!string.IsNullOrWhiteSpace(script))
                            {
                                // Audio goes through the same routing as a public call. Azure
                                // already returned above, so here it is always Gemini or OpenAI
                                // TTS.
                                var audio = await GenerateNativeAudioAsync(hardwareId, schoolName, script, language, ct: ct);
                                if (audio.Ok && audio.AudioBytes is not null)
                                {
                                    audioFile = Path.Combine(audioSaveDir, $"AIQuiz_{ts}_Q{order:00}{audio.FileExt}");
                                    File.WriteAllBytes(audioFile, audio.AudioBytes);
                                }
                                else
                                {
                                    // The first failed audio call turns audio off for all later
                                    // questions. Files already written are kept, and the question
                                    // is still added without audio.
                                    includeAudio = false;
                                }
                            }
                        }

                        // order is read for the file name before the post-increment here, so the
                        // Qnn in a file name matches OrderNumber. The correct option is trimmed
                        // and upper-cased (" b " becomes "B") and defaults to "A". Every question
                        // carries 10 marks.
                        pkg.Questions.Add(new QuizQuestionItem
                        {
                            OrderNumber = order++,
                            QuestionText = qEl.TryGetProperty("question_text", out var qt) ? qt.GetString() ?? "" : "",
                            OptionA = qEl.TryGetProperty("option_a", out var oa) ? oa.GetString() ?? "" : "",
                            OptionB = qEl.TryGetProperty("option_b", out var ob) ? ob.GetString() ?? "" : "",
                            OptionC = qEl.TryGetProperty("option_c", out var oc) ? oc.GetString() ?? "" : "",
                            OptionD = qEl.TryGetProperty("option_d", out var od) ? od.GetString() ?? "" : "",
                            OptionE = qEl.TryGetProperty("option_e", out var oe) ? oe.GetString() ?? "" : "",
                            CorrectOption = (qEl.TryGetProperty("correct_option", out var opt) ? opt.GetString() ?? "A" : "A").Trim().ToUpperInvariant(),
                            CorrectMarks = 10,
                            AudioFileName = audioFile
                        });
                    }
                }

                // A reply whose questions array is missing or empty counts as a failure.
                if (pkg.Questions.Count == 0)
                    return new AiQuizGenResult(false, null, -1, "Model mengembalikan 0 soal.");

                return new AiQuizGenResult(true, pkg, 9999);
            }
            catch (Exception ex)
            {
                return new AiQuizGenResult(false, null, -1, "Gagal parsing JSON quiz: " + ex.Message);
            }
        }

        // The gateway receives the raw count and the audio flag and returns audio already encoded
        // per question.
        var (ok2, rootEl, error2) = await PostAsync(new
        {
            action = "quiz_generate",
            hardware_id = hardwareId,
            school_name = schoolName,
            topic,
            language,
            level,
            count,
            include_audio = includeAudio
        }, ct);

        if (!ok2) return new AiQuizGenResult(false, null, -1, error2);

        // Credits are -1 when the gateway omits them, and the questions are nested under "quiz".
        var credits = rootEl.TryGetProperty("credits", out var cr) ? cr.GetInt32() : -1;
        if (!rootEl.TryGetProperty("quiz", out var quizEl))
            return new AiQuizGenResult(false, null, credits, "Missing quiz payload.");

        // Unlike the direct path, duration and pass percentage are read without a number-kind
        // check, so a non-numeric value throws out of this method.
        var quiz = new QuizPackage
        {
            Title = quizEl.TryGetProperty("title", out var t2) ? t2.GetString() ?? topic : topic,
            Topic = quizEl.TryGetProperty("topic", out var tp2) ? tp2.GetString() ?? topic : topic,
            DurationMinutes = quizEl.TryGetProperty("duration_minutes", out var d2) ? d2.GetInt32() : 15,
            PassPercentage = quizEl.TryGetProperty("pass_percentage", out var p2) ? p2.GetDouble() : 70
        };

        // Gateway audio is decoded from each question's audio_base64 and named with the same
        // timestamp-and-order scheme as the direct path.
        Directory.CreateDirectory(audioSaveDir);
        var ts2 = DateTime.Now.ToString("yyyyMMdd_HHmmss");

        if (quizEl.TryGetProperty("questions", out var qArr2) && qArr2.ValueKind == JsonValueKind.Array)
        {
            var ord = 1;
            foreach (var qEl in qArr2.EnumerateArray())
            {
                string? audioFile = null;
                if (qEl.TryGetProperty("audio_base64", out var ab64) && !string.IsNullOrWhiteSpace(ab64.GetString()))
                {
                    // audio_ext is checked the same way as file_ext and defaults to ".wav".
                    var ext = AudioExtOrDefault(qEl.TryGetProperty("audio_ext", out var e) ? e.GetString() : null, ".wav");
                    audioFile = Path.Combine(audioSaveDir, $"AIQuiz_{ts2}_Q{ord:00}{ext}");
                    File.WriteAllBytes(audioFile, Convert.FromBase64String(ab64.GetString()!));
                }

                quiz.Questions.Add(new QuizQuestionItem
                {
                    OrderNumber = ord++,
                    QuestionText = qEl.TryGetProperty("question_text", out var qt) ? qt.GetString() ?? "" : "",
                    OptionA = qEl.TryGetProperty("option_a", out var oa) ? oa.GetString() ?? "" : "",
                    OptionB = qEl.TryGetProperty("option_b", out var ob) ? ob.GetString() ?? "" : "",
                    OptionC = qEl.TryGetProperty("option_c", out var oc) ? oc.GetString() ?? "" : "",
                    OptionD = qEl.TryGetProperty("option_d", out var od) ? od.GetString() ?? "" : "",
                    OptionE = qEl.TryGetProperty("option_e", out var oe) ? oe.GetString() ?? "" : "",
                    CorrectOption = (qEl.TryGetProperty("correct_option", out var opt) ? opt.GetString() ?? "A" : "A").Trim().ToUpperInvariant(),
                    CorrectMarks = 10,
                    AudioFileName = audioFile
                });
            }
        }

        return new AiQuizGenResult(true, quiz, credits);
    }

    /// <summary>
    /// Evaluasi pelafalan menggunakan cloud AI multimodal (Cloud Pro).
    /// Mengirim teks target + audio WAV ke model OpenAI / Gemini, dapat skor & koreksi word-level.
    /// </summary>
    public async Task<(PronunciationCheckResultPayload? result, int credits, string error)> EvaluatePronunciationProAsync(
        string hardwareId, string schoolName, PronunciationCheckRequestPayload req, CancellationToken ct = default)
    {
        // Direct evaluation sends the target text and the student's WAV to a multimodal model and
        // expects the JSON schema given in the prompt.
        if (IsDirectApiActive)
        {
            if (IsDirectAzure)
                return (null, -1, "Azure Neural khusus untuk TTS; evaluasi pelafalan otomatis memakai Whisper Offline.");
            // Feedback language follows UiLanguage ("en" gives English, "ar" Arabic, anything else
            // Indonesian), while req.Language names the language being read.
            var langLabel = req.UiLanguage switch { "en" => "English", "ar" => "Arabic", _ => "Indonesian" };
            var prompt =
                $"Listen to the student's WAV audio reading this target text ({req.Language}): \"{req.TargetText}\".\n" +
                $"Evaluate pronunciation accuracy & fluency and write concise coaching feedback in {langLabel}.\n" +
                "Return ONLY raw JSON matching: {\"overall_score\":0,\"accuracy_score\":0,\"fluency_score\":0,\"wpm\":0,\"heard_text\":\"...\",\"feedback\":\"...\",\"words\":[{\"word\":\"...\",\"heard\":\"...\",\"status\":\"ok|warn|miss\",\"score\":0}]}";

            string raw;
            if (IsDirectGemini)
            {
                // Gemini receives the WAV as an inline audio part after the prompt.
                var (ok, text, error) = await DirectGeminiGenerateTextAsync(prompt, req.AudioWavBase64, ct);
                if (!ok)
                    return (null, -1, error);
                raw = text;
            }
            else
            {
                // The array is typed object[] because the system message holds a string while the
                // user message holds a content array mixing a text part and a base64 WAV
                // input_audio part.
                var (ok, text, error) = await DirectOpenAiChatAsync(new object[]
                {
                    new { role = "system", content = "You are an expert language pronunciation coach. Return strictly valid JSON only." },
                    new
                    {
                        role = "user",
                        content = new object[]
                        {
                            new { type = "text", text = prompt },
                            new { type = "input_audio", input_audio = new { data = req.AudioWavBase64, format = "wav" } }
                        }
                    }
                }, ct);
                if (!ok)
                    return (null, -1, error);
                raw = text;
            }

            try
            {
                using var doc = JsonDocument.Parse(ExtractJsonObject(raw));
                // Direct results are tagged "CloudPro" and report 9999 credits.
                return (ParsePronunciationElement(req, doc.RootElement, "CloudPro"), 9999, null);
            }
            catch (Exception ex)
            {
                return (null, -1, "Gagal parsing JSON evaluasi: " + ex.Message);
            }
        }

        // The gateway receives the same target, languages and audio, and returns the scores nested
        // under "result".
        var (ok2, rootEl, error2) = await PostAsync(new
        {
            action = "pronunciation_pro",
            hardware_id = hardwareId,
            school_name = schoolName,
            target_text = req.TargetText,
            language = req.Language,
            ui_language = req.UiLanguage,
            audio_base64 = req.AudioWavBase64
        }, ct);

        if (!ok2) return (null, -1, error2);

        var credits = rootEl.TryGetProperty("credits", out var cr) ? cr.GetInt32() : -1;
        if (!rootEl.TryGetProperty("result", out var rEl))
            return (null, credits, "Missing result payload.");

        // This call is outside any try, so a score that is a fractional number, which GetInt32
        // cannot read, throws out of this method on the gateway path.
        return (ParsePronunciationElement(req, rEl, "CloudPro"), credits, null);
    }

    /// <summary>
    /// Copies the request's identity fields into the result. Each score counts only if it is a JSON
    /// number and otherwise becomes 0. GetInt32 throws on a fractional value such as 87.5.
    /// EvaluatedAt is local time at parsing.
    /// </summary>
    private static PronunciationCheckResultPayload ParsePronunciationElement(PronunciationCheckRequestPayload req, JsonElement rEl, string engineMode)
    {
        var result = new PronunciationCheckResultPayload
        {
            RequestId = req.RequestId,
            SeatNumber = req.SeatNumber,
            StudentName = req.StudentName,
            TargetText = req.TargetText,
            Language = req.Language,
            EngineMode = engineMode,
            OverallScore = rEl.TryGetProperty("overall_score", out var os) && os.ValueKind == JsonValueKind.Number ? os.GetInt32() : 0,
            AccuracyScore = rEl.TryGetProperty("accuracy_score", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetInt32() : 0,
            FluencyScore = rEl.TryGetProperty("fluency_score", out var fs) && fs.ValueKind == JsonValueKind.Number ? fs.GetInt32() : 0,
            WordsPerMinute = rEl.TryGetProperty("wpm", out var w) && w.ValueKind == JsonValueKind.Number ? w.GetInt32() : 0,
            HeardText = rEl.TryGetProperty("heard_text", out var ht) ? ht.GetString() ?? "" : "",
            Feedback = rEl.TryGetProperty("feedback", out var fb) ? fb.GetString() ?? "" : "",
            EvaluatedAt = DateTime.Now
        };

        // Each word entry defaults to an empty word and heard text, status "ok" and score 0 when
        // its fields are missing. A missing words array leaves the list empty.
        if (rEl.TryGetProperty("words", out var wArr) && wArr.ValueKind == JsonValueKind.Array)
        {
            foreach (var wEl in wArr.EnumerateArray())
            {
                result.Words.Add(new PronunciationWordScore
                {
                    Word = wEl.TryGetProperty("word", out var wd) ? wd.GetString() ?? "" : "",
                    Heard = wEl.TryGetProperty("heard", out var hd) ? hd.GetString() ?? "" : "",
                    Status = wEl.TryGetProperty("status", out var st) ? st.GetString() ?? "ok" : "ok",
                    Score = wEl.TryGetProperty("score", out var sc) && sc.ValueKind == JsonValueKind.Number ? sc.GetInt32() : 0
                });
            }
        }

        return result;
    }
}
