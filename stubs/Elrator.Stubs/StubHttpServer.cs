/*
 * Stand-in plumbing, not part of the product: a small HTTP server on 127.0.0.1 that the stand-ins
 * for the outside servers (licence server, crash-report endpoint, AI gateway, local LLM, download
 * host) build on. Each request goes to Handle; a handler that throws answers 500.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Elrator.Stubs;

public abstract class StubHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    protected StubHttpServer(int port)
    {
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }

    /// <summary>The address the program's URL settings point at, ending in '/'.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    public StubHttpServer Start()
    {
        _listener.Start();
        _ = Task.Run(LoopAsync);
        return this;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                try { await HandleAsync(ctx); }
                catch (Exception ex) { try { Write(ctx, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); } catch { } }
            });
        }
    }

    protected abstract Task HandleAsync(HttpListenerContext ctx);

    protected static async Task<string> ReadBodyAsync(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    protected static void WriteJson(HttpListenerContext ctx, object body, int status = 200) =>
        Write(ctx, status, "application/json", JsonSerializer.SerializeToUtf8Bytes(body));

    protected static void Write(HttpListenerContext ctx, int status, string contentType, byte[] body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = contentType;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
    }

    public void Dispose()
    {
        try { _listener.Stop(); } catch { }
        _listener.Close();
    }
}
