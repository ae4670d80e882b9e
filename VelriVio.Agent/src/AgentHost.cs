/*
 * Builds every agent service from one configuration and runs them. RunAsync reads the local ID,
 * tries enrollment from the code file, starts the IPC server in the background, provisions
 * smartctl, builds the command dispatcher and, on Windows, installs the UI. Backend messages pass
 * through one handler: generic_command goes to the dispatcher, and ticket.* messages are
 * re-published to IPC subscribers. The WebSocket loop starts only after enrollment, which the UI
 * can also complete later through enrollment.enroll. _rustDeskId is read through lambdas by the
 * tickets client and WebSocket service, so they see the value RunAsync sets after construction.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VelriVio.Core.Handlers;
using VelriVio.Core.Interfaces;
using VelriVio.Core.Ipc;
using VelriVio.Core.Models;
using VelriVio.Core.Services;
using VelriVio.Windows.Services;
using VelriVio.Windows.Services.Handlers;

namespace VelriVio.Agent;

/// <summary>
/// The agent: creates the Core services from the configuration, enrolls from the code file, serves
/// the UI over IPC, provisions smartctl (and on Windows the UI), and once enrolled keeps the
/// backend WebSocket open for commands and ticket events.
/// </summary>
public sealed class AgentHost
{
    /// <summary>Where the UI's IpcClient connects (its NamedPipeIpcServerName and UnixSocketPath).</summary>
    public static string IpcAddress => OperatingSystem.IsWindows() ? "VelriVio" : "/var/tmp/selretec-agent.sock";

    /// <summary>
    /// Program passes this as stateDirectory, and the constructor places "enrollment.code" in it,
    /// plus "agent.token" when not on Windows.
    /// </summary>
    public static string DefaultStateDirectory => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelriVio")
        : "/var/lib/selretec-agent";

    /// <summary>Where the UI is installed on Windows, and its autostart value and process names.</summary>
    private static readonly string UiTargetPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VelriVio", "VelriVio.UI.exe");

    private readonly ILoggerFactory _loggers;
    private readonly ILogger<AgentHost> _logger;
    private readonly IRustDeskMonitorService _rustDesk;
    private readonly EnrollmentCoordinator _enrollment;
    private readonly AgentTicketsClient _tickets;
    private readonly DiagnosticBundleService _diagnostics;
    private readonly IpcServer _ipc;
    private readonly WebSocketService _webSocket;
    private readonly IRustDeskPasswordApplier _passwordApplier;
    /// <summary>
    /// Stays empty until RunAsync reads the ID, and stays empty if none is found. HandleAsync and
    /// the lambdas given to the tickets client and WebSocket service read it at call time.
    /// </summary>
    private string _rustDeskId = string.Empty;

    public AgentHost(AgentConfiguration cfg, ILoggerFactory loggers, string stateDirectory, string ipcAddress)
    {
        _loggers = loggers;
        _logger = loggers.CreateLogger<AgentHost>();
        // One store instance is shared by enrollment, tickets and the WebSocket, so a token saved
        // at enrollment is visible to the others.
        IAgentTokenStore tokenStore = OperatingSystem.IsWindows()
            ? new WindowsAgentTokenStore(loggers.CreateLogger<WindowsAgentTokenStore>())
            : new FileAgentTokenStore(Path.Combine(stateDirectory, "agent.token"), loggers.CreateLogger<FileAgentTokenStore>());
        _rustDesk = new RustDeskMonitorService(cfg.RustDeskPath, loggers.CreateLogger<RustDeskMonitorService>());
        // This single HttpClient is shared by the enrollment, tickets and diagnostics services.
        var http = new HttpClient();
        _enrollment = new EnrollmentCoordinator(new EnrollmentClient(http, cfg, loggers.CreateLogger<EnrollmentClient>()),
            tokenStore, Path.Combine(stateDirectory, "enrollment.code"), loggers.CreateLogger<EnrollmentCoordinator>());
        // The ID is passed as a lambda rather than a value because it is only known once RunAsync
        // has run.
        _tickets = new AgentTicketsClient(http, () => _rustDeskId, tokenStore, cfg, loggers.CreateLogger<AgentTicketsClient>());
        IEventLogReader eventLog = OperatingSystem.IsWindows() ? new WindowsEventLogReader() : new JournalEventLogReader();
        _diagnostics = new DiagnosticBundleService(new PlatformInfoProvider(), _rustDesk, eventLog, http,
            loggers.CreateLogger<DiagnosticBundleService>());
        // Every UI request other than events.subscribe is routed to HandleAsync.
        _ipc = new IpcServer(ipcAddress, HandleAsync, loggers.CreateLogger<IpcServer>());
        _webSocket = new WebSocketService(cfg, tokenStore, () => _rustDeskId, loggers.CreateLogger<WebSocketService>());
        _passwordApplier = new RustDeskPasswordApplier(_rustDesk, new RustDeskPasswordVerifier(), cfg.RustDeskConfigPath,
            loggers.CreateLogger<RustDeskPasswordApplier>());
    }

    /// <summary>Runs until cancelled.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // A null ID becomes the empty string, which the next log line shows as "(none)".
        _rustDeskId = await _rustDesk.GetRustDeskIdAsync().ConfigureAwait(false) ?? string.Empty;
        _logger.LogInformation("RustDesk ID: {Id}", _rustDeskId.Length > 0 ? _rustDeskId : "(none)");
        // Only the resulting state is logged here. An agent that is not yet enrolled still serves
        // IPC, so the UI can enroll it.
        await _enrollment.TryAutoEnrollFromFileAsync(_rustDeskId, _rustDeskId, Environment.MachineName, ct).ConfigureAwait(false);
        _logger.LogInformation("Enrolled: {Enrolled}", _enrollment.IsEnrolled);
        // Started without awaiting, so the UI is served during provisioning, UI bootstrap and the
        // wait for enrollment. It is awaited at the end of RunAsync.
        var ipc = _ipc.RunAsync(ct);

        // The provisioner is given this assembly and the resource names "smartctl" and
        // "smartctl.version". Its result is the path the invoker runs.
        var smartctlPath = await new SmartctlProvisioner(_loggers.CreateLogger<SmartctlProvisioner>(), typeof(AgentHost).Assembly,
            "smartctl", "smartctl.version").EnsureAsync(ct).ConfigureAwait(false);
        // Handler results go back through _webSocket. Handlers are created when the dispatcher
        // enumerates CreateHandlers.
        var dispatcher = new GenericCommandDispatcher(_loggers.CreateLogger<GenericCommandDispatcher>(), _webSocket,
            CreateHandlers(new SmartctlInvoker(_loggers.CreateLogger<SmartctlInvoker>(), smartctlPath)));
        // BootstrapUiAsync logs any failure other than cancellation, so a build without an
        // embedded UI still runs.
        if (OperatingSystem.IsWindows()) await BootstrapUiAsync(ct).ConfigureAwait(false);

        // Subscribed before the WebSocket loop starts, so no message from the first connection is
        // missed. Message types other than these two are ignored.
        _webSocket.MessageReceived += async message =>
        {
            if (message.Type == "generic_command")
                await dispatcher.DispatchAsync(message, ct).ConfigureAwait(false);
            else if (message.Type.StartsWith("ticket.", StringComparison.Ordinal))
                await _ipc.PublishAsync(IpcEvent.Create(message.Type,
                    JsonDocument.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(message.Data)).RootElement)).ConfigureAwait(false);
        };
        try
        {
            // The WebSocket opens only once the coordinator reports enrollment, whether that came
            // from the code file or from the UI.
            await _enrollment.WaitUntilEnrolledAsync(ct).ConfigureAwait(false);
            await _webSocket.RunAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        // RunAsync returns only after the IPC accept loop has ended, which off Windows includes
        // deleting the socket file.
        await ipc.ConfigureAwait(false);
    }

    /// <summary>Removes the UI's autostart entry and executable (Windows only).</summary>
    public Task UninstallAsync(CancellationToken ct)
    {
        // Installation happens only in BootstrapUiAsync, which runs only on Windows.
        if (!OperatingSystem.IsWindows())
        {
            _logger.LogInformation("Nothing to uninstall: the UI is installed by the agent on Windows only");
            return Task.CompletedTask;
        }
        // Uninstalling needs only the paths and names that CreateUiBootstrap supplies, so the
        // payload is empty.
        return CreateUiBootstrap(new EmbeddedUiPayload([], string.Empty)).UninstallAsync(ct);
    }

    /// <summary>
    /// An iterator, so handlers are constructed lazily. Windows adds the two patch handlers ahead
    /// of the five shared ones.
    /// </summary>
    private IEnumerable<ICommandHandler> CreateHandlers(SmartctlInvoker smartctl)
    {
        if (OperatingSystem.IsWindows())
        {
            yield return new WindowsPatchInstallHandler(_loggers.CreateLogger<WindowsPatchInstallHandler>());
            yield return new WindowsPatchScanHandler(new WindowsPatchInventoryService(_loggers.CreateLogger<WindowsPatchInventoryService>()));
        }
        yield return new RustDeskSetPasswordHandler(_passwordApplier);
        yield return new SmartScanHandler(smartctl);
        yield return new SmartSelfTestHandler(smartctl);
        yield return new SmartSelfTestStatusHandler(smartctl);
        yield return new SmartSelfTestAbortHandler(smartctl);
    }

    /// <summary>Installs the UI embedded in this assembly (when a build embedded it) and its autostart entry.</summary>
    [SupportedOSPlatform("windows")]
    private async Task BootstrapUiAsync(CancellationToken ct)
    {
        try
        {
            // Reads the UI executable and its version from resources in this assembly.
            var payload = EmbeddedUiPayload.LoadFrom(typeof(AgentHost).Assembly, "VelriVio.UI.exe", "VelriVio.UI.version");
            await CreateUiBootstrap(payload).EnsureAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("UI bootstrap skipped: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Install and uninstall share this target path, the autostart value "VelriVioUI" and the
    /// process name "VelriVio.UI".
    /// </summary>
    [SupportedOSPlatform("windows")]
    private UiBootstrapOrchestrator CreateUiBootstrap(EmbeddedUiPayload payload) =>
        new(payload, new WindowsFileSystem(), new HklmRunAutostartRegistry(), new TaskkillProcessKiller(),
            UiTargetPath, "VelriVioUI", "VelriVio.UI", _loggers.CreateLogger<UiBootstrapOrchestrator>());

    private async Task<object?> HandleAsync(string method, JsonElement payload, CancellationToken ct) => method switch
    {
        "machine.context" => new MachineContext(_rustDeskId, null!, Environment.MachineName, RuntimeInformation.OSDescription,
            typeof(AgentHost).Assembly.GetName().Version?.ToString(3) ?? "0.0.0", _webSocket.IsConnected),
        "tickets.list" => (await _tickets.ListAsync(ct: ct)).Items,
        "tickets.open" => await OpenTicketAsync(payload.Deserialize<OpenTicketRequest>(IpcFraming.JsonOptions)!, ct),
        "tickets.get" => await _tickets.GetAsync(Args(payload).TicketId, ct),
        "tickets.message" => await _tickets.PostMessageAsync(Args(payload).TicketId, Args(payload).Body ?? string.Empty, ct),
        "tickets.close" => await _tickets.CloseAsync(Args(payload).TicketId, ct),
        "enrollment.status" => new EnrollmentStatusDto(_enrollment.IsEnrolled, _rustDeskId),
        "enrollment.enroll" => await _enrollment.EnrollAsync(Args(payload).Code ?? string.Empty, _rustDeskId, _rustDeskId,
            Environment.MachineName, ct),
        _ => throw new NotSupportedException($"Unknown IPC method: {method}"),
    };

    /// <summary>
    /// Opens the ticket, then, if asked, uploads a zip diagnostic bundle named from the UTC time
    /// onto the ticket's first message.
    /// </summary>
    private async Task<TicketDetailDto> OpenTicketAsync(OpenTicketRequest request, CancellationToken ct)
    {
        var detail = await _tickets.OpenTicketAsync(request, ct).ConfigureAwait(false);
        // Without messages there is nothing to attach the bundle to, so the ticket is returned as
        // is.
        if (!request.AttachDiagnostics || detail.Messages.Count == 0) return detail;
        try
        {
            var bundle = await _diagnostics.CollectAsync(ct).ConfigureAwait(false);
            await _tickets.UploadAttachmentAsync(detail.Summary.Id, detail.Messages[0].Id,
                $"diagnostics-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip", "application/zip", bundle, isDiagnosticBundle: true, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Collection or upload failures are only logged; the caller still gets the opened
            // ticket.
            _logger.LogWarning(ex, "Diagnostic bundle upload for ticket {Id} failed", detail.Summary.Id);
        }
        return detail;
    }

    /// <summary>
    /// Fields missing from the payload take their defaults: TicketId 0 and null strings.
    /// </summary>
    private static IpcArgs Args(JsonElement payload) => payload.Deserialize<IpcArgs>(IpcFraming.JsonOptions)!;

    private sealed record IpcArgs(int TicketId, string? Body, string? Code);
}
