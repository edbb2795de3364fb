/*
 * Turns a ProtocolEnvelope into a frame made of a 4-byte big-endian length and then its UTF-8
 * JSON, and reads such frames back from a stream. ReadAsync returns null for every failure: end of
 * stream, a length outside 1..MaxFrameBytes, or JSON that does not parse. Callers therefore treat
 * null as the end of the connection.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using Elrator.Core.Models;

namespace Elrator.Core.Networking;

/// <summary>
/// Length-prefixed JSON framing: 4-byte big-endian length + UTF-8 JSON payload.
/// </summary>
public static class FrameCodec
{
    /// <summary>
    /// Upper bound on a payload of 25 MiB (26,214,400 bytes). It is checked before the payload
    /// buffer is allocated.
    /// </summary>
    private const int MaxFrameBytes = 25 * 1024 * 1024;

    public static byte[] Encode(ProtocolEnvelope envelope)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(envelope);
        var frame = new byte[4 + json.Length];
        // Example: a 300-byte JSON body gets the prefix 00 00 01 2C, giving a 304-byte frame.
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(0, 4), json.Length);
        Buffer.BlockCopy(json, 0, frame, 4, json.Length);
        return frame;
    }

    public static async Task<ProtocolEnvelope?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var lenBuf = new byte[4];
        if (!await ReadExactAsync(stream, lenBuf, ct).ConfigureAwait(false))
            return null;

        var length = BinaryPrimitives.ReadInt32BigEndian(lenBuf);
        if (length <= 0 || length > MaxFrameBytes) return null;

        var payload = new byte[length];
        if (!await ReadExactAsync(stream, payload, ct).ConfigureAwait(false))
            return null;

        try
        {
            return JsonSerializer.Deserialize<ProtocolEnvelope>(payload);
        }
        catch
        {
            return null;
        }
    }

    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset), ct).ConfigureAwait(false);
            // A zero-byte read means the peer closed the stream. A partly read frame is then
            // treated as a failure.
            if (read <= 0) return false;
            offset += read;
        }
        return true;
    }
}
