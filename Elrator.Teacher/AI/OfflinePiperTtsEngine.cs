/*
 * Keeps the Piper text-to-speech program and its voices (by default under the user's local
 * application data) for offline speech: the catalog of voices the AI Hub offers, which of them are
 * installed, downloads of the program and of a voice's .onnx model with its .onnx.json config, and
 * import of a voice the teacher picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Elrator.Teacher.AI;

/// <summary>One downloadable voice: RelativePath is its .onnx model under the voice host.</summary>
public sealed record PiperVoiceSpec(string Key, string Label, string RelativePath)
{
    public string FileName => Path.GetFileName(RelativePath);
}

public sealed class OfflinePiperTtsEngine
{
    public const string DefaultEngineUrl = "https://github.com/rhasspy/piper/releases/download/2023.11.14-2/piper_windows_amd64.zip";
    public const string DefaultVoiceBaseUrl = "https://huggingface.co/rhasspy/piper-voices/resolve/main/";

    public static IReadOnlyList<PiperVoiceSpec> Catalog { get; } = new[]
    {
        new PiperVoiceSpec("en_female", "English (Amy)", "en/en_US/amy/medium/en_US-amy-medium.onnx"),
        new PiperVoiceSpec("en_male", "English (Ryan)", "en/en_US/ryan/medium/en_US-ryan-medium.onnx"),
        new PiperVoiceSpec("ar", "العربية (Kareem)", "ar/ar_JO/kareem/medium/ar_JO-kareem-medium.onnx"),
        new PiperVoiceSpec("id", "Bahasa Indonesia", "id/id_ID/news_tts/medium/id_ID-news_tts-medium.onnx")
    };

    private readonly string _engineUrl;
    private readonly string _voiceBaseUrl;

    public OfflinePiperTtsEngine(string? rootFolder = null, string engineUrl = DefaultEngineUrl, string voiceBaseUrl = DefaultVoiceBaseUrl)
    {
        RootFolder = rootFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elrator", "Piper");
        _engineUrl = engineUrl;
        _voiceBaseUrl = voiceBaseUrl.EndsWith('/') ? voiceBaseUrl : voiceBaseUrl + "/";
    }

    public string RootFolder { get; }
    public string VoicesFolder => Path.Combine(RootFolder, "voices");

    /// <summary>The program as the release archive unpacks it: a "piper" folder holding piper.exe.</summary>
    public string EngineExePath => Path.Combine(RootFolder, "piper", "piper.exe");

    public bool IsEngineInstalled => File.Exists(EngineExePath);

    public bool IsVoiceInstalled(PiperVoiceSpec spec) => IsVoicePairPresent(Path.Combine(VoicesFolder, spec.FileName));

    /// <summary>Labels of the installed voices (file names for imported ones), comma-separated; empty when none, or while the program is missing.</summary>
    public string GetInstalledVoicesSummary()
    {
        if (!IsEngineInstalled || !Directory.Exists(VoicesFolder)) return "";
        return string.Join(", ", Directory.GetFiles(VoicesFolder, "*.onnx")
            .Where(IsVoicePairPresent)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .Select(f => Catalog.FirstOrDefault(v => v.FileName.Equals(Path.GetFileName(f), StringComparison.OrdinalIgnoreCase))?.Label
                         ?? Path.GetFileNameWithoutExtension(f)));
    }

    /// <summary>Fetches the program first when it is missing, then the voice's config and model.</summary>
    public async Task DownloadVoiceAsync(PiperVoiceSpec spec, IProgress<double>? progress, CancellationToken ct = default)
    {
        var needsEngine = !IsEngineInstalled;
        var steps = needsEngine ? 3.0 : 2.0;
        var step = 0;
        if (needsEngine)
        {
            var zipPath = Path.Combine(RootFolder, "piper_engine.zip");
            await ModelDownload.DownloadAsync(_engineUrl, zipPath, progress, 0, 1 / steps, null, ct);
            try { ZipFile.ExtractToDirectory(zipPath, RootFolder, overwriteFiles: true); }
            finally { File.Delete(zipPath); }
            if (!IsEngineInstalled)
                throw new InvalidDataException("Paket program Piper tidak berisi piper/piper.exe.");
            step++;
        }

        var modelPath = Path.Combine(VoicesFolder, spec.FileName);
        // The config comes first, so the pair counts as installed only once the model lands too.
        await ModelDownload.DownloadAsync(_voiceBaseUrl + spec.RelativePath + ".json", modelPath + ".json", progress, step / steps, (step + 0.1) / steps, null, ct);
        await ModelDownload.DownloadAsync(_voiceBaseUrl + spec.RelativePath, modelPath, progress, (step + 0.1) / steps, 1, null, ct);
    }

    public void ImportVoiceModel(string path)
    {
        var config = path + ".json";
        if (!File.Exists(config))
            throw new FileNotFoundException($"Konfigurasi suara \"{Path.GetFileName(config)}\" tidak ditemukan di samping model.", config);
        Directory.CreateDirectory(VoicesFolder);
        var target = Path.Combine(VoicesFolder, Path.GetFileName(path));
        File.Copy(config, target + ".json", overwrite: true);
        File.Copy(path, target, overwrite: true);
    }

    private static bool IsVoicePairPresent(string modelPath) => File.Exists(modelPath) && File.Exists(modelPath + ".json");
}
