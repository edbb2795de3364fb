/*
 * Keeps one TCP control connection to a teacher and reconnects in a loop until disposed. Each
 * cycle picks a target: either ManualServerIp with ServerPort, or the address and port from a UDP
 * beacon heard within 3 seconds. It connects with a 3-second timeout, then runs a read loop that
 * raises EnvelopeReceived and a write loop that drains the bounded queue filled by Send. When
 * either loop ends, the session is cancelled, Disconnected is raised and the next attempt starts
 * 1.5 seconds later. All events are raised from the background supervisor, not from the caller's
 * thread.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Elrator.Core.Models;

namespace Elrator.Core.Networking;

/// <summary>
/// Student side: listens for the teacher's UDP discovery beacon, then connects
/// to the advertised control port. If a manual server IP is set, it is used
/// instead of discovery. Keeps a dedicated send-channel (matching the teacher pattern).
/// </summary>
public sealed class StudentControlClient : IDisposable
{
    public event Action<DiscoveryBeacon>? Connected;
    public event Action? Disconnected;
    public event Action<ProtocolEnvelope>? EnvelopeReceived;

    public string? ManualServerIp { get; set; }
    public int ServerPort { get; set; } = TeacherControlServer.DefaultControlPort;

    public bool IsConnected { get; private set; }
    public string? ActiveLocalIp { get; private set; }
    public DiscoveryBeacon? LastBeacon { get; private set; }

    private CancellationTokenSource? _cts;
    private CancellationTokenSource? _sessionCts;
    private TcpClient? _activeTcp;
    /// <summary>
    /// Holds encoded frames waiting to be sent. At 64 entries the oldest frame is dropped to admit
    /// a new one, so under backlog old messages are lost and Send does not block.
    /// </summary>
    private readonly Channel<byte[]> _sendQueue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(64)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = false,
        SingleWriter = false
    });

    public void Start()
    {
        // Only the first Start launches the supervisor. Later calls do nothing until Dispose
        // clears _cts.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        _ = ConnectionSupervisorLoopAsync(_cts.Token);
    }

    public void Send(ProtocolEnvelope envelope)
    {
        // Messages sent while disconnected are discarded, not kept for the next connection.
        if (!IsConnected) return;
        _sendQueue.Writer.TryWrite(FrameCodec.Encode(envelope));
    }

    public void ForceReconnect()
    {
        // Cancelling the session ends both loops, and closing the socket wakes a pending read. The
        // supervisor then reports the disconnect and reconnects after its delay.
        try { _sessionCts?.Cancel(); } catch { }
        try { _activeTcp?.Close(); } catch { }
    }

    private async Task ConnectionSupervisorLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Settings are read once per cycle, so changes to ManualServerIp or ServerPort take
            // effect at the next attempt.
            var targetIp = ManualServerIp;
            var targetPort = ServerPort;

            if (string.IsNullOrWhiteSpace(targetIp))
            {
                var beacon = await ListenForBeaconAsync(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
                if (beacon is not null && !string.IsNullOrWhiteSpace(beacon.TeacherIp))
                {
                    LastBeacon = beacon;
                    targetIp = beacon.TeacherIp;
                    targetPort = beacon.ControlPort;
                }
            }
            else
            {
                // With a manual IP a beacon is built here, so Connected has a beacon to pass in
                // that case as well.
                LastBeacon = new DiscoveryBeacon { TeacherIp = targetIp, ControlPort = targetPort };
            }

            if (string.IsNullOrWhiteSpace(targetIp))
            {
                try { await Task.Delay(1500, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            try
            {
                using var tcp = new TcpClient();
                using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                connectTimeout.CancelAfter(TimeSpan.FromSeconds(3));
                // The linked source cancels after 3 seconds or when the client is stopped,
                // whichever comes first.
                await tcp.ConnectAsync(targetIp, targetPort, connectTimeout.Token).ConfigureAwait(false);
                TeacherControlServer.ConfigureLowLatencyKeepAlive(tcp.Client);
                _activeTcp = tcp;

                if (tcp.Client.LocalEndPoint is IPEndPoint local)
                    ActiveLocalIp = local.Address.IsIPv4MappedToIPv6
                        ? local.Address.MapToIPv4().ToString()
                        : local.Address.ToString();

                IsConnected = true;
                // Frames left over from a previous session are dropped, so the new connection
                // starts with an empty queue.
                while (_sendQueue.Reader.TryRead(out _)) { }
                Connected?.Invoke(LastBeacon!);

                var stream = tcp.GetStream();
                using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                _sessionCts = sessionCts;
                var readTask = ReadLoopAsync(stream, sessionCts.Token);
                var writeTask = WriteLoopAsync(stream, sessionCts.Token);
                // The session ends as soon as either loop finishes or faults. Cancelling the
                // linked source then stops the other loop.
                await Task.WhenAny(readTask, writeTask).ConfigureAwait(false);
                sessionCts.Cancel();
                _sessionCts = null;
            }
            catch { /* retry on next cycle */ }
            finally
            {
                // Disconnected is raised only after a connection succeeded, so failed attempts
                // raise neither event.
                if (IsConnected)
                {
                    IsConnected = false;
                    ActiveLocalIp = null;
                    Disconnected?.Invoke();
                }
                _activeTcp = null;
            }

            try { await Task.Delay(1500, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task<DiscoveryBeacon?> ListenForBeaconAsync(TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            using var udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // ReuseAddress lets the discovery port be bound here while other sockets use it too. A
            // bind failure, the timeout or bad JSON all reach the catch and return null.
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, TeacherControlServer.DefaultDiscoveryPort));

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(timeout);
            var result = await udp.ReceiveAsync(linked.Token).ConfigureAwait(false);
            var json = Encoding.UTF8.GetString(result.Buffer);
            var beacon = JsonSerializer.Deserialize<DiscoveryBeacon>(json);
            // Datagrams without the expected Magic value count as no beacon for this cycle.
            if (beacon?.Magic != "ELRATOR_V5") return null;
            // A beacon without a TeacherIp falls back to the address the datagram came from.
            if (string.IsNullOrWhiteSpace(beacon.TeacherIp))
                beacon.TeacherIp = result.RemoteEndPoint.Address.ToString();
            return beacon;
        }
        catch
        {
            return null;
        }
    }

    private async Task ReadLoopAsync(NetworkStream stream, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var env = await FrameCodec.ReadAsync(stream, ct).ConfigureAwait(false);
            // null from FrameCodec means end of stream or a bad frame, and it ends the session.
            if (env is null) break;
            // Handler exceptions are swallowed, so a faulty subscriber does not drop the
            // connection.
            try { EnvelopeReceived?.Invoke(env); } catch { }
        }
    }

    private async Task WriteLoopAsync(NetworkStream stream, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var data = await _sendQueue.Reader.ReadAsync(ct).ConfigureAwait(false);
            // The timeout in seconds grows by one per 64 KiB of frame. A 1 MiB frame gets 15 + 16
            // = 31 s, and frames of 4,915,200 bytes or more are capped at 90 s.
            var timeout = Math.Clamp(15 + data.Length / 65536, 15, 90);
            using var writeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            writeTimeout.CancelAfter(TimeSpan.FromSeconds(timeout));
            await stream.WriteAsync(data, writeTimeout.Token).ConfigureAwait(false);
            await stream.FlushAsync(writeTimeout.Token).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        // Cancelling stops the supervisor and the session linked to it. Closing the socket wakes a
        // pending read.
        _cts?.Cancel();
        try { _activeTcp?.Close(); } catch { }
        _cts?.Dispose();
        _cts = null;
    }
}
