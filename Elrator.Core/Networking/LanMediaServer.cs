/*
 * Serves registered local files over plain HTTP on one TCP port. RegisterFile maps a short hash id
 * to a file path and returns a URL for it. Start launches an accept loop that hands each
 * connection to HandleHttpClientAsync on its own task. The handler reads one request and accepts
 * only GET /media/{id} for a known id whose file still exists. It then writes the whole file after
 * a 200 header and closes the connection. The id-to-path map is the state shared between
 * registration and the handlers, and Dispose cancels the loop and stops the listener.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Elrator.Core.Networking;

/// <summary>
/// Minimal HTTP server on the teacher machine that streams registered media files
/// to students over the LAN (GET /media/{id}).
/// </summary>
public sealed class LanMediaServer : IDisposable
{
    public const int DefaultMediaPort = 50052;

    private readonly int _port;
    private TcpListener? _listener;
    /// <summary>
    /// Keys are the 16-character hex ids from ComputeFastFileId, compared without regard to case,
    /// so upper-case hex in a URL still matches. Files that produce the same id share one entry,
    /// and the last registered path wins.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _mediaFiles = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _cts;

    public LanMediaServer(int port = DefaultMediaPort)
    {
        _port = port;
    }

    public int Port => _port;

    public void Start()
    {
        // A repeated Start is ignored while a listener exists. After Dispose sets it to null,
        // Start builds a new listener and token source.
        if (_listener is not null) return;
        _cts = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _listener.Start(128);
        // Start returns once the socket is listening, so bind errors are thrown here rather than
        // inside the background loop.
        _ = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    /// <summary>Register a teacher file and return an opaque id + URL students can fetch over LAN.</summary>
    public (string FileId, string Url, bool IsMediaFile) RegisterFile(string filePath, string teacherLanIp)
    {
        // The id is computed from the file's contents, so RegisterFile throws if the file cannot
        // be opened.
        var id = ComputeFastFileId(filePath);
        _mediaFiles[id] = filePath;
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        // This only sets the returned flag. Files with other extensions are still served, with a
        // content type from GetContentType.
        bool isMedia = ext is ".mp4" or ".mpg" or ".wmv" or ".avi" or ".mkv" or ".mov" or ".webm" or ".mpeg";
        var url = $"http://{teacherLanIp}:{_port}/media/{id}";
        return (id, url, isMedia);
    }

    /// <summary>Very fast integrity-ish id from first chunk hash + size + file name.</summary>
    private static string ComputeFastFileId(string filePath)
    {
        var fi = new FileInfo(filePath);
        using var sha = SHA256.Create();
        using (var fs = File.OpenRead(filePath))
        {
            // Hashes at most the first 256 KiB. A 100-byte file gets a 100-byte buffer, and an
            // empty file contributes no content bytes before the size and name.
            byte[] buffer = new byte[Math.Min(256 * 1024, fs.Length)];
            // A single Read may return fewer bytes than requested, so only the count actually read
            // is hashed.
            int read = fs.Read(buffer, 0, buffer.Length);
            sha.TransformBlock(buffer, 0, read, null, 0);
            var meta = Encoding.UTF8.GetBytes($"|{fi.Length}|{fi.Name}");
            sha.TransformFinalBlock(meta, 0, meta.Length);
        }
        // Keeps the first 16 hex characters, which are 8 of the 32 hash bytes, lower-cased to
        // match the URL form.
        return Convert.ToHexString(sha.Hash!)[..16].ToLowerInvariant();
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is not null)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                // Each connection is handled on its own task, so a long download does not hold up
                // later accepts.
                _ = Task.Run(() => HandleHttpClientAsync(client, ct), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // After an accept error that is not a cancellation, the loop pauses 100 ms and
                // retries. A cancellation during this pause throws out of the loop and ends it.
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
        }
    }

    private async Task HandleHttpClientAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                client.ReceiveTimeout = 15000;
                client.SendTimeout = 60000;
                using var stream = client.GetStream();
                // leaveOpen keeps the network stream open when the reader is disposed. Responses
                // are written directly to the stream, never through the reader.
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);

                // Parse HTTP request line
                var requestLine = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(requestLine)) return;

                int headerCount = 0;
                while (true)
                {
                    var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                    // A blank line ends the headers, and so does null when the peer closes. Header
                    // contents are otherwise ignored.
                    if (string.IsNullOrEmpty(line)) break;
                    // More than 64 header lines, or a single line longer than 4096 characters,
                    // gets a 431 reply and the connection is closed.
                    if (++headerCount > 64 || line.Length > 4096)
                    {
                        await WriteSimpleResponseAsync(stream, "431 Request Header Fields Too Large", ct).ConfigureAwait(false);
                        return;
                    }
                }

                // Example: "GET /media/ab12?x=1 HTTP/1.1" splits into GET, /media/ab12?x=1 and
                // HTTP/1.1.
                var parts = requestLine.Split(' ');
                if (parts.Length < 2 || !parts[0].Equals("GET", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteSimpleResponseAsync(stream, "405 Method Not Allowed", ct).ConfigureAwait(false);
                    return;
                }

                // Drops the query string and trims slashes at both ends, so /media/ab12/ becomes
                // media/ab12 and gives the id ab12.
                var path = parts[1].Split('?')[0].Trim('/');
                if (!path.StartsWith("media/", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteSimpleResponseAsync(stream, "404 Not Found", ct).ConfigureAwait(false);
                    return;
                }

                var fileId = path["media/".Length..];
                // Existence is checked on every request because a registered file may have been
                // moved or deleted since registration.
                if (!_mediaFiles.TryGetValue(fileId, out var filePath) || !File.Exists(filePath))
                {
                    await WriteSimpleResponseAsync(stream, "404 Not Found", ct).ConfigureAwait(false);
                    return;
                }

                var fi = new FileInfo(filePath);
                var contentType = GetContentType(fi.Extension);

                // The entire file is served in one HTTP/1.1 200 OK response (no range requests).
                string respPrefix =
                    $"HTTP/1.1 200 OK\r\n" +
                    $"Content-Type: {contentType}\r\n" +
                    $"Content-Length: {fi.Length}\r\n" +
                    $"Connection: close\r\n\r\n";
                var respBytes = Encoding.ASCII.GetBytes(respPrefix);
                await stream.WriteAsync(respBytes, ct).ConfigureAwait(false);
                // FileShare.ReadWrite lets the file be opened while another process has it open
                // for writing.
                await using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize: 65536, useAsync: true))
                {
                    await fs.CopyToAsync(stream, 65536, ct).ConfigureAwait(false);
                    await stream.FlushAsync(ct).ConfigureAwait(false);
                }
            }
            catch
            {
                /* drop malformed HTTP probes */
            }
        }
    }

    /// <summary>
    /// Writes a status-only reply with an empty body. Callers return right after it, and the using
    /// block around the client closes the connection.
    /// </summary>
    private static async Task WriteSimpleResponseAsync(NetworkStream stream, string status, CancellationToken ct)
    {
        var bytes = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The extension is lower-cased first, so .MP4 maps to video/mp4. Unknown extensions fall back
    /// to application/octet-stream.
    /// </summary>
    private static string GetContentType(string ext) => ext.ToLowerInvariant() switch
    {
        ".mp4" => "video/mp4",
        ".wmv" => "video/x-ms-wmv",
        ".avi" => "video/x-msvideo",
        ".mkv" => "video/x-matroska",
        ".mov" => "video/quicktime",
        ".webm" => "video/webm",
        ".mpg" or ".mpeg" => "video/mpeg",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".m4a" => "audio/mp4",
        ".wma" => "audio/x-ms-wma",
        _ => "application/octet-stream"
    };

    public void Dispose()
    {
        // Cancelling first ends the accept loop, and Stop then releases the port. Registered files
        // stay in the map.
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _cts?.Dispose();
    }
}
