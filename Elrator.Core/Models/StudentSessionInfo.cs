/*
 * Holds everything known about one connected student seat: identity, network addresses and ports,
 * group, platform, live states such as mute, hand raise, lock, recording and voice level, the
 * last-seen time, the layout position and an optional JPEG thumbnail as Base64.
 */
using System;

namespace Elrator.Core.Models;

public sealed class StudentSessionInfo
{
    public string ConnectionId { get; set; } = "";
    public int SeatNumber { get; set; }
    public string StudentId { get; set; } = "";
    public string StudentName { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public string MacAddress { get; set; } = "";
    public string HostName { get; set; } = "";
    public string UsbHeadsetName { get; set; } = "";
    /// <summary>
    /// The port defaults 50050 and 50051 match those in StudentHelloPayload.
    /// </summary>
    public int AudioUnicastPort { get; set; } = 50050;
    public int ScreenUnicastPort { get; set; } = 50051;
    public int GroupId { get; set; } = 1;
    public bool IsMultiseatHost { get; set; }
    public ClientPlatform Platform { get; set; }
    public bool IsOnline { get; set; }
    public bool IsMicMuted { get; set; }
    public bool IsSpeakerMuted { get; set; }
    public HandRaiseType HandRaise { get; set; }
    public bool IsScreenLocked { get; set; }
    public bool IsRecording { get; set; }
    public float VoiceLevel { get; set; }
    /// <summary>
    /// Starts at the creation time, so a new entry counts as just seen until it is updated.
    /// </summary>
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
    public double PosX { get; set; }
    public double PosY { get; set; }
    public string? ThumbnailJpegBase64 { get; set; }
}
