using Avalonia;
using Avalonia.Headless;
using Microsoft.Extensions.Logging.Abstractions;
using VelriVio.Tests.Agent;
using VelriVio.UI.Ipc;
using VelriVio.UI.ViewModels;

[assembly: AvaloniaTestApplication(typeof(VelriVio.Tests.Ui.UiRig))]

namespace VelriVio.Tests.Ui;

/// <summary>The agent on the socket where IpcClient connects, and the main view model joined to it as App joins them.</summary>
sealed class UiRig : IAsyncDisposable
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<VelriVio.UI.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public AgentRig Agent = null!;
    public AgentRig.Ipc Raw = null!;
    public MainWindowViewModel Vm = null!;

    public static async Task<UiRig> StartAsync()
    {
        var rig = new UiRig { Agent = await AgentRig.StartAsync(socketPath: IpcClient.UnixSocketPath) };
        // UiSettings live in the application data folder, which follows XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", rig.Agent.Dir.File("config"));
        rig.Raw = await rig.Agent.ConnectAsync();
        rig.Vm = new MainWindowViewModel(new IpcClient(NullLogger<IpcClient>.Instance), NullLoggerFactory.Instance, () => { });
        await rig.Vm.ConnectAndBootstrapAsync();
        return rig;
    }

    /// <summary>Opens a ticket through the agent, as another UI would, and returns its id.</summary>
    public async Task<int> OpenTicketAsync(string subject) =>
        (await Raw.ResultAsync("tickets.open", new { subject, body = "Body of " + subject, priority = "LOW", category = "TECHNICAL" }))
        .GetProperty("summary").GetProperty("id").GetInt32();

    public async Task<T> ScreenAsync<T>(Func<T, bool>? ready = null) where T : class
    {
        await Until(() => Vm.CurrentScreen is T screen && (ready is null || ready(screen)));
        return (T)Vm.CurrentScreen!;
    }

    /// <summary>Lets the UI thread run posted work until the condition holds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 750 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        Raw.Dispose();
        await Agent.DisposeAsync();
    }
}
