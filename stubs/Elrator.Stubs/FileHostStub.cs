/*
 * Stand-in for the model download hosts (Whisper models, the Piper program and its voices): serves
 * the files of one folder by their relative path with GET, 404 for anything else.
 */
using System.Net;

namespace Elrator.Stubs;

public sealed class FileHostStub(int port, string folder) : StubHttpServer(port)
{
    protected override async Task HandleAsync(HttpListenerContext ctx)
    {
        var relative = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath).TrimStart('/');
        var root = Path.GetFullPath(folder);
        var path = Path.GetFullPath(Path.Combine(root, relative));
        if (ctx.Request.HttpMethod != "GET" || !path.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(path))
        {
            Write(ctx, 404, "text/plain", "not found"u8.ToArray());
            return;
        }
        Write(ctx, 200, "application/octet-stream", await File.ReadAllBytesAsync(path));
    }
}
