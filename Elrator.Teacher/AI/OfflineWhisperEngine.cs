/*
 * Keeps Whisper GGML model files in a models folder (by default under the user's local
 * application data) for offline speech recognition: reports whether a model is there and which,
 * downloads the tiny model, and imports a model file the teacher picks. A file counts as a model
 * only when it starts with the GGML or GGUF magic.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Elrator.Teacher.AI;

public sealed class OfflineWhisperEngine
{
    public const string DefaultTinyModelUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-tiny.bin";
    public const string TinyModelFileName = "ggml-tiny.bin";

    private readonly string _tinyModelUrl;

    public OfflineWhisperEngine(string? modelsFolder = null, string tinyModelUrl = DefaultTinyModelUrl)
    {
        ModelsFolder = modelsFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elrator", "Models", "Whisper");
        _tinyModelUrl = tinyModelUrl;
    }

    public string ModelsFolder { get; }

    /// <summary>The first valid model by file name, or null.</summary>
    public string? InstalledModelPath =>
        Directory.Exists(ModelsFolder)
            ? Directory.GetFiles(ModelsFolder, "*.bin").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault(IsGgmlModel)
            : null;

    public bool IsModelAvailable => InstalledModelPath != null;

    /// <summary>File name without extension, e.g. "ggml-tiny"; empty when no model is installed.</summary>
    public string InstalledModelName => Path.GetFileNameWithoutExtension(InstalledModelPath) ?? "";

    public Task DownloadTinyModelAsync(IProgress<double>? progress, CancellationToken ct = default) =>
        ModelDownload.DownloadAsync(_tinyModelUrl, Path.Combine(ModelsFolder, TinyModelFileName), progress, 0, 1, EnsureGgmlModel, ct);

    public void ImportModelFile(string path)
    {
        EnsureGgmlModel(path);
        Directory.CreateDirectory(ModelsFolder);
        var name = Path.GetFileNameWithoutExtension(path) + ".bin";
        File.Copy(path, Path.Combine(ModelsFolder, name), overwrite: true);
    }

    private static void EnsureGgmlModel(string path)
    {
        if (!IsGgmlModel(path))
            throw new InvalidDataException($"File \"{Path.GetFileName(path)}\" bukan model Whisper GGML yang valid.");
    }

    /// <summary>whisper.cpp writes the magic 0x67676d6c little-endian ("lmgg"); GGUF files start "GGUF".</summary>
    private static bool IsGgmlModel(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var magic = new byte[4];
            return fs.Read(magic, 0, 4) == 4 && (magic.SequenceEqual("lmgg"u8.ToArray()) || magic.SequenceEqual("GGUF"u8.ToArray()));
        }
        catch (IOException)
        {
            return false;
        }
    }
}
