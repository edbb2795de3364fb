/*
 * Stand-in for the crash-report endpoint (CrashReportManager posts each report's JSON to its
 * customEndpointUrl). It accepts every POSTed report, keeps its JSON text in memory, and can also
 * write each one to a folder.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

namespace Elrator.Stubs;

public sealed class CrashReportEndpointStub(int port, string? saveDir = null) : StubHttpServer(port)
{
    public ConcurrentQueue<string> Received { get; } = new();

    protected override async Task HandleAsync(HttpListenerContext ctx)
    {
        if (ctx.Request.HttpMethod != "POST")
        {
            WriteJson(ctx, new { ok = false, error = "POST a report" }, 405);
            return;
        }

        var json = await ReadBodyAsync(ctx);
        string id;
        try
        {
            using var doc = JsonDocument.Parse(json);
            id = doc.RootElement.GetProperty("ReportId").GetString() ?? "";
        }
        catch (Exception)
        {
            WriteJson(ctx, new { ok = false, error = "not a report" }, 400);
            return;
        }

        Received.Enqueue(json);
        if (saveDir is not null)
        {
            Directory.CreateDirectory(saveDir);
            await File.WriteAllTextAsync(Path.Combine(saveDir, $"report_{id}.json"), json);
        }
        WriteJson(ctx, new { ok = true, id });
    }
}
