/*
 * Runs the teacher side of the control link. A TCP listener wraps each accepted socket in a
 * ClientConnection keyed by a new GUID string, and a second loop sends a UDP discovery beacon on
 * each LAN interface every 1.5 seconds. Each ClientConnection runs its own read loop, which
 * forwards envelopes through EnvelopeReceived with its id, and a write loop that drains a bounded
 * queue fed by SendToClient and Broadcast. When a connection's loops end, or DisconnectClient is
 * called, RemoveClient drops it from both dictionaries. It also holds keepalive tuning used by the
 * student client and a Wake-on-LAN sender.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Elrator.Core.Models;

namespace Elrator.Core.Networking;

/// <summary>
/// Teacher side: TCP control channel + UDP discovery beacon.
/// </summary>
public sealed class TeacherControlServer : IDisposable
{
    public const int DefaultControlPort = 50049;
    public const int DefaultDiscoveryPort = 50048;

    public event Action<string, IPEndPoint>? ClientConnected;
    public event Action<string>? ClientDisconnected;
    public event Action<string, ProtocolEnvelope>? EnvelopeReceived;
    /// <summary>
    /// Called on each discovery tick, and a null result skips that tick. The returned object has
    /// its TeacherIp overwritten for each interface.
    /// </summary>
    public Func<DiscoveryBeacon?>? BeaconProvider { get; set; }

    /// <summary>
    /// Live connections by id. An entry is added on accept and removed by RemoveClient or cleared
    /// in Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClientConnection> _clients = new();
    /// <summary>
    /// Uses the same ids as _clients and holds the remote address text captured at accept time.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _clientRemoteIps = new();

    private readonly int _controlPort;
    private readonly int _discoveryPort;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public TeacherControlServer(int controlPort = DefaultControlPort, int discoveryPort = DefaultDiscoveryPort)
    {
        _controlPort = controlPort;
        _discoveryPort = discoveryPort;
    }

    public void Start()
    {
        // A repeated Start is ignored until Dispose resets _cts to null.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Any, _controlPort);
        _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _listener.Start(128);

        _ = AcceptLoopAsync(_cts.Token);
        _ = DiscoveryBroadcastLoopAsync(_cts.Token);
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is not null)
        {
            try
            {
                var tcp = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                ConfigureLowLatencyKeepAlive(tcp.Client);
                // 32 hex digits without dashes, used as the key in both dictionaries and in every
                // event.
                var connId = Guid.NewGuid().ToString("N");
                var ep = (IPEndPoint)tcp.Client.RemoteEndPoint!;

                // Capture the remote IP as seen on the teacher side.
                var remoteIp = ep.Address.IsIPv4MappedToIPv6
                    ? ep.Address.MapToIPv4().ToString()
                    : ep.Address.ToString();

                var client = new ClientConnection(connId, tcp);
                // The connection is registered before ClientConnected fires, so handlers can
                // already send to the new id.
                _clients[connId] = client;
                _clientRemoteIps[connId] = remoteIp;
                ClientConnected?.Invoke(connId, ep);

                // onFaultOrClose runs from the connection's finally block once its loops end. It
                // removes the connection and raises ClientDisconnected.
                client.Start(
                    onMessage: env =>
                    {
                        EnvelopeReceived?.Invoke(connId, env);
                    },
                    onFaultOrClose: () =>
                    {
                        RemoveClient(connId);
                    });
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Same pause-and-retry on accept errors as elsewhere. A cancellation during the
                // 100 ms pause ends the loop by exception.
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Broadcast the roster beacon every 1.5 s: for each LAN broadcast target,
    /// bind to the local address, stamp it as the teacher IP and send to the
    /// matching broadcast address.
    /// </summary>
    private async Task DiscoveryBroadcastLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var beacon = BeaconProvider?.Invoke();
                if (beacon is not null)
                {
                    foreach (var (localIp, broadcast) in NetworkUtils.GetLanBroadcastTargets())
                    {
                        try
                        {
                            // The same beacon object is changed for each interface, so each packet
                            // carries the address of the interface it leaves from.
                            beacon.TeacherIp = localIp.ToString();
                            var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(beacon));

                            // Binding to the local address with an ephemeral port sends the
                            // datagram out through that interface.
                            using var udp = new UdpClient(new IPEndPoint(localIp, port: 0));
                            udp.EnableBroadcast = true;
                            await udp.SendAsync(payload, payload.Length,
                                new IPEndPoint(broadcast, _discoveryPort))
                                .ConfigureAwait(false);
                        }
                        catch { /* Do not abort discovery overall loop on a single NIC error */ }
                    }
                }
            }
            catch { }

            // This wait is outside the try, so a cancellation during it throws and ends the loop.
            await Task.Delay(TimeSpan.FromMilliseconds(1500), ct).ConfigureAwait(false);
        }
    }

    public void SendToClient(string connectionId, ProtocolEnvelope envelope)
    {
        if (_clients.TryGetValue(connectionId, out var conn))
            conn.TryEnqueue(envelope);
    }

    public void Broadcast(ProtocolEnvelope envelope, Func<string, bool>? filter = null)
    {
        // Encode once for all recipients.
        var framed = FrameCodec.Encode(envelope);
        foreach (var kv in _clients)
        {
            // A null filter sends to every client; otherwise only ids for which the filter returns
            // true receive the frame. Every queue gets the same byte array.
            if (filter is null || filter(kv.Key))
                kv.Value.TryEnqueueRaw(framed);
        }
    }

    public void DisconnectClient(string connectionId) => RemoveClient(connectionId);

    /// <summary>
    /// A repeated call finds no entry and does nothing. ClientDisconnected therefore fires once per
    /// connection, even though both DisconnectClient and the close callback end up here.
    /// </summary>
    private void RemoveClient(string connectionId)
    {
        _clientRemoteIps.TryRemove(connectionId, out _);
        if (_clients.TryRemove(connectionId, out var conn))
        {
            conn.Dispose();
            ClientDisconnected?.Invoke(connectionId);
        }
    }

    /// <summary>Remote IP address of the client's socket, captured when it connected.</summary>
    public string? GetClientRemoteIp(string connectionId) =>
        _clientRemoteIps.TryGetValue(connectionId, out var ip) ? ip : null;

    /// <summary>
    /// Keepalive starts after 3 s idle, probes every 1 s and gives up after 3 failed probes, so a
    /// silent peer is dropped after about 6 s. NoDelay sends small frames without Nagle batching.
    /// </summary>
    public static void ConfigureLowLatencyKeepAlive(Socket socket)
    {
        try
        {
            socket.NoDelay = true;
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 3);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 1);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);
        }
        catch
        {
            // Not all OSes expose keepalive tuning; fall back gracefully.
        }
    }

    /// <summary>Send a Wake-on-LAN magic packet to a student's MAC via the local subnet broadcast.</summary>
    public static void SendWakeOnLan(string macAddress)
    {
        if (string.IsNullOrWhiteSpace(macAddress)) return;
        // Keeps only hex digits, so 00-1A-2B-3C-4D-5E and 00:1a:2b:3c:4d:5e both become 12
        // characters. Any other length returns without sending.
        var clean = new string(macAddress.Where(Uri.IsHexDigit).ToArray());
        if (clean.Length != 12) return;

        var macBytes = Convert.FromHexString(clean);

        // Magic packet: 6×0xFF followed by 16 repetitions of the MAC.
        var packet = new byte[6 + 16 * 6];
        // The packet is 6 + 96 = 102 bytes long.
        Array.Fill<byte>(packet, 0xFF, 0, 6);
        // The MAC copies land at offsets 6, 12 and so on up to 96.
        for (int i = 0; i < 16; i++)
            Buffer.BlockCopy(macBytes, 0, packet, 6 + i * 6, 6);

        // Try every IPv4 interface broadcast address.
        foreach (var (localIp, broadcast) in NetworkUtils.GetLanBroadcastTargets())
        {
            try
            {
                var udp = new UdpClient(new IPEndPoint(localIp, port: 0))
                {
                    EnableBroadcast = true
                };
                using (udp)
                {
                    udp.Send(packet, packet.Length, new IPEndPoint(broadcast, port: 9));

                    // Also send to the limited broadcast address
                    udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Broadcast, port: 9));
                }
            }
            catch { }
        }
    }

    public void Dispose()
    {
        // Cancelling first ends the accept and discovery loops. Then each connection is disposed,
        // which closes its socket.
        _cts?.Cancel();
        try { _listener?.Stop(); } catch { }
        foreach (var kv in _clients) kv.Value.Dispose();
        _clients.Clear();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>Per-client read/write loops with a bounded send-queue (drop-oldest when backed up).</summary>
    private sealed class ClientConnection : IDisposable
    {
        /// <summary>
        /// Passed in by the server but not used inside this class.
        /// </summary>
        private readonly string _id;
        private readonly TcpClient _tcp;
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Up to 128 frames wait for each client. When the queue is full the oldest is dropped, so
        /// a slow student loses old frames and Broadcast never blocks. Only WriteLoopAsync reads
        /// from it.
        /// </summary>
        private readonly Channel<byte[]> _sendQueue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(128)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });
        /// <summary>
        /// 0 while live and 1 once disposed. It is read and set atomically, so enqueuers on other
        /// threads see the disposal.
        /// </summary>
        private int _disposed;

        public ClientConnection(string id, TcpClient tcp)
        {
            _id = id;
            _tcp = tcp;
        }

        public void Start(Action<ProtocolEnvelope> onMessage, Action onFaultOrClose)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var stream = _tcp.GetStream();
                    var readTask = ReadLoopAsync(stream, onMessage, _cts.Token);
                    var writeTask = WriteLoopAsync(stream, _cts.Token);
                    // Whichever loop ends first ends the connection. The finally then calls
                    // onFaultOrClose, whose RemoveClient disposes this object and cancels the
                    // other loop.
                    await Task.WhenAny(readTask, writeTask).ConfigureAwait(false);
                }
                catch { }
                finally { onFaultOrClose(); }
            });
        }

        public void TryEnqueue(ProtocolEnvelope env) => TryEnqueueRaw(FrameCodec.Encode(env));

        public void TryEnqueueRaw(byte[] framed)
        {
            // Frames arriving after disposal are ignored. TryWrite also fails once Dispose has
            // completed the writer.
            if (Volatile.Read(ref _disposed) != 0) return;
            _sendQueue.Writer.TryWrite(framed);
        }

        private async Task ReadLoopAsync(NetworkStream stream, Action<ProtocolEnvelope> onMessage, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                var env = await FrameCodec.ReadAsync(stream, ct).ConfigureAwait(false);
                if (env is null) break;
                try { onMessage(env); } catch { }
            }
        }

        private async Task WriteLoopAsync(NetworkStream stream, CancellationToken ct)
        {
            // ReadAllAsync finishes when Dispose completes the writer or when the token is
            // cancelled.
            await foreach (var chunk in _sendQueue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // Same scaling as on the student side: a 640 KiB frame gets 15 + 10 = 25 s, capped
                // at 90 s.
                var timeout = Math.Clamp(15 + chunk.Length / 65536, 15, 90);
                using var writeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                writeTimeout.CancelAfter(TimeSpan.FromSeconds(timeout));
                await stream.WriteAsync(chunk, writeTimeout.Token).ConfigureAwait(false);
                await stream.FlushAsync(writeTimeout.Token).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            // Only the first call proceeds, so the token source is not cancelled or disposed
            // twice.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _cts.Cancel();
            _sendQueue.Writer.TryComplete();
            // Closing the socket also ends a read waiting inside FrameCodec.ReadAsync.
            try { _tcp.Close(); } catch { }
            _cts.Dispose();
        }
    }
}
