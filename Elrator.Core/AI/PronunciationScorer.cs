/*
 * Tokenizes the target and heard text, normalizes each word for its script, then aligns the two
 * word sequences with a global-alignment dynamic program whose match reward is normalized
 * Levenshtein similarity. The traceback gives each target word either an aligned heard word or a
 * miss, and the per-word scores are averaged into accuracy. Words per minute comes from the heard
 * word count over the duration, and together with the share of recognized words it yields fluency.
 * Overall blends accuracy and fluency, and up to four weak words drive the localized feedback. All
 * state lives inside each call, so the class itself holds only a compiled regex.
 */
using System.Text;
using System.Text.RegularExpressions;
using Elrator.Core.Models;

namespace Elrator.Core.AI;

/// <summary>
/// Computes pronunciation scores by comparing target text with heard STT transcript.
/// Supports:
/// - Indonesian (Latin)
/// - English (Latin)
/// - Arabic (Arabic Script with diacritic and connection-alif normalization)
/// </summary>
public static class PronunciationScorer
{
    /// <summary>
    /// Matches runs of letters, combining marks, digits and apostrophes, so Arabic harakat stay
    /// inside their word and contractions stay whole; every other character, spaces and punctuation
    /// included, separates tokens.
    /// </summary>
    private static readonly Regex WordSplitRegex = new Regex(
        @"[\p{L}\p{Mn}\p{N}']+", RegexOptions.Compiled);

    public static PronunciationCheckResultPayload Evaluate(string targetText, string heardText, double durationSeconds, string language, string uiLanguage = "id", string engineMode = "Offline")
    {
        var targetTokens = TokenizeRaw(targetText);
        var heardTokens = TokenizeRaw(heardText);

        var targetNormalized = targetTokens.Select(w => NormalizeToken(w, language)).ToList();
        var heardNormalized = heardTokens.Select(w => NormalizeToken(w, language)).ToList();

        var words = new List<PronunciationWordScore>();

        // Returns before alignment because an empty target leaves no word scores, and Average over
        // an empty sequence throws; the score fields keep their defaults here.
        if (targetTokens.Count == 0)
        {
            return new PronunciationCheckResultPayload
            {
                TargetText = targetText,
                HeardText = heardText,
                Language = language,
                EngineMode = engineMode,
                Feedback = uiLanguage == "en" ? "No target text provided." : "Teks naskah target belum diisi."
            };
        }

        // Dynamic sequence alignment scored by Levenshtein word similarity
        int n = targetNormalized.Count;
        int m = heardNormalized.Count;
        var dp = new double[n + 1, m + 1];
        var trace = new int[n + 1, m + 1]; // 0: start, 1: match/mismatch, 2: target gap, 3: heard gap

        // Two gaps cost -0.7, more than one mismatch at -0.6, so an unmatched pair is aligned as a
        // substitution rather than as a skipped target word plus an inserted heard word.
        const double GapPenalty = -0.35;
        const double MismatchPenalty = -0.6;
        const double MatchThreshold = 0.45;

        // Borders charge one gap per word, so an empty transcript traces straight down column 0
        // and marks every target word missing.
        for (int i = 1; i <= n; i++)
        {
            dp[i, 0] = i * GapPenalty;
            trace[i, 0] = 2;
        }
        for (int j = 1; j <= m; j++)
        {
            dp[0, j] = j * GapPenalty;
            trace[0, j] = 3;
        }

        for (int i = 1; i <= n; i++)
        {
            for (int j = 1; j <= m; j++)
            {
                var sim = WordSimilarity(targetNormalized[i - 1], heardNormalized[j - 1]);
                // Similarities of 0.45 or more add their own value (0.45 to 1.0) as a reward;
                // below that the pair costs the fixed mismatch penalty.
                var matchVal = dp[i - 1, j - 1] + (sim >= MatchThreshold ? sim : MismatchPenalty);
                var gapTarget = dp[i - 1, j] + GapPenalty;
                var gapHeard = dp[i, j - 1] + GapPenalty;

                // Ties prefer the diagonal, then a target gap, which keeps the traceback
                // deterministic.
                if (matchVal >= gapTarget && matchVal >= gapHeard)
                {
                    dp[i, j] = matchVal;
                    trace[i, j] = 1;
                }
                else if (gapTarget >= gapHeard)
                {
                    dp[i, j] = gapTarget;
                    trace[i, j] = 2;
                }
                else
                {
                    dp[i, j] = gapHeard;
                    trace[i, j] = 3;
                }
            }
        }

        var alignedScores = new PronunciationWordScore[n];
        int curT = n;
        int curH = m;

        // Walks back from the bottom-right cell until every target word is scored; heard words
        // still left at the front when curT reaches 0 are ignored.
        while (curT > 0)
        {
            var tr = trace[curT, curH];
            if (tr == 1 && curH > 0)
            {
                var sim = WordSimilarity(targetNormalized[curT - 1], heardNormalized[curH - 1]);
                var sc = (int)Math.Round(sim * 100);
                // These thresholds differ from MatchThreshold. For example, "kata" against "kita"
                // has distance 1 over length 4, giving similarity 0.75, score 75 and status warn.
                // A pair aligned as a substitution with similarity below 0.48 keeps its heard word
                // and nonzero score but is marked miss.
                var status = sim >= 0.82 ? "ok" : (sim >= 0.48 ? "warn" : "miss");
                alignedScores[curT - 1] = new PronunciationWordScore
                {
                    Word = targetTokens[curT - 1],
                    Heard = heardTokens[curH - 1],
                    Status = status,
                    Score = sc
                };
                curT--;
                curH--;
            }
            else if (tr == 3 && curH > 0)
            {
                curH--; // extra heard word (swallowed/inserted)
            }
            else
            {
                // Reached on a target gap, or whenever curH is 0, so the word gets empty heard
                // text and score 0.
                alignedScores[curT - 1] = new PronunciationWordScore
                {
                    Word = targetTokens[curT - 1],
                    Heard = "",
                    Status = "miss",
                    Score = 0
                };
                curT--; // missing target word
            }
        }

        words.AddRange(alignedScores);

        // Every target word counts, and misses count as 0, so accuracy is the mean per-word score,
        // rounded and clamped to 0..100.
        var averageScore = words.Average(w => w.Score);
        var accuracy = (int)Math.Clamp(Math.Round(averageScore), 0, 100);

        // Fluency / WPM Calculation
        var effectiveDur = Math.Max(0.8, durationSeconds);
        var recordedWordsCount = heardTokens.Count;
        var wpm = recordedWordsCount > 0 ? (int)Math.Round(recordedWordsCount / (effectiveDur / 60.0)) : 0;

        // Share of target words not marked miss; words.Count is at least 1 after the early return.
        var recognizedRatio = (double)words.Count(w => w.Status != "miss") / words.Count;

        double fluencyBase;
        // Below 50 wpm the base rises linearly from 55 (25 wpm gives 67.5), 50 to 175 wpm scores
        // 100, and faster speech loses 0.4 per wpm down to a floor of 65 (200 wpm gives 90).
        if (wpm < 50)
            fluencyBase = wpm <= 0 ? 0 : 55 + (wpm / 50.0) * 25;
        else if (wpm <= 175)
            fluencyBase = 100;
        else
            fluencyBase = Math.Max(65, 100 - (wpm - 175) * 0.4);

        // Example: a base of 100 with 8 of 10 words recognized gives 45 + 44 = 89 fluency; with
        // accuracy 80, overall is round(60 + 22.25) = 82.
        var fluency = (int)Math.Clamp(Math.Round(fluencyBase * 0.45 + recognizedRatio * 100 * 0.55), 0, 100);
        var overall = (int)Math.Clamp(Math.Round(accuracy * 0.75 + fluency * 0.25), 0, 100);

        // Takes the first four warn or miss words in target order, using the original spelling
        // rather than the normalized form.
        var weakWords = words
            .Where(w => w.Status != "ok")
            .Select(w => w.Word)
            .Take(4)
            .ToList();

        var feedback = BuildFeedback(overall, weakWords, uiLanguage);

        return new PronunciationCheckResultPayload
        {
            TargetText = targetText,
            HeardText = heardText,
            Language = language,
            OverallScore = overall,
            AccuracyScore = accuracy,
            FluencyScore = fluency,
            WordsPerMinute = wpm,
            EngineMode = engineMode,
            Feedback = feedback,
            Words = words,
            EvaluatedAt = DateTime.Now
        };
    }

    /// <summary>
    /// Picks English, Arabic or, for any other code, Indonesian text. The top message needs an
    /// overall score of at least 88 and no weak words, and the middle tier needs 75. Weak words are
    /// quoted and comma-joined into the lower tiers.
    /// </summary>
    private static string BuildFeedback(int overall, List<string> weakWords, string uiLang)
    {
        var weakList = string.Join(", ", weakWords.Select(w => $"\"{w}\""));

        if (uiLang == "en")
        {
            if (overall >= 88 && weakWords.Count == 0) return "Excellent pronunciation! Clear articulation and natural pace.";
            if (overall >= 75) return weakWords.Count > 0 ? $"Good job! Practice these words a bit more clearly: {weakList}." : "Good pronunciation and steady pace. Keep practicing!";
            return weakWords.Count > 0 ? $"Try slowing down to 0.75x on Track 1 and repeat: {weakList}." : "Speak closer to the USB Headset microphone and follow Track 1 slowly.";
        }
        else if (uiLang == "ar")
        {
            if (overall >= 88 && weakWords.Count == 0) return "نطق ممتاز وواضح! استمر بهذا الأداء الرائع.";
            if (overall >= 75) return weakWords.Count > 0 ? $"أداء جيد! تدرب أكثر على نطق الكلمات التالية بوضوح: {weakList}." : "نطق جيد وسرعة متوازنة. واصل التدريب!";
            return weakWords.Count > 0 ? $"جرّب إبطاء المثال إلى 0.75x وأعد التدريب على: {weakList}." : "تحدث بوضوح أقرب إلى الميكروفون واتبع المثال الصوتي بهدوء.";
        }
        else
        {
            if (overall >= 88 && weakWords.Count == 0) return "Pelafalan sangat baik dan jelas! Pertahankan tempo bicara Anda.";
            if (overall >= 75) return weakWords.Count > 0 ? $"Bagus! Perjelas kembali pelafalan kata berikut: {weakList}." : "Pelafalan sudah baik dan lancar. Terus berlatih!";
            return weakWords.Count > 0 ? $"Coba perlambat Audio Contoh ke 0.75x lalu ulangi kata: {weakList}." : "Bicara lebih jelas di dekat mikrofon USB Headset sambil mengikuti Audio Contoh.";
        }
    }

    private static List<string> TokenizeRaw(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new List<string>();
        return WordSplitRegex.Matches(text).Select(m => m.Value).ToList();
    }

    /// <summary>
    /// Lowercases with the invariant culture, drops the listed Arabic marks, folds alif variants,
    /// ta marbuta and alif maqsura onto one letter each, and removes apostrophes, so "don't" and
    /// "dont" both become "dont" and compare equal.
    /// </summary>
    public static string NormalizeToken(string token, string language)
    {
        var sb = new StringBuilder(token.Length);
        var lower = token.ToLowerInvariant();

        foreach (var c in lower)
        {
            // Strip Arabic diacritics (Harakaat)
            if (c >= '\u064B' && c <= '\u065F') continue;
            if (c == '\u0670' || c == '\u0640') continue;

            // Arabic character normalization
            // Normalize alif variants
            if (c == '\u0622' || c == '\u0623' || c == '\u0625' || c == '\u0671')
            {
                sb.Append('ا');
                continue;
            }
            // Normalize Ta Marbuta to Ha
            if (c == '\u0629')
            {
                sb.Append('ه');
                continue;
            }
            // Normalize Alif Maqsura to Ya
            if (c == '\u0649')
            {
                sb.Append('ي');
                continue;
            }
            // Normalize punctuation apostrophe for Latin
            if (c == '\'')
            {
                continue;
            }

            sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns 1 minus edit distance over the longer length, so results fall in 0..1. Equal
    /// strings, including two empty ones, score 1; a single empty side, such as a token made only
    /// of apostrophes, scores 0.
    /// </summary>
    private static double WordSimilarity(string a, string b)
    {
        if (a == b) return 1.0;
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0.0;

        var dist = Levenshtein(a, b);
        var maxLen = Math.Max(a.Length, b.Length);
        return Math.Max(0.0, 1.0 - (double)dist / maxLen);
    }

    /// <summary>
    /// Keeps two rolling rows instead of the full matrix. The arrays swap after each row, so prev
    /// holds the last completed row and prev[m] is the distance, which is m when s is empty.
    /// </summary>
    private static int Levenshtein(string s, string t)
    {
        var n = s.Length;
        var m = t.Length;
        var d = new int[m + 1];
        var prev = new int[m + 1];

        for (var j = 0; j <= m; j++) prev[j] = j;

        for (var i = 1; i <= n; i++)
        {
            d[0] = i;
            for (var j = 1; j <= m; j++)
            {
                var cost = s[i - 1] == t[j - 1] ? 0 : 1;
                d[j] = Math.Min(Math.Min(d[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            var temp = d;
            d = prev;
            prev = temp;
        }
        return prev[m];
    }
}
