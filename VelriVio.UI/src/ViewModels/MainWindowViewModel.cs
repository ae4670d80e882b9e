/*
 * Runs the main window's shell: it owns the IPC connection, builds one TicketingClient on it and
 * swaps the current screen view model when navigation is requested. IPC Connected and Disconnected
 * events update the status banner through the UI dispatcher, and a disconnect starts a loop that
 * repeats the connect-and-bootstrap sequence until the connection is back. Bootstrapping tries to
 * connect up to three times, then subscribes to agent events and loads the machine context shown
 * in the header. Each navigation method posts its screen change to the UI dispatcher, and a home
 * screen that is replaced is disposed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using VelriVio.UI.Ipc;
using VelriVio.UI.Services;
using VelriVio.UI.Settings;

namespace VelriVio.UI.ViewModels;

/// <summary>
/// Main shell. Holds the navigator + currently-active screen VM, the agent IPC
/// connection, and the connection-status banner.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, INavigator
{
    private readonly IpcClient _ipc;
    private readonly TicketingClient _tickets;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<MainWindowViewModel> _logger;
    private readonly Action _hideWindow;
    private readonly UiSettings _settings;

    // Connection banner colour, derived from IsConnected. The banner XAML
    // consumes it via {Binding ConnectionBannerBrush}.
    public IBrush ConnectionBannerBrush => IsConnected ? Brushes.LimeGreen : Brushes.Orange;

    public TicketingClient Tickets => _tickets;
    public UiSettings Settings => _settings;

    [ObservableProperty] private object? _currentScreen;

    [ObservableProperty] private string _machineSummary = "Connecting…";
    [ObservableProperty] private string _machineVersion = string.Empty;
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _connectionStatusText = "Connecting to SelreTec Agent service…";
    [ObservableProperty] private bool _showConnectionBanner = true;

    public MainWindowViewModel(IpcClient ipc, ILoggerFactory loggerFactory, Action hideWindow)
    {
        _ipc = ipc;
        // Every screen built below gets this same TicketingClient, so all of them share the one
        // IPC connection.
        _tickets = new TicketingClient(ipc);
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<MainWindowViewModel>();
        _hideWindow = hideWindow;
        // Loaded once here; the same settings object is handed to each new-ticket screen.
        _settings = UiSettings.Load();

        // Posting keeps the bound property changes on the UI thread, whatever thread raises the
        // event.
        _ipc.Connected += () => Dispatcher.UIThread.Post(() =>
        {
            IsConnected = true;
            ConnectionStatusText = "Connected";
            ShowConnectionBanner = false;
            // ConnectionBannerBrush is computed from IsConnected and has no notification of its
            // own, so it is raised by hand once IsConnected has changed.
            OnPropertyChanged(nameof(ConnectionBannerBrush));
        });
        _ipc.Disconnected += () => Dispatcher.UIThread.Post(() =>
        {
            IsConnected = false;
            ConnectionStatusText = "Disconnected. Retrying in a moment…";
            ShowConnectionBanner = true;
            OnPropertyChanged(nameof(ConnectionBannerBrush));
            // Not awaited, so the handler returns at once; the loop runs until _ipc reports it is
            // connected.
            _ = ReconnectAsync();
        });

        GoHome();
    }

    /// <summary>
    /// Each call builds a new HomeViewModel, which subscribes to Tickets.Connected and starts its
    /// own load; a home screen that is left is disposed, which unsubscribes it.
    /// </summary>
    public void GoHome()
    {
        // Use Dispatcher.Post (fire-and-forget) so this can be called from any thread.
        Dispatcher.UIThread.Post(() =>
            CurrentScreen = new HomeViewModel(_tickets, this, _loggerFactory.CreateLogger<HomeViewModel>()));
    }

    /// <summary>
    /// Only a HomeViewModel is disposed here, which detaches it from Tickets.Connected.
    /// </summary>
    partial void OnCurrentScreenChanged(object? oldValue, object? newValue) => (oldValue as HomeViewModel)?.Dispose();

    public void OpenNewTicket() => Dispatcher.UIThread.Post(() =>
        CurrentScreen = new NewTicketViewModel(_tickets, _settings, this, _loggerFactory.CreateLogger<NewTicketViewModel>()));

    public void OpenList() => Dispatcher.UIThread.Post(() =>
        CurrentScreen = new TicketListViewModel(_tickets, this, _loggerFactory.CreateLogger<TicketListViewModel>()));

    public void OpenDetail(int ticketId) => Dispatcher.UIThread.Post(() =>
        CurrentScreen = new TicketDetailViewModel(ticketId, _tickets, this, _loggerFactory.CreateLogger<TicketDetailViewModel>()));

    [RelayCommand]
    private void Hide() => _hideWindow();

    /// <summary>Connects again after the agent went away, round after round until it is back.</summary>
    private async Task ReconnectAsync()
    {
        // A round ends without a connection when all three attempts fail; the next round then
        // starts at once. One failed round takes at most 5 + 2 + 5 + 4 + 5 = 21 s of timeouts and
        // delays.
        do await ConnectAndBootstrapAsync(); while (!_ipc.IsConnected);
    }

    public async Task ConnectAndBootstrapAsync()
    {
        // Retry connect a few times with a growing delay while the agent service starts.
        const int maxAttempts = 3;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                await _ipc.ConnectAsync(cts.Token);
                // Success leaves the loop and goes on to the event subscription.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "IPC connect attempt {N} failed", attempt + 1);
                // On the third failure the error banner is shown and the subscription and
                // machine-context steps are skipped.
                if (attempt == maxAttempts - 1)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        ConnectionStatusText = "Cannot reach SelreTec Agent service. Make sure it is running.";
                        ShowConnectionBanner = true;
                        IsConnected = false;
                    });
                    return;
                }
                // Waits 2 s after the first failure and 4 s after the second.
                await Task.Delay(TimeSpan.FromSeconds(2 * (attempt + 1)));
            }
        }

        // Subscribe to new-ticket events from the agent.
        try
        {
            using var subCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _tickets.SubscribeAsync(subCts.Token);
        }
        catch (Exception ex)
        {
            // Logged only, so the machine context is still loaded when the subscription fails.
            _logger.LogWarning(ex, "Event subscription failed (toasts will not arrive). Tickets still work.");
        }

        try
        {
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
            var ctx = await _tickets.GetMachineContextAsync(cts.Token);
            // A null context leaves the header at its previous text.
            if (ctx is null) return;
            Dispatcher.UIThread.Post(() =>
            {
                // Falls back from Alias to Hostname to RustDeskId; with no alias or host name the
                // id appears twice, as "id · id".
                var label = ctx.Alias ?? ctx.Hostname ?? ctx.RustDeskId;
                MachineSummary = $"{label} · {ctx.RustDeskId}";
                MachineVersion = $"Agent v{ctx.AgentVersion} · {(ctx.Online ? "online" : "offline")}";
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GetMachineContext failed");
            // The failure text replaces the machine summary, while MachineVersion keeps its
            // previous value.
            Dispatcher.UIThread.Post(() => MachineSummary = $"Error: {ex.Message}");
        }
    }
}
