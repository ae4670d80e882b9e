/*
 * Loads agent.json from beside the executable, or from the first argument not starting with "--",
 * reading property names case-insensitively. It sets up single-line console logging at Information
 * and runs the host until Ctrl+C or SIGTERM cancels the shared token; "--uninstall" removes the UI
 * instead.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VelriVio.Agent;
using VelriVio.Core.Services;

// agent.json beside the executable, unless a path is given as the first argument.
var configPath = args.FirstOrDefault(a => !a.StartsWith("--")) ?? Path.Combine(AppContext.BaseDirectory, "agent.json");
var cfg = JsonSerializer.Deserialize<AgentConfiguration>(File.ReadAllText(configPath),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

using var loggers = LoggerFactory.Create(builder =>
{
    builder.AddSimpleConsole(opts =>
    {
        opts.SingleLine = true;
        opts.TimestampFormat = "HH:mm:ss ";
    });
    builder.SetMinimumLevel(LogLevel.Information);
});

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Cancelling the default termination lets RunAsync unwind through the token.
    e.Cancel = true;
    stop.Cancel();
};
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
{
    // Same for SIGTERM: the process is not ended at once, and the token stops the host.
    ctx.Cancel = true;
    stop.Cancel();
});

var host = new AgentHost(cfg, loggers, AgentHost.DefaultStateDirectory, AgentHost.IpcAddress);
if (args.Contains("--uninstall"))
    await host.UninstallAsync(stop.Token);
else
    await host.RunAsync(stop.Token);
