/*
 * Runs a two-way 48 kHz mono voice path over UDP. Capture callbacks convert device audio to 48 kHz
 * 16-bit mono and cut it into 10 ms frames. Each frame gets input gain, soft clipping and a
 * hold-and-fade noise gate, is encoded as Opus or raw PCM behind a 12-byte header, and goes to one
 * send loop that multicasts on every LAN interface and also unicasts to configured targets.
 * Receive loops on the shared port and on a dedicated unicast port filter packets and feed a
 * per-sender RemoteVoiceStream jitter buffer, which decodes, FEC-recovers or conceals a frame each
 * time the mixer pulls. The mixer output passes through a soft limiter and a recording tap on its
 * way to the device. Local sources (media file, mic loopback, test tone) join the same mixer under
 * reserved sender ids 65000–65002.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using Concentus;
using Concentus.Enums;
using Elrator.Core.Models;
using Elrator.Core.Networking;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Elrator.Audio;

/// <summary>
/// Owns the sockets, the audio devices, the Opus encoder and every remote stream. Start brings
/// networking up before the devices, and Dispose tears both down. Capture callbacks, the render
/// pull, the send loop, the receive loops and the media task all run on different threads, so they
/// share state through locks, Interlocked counters and volatile fields.
/// </summary>
public sealed class LabAudioEngine : IDisposable
{
    /// <summary>
    /// One frame is 10 ms at 48 kHz: 48000 × 0.010 = 480 samples, and at two bytes per 16-bit
    /// sample that is 960 bytes. Every buffer, packet payload and jitter-buffer count below is
    /// measured in these frames.
    /// </summary>
    public const int SampleRate = 48000;
    public const int FrameMs = 10;
    public const int FrameSamples = 480;
    public const int FrameBytesPcm16 = 960;

    private readonly AudioDeviceManager _deviceManager;
    private readonly ushort _localSenderId;
    private readonly string _multicastIp;
    private readonly int _audioPort;
    private readonly int _preferredUnicastPort;
    /// <summary>
    /// Guards replacement of _mixer, _capture and _render. CreateRemoteStream and the idle cleanup
    /// take it too, so AddMixerInput and RemoveMixerInput never run against a mixer that
    /// RestartAudioHardware is swapping out.
    /// </summary>
    private readonly object _audioDeviceLock = new();

    /// <summary>
    /// Starts as the shared audio port and is overwritten with the dedicated socket's real port
    /// only if that socket binds during Start. Peers should therefore be told this value after
    /// Start, not before.
    /// </summary>
    public int UnicastReceivePort { get; private set; }

    private UdpClient? _udpReceiver;
    private UdpClient? _udpUnicastReceiver;
    private UdpClient? _udpSender;
    /// <summary>
    /// Group address and shared audio port that every multicast send targets; the receiver binds
    /// the same port.
    /// </summary>
    private IPEndPoint _multicastEndpoint;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Hand-off from the encoding threads (capture callback and media task) to the single send
    /// loop, created in StartNetworkSockets.
    /// </summary>
    private Channel<byte[]>? _txChannel;
    private IWaveIn? _capture;
    private IWavePlayer? _render;
    private MixingSampleProvider? _mixer;

    private readonly IOpusEncoder _opusEncoder;
    /// <summary>
    /// Holds 15360 bytes, i.e. 16 frames of 960 bytes. Capture callbacks rarely deliver an exact
    /// multiple of a frame, so leftover 48 kHz bytes wait here for the next callback.
    /// </summary>
    private readonly byte[] _pcmAccumBuffer = new byte[15360];
    private int _pcmAccumCount;
    /// <summary>
    /// One counter shared by mic and media frames. It is advanced with Interlocked.Increment, so
    /// the first packet carries 1, and both threads draw strictly increasing values from it.
    /// </summary>
    private uint _sequence;
    /// <summary>
    /// Resampler phase, the previous buffer's last sample and the capture rate seen last. They
    /// carry across callbacks so that consecutive buffers join without a step, and they are reset
    /// when the rate changes or the devices restart.
    /// </summary>
    private double _resamplePos;
    private float _prevCaptureSample;
    private int _lastCaptureRate;

    /// <summary>
    /// At 10 ms per frame the gate stays open 35 × 10 = 350 ms after the last loud frame, and the
    /// final 5 of those frames ramp down.
    /// </summary>
    private const int GateHoldFrames = 35;
    private const int GateFadeFrames = 5;
    /// <summary>
    /// Frames left before the gate closes; touched only from the capture path.
    /// </summary>
    private int _gateHoldRemaining;

    private CancellationTokenSource? _mediaCts;
    private AudioFileReader? _mediaReader;
    /// <summary>
    /// Written by SetMediaPaused and StopMediaBroadcast and polled by the media task each frame;
    /// volatile so that task sees the change.
    /// </summary>
    private volatile bool _isMediaPaused;

    private readonly object _sessionRecLock = new();
    private WaveFileWriter? _sessionWavWriter;
    /// <summary>
    /// Holds 96000 samples, i.e. 2 s of 48 kHz mic audio, waiting to be mixed into the session WAV
    /// as the render side pulls matching remote samples.
    /// </summary>
    private readonly float[] _sessionLocalMicRing = new float[96000];
    /// <summary>
    /// Circular-buffer indices plus fill count. All three change only under _sessionRecLock.
    /// </summary>
    private int _sessionMicWritePos;
    private int _sessionMicReadPos;
    private int _sessionMicCount;
    private long _packetsSent;
    private long _bytesSent;
    private long _packetsReceived;
    private long _fecRecoveredFrames;
    private long _plcFrames;

    public bool IsSessionRecording { get; private set; }
    public string SessionRecordingPath { get; private set; } = "";
    public DateTime SessionRecordingStartedUtc { get; private set; }

    public ushort LocalChannelId { get; set; }
    public bool IsTransmitEnabled { get; set; }
    public bool IsLocalMicMuted { get; set; }
    public bool IsSpeakerMuted { get; set; }
    public bool IsLoopbackTestEnabled { get; set; }
    public AudioCodecMode CodecMode { get; set; } = AudioCodecMode.Opus;
    /// <summary>
    /// Channels whose packets are played. The receive loop locks this set while reading it, so code
    /// that changes it should lock the same object. Channel 0 is subscribed by default.
    /// </summary>
    public HashSet<ushort> SubscribedChannels { get; } = new() { 0 };
    /// <summary>
    /// Default gain of 1.15 applied to mic samples before soft clipping. The threshold is a frame
    /// RMS on the [-1, 1] scale, and any value at or below 0.0005 disables the gate.
    /// </summary>
    public float InputGain { get; set; } = 1.15f;
    public float NoiseGateThreshold { get; set; } = 0.003f;
    public string? PreferredCaptureDeviceId { get; set; }
    public string? PreferredRenderDeviceId { get; set; }

    /// <summary>
    /// Raised from the capture thread once per mic frame. RemoteVoiceLevelChanged is raised from
    /// the render thread for each decoded frame and from the idle cleanup task with 0 when a sender
    /// goes quiet.
    /// </summary>
    public event Action<float>? LocalVoiceLevelChanged;
    public event Action<ushort, float>? RemoteVoiceLevelChanged;
    public event Action<double, double>? MediaProgressChanged;
    public event Action? MediaPlaybackEnded;
    /// <summary>
    /// Receives the 16-bit PCM bytes of each decoded remote frame. Remote streams build those bytes
    /// only while a handler is attached.
    /// </summary>
    public event Action<byte[], int>? RenderedAudioTap;

    /// <summary>
    /// Interlocked.Read gives a whole 64-bit value even on 32-bit runtimes, where a plain long read
    /// can tear.
    /// </summary>
    public long PacketsSent => Interlocked.Read(ref _packetsSent);
    public long BytesSent => Interlocked.Read(ref _bytesSent);
    public long PacketsReceived => Interlocked.Read(ref _packetsReceived);
    public long FecRecoveredFrames => Interlocked.Read(ref _fecRecoveredFrames);
    public long PlcFrames => Interlocked.Read(ref _plcFrames);
    public int ActiveRemoteStreamCount => _remoteStreams.Count;

    private readonly List<UdpClient> _multicastSenders = new();
    /// <summary>
    /// Keyed by sender id. Remote senders use ids below 65000, and the engine's local sources use
    /// 65000 (media), 65001 (mic loopback) and 65002 (test tone).
    /// </summary>
    private readonly ConcurrentDictionary<ushort, RemoteVoiceStream> _remoteStreams = new();
    /// <summary>
    /// Replaced as a whole array, never mutated. The send loop snapshots the reference once per
    /// packet, so an update can never be seen half-done.
    /// </summary>
    private volatile IPEndPoint[] _unicastTargets = Array.Empty<IPEndPoint>();

    /// <summary>
    /// Only sets up state, the encoder and the device-change subscription. No socket or device
    /// opens until Start.
    /// </summary>
    public LabAudioEngine(AudioDeviceManager deviceManager, ushort localSenderId, string multicastIp = "239.255.77.77", int audioPort = 50050, int preferredUnicastPort = 0)
    {
        _deviceManager = deviceManager;
        _localSenderId = localSenderId;
        _multicastIp = multicastIp;
        _audioPort = audioPort;
        _preferredUnicastPort = preferredUnicastPort;
        UnicastReceivePort = audioPort;
        _multicastEndpoint = new IPEndPoint(IPAddress.Parse(multicastIp), audioPort);

        // Encoder for 48 kHz mono in low-delay mode at 64 kbit/s, complexity 5, with in-band FEC.
        // FEC lets a receiver rebuild a lost frame from the packet after it.
        _opusEncoder = OpusCodecFactory.CreateEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_RESTRICTED_LOWDELAY);
        _opusEncoder.Bitrate = 64000;
        _opusEncoder.Complexity = 5;
        _opusEncoder.UseInbandFEC = true;
        // Sets the expected loss figure to 10 percent; Opus uses this figure to decide how much
        // FEC data to embed.
        _opusEncoder.PacketLossPercent = 10;

        // Unsubscribed in Dispose. Until then, device arrivals and removals trigger a debounced
        // restart.
        _deviceManager.DevicesChanged += OnHardwareDevicesChanged;
    }

    /// <summary>
    /// Builds unicast endpoints from address strings, all on the shared audio port. The dedicated
    /// unicast ports that peers bind are not used by this overload.
    /// </summary>
    public void UpdateUnicastTargets(IEnumerable<string> ipAddresses)
    {
        var endpoints = new List<IPEndPoint>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ip in ipAddresses)
        {
            if (string.IsNullOrWhiteSpace(ip) || !seen.Add(ip.Trim()))
            {
                continue;
            }

            if (IPAddress.TryParse(ip.Trim(), out var address))
            {
                endpoints.Add(new IPEndPoint(address, _audioPort));
            }
        }
        // The whole array is swapped at once, so sends already in progress finish against the old
        // list.
        _unicastTargets = endpoints.ToArray();
    }

    /// <summary>
    /// Takes endpoints that already carry a port, such as a peer's reported UnicastReceivePort, and
    /// replaces the whole target list.
    /// </summary>
    public void UpdateUnicastEndpoints(IEnumerable<IPEndPoint> endpoints)
    {
        var list = new List<IPEndPoint>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var endpoint in endpoints)
        {
            // Null entries and non-positive ports are skipped, and duplicates are keyed on
            // address:port, so one host can appear on several ports.
            if (endpoint is null || endpoint.Port <= 0)
            {
                continue;
            }

            var key = $"{endpoint.Address}:{endpoint.Port}";
            if (seen.Add(key))
            {
                list.Add(endpoint);
            }
        }

        _unicastTargets = list.ToArray();
    }

    /// <summary>
    /// Safe to call twice, since a live _cts makes it return at once.
    /// </summary>
    public void Start()
    {
        if (_cts is not null)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Sockets and the transmit channel must exist before the devices start.
        // ProcessAndSend10MsFrame writes through _txChannel?, so frames captured earlier would be
        // dropped without notice.
        StartNetworkSockets(ct);
        RestartAudioHardware();
        _ = CleanupIdleStreamsLoopAsync(ct);
    }

    private void StartNetworkSockets(CancellationToken ct)
    {
        // Default sender. It carries every unicast packet, and multicast only when no
        // per-interface sender could be created.
        _udpSender = new UdpClient();
        _udpSender.Client.SendBufferSize = 1024 * 1024;
        try
        {
            // TTL 8 lets multicast cross a few routers. Loopback lets other instances on this host
            // hear the stream, and the receive loop discards this engine's own packets by sender
            // id.
            _udpSender.MulticastLoopback = true;
            _udpSender.Ttl = 8;
        }
        catch
        {
            // Non-critical.
        }

        _multicastSenders.Clear();
        // One sender is bound to each LAN interface address on an OS-chosen port, so that every
        // multicast packet leaves through every interface instead of only the default route.
        // Interfaces that fail to bind are left out.
        foreach (var (localIp, broadcast) in NetworkUtils.GetLanBroadcastTargets())
        {
            try
            {
                var client = new UdpClient(new IPEndPoint(localIp, 0));
                client.Client.SendBufferSize = 1024 * 1024;
                try
                {
                    client.MulticastLoopback = true;
                    client.Ttl = 8;
                }
                catch
                {
                    // Non-critical.
                }

                _multicastSenders.Add(client);
            }
            catch
            {
                // Skip bad interfaces.
            }
        }

        // Up to 256 packets (2.56 s of audio) may wait. When the channel is full, DropOldest
        // discards the stalest packet instead of blocking the capture thread, and the
        // single-reader flag matches the one send loop.
        _txChannel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(256)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });

        _ = Task.Run(() => SendAudioLoopAsync(_txChannel.Reader, ct), ct);

        // Multicast receive: binds the audio port and joins the multicast group on every LAN interface.
        _udpReceiver = new UdpClient();
        // ReuseAddress lets several processes on one host bind the shared audio port and all
        // receive the multicast group.
        _udpReceiver.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _udpReceiver.Client.ReceiveBufferSize = 2 * 1024 * 1024;
        // Bound on all addresses, so the same socket also receives unicast sent to the shared
        // port.
        _udpReceiver.Client.Bind(new IPEndPoint(IPAddress.Any, _audioPort));
        var multicastAddress = IPAddress.Parse(_multicastIp);
        foreach (var (localIp, broadcast) in NetworkUtils.GetLanBroadcastTargets())
        {
            try
            {
                _udpReceiver.JoinMulticastGroup(multicastAddress, localIp);
            }
            catch
            {
                // Interface may not support multicast join; unicast below still works.
            }
        }

        _ = ReceiveAudioFromSocketAsync(_udpReceiver, ct);

        // Dedicated unicast receive socket (50100–50199) so point-to-point routing
        // works even when multicast is blocked on the network.
        if (_localSenderId > 0)
        {
            // Without an explicit port the sender id picks a slot in 50100–50199; for example, id
            // 237 gives 50100 + 37 = 50137. Ids 0 skip the dedicated socket entirely.
            var preferredPort = _preferredUnicastPort > 0
                ? _preferredUnicastPort
                : 50100 + (_localSenderId % 100);

            // A null result leaves UnicastReceivePort at the shared port and starts no second
            // receive loop.
            _udpUnicastReceiver = BindDedicatedUnicastSocket(preferredPort, 50100, 50199);
            if (_udpUnicastReceiver is not null)
            {
                if (_udpUnicastReceiver.Client.LocalEndPoint is IPEndPoint localUnicastEndpoint)
                {
                    UnicastReceivePort = localUnicastEndpoint.Port;
                    _ = ReceiveAudioFromSocketAsync(_udpUnicastReceiver, ct);
                }
            }
        }
    }

    /// <summary>
    /// Tries the preferred port first, then every other port in the range in ascending order, and
    /// finally port 0, which lets the OS choose. It returns the first socket that binds, or null if
    /// none does.
    /// </summary>
    private static UdpClient? BindDedicatedUnicastSocket(int preferredPort, int rangeStart, int rangeEnd)
    {
        var candidates = new List<int>();
        if (preferredPort >= rangeStart && preferredPort <= rangeEnd)
        {
            candidates.Add(preferredPort);
        }

        // The preferred port is filtered out here so that it is not tried twice.
        candidates.AddRange(Enumerable.Range(rangeStart, rangeEnd - rangeStart + 1)
            .Where(p => p != preferredPort));

        // Last resort: let the OS pick any free port.
        candidates.Add(0);

        foreach (var port in candidates)
        {
            UdpClient? client = null;
            try
            {
                client = new UdpClient();
                // Exclusive use makes a port already held by another process fail to bind, which
                // pushes the search to the next candidate instead of sharing the port.
                client.Client.ExclusiveAddressUse = true;
                client.Client.ReceiveBufferSize = 1024 * 1024;
                client.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                return client;
            }
            catch
            {
                // The failed socket is closed before the next attempt so its handle is not leaked.
                try { client?.Close(); } catch { }
            }
        }

        return null;
    }

    /// <summary>
    /// Tears down and rebuilds render and capture under _audioDeviceLock. The device-change handler
    /// calls this, and so may any caller after changing the preferred device ids.
    /// </summary>
    public void RestartAudioHardware()
    {
        lock (_audioDeviceLock)
        {
            StopAudioHardwareInternal();

            var renderDevice = _deviceManager.ResolveRenderDevice(PreferredRenderDeviceId);
            // A mixer is built only if a WASAPI render device resolves or a WaveOut device exists.
            // With neither, _mixer stays null and remote streams created later are never heard.
            if (renderDevice is not null || WaveOut.DeviceCount > 0)
            {
                // IEEE float mono at 48 kHz matches RemoteVoiceStream. With ReadFully, the mixer
                // returns full buffers of silence when it has no inputs, so the output device
                // keeps running.
                _mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1))
                {
                    ReadFully = true
                };
                // Existing streams belonged to the mixer just discarded. Clearing them makes the
                // next packet or local push recreate each stream, which adds it to the new mixer.
                _remoteStreams.Clear();
                // Render chain: the mixer sums all streams, the limiter rounds off peaks, and the
                // tap hands the final samples to session recording before the device sees them.
                var masterProvider = new SessionRecordingTapProvider(new MasterSoftLimiterProvider(_mixer), OnMixerRenderedSamples);

                var renderOpened = false;
                if (renderDevice is not null)
                {
                    try
                    {
                        // Shared-mode WASAPI with event sync and 30 ms latency, fed 32-bit float
                        // directly.
                        var wasapiOut = new WasapiOut(renderDevice, AudioClientShareMode.Shared, useEventSync: true, latency: 30);
                        wasapiOut.Init(masterProvider, convertTo16Bit: false);
                        wasapiOut.Play();
                        _render = wasapiOut;
                        renderOpened = true;
                    }
                    catch
                    {
                        // Fall through to WaveOut below.
                    }
                }

                // Fallback is the default WaveOut device with 60 ms latency. It needs 16-bit
                // samples, hence ToWaveProvider16.
                if (!renderOpened && WaveOut.DeviceCount > 0)
                {
                    try
                    {
                        var waveOut = new WaveOutEvent { DesiredLatency = 60 };
                        waveOut.Init(masterProvider.ToWaveProvider16());
                        waveOut.Play();
                        _render = waveOut;
                    }
                    catch
                    {
                        // No usable render device.
                    }
                }
            }

            var captureDevice = _deviceManager.ResolveCaptureDevice(PreferredCaptureDeviceId);
            if (captureDevice is not null || WaveInEvent.DeviceCount > 0)
            {
                // Resampler and gate state restart from zero so that a new device does not inherit
                // phase or hold time from the old one.
                _pcmAccumCount = 0;
                _resamplePos = 0;
                _prevCaptureSample = 0f;
                _lastCaptureRate = 0;
                _gateHoldRemaining = 0;

                var captureOpened = false;
                if (captureDevice is not null)
                {
                    try
                    {
                        // WASAPI capture delivers 20 ms buffers in the device's own mix format;
                        // ConvertCaptureTo48kMono16Smooth handles any rate, channel count and
                        // sample width it reports.
                        var wasapiCapture = new WasapiCapture(captureDevice, useEventSync: true, audioBufferMillisecondsLength: 20);
                        wasapiCapture.DataAvailable += OnCaptureDataAvailable;
                        _capture = wasapiCapture;
                        wasapiCapture.StartRecording();
                        captureOpened = true;
                    }
                    catch
                    {
                        // If StartRecording threw after _capture was set, the handler is detached
                        // and the device released before the WaveIn fallback is tried.
                        if (_capture is not null)
                        {
                            _capture.DataAvailable -= OnCaptureDataAvailable;
                            try
                            {
                                _capture.Dispose();
                            }
                            catch
                            {
                                // Ignore partial capture cleanup errors.
                            }

                            _capture = null;
                        }
                        // Fall through to WaveInEvent below.
                    }
                }

                if (!captureOpened && WaveInEvent.DeviceCount > 0)
                {
                    try
                    {
                        // The fallback always opens device 0 as 48 kHz 16-bit mono, so its buffers
                        // take the pass-through branch of the converter.
                        var waveIn = new WaveInEvent
                        {
                            DeviceNumber = 0,
                            WaveFormat = new WaveFormat(SampleRate, 16, 1),
                            BufferMilliseconds = 20
                        };
                        waveIn.DataAvailable += OnCaptureDataAvailable;
                        _capture = waveIn;
                        waveIn.StartRecording();
                    }
                    catch
                    {
                        if (_capture is not null)
                        {
                            _capture.DataAvailable -= OnCaptureDataAvailable;
                            try
                            {
                                _capture.Dispose();
                            }
                            catch
                            {
                                // Ignore partial capture cleanup errors.
                            }

                            _capture = null;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ignored before Start and after Dispose. The restart waits 400 ms so that a burst of device
    /// notifications settles first, and it checks again in case the engine was stopped meanwhile.
    /// </summary>
    private void OnHardwareDevicesChanged()
    {
        if (_cts is null || _cts.IsCancellationRequested)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            await Task.Delay(400).ConfigureAwait(false);
            if (_cts is not null && !_cts.IsCancellationRequested)
            {
                RestartAudioHardware();
            }
        });
    }

    // ==========================================================================
    // CAPTURE: resample to 48 kHz mono PCM16 and split into 10 ms frames
    // ==========================================================================
    private void OnCaptureDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Runs on the capture device's thread, and every frame it completes is encoded and queued
        // on that same thread.
        if (e.BytesRecorded <= 0 || _capture is null)
        {
            return;
        }

        var fmt = _capture.WaveFormat;
        // Sizes the 48 kHz output from the byte count scaled by 48000 over the source rate, with
        // 3840 bytes of slack. The byte count includes every channel and sample width, so the
        // estimate over-allocates. For example, a 20 ms stereo float buffer at 48 kHz is 7680
        // bytes, giving 7680 + 3840 = 11520 bytes for at most 1920 bytes of output.
        var estimatedMaxOut = (int)(e.BytesRecorded * (SampleRate / (double)Math.Max(8000, fmt.SampleRate))) + 3840;
        var upsampledData48k = new byte[Math.Max(3840, estimatedMaxOut)];

        int total48kBytes = ConvertCaptureTo48kMono16Smooth(e.Buffer, e.BytesRecorded, fmt, upsampledData48k.AsSpan());
        if (total48kBytes <= 0)
        {
            return;
        }

        int srcOffset = 0;
        while (srcOffset < total48kBytes)
        {
            // Copies only what fits in the accumulator. The inner loop drains whole frames each
            // pass, so space always frees up before the next copy.
            int copy = Math.Min(_pcmAccumBuffer.Length - _pcmAccumCount, total48kBytes - srcOffset);
            Buffer.BlockCopy(upsampledData48k, srcOffset, _pcmAccumBuffer, _pcmAccumCount, copy);
            _pcmAccumCount += copy;
            srcOffset += copy;

            while (_pcmAccumCount >= FrameBytesPcm16)
            {
                // The slice is valid only until the shift below overwrites it.
                // ProcessAndSend10MsFrame copies the samples into its own arrays first.
                ProcessAndSend10MsFrame(_pcmAccumBuffer.AsSpan(0, FrameBytesPcm16), LocalChannelId);

                int remaining = _pcmAccumCount - FrameBytesPcm16;
                if (remaining > 0)
                {
                    // Leftover bytes move to the front. For example, 1000 accumulated bytes send
                    // one 960-byte frame and keep 40.
                    Buffer.BlockCopy(_pcmAccumBuffer, FrameBytesPcm16, _pcmAccumBuffer, 0, remaining);
                }
                _pcmAccumCount = remaining;
            }
        }
    }

    // ==========================================================================
    // GATE-HOLD ENVELOPE: 35 frames (350 ms) hold after the last loud frame
    // ==========================================================================
    private void ProcessAndSend10MsFrame(Span<byte> pcm16Frame, ushort channelId, bool bypassGateAndMicMute = false)
    {
        // Converts the frame to floats, applies gain and soft clipping except for media, then runs
        // the meter, gate, loopback, recording and encoding steps in that order. Media frames pass
        // with bypassGateAndMicMute set and skip everything up to encoding.
        double sumSquares = 0;
        var normSamples = new float[FrameSamples];

        for (int i = 0; i < FrameSamples; i++)
        {
            float f = BinaryPrimitives.ReadInt16LittleEndian(pcm16Frame.Slice(i * 2, 2)) / 32768f;

            // Media frames skip input gain and soft clipping
            if (!bypassGateAndMicMute)
            {
                f *= InputGain;

                // Soft clip above +/-0.95
                if (f > 0.95f)
                {
                    // The region above 0.95 bends toward 1.0 without reaching it. For example, f =
                    // 1.05 gives 0.95 + 0.05 × tanh(1.0) ≈ 0.95 + 0.05 × 0.762 ≈ 0.988.
                    f = 0.95f + 0.05f * MathF.Tanh((f - 0.95f) * 10f);
                }
                else if (f < -0.95f)
                {
                    f = -0.95f + 0.05f * MathF.Tanh((f + 0.95f) * 10f);
                }
            }

            normSamples[i] = f;
            sumSquares += f * f;
        }

        // This RMS uses the samples after gain and clipping, so raising InputGain also makes the
        // gate open more easily.
        float rms = MathF.Sqrt((float)(sumSquares / FrameSamples));

        // ==========================================================================
        // GATE STATE-MACHINE: hangs open for 350 ms after the last frame above the
        // threshold so natural speech pauses don't close it; the last 5 frames
        // fade out linearly.
        // ==========================================================================
        float gateEnv = 1.0f;
        if (!bypassGateAndMicMute)
        {
            // The meter scales RMS by 4.2 and caps it at 1, so an RMS of about 0.24 fills it.
            // Muting shows 0 but does not stop the gate from updating.
            float visMeterValue = MathF.Min(1.0f, rms * 4.2f);
            LocalVoiceLevelChanged?.Invoke(IsLocalMicMuted ? 0f : visMeterValue);

            // A near-zero threshold bypasses the gate entirely
            bool isZeroThresholdBypass = NoiseGateThreshold <= 0.0005f;

            // A loud frame reloads 35. On quiet frames the count falls 34 … 5 at full level, then
            // 4, 3, 2, 1 give envelopes 0.8, 0.6, 0.4, 0.2, and at 0 runInputGate turns false. So
            // 34 frames follow the last loud one, and the final four are faded.
            if (isZeroThresholdBypass || rms >= NoiseGateThreshold)
            {
                _gateHoldRemaining = GateHoldFrames;
            }
            else if (_gateHoldRemaining > 0)
            {
                _gateHoldRemaining--;
                if (_gateHoldRemaining < GateFadeFrames)
                {
                    gateEnv = _gateHoldRemaining / (float)GateFadeFrames;
                }
            }

            // While muted, nothing is monitored, recorded or sent, but the hold counter keeps
            // running.
            bool runInputGate = !IsLocalMicMuted && (isZeroThresholdBypass || _gateHoldRemaining > 0);

            // Local loopback monitor
            if (IsLoopbackTestEnabled && runInputGate)
            {
                var loopbackFrameScaled = new float[FrameSamples];
                for (int i = 0; i < FrameSamples; i++)
                {
                    loopbackFrameScaled[i] = normSamples[i] * gateEnv;
                }

                // The loopback stream under reserved id 65001 is created on first use and plays
                // the gated mic locally through the mixer.
                var loopbackStream = _remoteStreams.GetOrAdd(65001, id => CreateRemoteStream(id, isDirectLocal: true));
                loopbackStream.PushDirectFloats(loopbackFrameScaled);
            }

            // Session recording: push mic only while the gate is open
            if (IsSessionRecording && !IsLocalMicMuted && runInputGate)
            {
                // Only gated, unmuted mic audio enters the recording ring, so silence between
                // phrases is not recorded from the mic.
                PushLocalMicSamplesForSessionRecording(normSamples, gateEnv);
            }

            // Nothing is sent while transmit is off or the gate is closed.
            if (!IsTransmitEnabled || !runInputGate)
            {
                // Media frames never reach this check, so a media broadcast is sent even while
                // IsTransmitEnabled is false.
                return;
            }
        }

        var shortSamples = new short[FrameSamples];
        for (int i = 0; i < FrameSamples; i++)
        {
            // gateEnv scales the fade frames here. Media frames always use 1.0, and the clamp
            // keeps 1.0 × 32767 within range.
            shortSamples[i] = (short)Math.Clamp(normSamples[i] * gateEnv * 32767f, short.MinValue, short.MaxValue);
        }

        // Read once so that the payload and header byte agree even if CodecMode changes during
        // this call.
        var codec = CodecMode;
        byte[] packet;
        if (codec == AudioCodecMode.Opus)
        {
            // A 256-byte ceiling is enough for one 10 ms frame at 64 kbit/s, which averages about
            // 80 bytes.
            var opusBuffer = new byte[256];
            int opusLen;
            // The capture thread and the media task can both encode at the same moment, and the
            // encoder keeps state between frames.
            lock (_opusEncoder)
            {
                opusLen = _opusEncoder.Encode(shortSamples.AsSpan(0, FrameSamples), FrameSamples, opusBuffer, opusBuffer.Length);
            }

            packet = new byte[12 + opusLen];
            Buffer.BlockCopy(opusBuffer, 0, packet, 12, opusLen);
        }
        else
        {
            // A PCM payload is the 480 samples as little-endian 16-bit values: 12 + 960 = 972
            // bytes.
            packet = new byte[12 + FrameBytesPcm16];
            for (int i = 0; i < FrameSamples; i++)
            {
                BinaryPrimitives.WriteInt16LittleEndian(packet.AsSpan(12 + (i * 2), 2), shortSamples[i]);
            }
        }

        // Header layout: bytes 0–1 are 'L' and 'G', byte 2 the codec, byte 3 zero, bytes 4–5 the
        // sender id, bytes 6–7 the channel id, and bytes 8–11 the sequence number, all
        // little-endian. ReceiveAudioFromSocketAsync reads these same offsets.
        packet[0] = (byte)'L';
        packet[1] = (byte)'G';
        packet[2] = (byte)codec;
        packet[3] = 0;
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(4, 2), _localSenderId);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(6, 2), channelId);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8, 4), Interlocked.Increment(ref _sequence));

        // With DropOldest, TryWrite succeeds until the channel is completed in Dispose; after
        // that, packets are dropped.
        _txChannel?.Writer.TryWrite(packet);
    }

    /// <summary>
    /// The single consumer of _txChannel. Every packet goes to the multicast group once per
    /// interface sender, then to each unicast target. A send failure is skipped without stopping
    /// the loop, and the counters grow only for sends that returned.
    /// </summary>
    private async Task SendAudioLoopAsync(ChannelReader<byte[]> reader, CancellationToken ct)
    {
        try
        {
            await foreach (var packet in reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // _udpSender is nulled in Dispose, so packets still queued at that point are
                // skipped instead of throwing.
                var sender = _udpSender;
                if (sender is null)
                {
                    continue;
                }

                // Multicast out of every LAN interface
                if (_multicastSenders.Count > 0)
                {
                    // For example, three interfaces and two unicast targets make each packet count
                    // five times in PacketsSent.
                    for (var i = 0; i < _multicastSenders.Count; i++)
                    {
                        try
                        {
                            _multicastSenders[i].Send(packet, packet.Length, _multicastEndpoint);
                            Interlocked.Increment(ref _packetsSent);
                            Interlocked.Add(ref _bytesSent, packet.Length);
                        }
                        catch { }
                    }
                }
                else
                {
                    try
                    {
                        sender.Send(packet, packet.Length, _multicastEndpoint);
                        Interlocked.Increment(ref _packetsSent);
                        Interlocked.Add(ref _bytesSent, packet.Length);
                    }
                    catch { }
                }

                // A snapshot, so a concurrent UpdateUnicast* call does not change the list in the
                // middle of a packet.
                var targets = _unicastTargets;
                for (var t = 0; t < targets.Length; t++)
                {
                    try
                    {
                        sender.Send(packet, packet.Length, targets[t]);
                        Interlocked.Increment(ref _packetsSent);
                        Interlocked.Add(ref _bytesSent, packet.Length);
                    }
                    catch { }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// One instance runs per receive socket, the shared multicast port and the dedicated unicast
    /// port. Both loops feed the same per-sender streams, so a packet arriving on both paths is
    /// queued once, because EnqueuePacket keeps only the first copy of a sequence number.
    /// </summary>
    private async Task ReceiveAudioFromSocketAsync(UdpClient socket, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Closing the socket in Dispose ends a pending receive with an exception. The
                // catch-all below swallows it, and the loop then exits on the cancelled token.
                var result = await socket.ReceiveAsync(ct).ConfigureAwait(false);
                var buffer = result.Buffer;

                // Rejects anything not longer than the 12-byte header or not starting with 'L'
                // 'G'.
                if (buffer.Length <= 12 || buffer[0] != 'L' || buffer[1] != 'G')
                {
                    continue;
                }

                var senderId = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(4, 2));
                // Multicast loopback returns this engine's own packets, and they are dropped here.
                if (senderId == _localSenderId)
                {
                    continue;
                }

                var channelId = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(6, 2));
                var seq = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(8, 4));
                // The codec byte is cast without validation. Later decoding treats any value other
                // than Opus as PCM.
                var incomingCodec = (AudioCodecMode)buffer[2];

                bool listens;
                lock (SubscribedChannels)
                {
                    listens = SubscribedChannels.Contains(channelId);
                }

                // Muted speakers drop packets before they are counted or buffered. When muting
                // ends, each stream's 500 ms long-gap rule restarts its buffering.
                if (!listens || IsSpeakerMuted)
                {
                    continue;
                }

                Interlocked.Increment(ref _packetsReceived);
                // GetOrAdd creates the stream, and adds it to the mixer, on the first packet from
                // a sender; the payload after the header is then queued. The lock keeps the two
                // receive loops from both creating a stream for the same new sender.
                RemoteVoiceStream remote;
                lock (_remoteStreams)
                {
                    remote = _remoteStreams.GetOrAdd(senderId, id => CreateRemoteStream(id, false));
                }
                remote.EnqueuePacket(seq, incomingCodec, buffer, 12, buffer.Length - 12);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Continue loop
            }
        }
    }

    /// <summary>
    /// Builds a stream and adds it to the current mixer. Levels and PCM taps are forwarded only for
    /// ids below 65000, so local sources never show up as remote speakers.
    /// </summary>
    private RemoteVoiceStream CreateRemoteStream(ushort senderId, bool isDirectLocal)
    {
        var stream = new RemoteVoiceStream(
            senderId,
            isDirectLocal,
            needsPcmTap: () => RenderedAudioTap is not null,
            onFramePlayed: (sid, level, pcmTap) =>
            {
                if (sid < 65000)
                {
                    RemoteVoiceLevelChanged?.Invoke(sid, level);
                    if (pcmTap is not null && RenderedAudioTap is not null)
                    {
                        RenderedAudioTap(pcmTap, pcmTap.Length);
                    }
                }
            },
            onFecRecovered: () => Interlocked.Increment(ref _fecRecoveredFrames),
            onPlcConcealed: () => Interlocked.Increment(ref _plcFrames));
        // If no mixer exists yet, the stream is only kept in the dictionary and stays silent until
        // RestartAudioHardware clears the streams and a new packet recreates it.
        lock (_audioDeviceLock)
        {
            _mixer?.AddMixerInput(stream);
        }

        return stream;
    }

    /// <summary>
    /// Every 1.5 s it reports level 0 for remote senders silent more than 450 ms and removes those
    /// silent more than 15 s. Cancellation makes Task.Delay throw, which ends the task.
    /// </summary>
    private async Task CleanupIdleStreamsLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(1500, ct).ConfigureAwait(false);
            var now = DateTime.UtcNow;

            foreach (var kvp in _remoteStreams)
            {
                var timeSinceLast = (now - kvp.Value.LastPacketUtc).TotalMilliseconds;
                if (kvp.Key < 65000 && timeSinceLast > 450)
                {
                    RemoteVoiceLevelChanged?.Invoke(kvp.Key, 0f);
                }

                // Ids of 65000 and above are never removed, so the media, loopback and tone
                // streams persist until RestartAudioHardware clears them.
                if (kvp.Key < 65000 && timeSinceLast > 15000 && _remoteStreams.TryRemove(kvp.Key, out var removed))
                {
                    lock (_audioDeviceLock)
                    {
                        try { _mixer?.RemoveMixerInput(removed); } catch { }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Stops any running broadcast and streams the file on a pool thread. Each 10 ms frame is
    /// pushed to the local stream 65000 and also encoded and sent on channelId.
    /// </summary>
    public void StartMediaBroadcast(string filePath, ushort channelId = 0)
    {
        StopMediaBroadcast();
        _mediaCts = new CancellationTokenSource();
        var ct = _mediaCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                // The reader is disposed when the task ends, whether playback finished, was
                // cancelled or failed.
                using var reader = new AudioFileReader(filePath);
                _mediaReader = reader;

                ISampleProvider srcProvider = reader;
                // Multichannel input is downmixed to mono first and then resampled to 48 kHz, so
                // every Read below yields 48 kHz mono.
                if (srcProvider.WaveFormat.Channels > 1)
                {
                    srcProvider = new StereoToMonoSampleProvider(srcProvider);
                }

                if (srcProvider.WaveFormat.SampleRate != SampleRate)
                {
                    srcProvider = new WdlResamplingSampleProvider(srcProvider, SampleRate);
                }

                var mediaStream = _remoteStreams.GetOrAdd(65000, id => CreateRemoteStream(id, isDirectLocal: true));

                var frame = new float[FrameSamples];
                var frameBytes = new byte[FrameBytesPcm16];

                var timer = System.Diagnostics.Stopwatch.StartNew();
                long framesSent = 0;

                while (!ct.IsCancellationRequested)
                {
                    // While paused, the clock and frame count reset, so resuming does not send a
                    // burst of frames to catch up with the paused time.
                    if (_isMediaPaused)
                    {
                        await Task.Delay(30, ct).ConfigureAwait(false);
                        timer.Restart();
                        framesSent = 0;
                        continue;
                    }

                    int read = srcProvider.Read(frame, 0, FrameSamples);
                    if (read <= 0)
                    {
                        // Raised only when the file runs out. Cancellation or a read error ends
                        // the task without this event.
                        MediaPlaybackEnded?.Invoke();
                        break;
                    }

                    // A new array per frame because PushDirectFloats queues the reference; reusing
                    // one array would overwrite frames still waiting in the queue.
                    var floatData = new float[FrameSamples];
                    for (int i = 0; i < FrameSamples; i++)
                    {
                        // A short final read is padded with zeros to a full 480-sample frame.
                        var val = i < read ? frame[i] : 0f;
                        floatData[i] = val;
                        var outShort = (short)Math.Clamp(val * 32767f, short.MinValue, short.MaxValue);
                        BinaryPrimitives.WriteInt16LittleEndian(frameBytes.AsSpan(i * 2, 2), outShort);
                    }

                    mediaStream.PushDirectFloats(floatData);
                    ProcessAndSend10MsFrame(frameBytes.AsSpan(), channelId, bypassGateAndMicMute: true);

                    // Progress is reported on frames 0, 25, 50 and so on, i.e. every 250 ms of
                    // audio.
                    if (framesSent % 25 == 0)
                    {
                        MediaProgressChanged?.Invoke(reader.CurrentTime.TotalSeconds, reader.TotalTime.TotalSeconds);
                    }

                    framesSent++;
                    // Sleeps against the total elapsed time, not per frame. For example, after
                    // frame 100 the target is 1000 ms; if 985 ms have passed it waits 15 ms, so
                    // late wakeups are made up on later frames.
                    var expectedMs = framesSent * FrameMs;
                    var actualMs = timer.ElapsedMilliseconds;
                    var delayMs = expectedMs - actualMs;
                    if (delayMs > 1)
                    {
                        await Task.Delay((int)delayMs, ct).ConfigureAwait(false);
                    }
                }
            }
            catch
            {
                // Ignore media read exceptions.
            }
        }, ct);
    }

    /// <summary>
    /// Only sets the flag. The media task notices it within one frame or one 30 ms wait.
    /// </summary>
    public void SetMediaPaused(bool paused)
    {
        _isMediaPaused = paused;
    }

    /// <summary>
    /// Plays three 160 ms sine notes into local stream 65002 on a pool thread. The tone goes only
    /// to the mixer and is never encoded or sent.
    /// </summary>
    public void PlayHeadsetTestTone()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // Secondary quiet test tone stream (ID 65002) to check headphone output
                var stream = _remoteStreams.GetOrAdd(65002, id => CreateRemoteStream(id, isDirectLocal: true));
                // Each note lasts 16 frames, so the three notes take 3 × 160 = 480 ms.
                var freqs = new[] { 523.25, 659.25, 783.99 }; // 3 notes (~480 ms)
                foreach (var freq in freqs)
                {
                    for (int f = 0; f < 16; f++) // 16 * 10ms = 160ms per note
                    {
                        var samples = new float[FrameSamples];
                        for (int s = 0; s < FrameSamples; s++)
                        {
                            // Time restarts at zero for each note, so every note starts at sine
                            // phase zero.
                            double t = (f * FrameSamples + s) / (double)SampleRate;
                            // Envelope: short fade-in and fade-out to prevent clicking
                            double env = Math.Min(1.0, (f * FrameSamples + s) / 400.0) * Math.Min(1.0, ((16 - f) * FrameSamples - s) / 600.0);
                            // The envelope ramps in over the first 400 samples (about 8 ms) and
                            // out over the last 600 (12.5 ms) of each note. Peak amplitude is
                            // 0.42, and the Max(0, …) guards the fade term against going negative.
                            samples[s] = (float)Math.Sin(2 * Math.PI * freq * t) * 0.42f * (float)Math.Max(0, env);
                        }
                        stream.PushDirectFloats(samples);
                        // Pacing by Task.Delay usually runs slower than real time. The stream's
                        // direct queue keeps at most 13 frames, so timing drift never builds
                        // latency.
                        await Task.Delay(FrameMs).ConfigureAwait(false);
                    }
                }
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Cancelling makes the media task's next delay throw and end it. Pause resets so that the next
    /// broadcast starts unpaused.
    /// </summary>
    public void StopMediaBroadcast()
    {
        _mediaCts?.Cancel();
        _mediaCts?.Dispose();
        _mediaCts = null;
        _isMediaPaused = false;
    }

    /// <summary>
    /// Turns one capture buffer into 48 kHz mono 16-bit PCM and returns the bytes written to dst.
    /// Channels are averaged per frame. At 48 kHz samples are copied across; at other rates a
    /// linear-interpolating resampler keeps its fractional position between calls.
    /// </summary>
    private int ConvertCaptureTo48kMono16Smooth(byte[] src, int srcBytes, WaveFormat fmt, Span<byte> dst)
    {
        int channels = Math.Max(1, fmt.Channels);
        int bytesPerSample = fmt.BitsPerSample / 8;
        // Sample widths below 8 bits, or a zero width, produce no output.
        if (bytesPerSample <= 0)
            return 0;

        // A trailing partial frame in the buffer is ignored.
        int inFrames = srcBytes / (bytesPerSample * channels);
        if (inFrames <= 0)
            return 0;

        // Reset accumulator on sample-rate jump.
        if (_lastCaptureRate != fmt.SampleRate)
        {
            // A new rate invalidates the carried phase and previous sample.
            _lastCaptureRate = fmt.SampleRate;
            _resamplePos = 0.0;
            _prevCaptureSample = 0f;
        }

        // Pass-through when capture is already 48 kHz.
        if (fmt.SampleRate == SampleRate)
        {
            int copyFrames = Math.Min(inFrames, dst.Length / 2);
            for (int i = 0; i < copyFrames; i++)
            {
                float inSample = ReadMonoSample(src, i, channels, bytesPerSample, fmt.Encoding);
                var outS = (short)Math.Clamp(inSample * 32767f, short.MinValue, short.MaxValue);
                BinaryPrimitives.WriteInt16LittleEndian(dst.Slice(i * 2, 2), outS);
            }
            // Kept current so that a later switch to resampling starts from the real last sample.
            _prevCaptureSample = ReadMonoSample(src, inFrames - 1, channels, bytesPerSample, fmt.Encoding);
            return copyFrames * 2;
        }

        // Step 1: Decode all source frames to continuous float [-1.0..+1.0] array
        var floats = new float[inFrames];
        for (int i = 0; i < inFrames; i++)
        {
            floats[i] = ReadMonoSample(src, i, channels, bytesPerSample, fmt.Encoding);
        }

        // Step 2: Fractional linear resampler from true source rate -> 48,000 Hz
        double ratio = fmt.SampleRate / (double)SampleRate;
        // Capacity in samples; the loop stops early if dst fills, and the unused input is then
        // skipped.
        int outCapacity = dst.Length / 2;
        int outFrames = 0;

        // _resamplePos is measured in source frames and grows by source rate over 48000 per output
        // sample. For example, 441 frames at 44.1 kHz step by 0.91875 from 0 up to 440.08, which
        // gives exactly 480 outputs.
        while (_resamplePos < inFrames && outFrames < outCapacity)
        {
            int idx0 = (int)Math.Floor(_resamplePos);
            double frac = _resamplePos - idx0;

            // After the subtraction below, the position is never negative, so each output takes s0
            // from the current buffer.
            float s0 = (idx0 < 0) ? _prevCaptureSample : floats[idx0];
            // At the buffer's end, the next sample is held at the last value instead of reading
            // ahead into the next buffer.
            float s1 = (idx0 + 1 < inFrames) ? floats[idx0 + 1] : floats[inFrames - 1];

            float interpolated = s0 + ((s1 - s0) * (float)frac);

            var outS = (short)Math.Clamp(interpolated * 32767f, short.MinValue, short.MaxValue);
            BinaryPrimitives.WriteInt16LittleEndian(dst.Slice(outFrames * 2, 2), outS);

            outFrames++;
            _resamplePos += ratio;
        }

        // Rebases the position to the next buffer. For example, ending at 441.0 after 441 frames
        // gives 0.0, so the next call starts exactly on its first sample.
        _resamplePos -= inFrames;
        _prevCaptureSample = floats[inFrames - 1];
        return outFrames * 2;
    }

    /// <summary>
    /// Averages all channels of one interleaved frame into a float in roughly [-1, 1]. Only 32-bit
    /// IEEE float, 16-bit PCM and 32-bit integer PCM are read; any other width contributes zeros
    /// and so yields silence.
    /// </summary>
    private static float ReadMonoSample(byte[] src, int frameIdx, int channels, int bytesPerSample, WaveFormatEncoding encoding)
    {
        int frameOffset = frameIdx * channels * bytesPerSample;
        float mixedFrame = 0;

        for (int ch = 0; ch < channels; ch++)
        {
            int sampleOffset = frameOffset + (ch * bytesPerSample);
            if (encoding == WaveFormatEncoding.IeeeFloat && bytesPerSample == 4)
            {
                mixedFrame += BitConverter.ToSingle(src, sampleOffset);
            }
            else if (bytesPerSample == 2)
            {
                mixedFrame += BinaryPrimitives.ReadInt16LittleEndian(src.AsSpan(sampleOffset, 2)) / 32768f;
            }
            else if (bytesPerSample == 4)
            {
                // Dividing by int.MaxValue instead of 2^31 lets the most negative value reach just
                // below -1.
                mixedFrame += BinaryPrimitives.ReadInt32LittleEndian(src.AsSpan(sampleOffset, 4)) / (float)int.MaxValue;
            }
        }

        return mixedFrame / channels;
    }

    /// <summary>
    /// Callers must hold _audioDeviceLock. The capture handler is detached before stopping, so a
    /// late DataAvailable cannot run against a disposed device.
    /// </summary>
    private void StopAudioHardwareInternal()
    {
        try
        {
            if (_capture is not null)
            {
                _capture.DataAvailable -= OnCaptureDataAvailable;
                _capture.StopRecording();
                _capture.Dispose();
            }
        }
        catch { }
        _capture = null;

        try
        {
            _render?.Stop();
            _render?.Dispose();
        }
        catch { }
        _render = null;
        // Dropping the mixer leaves the old streams in _remoteStreams until RestartAudioHardware
        // clears them.
        _mixer = null;
    }

    /// <summary>
    /// Closes any previous recording, creates the target directory, resets the mic ring and opens a
    /// 48 kHz 16-bit mono WAV. Samples are written only while a render device pulls audio through
    /// the tap.
    /// </summary>
    public string StartSessionRecording(string outputWavPath)
    {
        StopSessionRecording();

        var dir = Path.GetDirectoryName(outputWavPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        lock (_sessionRecLock)
        {
            _sessionMicWritePos = 0;
            _sessionMicReadPos = 0;
            _sessionMicCount = 0;

            // The writer is created and the flag set under the same lock the render tap uses, so
            // the tap never sees the flag set without a writer.
            _sessionWavWriter = new WaveFileWriter(outputWavPath, new WaveFormat(SampleRate, 16, 1));
            SessionRecordingPath = outputWavPath;
            SessionRecordingStartedUtc = DateTime.UtcNow;
            IsSessionRecording = true;
        }

        return outputWavPath;
    }

    /// <summary>
    /// Returns the last recording's path, or the empty string if none was started. Calling it when
    /// not recording is harmless.
    /// </summary>
    public string StopSessionRecording()
    {
        string path;
        WaveFileWriter? writer;

        lock (_sessionRecLock)
        {
            // Clearing the flag and taking the writer under the lock means no render callback
            // writes after this point.
            IsSessionRecording = false;
            path = SessionRecordingPath;
            writer = _sessionWavWriter;
            _sessionWavWriter = null;
            _sessionMicWritePos = 0;
            _sessionMicReadPos = 0;
            _sessionMicCount = 0;
        }

        // Flush and dispose run after the lock is released, so the render thread is never blocked
        // by file I/O. Disposing the writer completes the WAV header lengths.
        if (writer is not null)
        {
            try
            {
                writer.Flush();
            }
            catch
            {
            }

            try
            {
                writer.Dispose();
            }
            catch
            {
            }
        }

        return path;
    }

    /// <summary>
    /// Appends one gated mic frame to the 2 s ring. When the ring is full, each new sample
    /// overwrites the oldest and moves the read index past it, so the newest 96000 samples always
    /// remain.
    /// </summary>
    private void PushLocalMicSamplesForSessionRecording(float[] normSamples, float gateEnv)
    {
        lock (_sessionRecLock)
        {
            if (!IsSessionRecording)
            {
                return;
            }

            int cap = _sessionLocalMicRing.Length;
            for (int i = 0; i < normSamples.Length; i++)
            {
                // gateEnv is applied here so the recording hears the same fade as the transmitted
                // frame.
                _sessionLocalMicRing[_sessionMicWritePos] = normSamples[i] * gateEnv;
                _sessionMicWritePos = (_sessionMicWritePos + 1) % cap;
                if (_sessionMicCount < cap)
                {
                    _sessionMicCount++;
                }
                else
                {
                    _sessionMicReadPos = (_sessionMicReadPos + 1) % cap;
                }
            }
        }
    }

    /// <summary>
    /// Called from the render thread with every block the device pulls. It pairs each mixed sample
    /// with the next queued mic sample, or 0 when the ring is empty, sums and clamps them, and
    /// appends the block to the WAV.
    /// </summary>
    private void OnMixerRenderedSamples(float[] remoteBuffer, int offset, int count)
    {
        // Cheap check without the lock. It is repeated under the lock because StopSessionRecording
        // may run in between.
        if (!IsSessionRecording || count <= 0)
        {
            return;
        }

        lock (_sessionRecLock)
        {
            if (!IsSessionRecording || _sessionWavWriter is null)
            {
                return;
            }

            var pcm = new byte[count * 2];
            int cap = _sessionLocalMicRing.Length;

            // The mixed block already includes every mixer input, so media, tone and loopback
            // streams are recorded along with remote voices.
            for (int i = 0; i < count; i++)
            {
                float remoteSample = remoteBuffer[offset + i];
                float localSample = 0f;
                if (_sessionMicCount > 0)
                {
                    localSample = _sessionLocalMicRing[_sessionMicReadPos];
                    _sessionMicReadPos = (_sessionMicReadPos + 1) % cap;
                    _sessionMicCount--;
                }

                float mixed = Math.Clamp(remoteSample + localSample, -1f, 1f);
                // The clamp keeps the sum within [-1, 1], so the cast stays within 16 bits.
                var pcm16 = (short)(mixed * 32767f);
                BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2, 2), pcm16);
            }

            _sessionWavWriter.Write(pcm, 0, pcm.Length);
        }
    }

    /// <summary>
    /// Stops recording and media first, then cancels background loops and completes the transmit
    /// channel, stops the devices under their lock, and closes all sockets, which also breaks
    /// pending receives.
    /// </summary>
    public void Dispose()
    {
        StopSessionRecording();
        StopMediaBroadcast();
        _deviceManager.DevicesChanged -= OnHardwareDevicesChanged;

        _cts?.Cancel();
        try
        {
            // Completing the channel ends the send loop even if it misses the cancellation, and
            // makes later TryWrite calls fail.
            _txChannel?.Writer.TryComplete();
        }
        catch { }

        lock (_audioDeviceLock)
        {
            StopAudioHardwareInternal();
        }

        try
        {
            _udpReceiver?.Close();
        }
        catch { }
        try
        {
            _udpUnicastReceiver?.Close();
        }
        catch { }

        foreach (var client in _multicastSenders)
        {
            try
            {
                client.Close();
            }
            catch { }
        }
        _multicastSenders.Clear();
        try
        {
            _udpSender?.Close();
        }
        catch { }

        _udpReceiver = null;
        _udpUnicastReceiver = null;
        _udpSender = null;
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Soft limiter on the summed mix. Samples within ±0.92 pass unchanged; beyond that they bend
    /// toward ±1.0, so several loud streams at once do not hard clip.
    /// </summary>
    internal sealed class MasterSoftLimiterProvider : ISampleProvider
    {
        private readonly ISampleProvider _inner;

        public WaveFormat WaveFormat => _inner.WaveFormat;

        public MasterSoftLimiterProvider(ISampleProvider inner)
        {
            _inner = inner;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _inner.Read(buffer, offset, count);
            for (int i = 0; i < read; i++)
            {
                float sample = buffer[offset + i];

                // Soft knee above +/-0.92 keeps the summed mix from hard clipping.
                if (sample > 0.92f)
                {
                    // For example, a summed 1.2 becomes 0.92 + 0.08 × tanh(2.24) ≈ 0.92 + 0.08 ×
                    // 0.978 ≈ 0.998.
                    buffer[offset + i] = 0.92f + 0.08f * MathF.Tanh((sample - 0.92f) * 8f);
                }
                else if (sample < -0.92f)
                {
                    buffer[offset + i] = -0.92f + 0.08f * MathF.Tanh((sample + 0.92f) * 8f);
                }
            }

            return read;
        }
    }

    /// <summary>
    /// Passes samples through unchanged and calls the callback with each block actually read, after
    /// the limiter has processed it.
    /// </summary>
    private sealed class SessionRecordingTapProvider : ISampleProvider
    {
        private readonly ISampleProvider _inner;
        private readonly Action<float[], int, int> _onRead;

        public WaveFormat WaveFormat => _inner.WaveFormat;

        public SessionRecordingTapProvider(ISampleProvider inner, Action<float[], int, int> onRead)
        {
            _inner = inner;
            _onRead = onRead;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _inner.Read(buffer, offset, count);
            if (read > 0)
            {
                _onRead(buffer, offset, read);
            }

            return read;
        }
    }

    /// <summary>
    /// One sender's playback source for the mixer. Network streams hold Opus or PCM packets in a
    /// sequence-ordered jitter buffer and decode one 10 ms frame at a time when Read runs.
    /// Direct-local streams instead replay float frames pushed by the engine. Queue state is shared
    /// between the receive thread and the render thread under _lock, while decoding stays on the
    /// render thread.
    /// </summary>
    public sealed class RemoteVoiceStream : ISampleProvider
    {
        /// <summary>
        /// The start threshold adapts between 3 and 6 frames (30–60 ms). More than 18 queued frames
        /// (180 ms) triggers trimming, a far-behind play head resumes 8 frames behind the newest,
        /// and at most 4 concealed frames run in a row across a gap.
        /// </summary>
        private const int MinPrebufferFrames = 3;
        private const int MaxPrebufferFrames = 6;
        private const int MaxBufferedFrames = 18;
        private const int TrimTargetFrames = 8;
        private const int MaxPlcStreak = 4;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1);
        public DateTime LastPacketUtc { get; private set; } = DateTime.UtcNow;
        /// <summary>
        /// Volatile read because the render thread changes _adaptivePrebufferFrames while other
        /// threads may read this.
        /// </summary>
        public int CurrentPrebufferMs => Volatile.Read(ref _adaptivePrebufferFrames) * FrameMs;
        public long FecRecoveredCount { get; private set; }
        public long PlcConcealedCount { get; private set; }

        private readonly object _lock = new();
        private readonly ushort _senderId;
        private readonly bool _isDirectLocal;
        private readonly Func<bool> _needsPcmTap;
        private readonly Action<ushort, float, byte[]?> _onFramePlayed;
        private readonly Action? _onFecRecovered;
        private readonly Action? _onPlcConcealed;
        private readonly IOpusDecoder _decoder;
        private readonly short[] _decodeShortBuf = new short[FrameSamples];
        /// <summary>
        /// Sorted by raw sequence number, so the first key is the lowest value received.
        /// </summary>
        private readonly SortedDictionary<uint, EncodedPacket> _packetQueue = new();
        private bool _hasSeq;
        private bool _isPlaying;
        private uint _nextPlaySeq;
        private uint _highestSeq;
        private int _adaptivePrebufferFrames = MinPrebufferFrames;
        private int _plcStreak;
        private int _cleanFramesStreak;
        private readonly Queue<float[]> _directQueue = new();
        /// <summary>
        /// Frame currently being handed out, and how far into it Read has got, so a read that ends
        /// mid-frame resumes at the same sample next time.
        /// </summary>
        private float[]? _currentFrame;
        private int _currentOffset;
        private AudioCodecMode _lastCodec = AudioCodecMode.Opus;

        private sealed record EncodedPacket(AudioCodecMode Codec, byte[] Data);

        public RemoteVoiceStream(ushort senderId, bool isDirectLocal, Func<bool> needsPcmTap,
            Action<ushort, float, byte[]?> onFramePlayed,
            Action? onFecRecovered = null,
            Action? onPlcConcealed = null)
        {
            _senderId = senderId;
            _isDirectLocal = isDirectLocal;
            _needsPcmTap = needsPcmTap;
            _onFramePlayed = onFramePlayed;
            _onFecRecovered = onFecRecovered;
            _onPlcConcealed = onPlcConcealed;
            // Each sender gets its own decoder because Opus decoding, FEC and concealment depend
            // on that stream's previous frames.
            _decoder = OpusCodecFactory.CreateDecoder(SampleRate, 1);
        }

        /// <summary>
        /// Copies the payload so the queue owns its bytes, then updates sequence state under the
        /// lock. The first packet, or one after more than 500 ms of silence, restarts buffering at
        /// its own sequence number.
        /// </summary>
        public void EnqueuePacket(uint seq, AudioCodecMode codec, byte[] buf, int offset, int count)
        {
            var data = new byte[count];
            Buffer.BlockCopy(buf, offset, data, 0, count);

            lock (_lock)
            {
                var now = DateTime.UtcNow;
                // LastPacketUtc is updated even for packets dropped below, so a sender whose
                // packets are all stale still counts as active.
                bool longGap = _hasSeq && (now - LastPacketUtc).TotalMilliseconds > 500;
                LastPacketUtc = now;
                _lastCodec = codec;

                if (!_hasSeq || longGap)
                {
                    _packetQueue.Clear();
                    _hasSeq = true;
                    _isPlaying = false;
                    _nextPlaySeq = seq;
                    _highestSeq = seq;
                    _plcStreak = 0;
                }
                else
                {
                    // Drop stale packets that are clearly behind our play head.
                    if (_isPlaying && (int)(seq - _nextPlaySeq) < 0)
                    {
                        // Signed differences keep wraparound working. For example, next = 5 and
                        // seq = 3 gives -2 and the packet is dropped; next = 1 and seq =
                        // 0xFFFFFFFF also gives -2.
                        return;
                    }

                    // Large forward jump (>80 frames ~ 800 ms) - treat as stream resync.
                    if ((int)(seq - _highestSeq) > 80)
                    {
                        // A jump of more than 80 frames from the highest sequence seen discards
                        // the queue and rebuffers from this packet.
                        _packetQueue.Clear();
                        _isPlaying = false;
                        _nextPlaySeq = seq;
                        _highestSeq = seq;
                        _plcStreak = 0;
                    }
                    else if ((int)(seq - _highestSeq) > 0)
                    {
                        _highestSeq = seq;
                    }
                }

                // A duplicate sequence number keeps the first copy.
                _packetQueue.TryAdd(seq, new EncodedPacket(codec, data));

                // Aggressive jitter trim - keep latency <= ~180 ms when arrivals burst.
                while (_packetQueue.Count > MaxBufferedFrames)
                {
                    // SortedDictionary enumerates keys in ascending order, so the first key is the
                    // oldest queued packet.
                    uint oldestKey = 0;
                    foreach (var k in _packetQueue.Keys)
                    {
                        oldestKey = k;
                        break;
                    }

                    _packetQueue.Remove(oldestKey);
                    // If the dropped packet was at or ahead of the play head, the head moves past
                    // it so the reader does not wait on a frame that is gone.
                    if (_isPlaying && (int)(oldestKey - _nextPlaySeq) >= 0)
                    {
                        _nextPlaySeq = oldestKey + 1;
                    }
                }

                // If play head has fallen far behind, skip forward to a near-live edge
                // rather than replaying heavily concealed PLC frames for hundreds of ms.
                if (_isPlaying && (int)(_highestSeq - _nextPlaySeq) > MaxBufferedFrames)
                {
                    // For example, highest 100 and next 80 differ by 20, more than 18, so playback
                    // jumps to 92 and every key below 92 is pruned.
                    _nextPlaySeq = _highestSeq - (uint)TrimTargetFrames;
                    PruneOlderThan(_nextPlaySeq);
                }
            }
        }

        /// <summary>
        /// Used for local sources. It keeps at most 13 frames queued, dropping the oldest first, so
        /// a stalled mixer resumes near real time instead of replaying a backlog.
        /// </summary>
        public void PushDirectFloats(float[] frameSamples)
        {
            lock (_lock)
            {
                LastPacketUtc = DateTime.UtcNow;
                // Keep local monitor/media latency tight; drop backlog if consumer stalled.
                while (_directQueue.Count > 12)
                {
                    _directQueue.Dequeue();
                }

                _directQueue.Enqueue(frameSamples);
            }
        }

        /// <summary>
        /// Always reports the full count it was asked for. When no frame is ready it fills the rest
        /// with zeros, so the mixer keeps this input instead of removing it for running short.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            int totalWritten = 0;

            while (totalWritten < count)
            {
                if (_currentFrame is null || _currentOffset >= _currentFrame.Length)
                {
                    _currentFrame = PullNext10MsFrame();
                    _currentOffset = 0;

                    if (_currentFrame is null)
                    {
                        int rem = count - totalWritten;
                        int absOffset = offset + totalWritten;
                        for (int i = 0; i < rem; i++)
                        {
                            buffer[absOffset + i] = 0f;
                        }

                        return count;
                    }
                }

                int slots = Math.Min(_currentFrame.Length - _currentOffset, count - totalWritten);
                int dst = offset + totalWritten;
                for (int i = 0; i < slots; i++)
                {
                    buffer[dst + i] = _currentFrame[_currentOffset + i];
                }

                _currentOffset += slots;
                totalWritten += slots;
            }

            return count;
        }

        private float[]? PullNext10MsFrame()
        {
            if (_isDirectLocal)
            {
                lock (_lock)
                {
                    // Local streams have no sequencing, prebuffer or concealment; an empty queue
                    // gives silence.
                    return _directQueue.Count > 0 ? _directQueue.Dequeue() : null;
                }
            }

            EncodedPacket? packetToDecode = null;
            EncodedPacket? fecSource = null;
            bool usePlc = false;
            AudioCodecMode plcCodec = AudioCodecMode.Opus;

            lock (_lock)
            {
                if (!_hasSeq)
                {
                    return null;
                }

                if (!_isPlaying)
                {
                    int queued = _packetQueue.Count;
                    // A burst shorter than the prebuffer still plays once 40 ms pass with no new
                    // packet, so a short final phrase is not held back forever.
                    bool trailingFlush = queued > 0 && (DateTime.UtcNow - LastPacketUtc).TotalMilliseconds >= 40;
                    if (queued < _adaptivePrebufferFrames && !trailingFlush)
                    {
                        return null;
                    }

                    if (_packetQueue.Count == 0)
                    {
                        return null;
                    }

                    // Playback starts from the lowest queued sequence, whatever _nextPlaySeq held
                    // before.
                    foreach (var k in _packetQueue.Keys)
                    {
                        _nextPlaySeq = k;
                        break;
                    }

                    _isPlaying = true;
                    _plcStreak = 0;
                }

                // The expected packet is here: decode it and count a clean frame.
                if (_packetQueue.Remove(_nextPlaySeq, out var nextPacket))
                {
                    packetToDecode = nextPacket;
                    _nextPlaySeq++;
                    _plcStreak = 0;
                    _cleanFramesStreak++;

                    // Shrink prebuffer again after a long clean run.
                    if (_cleanFramesStreak >= 300 && _adaptivePrebufferFrames > MinPrebufferFrames)
                    {
                        // After 300 clean frames (3 s) in a row, the start threshold drops one
                        // frame, but never below 3.
                        _adaptivePrebufferFrames--;
                        _cleanFramesStreak = 0;
                    }
                }
                else
                {
                    // A gap means packets at or beyond the play head are already queued, so the
                    // expected one is late or lost.
                    bool hasGap = _packetQueue.Count > 0 && (int)(_highestSeq - _nextPlaySeq) >= 0;
                    if (hasGap && _plcStreak < MaxPlcStreak)
                    {
                        _cleanFramesStreak = 0;
                        AudioCodecMode nextCodec = _lastCodec;
                        bool nextIsOpus = nextCodec == AudioCodecMode.Opus;

                        // If the following packet is Opus and already queued, its in-band FEC
                        // rebuilds the missing frame. That packet stays queued and is decoded
                        // normally on the next pull.
                        if (nextIsOpus && _packetQueue.TryGetValue(_nextPlaySeq + 1u, out var peeked) && peeked.Codec == AudioCodecMode.Opus)
                        {
                            fecSource = peeked;
                        }
                        else
                        {
                            usePlc = true;
                            plcCodec = nextCodec;
                        }

                        // The missing frame is passed over, so a copy arriving later is dropped as
                        // stale by EnqueuePacket.
                        _nextPlaySeq++;
                        _plcStreak++;
                    }
                    else if (!hasGap && (DateTime.UtcNow - LastPacketUtc).TotalMilliseconds < 90 && _plcStreak < 3)
                    {
                        // Upstream may be slightly late, not gone.
                        _cleanFramesStreak = 0;
                        // No later packet yet, and the last arrival was under 90 ms ago, so the
                        // stream is assumed to be late rather than stopped. The start threshold
                        // grows by one frame, up to 6, to absorb this jitter.
                        if (_adaptivePrebufferFrames < MaxPrebufferFrames)
                        {
                            _adaptivePrebufferFrames++;
                        }

                        // Here the play head does not advance, so the awaited packet still plays
                        // if it arrives; at most 3 such frames run before this branch stops
                        // applying.
                        usePlc = true;
                        plcCodec = _lastCodec;
                        _plcStreak++;
                    }
                    else if (_packetQueue.Count > 0)
                    {
                        // Resume at the oldest queued packet.
                        foreach (var k in _packetQueue.Keys)
                        {
                            // After the concealment limit, playback jumps to the oldest queued
                            // packet and decodes it, leaving the rest of the gap silent.
                            _nextPlaySeq = k;
                            break;
                        }

                        if (_packetQueue.Remove(_nextPlaySeq, out var resumedPacket))
                        {
                            packetToDecode = resumedPacket;
                            _nextPlaySeq++;
                            _plcStreak = 0;
                        }
                    }
                    else
                    {
                        // Nothing queued and the sender has gone quiet: the next pull rebuffers
                        // from scratch.
                        _isPlaying = false;
                        _plcStreak = 0;
                        return null;
                    }
                }
            }

            // Decoding runs outside the lock because only the render thread touches the decoder,
            // so packet arrival never waits for it.
            if (packetToDecode is not null)
            {
                return DecodeToFloats(packetToDecode.Codec, packetToDecode.Data);
            }

            if (fecSource is not null)
            {
                return DecodeFecToFloats(fecSource.Data);
            }

            if (usePlc && plcCodec == AudioCodecMode.Opus)
            {
                // PCM streams have nothing to conceal with, so they fall through to a silent
                // frame.
                return DecodePlcToFloats();
            }

            // PCM path or unrecoverable gap: return silence frame.
            return new float[FrameSamples];
        }

        /// <summary>
        /// Decodes one packet to 480 floats, measures its level and reports both through
        /// _onFramePlayed. The PCM tap array is built only while the engine has a RenderedAudioTap
        /// subscriber.
        /// </summary>
        private float[] DecodeToFloats(AudioCodecMode codec, byte[] data)
        {
            var outFloats = new float[FrameSamples];
            bool runPcmTap = _needsPcmTap();
            byte[]? pcm16Tap = null;

            double sumSquares = 0;
            try
            {
                if (codec == AudioCodecMode.Opus)
                {
                    // Samples past the decoded count stay zero, and a decoder exception leaves the
                    // frame silent; the level is still reported.
                    int decoded = _decoder.Decode(data.AsSpan(), _decodeShortBuf.AsSpan(0, FrameSamples), FrameSamples, false);

                    if (runPcmTap) pcm16Tap = new byte[FrameBytesPcm16];

                    for (int i = 0; i < decoded; i++)
                    {
                        short s16 = _decodeShortBuf[i];
                        float fVal = s16 / 32768f;
                        outFloats[i] = fVal;
                        sumSquares += fVal * fVal;

                        if (pcm16Tap is not null)
                        {
                            BinaryPrimitives.WriteInt16LittleEndian(pcm16Tap.AsSpan(i * 2, 2), s16);
                        }
                    }
                }
                else
                {
                    // A PCM payload shorter than 960 bytes fills only part of the frame, and the
                    // rest stays zero.
                    int samples = Math.Min(data.Length / 2, FrameSamples);
                    // The tap receives the packet's own byte array, not a copy.
                    if (runPcmTap) pcm16Tap = data;

                    for (int i = 0; i < samples; i++)
                    {
                        float fVal = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(i * 2, 2)) / 32768f;
                        outFloats[i] = fVal;
                        sumSquares += fVal * fVal;
                    }
                }
            }
            catch
            {
                // Ignore decoder exceptions.
            }

            // Same scaling as the local meter: RMS × 4.2 capped at 1, averaged over all 480 slots
            // even if fewer were decoded.
            float rms = Math.Clamp(MathF.Sqrt((float)(sumSquares / FrameSamples)) * 4.2f, 0f, 1f);
            _onFramePlayed(_senderId, rms, pcm16Tap);

            return outFloats;
        }

        private float[] DecodeFecToFloats(byte[] nextPacketData)
        {
            // Asks the decoder to rebuild the previous, lost frame from the redundant data in the
            // packet that follows it. The counters grow only when that decode does not throw.
            var outFloats = new float[FrameSamples];
            try
            {
                // Opus inband FEC: decode the lost frame from the *following* packet.
                int decoded = _decoder.Decode(nextPacketData.AsSpan(), _decodeShortBuf.AsSpan(0, FrameSamples), FrameSamples, true);
                for (int i = 0; i < decoded; i++)
                {
                    outFloats[i] = _decodeShortBuf[i] / 32768f;
                }

                FecRecoveredCount++;
                _onFecRecovered?.Invoke();
            }
            catch
            {
                // Leave zeroed frame on FEC failure.
            }

            return outFloats;
        }

        private float[] DecodePlcToFloats()
        {
            var outFloats = new float[FrameSamples];
            try
            {
                // An empty payload makes Opus extrapolate a frame from its internal state. This
                // works only for a few frames, hence the streak limits in PullNext10MsFrame.
                int decoded = _decoder.Decode(ReadOnlySpan<byte>.Empty, _decodeShortBuf.AsSpan(0, FrameSamples), FrameSamples, false);
                for (int i = 0; i < decoded; i++)
                {
                    outFloats[i] = _decodeShortBuf[i] / 32768f;
                }

                PlcConcealedCount++;
                _onPlcConcealed?.Invoke();
            }
            catch
            {
                // Leave zeroed frame on PLC failure.
            }

            return outFloats;
        }

        /// <summary>
        /// Removes every queued key that comes before minSeq, using the same wraparound-aware
        /// signed comparison as EnqueuePacket. Keys are collected first and removed afterward
        /// because changing a SortedDictionary while enumerating it throws.
        /// </summary>
        private void PruneOlderThan(uint minSeq)
        {
            var stale = new List<uint>();
            foreach (var k in _packetQueue.Keys)
            {
                // Keys are ascending, so the first key at or after minSeq ends the scan.
                if ((int)(k - minSeq) >= 0)
                {
                    break;
                }

                stale.Add(k);
            }

            foreach (var k in stale)
            {
                _packetQueue.Remove(k);
            }
        }
    }
}
