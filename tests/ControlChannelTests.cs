/*
 * Starts a teacher control server and a student client on loopback. It then checks that the client
 * connects to a manually given address and that an envelope travels each way, with each arrival
 * caught by an event and awaited under a ten-second timeout.
 */
using Elrator.Core.Models;
using Elrator.Core.Networking;

namespace Elrator.Tests;

public class ControlChannelTests
{
    [Fact]
    public async Task EnvelopesTravelBothWaysOverLoopback()
    {
        int port = TempDir.FreePort();
        using var server = new TeacherControlServer(port, TempDir.FreePort());
        // Continuations run asynchronously so the awaiting test does not resume on the thread that
        // raised the event, and TrySetResult tolerates the event firing again.
        var atServer = new TaskCompletionSource<(string, ProtocolEnvelope)>(TaskCreationOptions.RunContinuationsAsynchronously);
        server.EnvelopeReceived += (id, env) => atServer.TrySetResult((id, env));
        server.Start();

        // With a manual address set, the connection beacon is expected to echo that address
        // together with the server's control port.
        using var client = new StudentControlClient { ManualServerIp = "127.0.0.1", ServerPort = port };
        var atClient = new TaskCompletionSource<ProtocolEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        var connected = new TaskCompletionSource<DiscoveryBeacon>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.EnvelopeReceived += env => atClient.TrySetResult(env);
        client.Connected += b => connected.TrySetResult(b);
        client.Start();
        var beacon = await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("127.0.0.1", port), (beacon?.TeacherIp, beacon?.ControlPort));

        client.Send(ProtocolEnvelope.Create(nameof(StudentHelloPayload), new StudentHelloPayload { PreferredSeatNumber = 7, StudentName = "Ayu" }));
        var (_, hello) = await atServer.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(nameof(StudentHelloPayload), hello.Type);
        Assert.Equal(7, hello.Unpack<StudentHelloPayload>()!.PreferredSeatNumber);

        server.Broadcast(ProtocolEnvelope.Create(nameof(LanguageSyncPayload), new LanguageSyncPayload { Language = "ar" }));
        var sync = await atClient.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("ar", sync.Unpack<LanguageSyncPayload>()!.Language);
    }
}
