/*
 * Temporary folders and loopback ports for tests, so each test gets its own files and a listening
 * address.
 */
namespace Elrator.Tests;

/// <summary>A temporary folder per test, removed on dispose, and a free loopback port.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("elrator-test-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public static int FreePort()
    {
        // Port 0 asks the operating system for any free loopback port.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        // Pooled SQLite connections are released first so their database files can be removed; any
        // failure to delete is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, true); } catch { }
    }
}
