/*
 * Serves a temporary folder through a local HTTP file host stub and points the offline Whisper and
 * Piper engines at it. The tests cover downloads with progress reporting, cleanup after bad or
 * missing downloads, and import of local files. Hosted places a file in the served folder and
 * returns its URL, and Ggml builds a file from the four-byte header the engine accepts plus zero
 * padding.
 */
using System.IO.Compression;
using Elrator.Stubs;
using Elrator.Teacher.AI;

namespace Elrator.Tests;

public class OfflineEngineTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly FileHostStub _host;

    public OfflineEngineTests()
    {
        Directory.CreateDirectory(_dir.File("host"));
        _host = new FileHostStub(TempDir.FreePort(), _dir.File("host"));
        _host.Start();
    }

    public void Dispose()
    {
        _host.Dispose();
        _dir.Dispose();
    }

    private string Hosted(string relative, byte[] content)
    {
        var path = Path.Combine(_dir.File("host"), relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return _host.BaseUrl + relative;
    }

    private static byte[] Ggml(int size) => "lmgg"u8.ToArray().Concat(new byte[size]).ToArray();

    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = new();
        /// <summary>
        /// The lock guards the list because progress may be reported from threads other than the
        /// test's.
        /// </summary>
        public void Report(double value) { lock (Values) Values.Add(value); }
    }

    [Fact]
    public async Task WhisperTinyModelDownloadsWithProgressAndBadFilesAreRefused()
    {
        var whisper = new OfflineWhisperEngine(_dir.File("models"), Hosted("ggml-tiny.bin", Ggml(500_000)));
        Assert.False(whisper.IsModelAvailable);
        Assert.Equal("", whisper.InstalledModelName);

        var progress = new Recorder();
        await whisper.DownloadTinyModelAsync(progress);

        Assert.True(whisper.IsModelAvailable);
        Assert.Equal("ggml-tiny", whisper.InstalledModelName);
        Assert.Equal(1.0, progress.Values[^1]);
        // Progress must end at 1.0, arrive in more than two steps and never go down, which is
        // checked by comparing the values with a sorted copy.
        Assert.True(progress.Values.Count > 2 && progress.Values.SequenceEqual(progress.Values.Order()));
    }

    [Fact]
    public async Task WhisperDownloadOfANonModelOrAMissingFileLeavesNothingBehind()
    {
        var notModel = new OfflineWhisperEngine(_dir.File("models"), Hosted("page.html", "<html>"u8.ToArray()));
        // Content without the model header is refused as invalid data, and a missing file on the
        // host surfaces as an HTTP request exception.
        await Assert.ThrowsAsync<InvalidDataException>(() => notModel.DownloadTinyModelAsync(null));
        var missing = new OfflineWhisperEngine(_dir.File("models"), _host.BaseUrl + "nothing.bin");
        await Assert.ThrowsAsync<HttpRequestException>(() => missing.DownloadTinyModelAsync(null));

        Assert.False(missing.IsModelAvailable);
        // Neither failed download may leave a file behind in the models folder.
        Assert.Empty(Directory.GetFiles(_dir.File("models")));
    }

    [Fact]
    public void WhisperImportCopiesAModelAndRefusesOtherFiles()
    {
        var whisper = new OfflineWhisperEngine(_dir.File("models"));
        File.WriteAllText(_dir.File("notes.bin"), "not a model");
        var ex = Assert.Throws<InvalidDataException>(() => whisper.ImportModelFile(_dir.File("notes.bin")));
        Assert.Contains("notes.bin", ex.Message);
        Assert.False(whisper.IsModelAvailable);

        File.WriteAllBytes(_dir.File("ggml-base.bin"), Ggml(10));
        whisper.ImportModelFile(_dir.File("ggml-base.bin"));
        // The installed model name is taken from the imported file name without its extension,
        // after a refusal that named the offending file.
        Assert.Equal("ggml-base", whisper.InstalledModelName);
    }

    [Fact]
    public async Task PiperVoiceDownloadFetchesTheProgramFirstThenModelAndConfig()
    {
        // The engine archive holds piper/piper.exe with a two-byte body and sits in the served
        // folder beside the voice files, so both download URLs point at the same host.
        using (var zip = ZipFile.Open(_dir.File("host/piper.zip"), ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("piper/piper.exe").Open()))
            w.Write("MZ");
        var spec = OfflinePiperTtsEngine.Catalog.Single(v => v.Key == "ar");
        Hosted(spec.RelativePath, new byte[200_000]);
        Hosted(spec.RelativePath + ".json", "{\"audio\":{}}"u8.ToArray());
        // The second argument is the engine archive URL; the third is the base under which each
        // voice's RelativePath, and that path plus .json for its config, are fetched.
        var piper = new OfflinePiperTtsEngine(_dir.File("piper"), _host.BaseUrl + "piper.zip", _host.BaseUrl);
        Assert.False(piper.IsEngineInstalled);
        Assert.Equal("", piper.GetInstalledVoicesSummary());

        var progress = new Recorder();
        await piper.DownloadVoiceAsync(spec, progress);

        Assert.True(piper.IsEngineInstalled);
        Assert.True(piper.IsVoiceInstalled(spec));
        // Only the downloaded voice counts as installed, and the summary lists it by its label.
        Assert.False(piper.IsVoiceInstalled(OfflinePiperTtsEngine.Catalog[0]));
        Assert.Equal(spec.Label, piper.GetInstalledVoicesSummary());
        Assert.Equal(1.0, progress.Values[^1]);
        Assert.True(progress.Values.SequenceEqual(progress.Values.Order()));
        // The downloaded engine archive must not be left in the piper folder afterwards.
        Assert.False(File.Exists(_dir.File("piper/piper_engine.zip")));
    }

    [Fact]
    public void PiperImportNeedsTheConfigBesideTheModel()
    {
        var piper = new OfflinePiperTtsEngine(_dir.File("piper"));
        File.WriteAllBytes(_dir.File("my-voice.onnx"), new byte[10]);
        // A model without its .onnx.json config beside it is refused, and nothing is installed.
        Assert.Throws<FileNotFoundException>(() => piper.ImportVoiceModel(_dir.File("my-voice.onnx")));
        Assert.Equal("", piper.GetInstalledVoicesSummary());

        File.WriteAllText(_dir.File("my-voice.onnx.json"), "{}");
        piper.ImportVoiceModel(_dir.File("my-voice.onnx"));
        // The summary stays empty until the engine executable exists, then lists the imported
        // voice by its file name.
        Assert.Equal("", piper.GetInstalledVoicesSummary());

        Directory.CreateDirectory(Path.GetDirectoryName(piper.EngineExePath)!);
        File.WriteAllText(piper.EngineExePath, "MZ");
        Assert.Equal("my-voice", piper.GetInstalledVoicesSummary());
    }
}
