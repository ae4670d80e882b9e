/*
 * Runs the command dispatcher end to end over a real WebSocket. An in-process ASP.NET Core app on
 * a loopback port plays the backend: it captures the connect headers and pushes each received text
 * frame, parsed as JSON, into a channel. WebSocketService connects to that app, and
 * GenericCommandDispatcher sends its replies through the socket. The test reads each reply back
 * from the channel and checks the command_result shape for a success, an unknown name and a
 * throwing handler.
 */
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using VelriVio.Core.Interfaces;
using VelriVio.Core.Models;
using VelriVio.Core.Services;

namespace VelriVio.Tests.Core;

public class CommandDispatchTests
{
    /// <summary>
    /// The delegate's value becomes the result; a throwing delegate throws from HandleAsync itself,
    /// before any task exists, and the dispatcher still turns that into an error reply.
    /// </summary>
    private sealed class Handler(string name, Func<JObject?, object> run) : ICommandHandler
    {
        public string CommandName => name;
        public Task<object> HandleAsync(JObject? args, CancellationToken ct) => Task.FromResult(run(args));
    }

    [Fact]
    public async Task Replies_command_result_for_success_unknown_and_throwing_handlers()
    {
        // A backend peer on loopback that records what the agent sends on agent/ws.
        var received = Channel.CreateUnbounded<JObject>();
        var headers = new TaskCompletionSource<(string?, string?)>();
        var app = WebApplication.CreateBuilder().Build();
        // Port 0 lets the OS choose a free port; the real address is read back from
        // IServerAddressesFeature after start.
        app.Urls.Add("http://127.0.0.1:0");
        app.UseWebSockets();
        app.Map("/agent/ws", async ctx =>
        {
            headers.TrySetResult((ctx.Request.Headers["X-RustDesk-ID"], ctx.Request.Headers.Authorization));
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            // Each receive is parsed on its own, so this peer expects every reply to arrive whole
            // in one receive of at most 8192 bytes.
            var buf = new byte[8192];
            while (true)
            {
                var r = await ws.ReceiveAsync(buf, default);
                if (r.MessageType == WebSocketMessageType.Close) return;
                await received.Writer.WriteAsync(JObject.Parse(Encoding.UTF8.GetString(buf, 0, r.Count)));
            }
        });
        await app.StartAsync();
        var url = app.Services.GetService(typeof(IServer)) is IServer s
            ? s.Features.Get<IServerAddressesFeature>()!.Addresses.First() : "";

        // Only the plain http base URL is given; the service reaches the /agent/ws endpoint mapped
        // above from it.
        var socket = new WebSocketService(new AgentConfiguration { BackendHttpsUrl = url }, new MemoryTokenStore("tok"),
            () => "987654321", NullLogger<WebSocketService>.Instance);
        using var cts = new CancellationTokenSource();
        var run = socket.RunAsync(cts.Token);
        // The ID comes from the provider delegate and the token is sent as Bearer authorization on
        // the upgrade request.
        Assert.Equal(("987654321", "Bearer tok"), await headers.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        while (!socket.IsConnected) await Task.Delay(20);

        // The dispatcher is built only after the socket reports connected, so its replies go out
        // over a live connection.
        var dispatcher = new GenericCommandDispatcher(NullLogger<GenericCommandDispatcher>.Instance, socket,
        [
            new Handler("echo", a => new { got = a!["value"]!.ToString() }),
            new Handler("boom", _ => throw new InvalidOperationException("disk gone")),
        ]);
        async Task<JObject> Dispatch(string id, string name)
        {
            await dispatcher.DispatchAsync(new AgentMessage { Type = "generic_command", Data = new JObject
            {
                ["command_id"] = id, ["command_name"] = name, ["args"] = new JObject { ["value"] = "v1" },
            }});
            var msg = await received.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("command_result", (string?)msg["type"]);
            Assert.Equal(id, (string?)msg["data"]!["command_id"]);
            return (JObject)msg["data"]!;
        }

        // ECHO in upper case reaches the handler registered as echo, so name lookup ignores case.
        var ok = await Dispatch("c1", "ECHO");
        Assert.True((bool)ok["success"]!);
        Assert.Equal("v1", (string?)ok["result"]!["got"]);

        var unknown = await Dispatch("c2", "reboot");
        Assert.False((bool)unknown["success"]!);
        // An unknown name is not thrown; it comes back as success false with an error naming the
        // command.
        Assert.Equal("Unknown command: reboot", (string?)unknown["error"]);

        var failed = await Dispatch("c3", "boom");
        Assert.False((bool)failed["success"]!);
        // The handler's exception message is passed through unchanged as the error text.
        Assert.Equal("disk gone", (string?)failed["error"]);

        // Cancelling ends RunAsync, which is awaited so the socket is closed before the server
        // stops.
        cts.Cancel();
        await run;
        await app.StopAsync();
    }
}
