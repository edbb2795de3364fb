/*
 * Shared by the offline Whisper and Piper engines: fetches one file into a ".part" file beside its
 * target, reporting progress over a slice of 0..1, and moves it into place only when it is
 * complete, so a failed or cancelled download never leaves a half file under the real name.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Elrator.Teacher.AI;

internal static class ModelDownload
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// Reports from..to as the bytes arrive (from only, while the size is unknown); validate may
    /// throw to refuse the downloaded file before it is moved into place.
    /// </summary>
    public static async Task DownloadAsync(string url, string targetPath, IProgress<double>? progress,
        double from, double to, Action<string>? validate = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        var partPath = targetPath + ".part";
        try
        {
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                long? total = resp.Content.Headers.ContentLength;
                await using var input = await resp.Content.ReadAsStreamAsync(ct);
                await using var output = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                progress?.Report(from);
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    if (total > 0) progress?.Report(from + (to - from) * Math.Min(1.0, done / (double)total.Value));
                }
            }

            validate?.Invoke(partPath);
            File.Move(partPath, targetPath, overwrite: true);
            progress?.Report(to);
        }
        finally
        {
            try { if (File.Exists(partPath)) File.Delete(partPath); } catch { }
        }
    }
}
