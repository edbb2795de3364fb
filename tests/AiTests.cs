/*
 * Exercises the AI client, the offline quiz engine and the pronunciation scorer. The gateway tests
 * build an AiGatewayStub on a free port in the constructor, with one voucher worth 50 credits, and
 * point an ElratorAiClient at it. xUnit makes a new instance for each test, so each gateway case
 * starts at zero credits for the test hardware id. The quiz-engine tests either run a LocalLlmStub
 * or leave the port unserved so the built-in question bank answers. The scorer tests call
 * PronunciationScorer.Evaluate directly with the target text, the heard text and the seconds.
 */
using Elrator.Core.AI;
using Elrator.Core.Models;
using Elrator.Stubs;

namespace Elrator.Tests;

public class AiGatewayTests : IDisposable
{
    private const string Hw = "LGHW-TEST-0001";
    private readonly TempDir _dir = new();
    private readonly AiGatewayStub _gateway;
    private readonly ElratorAiClient _client;

    public AiGatewayTests()
    {
        _gateway = new AiGatewayStub(TempDir.FreePort(), new Dictionary<string, int> { ["ELR-50"] = 50 });
        _gateway.Start();
        // AiGatewayStub ignores the request path, so the "ai-gateway" suffix only gives the URL
        // the gateway's usual shape.
        _client = new ElratorAiClient { GatewayUrl = _gateway.BaseUrl + "ai-gateway" };
    }

    public void Dispose()
    {
        _gateway.Dispose();
        _dir.Dispose();
    }

    [Fact]
    public async Task VoucherAddsCreditsOnceAndBalanceFollows()
    {
        // An unknown hardware id reads as 0 credits, and the stub always reports cloud_configured
        // as true.
        Assert.Equal((true, 0, true), Unpack(await _client.GetBalanceAsync(Hw, "SMA 1")));

        // The stub matches voucher codes without regard to case but does not trim them, so this
        // redeem succeeds only if the client strips the spaces first.
        var redeem = await _client.RedeemVoucherAsync(Hw, "SMA 1", "  elr-50 ");
        Assert.True(redeem.Ok);
        // A balance of 0 plus the voucher's 50 gives both the added and the new credits as 50.
        Assert.Equal((50, 50, AiGatewayStub.ExpiresAt), (redeem.AddedCredits, redeem.NewCredits, redeem.ExpiresAt));
        Assert.Equal(50, (await _client.GetBalanceAsync(Hw, "SMA 1")).Credits);

        // The first redeem removed the code from the stub's unused set, so the same code is
        // refused now. The stub's error text comes back unchanged.
        var again = await _client.RedeemVoucherAsync(Hw, "SMA 1", "ELR-50");
        Assert.False(again.Ok);
        Assert.Equal("Voucher unknown or already used.", again.Error);
        Assert.False((await _client.RedeemVoucherAsync(Hw, "SMA 1", "NOPE")).Ok);

        static (bool, int, bool) Unpack(AiBalanceResult b) => (b.Ok, b.Credits, b.CloudConfigured);
    }

    [Fact]
    public async Task QuizSpeechAndPronunciationGoThroughTheGatewayAndSpendCredits()
    {
        Assert.True((await _client.RedeemVoucherAsync(Hw, "SMA 1", "ELR-50")).Ok);

        // Three questions at 1 credit each take the 50 down to 47. With include_audio set, each
        // question carries a tone WAV, and the client writes it under the audio folder.
        var quiz = await _client.GenerateQuizPackageAsync(Hw, "SMA 1", "Airport", "en", "Beginner", 3, true, _dir.File("audio"));
        Assert.True(quiz.Ok, quiz.Error);
        Assert.Equal(47, quiz.NewCredits);
        // The stub sets the correct option to "ABCD"[(i - 1) % 4], so i = 1, 2, 3 gives A, B, C.
        Assert.Equal(new[] { "A", "B", "C" }, quiz.Package!.Questions.Select(q => q.CorrectOption));
        Assert.Equal("Question 2 about Airport", quiz.Package.Questions[1].QuestionText);
        Assert.All(quiz.Package.Questions, q => Assert.True(File.Exists(q.AudioFileName)));

        var tts = await _client.GenerateNativeAudioAsync(Hw, "SMA 1", "Good morning", "en");
        Assert.True(tts.Ok, tts.Error);
        // Speech costs 1 credit, so 47 becomes 46.
        Assert.Equal((".wav", "Good morning", 46), (tts.FileExt, tts.SpokenText, tts.NewCredits));
        Assert.Equal("RIFF"u8.ToArray(), tts.AudioBytes![..4]);

        var request = new PronunciationCheckRequestPayload
        {
            SeatNumber = 4, StudentName = "Ani", TargetText = "I like green tea",
            AudioWavBase64 = Convert.ToBase64String(AiGatewayStub.ToneWav(2.0))
        };
        // ToneWav(2.0) has 32000 samples, which is 64000 data bytes after the 44-byte header. Its
        // byte rate of 32000 gives 2.0 s, and 4 words in 2 s is 120 words per minute. That lies
        // within 90 to 180, so fluency is 100. The 2-credit check leaves 44.
        var (result, credits, error) = await _client.EvaluatePronunciationProAsync(Hw, "SMA 1", request);
        Assert.Null(error);
        Assert.Equal(44, credits);
        // The stub's result has no request id, seat or engine mode, so these values come from the
        // client.
        Assert.Equal((request.RequestId, 4, "CloudPro", 120, 100), (result!.RequestId, result.SeatNumber, result.EngineMode, result.WordsPerMinute, result.FluencyScore));
        Assert.Equal(4, result.Words.Count);
    }

    [Fact]
    public async Task SpendingMoreThanTheBalanceIsRefused()
    {
        // With no voucher redeemed the balance is 0, below the cost of 1. The stub answers 402
        // with "Not enough credits: 0 left, 1 needed.", and the client turns that into a failed
        // result with no audio.
        var tts = await _client.GenerateNativeAudioAsync(Hw, "SMA 1", "Hello");
        Assert.False(tts.Ok);
        Assert.Null(tts.AudioBytes);
        Assert.StartsWith("Not enough credits", tts.Error);
        var (result, _, error) = await _client.EvaluatePronunciationProAsync(Hw, "SMA 1", new PronunciationCheckRequestPayload { TargetText = "hi" });
        Assert.Null(result);
        Assert.StartsWith("Not enough credits", error);
    }

    [Fact]
    public async Task UnreachableGatewayGivesAnErrorNotAThrow()
    {
        // Nothing listens on this port, so every call should fail to connect.
        var client = new ElratorAiClient { GatewayUrl = $"http://127.0.0.1:{TempDir.FreePort()}/ai-gateway" };

        var balance = await client.GetBalanceAsync(Hw, "SMA 1");
        var quiz = await client.GenerateQuizPackageAsync(Hw, "SMA 1", "Airport", "en", "Beginner", 3, false, _dir.Path);

        Assert.False(balance.Ok);
        Assert.False(string.IsNullOrWhiteSpace(balance.Error));
        Assert.False(quiz.Ok);
        Assert.False(string.IsNullOrWhiteSpace(quiz.Error));
    }
}

/// <summary>Runs alone, after the parallel tests, since the engine's probe has sub-second timeouts.</summary>
[CollectionDefinition(nameof(OfflineQuizEngineTests), DisableParallelization = true)]
[Collection(nameof(OfflineQuizEngineTests))]
public class OfflineQuizEngineTests
{
    [Fact]
    public async Task LocalLlmIsFoundAndWritesTheQuiz()
    {
        using var llm = new LocalLlmStub(TempDir.FreePort());
        llm.Start();
        var engine = new OfflineQuizGeneratorEngine { LocalLlmUrl = llm.BaseUrl };
        // The engine's probe allows 350 ms to connect and 1.5 s to answer; a first connection on
        // a cold test host can take longer.
        using (var tcp = new System.Net.Sockets.TcpClient()) await tcp.ConnectAsync("127.0.0.1", llm.Port);
        using (var warmUp = new HttpClient()) await warmUp.GetStringAsync(llm.BaseUrl + "api/tags");

        // The stub lists only ModelName, under both /api/tags and /v1/models, so that is the only
        // model the probe can select.
        var probe = await engine.TestLocalLlmAsync();
        Assert.True(probe.Connected, probe.Message);
        Assert.Equal(LocalLlmStub.ModelName, probe.SelectedModel);

        // The stub reads the topic and count from the prompt with its regex and falls back to
        // General and 3 otherwise. These assertions therefore hold only if the engine's prompt
        // says topic "Hotel Check-in" and exactly 4 questions.
        var result = await engine.GenerateAsync("Hotel Check-in", "en", "Beginner", 4);
        Assert.True(result.Ok, result.Error);
        Assert.Equal($"Local LLM ({LocalLlmStub.ModelName})", result.EngineLabel);
        // The stub's questions carry no order numbers, so 1 to 4 comes from the engine.
        Assert.Equal(new[] { 1, 2, 3, 4 }, result.Package!.Questions.Select(q => q.OrderNumber));
        Assert.Equal("This is sentence 3 about Hotel Check-in.", result.ListeningScripts[2]);
        // Four questions at 2 minutes each give 8 minutes. The stub always sends a pass percentage
        // of 75.
        Assert.Equal(("Hotel Check-in listening", 8, 75d), (result.Package.Title, result.Package.DurationMinutes, result.Package.PassPercentage));
    }

    [Fact]
    public async Task WithNothingListeningTheBuiltInBankAnswers()
    {
        var engine = new OfflineQuizGeneratorEngine { LocalLlmUrl = $"http://127.0.0.1:{TempDir.FreePort()}" };

        Assert.False((await engine.TestLocalLlmAsync()).Connected);
        // A blank topic with 40 requested must come back as 15 questions, all with different
        // texts.
        var result = await engine.GenerateAsync("  ", "en", "Beginner", 40);

        Assert.True(result.Ok);
        Assert.DoesNotContain("Local LLM", result.EngineLabel);
        Assert.Equal(15, result.Package!.Questions.Count);
        Assert.Equal(15, result.Package.Questions.Select(q => q.QuestionText).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.All(result.Package.Questions, q => Assert.Contains(q.CorrectOption, new[] { "A", "B", "C", "D" }));

        // A blank topic is "Daily Conversation", which takes the daily bank.
        var daily = await engine.GenerateAsync("", "en", "Beginner", 8);
        Assert.Contains(daily.Package!.Questions, q => q.QuestionText.StartsWith("How does Nadia"));
    }
}

public class PronunciationScorerTests
{
    [Fact]
    public void PerfectReadingScoresHighWithEveryWordOk()
    {
        // Five words in 2.5 s is 5 × 60 / 2.5 = 120 words per minute.
        var r = PronunciationScorer.Evaluate("The quick brown fox jumps", "the quick brown fox jumps", 2.5, "en", "en");

        Assert.All(r.Words, w => Assert.Equal("ok", w.Status));
        Assert.Equal(100, r.AccuracyScore);
        Assert.True(r.OverallScore >= 90, $"overall {r.OverallScore}");
        Assert.Equal(120, r.WordsPerMinute);
    }

    [Fact]
    public void MissingAndWrongWordsAreMarkedAndScoreLower()
    {
        var perfect = PronunciationScorer.Evaluate("The quick brown fox jumps", "the quick brown fox jumps", 2.5, "en", "en");
        // "table" takes the place of "brown fox", so both of those words are expected as misses
        // while the other three stay ok.
        var flawed = PronunciationScorer.Evaluate("The quick brown fox jumps", "the quick table jumps", 2.5, "en", "en");

        Assert.Equal(5, flawed.Words.Count);
        Assert.Equal(new[] { "ok", "ok", "ok" }, flawed.Words.Where(w => w.Word is not ("brown" or "fox")).Select(w => w.Status));
        Assert.Equal(new[] { "miss", "miss" }, flawed.Words.Where(w => w.Word is "brown" or "fox").Select(w => w.Status));
        Assert.True(flawed.AccuracyScore < perfect.AccuracyScore);
        Assert.True(flawed.OverallScore < perfect.OverallScore);
    }

    [Fact]
    public void ArabicDiacriticsDoNotCountAgainstTheReader()
    {
        // The target carries Arabic vowel marks and the heard text has none; the fifth argument is
        // left out here.
        var r = PronunciationScorer.Evaluate("صَبَاحُ الْخَيْرِ", "صباح الخير", 1.5, "ar");
        Assert.All(r.Words, w => Assert.Equal("ok", w.Status));
    }

    [Fact]
    public void EmptyTargetGivesNoScoresAndAsksForText()
    {
        // A target of only whitespace counts as no target.
        var r = PronunciationScorer.Evaluate(" ", "hello", 1, "en", "en");
        Assert.Empty(r.Words);
        Assert.Equal((0, "No target text provided."), (r.OverallScore, r.Feedback));
    }
}
