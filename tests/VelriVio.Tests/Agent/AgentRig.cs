/*
 * Sets up one agent test: the stub backend on a free loopback port, the enrollment code file,
 * environment variables and PATH that point the agent at the RustDesk and smartctl stubs, and an
 * AgentHost running in the background. Tests talk to the agent through Ipc over its Unix domain
 * socket and act as support staff through Support. DisposeAsync stops the RustDesk service
 * process, cancels the agent and waits for it, then stops the backend and deletes the temporary
 * directory.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using VelriVio.Agent;
using VelriVio.Core.Ipc;
using VelriVio.Core.Services;
using VelriVio.Stubs.Backend;

namespace VelriVio.Tests.Agent;

/// <summary>Tests that start the agent share the process-wide RustDesk stand-in setting, so they run one at a time.</summary>
[CollectionDefinition("agent", DisableParallelization = true)]
public class AgentCollection;

/// <summary>The backend stand-in on a loopback port, the RustDesk stand-in and an AgentHost, as the agent's start joins them.</summary>
sealed class AgentRig : IAsyncDisposable
{
    public static readonly string Root = FindRoot();
    public readonly TempDir Dir = new();
    public WebApplication Backend = null!;
    public HttpClient Support = null!;
    public string RustDeskId = "";
    public string SocketPath = "";
    public System.Diagnostics.Process? RustDeskService;
    private readonly CancellationTokenSource _stop = new();
    private Task _agent = Task.CompletedTask;

    /// <summary>
    /// A null codeFile writes no code file, so the agent starts unenrolled. The default "CODE-1" is
    /// one of the two codes the backend accepts, and any other value is refused by it.
    /// </summary>
    public static async Task<AgentRig> StartAsync(string? codeFile = "CODE-1", string socketPath = "")
    {
        var rig = new AgentRig();
        Environment.SetEnvironmentVariable("RUSTDESK_STUB_DIR", rig.Dir.File("rustdesk"));
        Environment.SetEnvironmentVariable("SMARTCTL_STUB_STATE", rig.Dir.File("smartctl.state"));
        var path = Environment.GetEnvironmentVariable("PATH")!;
        var smartctlDir = Path.Combine(Root, "stubs/smartctl");
        // Puts the smartctl stub directory first on PATH, joined with ':'. The prefix check keeps
        // later rigs in the same process from adding it again.
        if (!path.StartsWith(smartctlDir)) Environment.SetEnvironmentVariable("PATH", smartctlDir + ":" + path);
        // Port 0 lets the server pick a free port, and after StartAsync, Backend.Urls holds the
        // address actually bound, which both the support client and the agent use.
        rig.Backend = StubBackend.Build(["--urls=http://127.0.0.1:0", "--EnrollmentCodes=CODE-1,CODE-2", "--Logging:LogLevel:Default=Warning"]);
        await rig.Backend.StartAsync();
        rig.Support = new HttpClient { BaseAddress = new Uri(rig.Backend.Urls.First()) };
        Directory.CreateDirectory(rig.Dir.File("state"));
        if (codeFile is not null) File.WriteAllText(rig.Dir.File("state/enrollment.code"), codeFile + "\n");
        rig.SocketPath = socketPath == "" ? rig.Dir.File("agent.sock") : socketPath;
        var cfg = new AgentConfiguration
        {
            BackendHttpsUrl = rig.Backend.Urls.First(),
            RustDeskPath = Path.Combine(Root, "stubs/rustdesk/rustdesk"),
            RustDeskConfigPath = rig.Dir.File("rustdesk/RustDesk.toml"),
        };
        var host = new AgentHost(cfg, NullLoggerFactory.Instance, rig.Dir.File("state"), rig.SocketPath);
        rig._agent = host.RunAsync(rig._stop.Token);
        // Polls up to 200 times at 25 ms, about 5 s, for the agent to create its socket file. It
        // returns without error if the file never appears.
        for (var i = 0; i < 200 && !File.Exists(rig.SocketPath); i++) await Task.Delay(25);
        // Reads the ID from the file "id" in the directory given as RUSTDESK_STUB_DIR. This throws
        // if that file does not exist by the time the wait above ends.
        rig.RustDeskId = File.ReadAllText(rig.Dir.File("rustdesk/id")).Trim();
        return rig;
    }

    public async Task<Ipc> ConnectAsync()
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(SocketPath));
        return new Ipc(new NetworkStream(socket, ownsSocket: true));
    }

    public async Task<JsonElement> SupportTicketsAsync() => await Support.GetFromJsonAsync<JsonElement>("support/tickets");

    /// <summary>Waits until machine.context says the backend WebSocket is up.</summary>
    public async Task WaitOnlineAsync(Ipc ipc)
    {
        // Up to 400 machine.context calls 25 ms apart, about 10 s. It returns quietly even if
        // "online" never becomes true.
        for (var i = 0; i < 400 && !(await ipc.ResultAsync("machine.context")).GetProperty("online").GetBoolean(); i++)
            await Task.Delay(25);
    }

    /// <summary>The command_result data of a command sent from the stand-in's support side.</summary>
    public async Task<JsonElement> CommandAsync(string name, object? args = null)
    {
        var response = await Support.PostAsJsonAsync("support/commands", new { command_name = name, args });
        return await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
    }

    public void StartRustDeskService()
    {
        // Blocks in a loop with no time limit until a process named "rustdesk" is listed.
        RustDeskService = System.Diagnostics.Process.Start(Path.Combine(Root, "stubs/rustdesk/rustdesk"), "--service");
        while (System.Diagnostics.Process.GetProcessesByName("rustdesk").Length == 0) Thread.Sleep(20);
    }

    public void StopRustDeskService()
    {
        RustDeskService?.Kill();
        RustDeskService?.WaitForExit();
        RustDeskService = null;
    }

    /// <summary>
    /// The agent is cancelled and awaited before the backend stops. Only OperationCanceledException
    /// from the agent is swallowed, so any other failure it ended with fails the test here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        StopRustDeskService();
        _stop.Cancel();
        try { await _agent; } catch (OperationCanceledException) { }
        await Backend.StopAsync();
        Dir.Dispose();
    }

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "VelriVio.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>One IPC connection speaking IpcFraming; replies and events are read in order.</summary>
    public sealed class Ipc(Stream stream) : IDisposable
    {
        /// <summary>
        /// Each call gets a fresh id, but the reply is simply the next frame read, so this relies
        /// on no event frame arriving first on this connection.
        /// </summary>
        public async Task<JsonElement> CallAsync(string method, object? payload = null)
        {
            await IpcFraming.WriteFrameAsync(stream, IpcEnvelope.Create(Guid.NewGuid().ToString("N"), method, payload), default);
            return await NextAsync();
        }

        /// <summary>The result of a successful call; a failed call throws with the reply's error.</summary>
        public async Task<JsonElement> ResultAsync(string method, object? payload = null)
        {
            var reply = await CallAsync(method, payload);
            return reply.GetProperty("ok").GetBoolean() ? reply.GetProperty("result")
                : throw new InvalidOperationException(reply.GetProperty("error").GetString());
        }

        /// <summary>
        /// Throws TimeoutException if no frame arrives within 60 s.
        /// </summary>
        public async Task<JsonElement> NextAsync() =>
            JsonDocument.Parse((await IpcFraming.ReadFrameAsync(stream, default).WaitAsync(TimeSpan.FromSeconds(60)))!).RootElement;

        public void Dispose() => stream.Dispose();
    }
}
