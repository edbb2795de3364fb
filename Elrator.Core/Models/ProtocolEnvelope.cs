/*
 * Wraps a typed message as a type tag, its JSON text and a UTC tick timestamp. Create serializes
 * the payload and stamps the current time, and Unpack deserializes the text into whatever type the
 * caller names.
 */
using System;
using System.Text.Json;

namespace Elrator.Core.Models;

public sealed class ProtocolEnvelope
{
    public string Type { get; set; } = "";
    public string Payload { get; set; } = "";
    public long TimestampUtcTicks { get; set; } = DateTime.UtcNow.Ticks;

    public static ProtocolEnvelope Create<T>(string type, T payload)
    {
        return new ProtocolEnvelope
        {
            Type = type,
            Payload = JsonSerializer.Serialize(payload),
            TimestampUtcTicks = DateTime.UtcNow.Ticks
        };
    }

    public T? Unpack<T>()
    {
        // An empty payload yields default, which is null for class types, instead of making the
        // JSON parser throw.
        if (string.IsNullOrEmpty(Payload)) return default;
        return JsonSerializer.Deserialize<T>(Payload);
    }
}
