using System.Net;
using Elrator.Core.Diagnostics;
using Elrator.Core.Networking;

namespace Elrator.Tests;

public class NetworkingTests
{
    [Fact]
    public async Task MediaServerServesARegisteredFileWholeAndUnknownIdsGet404()
    {
        using var dir = new TempDir();
        var file = dir.File("lesson.mp3");
        var bytes = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(file, bytes);

        using var server = new LanMediaServer(TempDir.FreePort());
        server.Start();
        var (id, url, isMedia) = server.RegisterFile(file, "127.0.0.1");
        Assert.Equal($"http://127.0.0.1:{server.Port}/media/{id}", url);
        Assert.False(isMedia);

        using var http = new HttpClient();
        using var resp = await http.GetAsync(url);
        Assert.Equal("audio/mpeg", resp.Content.Headers.ContentType!.MediaType);
        Assert.Equal(bytes, await resp.Content.ReadAsByteArrayAsync());

        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{server.Port}/media/0123456789abcdef")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{server.Port}/other")).StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await http.PostAsync(url, new StringContent(""))).StatusCode);
    }

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int setsid();

    [Fact]
    public void SecondGuardWithTheSameKeyIsNotPrimaryButAnotherKeyIs()
    {
        // Here the test host is a "dotnet" process like the test runner that started it, and the
        // guard yields to an older same-named process of its session: a session of its own stands
        // in for a program that runs alone under its own name.
        if (!OperatingSystem.IsWindows()) setsid();
        var key = "Test" + Guid.NewGuid().ToString("N")[..8];
        using var first = SessionSingleInstanceGuard.Acquire(key);
        Assert.True(first.IsPrimaryInstance);

        // Mutex ownership belongs to a thread, so the other copies ask from another thread as a
        // second process would.
        bool sameKey = true, otherKey = false;
        var t = new Thread(() =>
        {
            using (var second = SessionSingleInstanceGuard.Acquire(key)) sameKey = second.IsPrimaryInstance;
            using (var other = SessionSingleInstanceGuard.Acquire(key + "X")) otherKey = other.IsPrimaryInstance;
        });
        t.Start();
        t.Join();

        Assert.False(sameKey);
        Assert.True(otherKey);
    }
}
