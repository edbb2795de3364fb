/*
 * Starts one stand-in server on 127.0.0.1 until Ctrl+C:
 *   dotnet run --project stubs/Elrator.Stubs -- <server> <port> [folder]
 * Servers: license, crash (folder: where reports are saved), ai-gateway (then vouchers as
 * CODE=credits, default ELR-100=100), llm, files (folder: what it serves, default the current one).
 */
using Elrator.Stubs;

if (args.Length < 2 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("usage: <license|crash|ai-gateway|llm|files> <port> [folder | CODE=credits ...]");
    return 2;
}

var folder = args.Length > 2 ? args[2] : null;
using StubHttpServer server = args[0] switch
{
    "license" => new LicenseServerStub(port),
    "crash" => new CrashReportEndpointStub(port, folder ?? "crash-reports"),
    "ai-gateway" => new AiGatewayStub(port, args.Length > 2
        ? args.Skip(2).Select(a => a.Split('=')).ToDictionary(p => p[0], p => int.Parse(p[1]))
        : new Dictionary<string, int> { ["ELR-100"] = 100 }),
    "llm" => new LocalLlmStub(port),
    "files" => new FileHostStub(port, folder ?? "."),
    _ => throw new ArgumentException($"unknown server '{args[0]}'")
};
server.Start();
Console.WriteLine($"{args[0]} stand-in listening on {server.BaseUrl}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
