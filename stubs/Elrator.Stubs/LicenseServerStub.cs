/*
 * Stand-in for the online licence server (OnlineLicenseClient posts to {url}?action=activate,
 * sync or deactivate). It never grants anything: every action is refused with "ok": false and a
 * message naming the action and serial, and no certificate is ever issued.
 */
using System.Net;
using System.Text.Json;

namespace Elrator.Stubs;

public sealed class LicenseServerStub(int port) : StubHttpServer(port)
{
    protected override async Task HandleAsync(HttpListenerContext ctx)
    {
        var action = ctx.Request.QueryString["action"] ?? "";
        var serial = "";
        try
        {
            using var doc = JsonDocument.Parse(await ReadBodyAsync(ctx));
            if (doc.RootElement.TryGetProperty("serial_key", out var s)) serial = s.GetString() ?? "";
        }
        catch (JsonException) { }

        WriteJson(ctx, new
        {
            ok = false,
            message = $"Licence server stand-in: {action} refused for serial '{serial}'."
        }, 403);
    }
}
