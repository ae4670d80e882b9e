/*
 * Builds the desktop app at startup. It creates a console logger factory, an IPC client and the
 * main view model, then a main window that hides instead of closing. A tray icon's exit callback
 * calls desktop.Shutdown, a global hotkey toggles the window, and notifications open a ticket's
 * detail. Callbacks from the hotkey and from other instances are posted to the UI thread. The view
 * model's connection then starts without being awaited.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using VelriVio.UI.Ipc;
using VelriVio.UI.Services;
using VelriVio.UI.Tray;
using VelriVio.UI.ViewModels;
using VelriVio.UI.Views;

namespace VelriVio.UI;

public sealed partial class App : Application
{
    private MainWindow? _mainWindow;
    private TrayIconManager? _trayManager;
    private HotkeyService? _hotkey;
    private NotificationService? _notifications;
    private ILoggerFactory? _loggerFactory;

    /// <summary>
    /// Invoked when another instance asks this one to show its window.
    /// </summary>
    public static Action? OnShowFromOtherInstance { get; set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // With explicit shutdown, hiding or closing the window never ends the process; it
            // exits only when desktop.Shutdown runs, here from the tray callback.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            _loggerFactory = LoggerFactory.Create(builder =>
            {
                builder.AddSimpleConsole(opts =>
                {
                    opts.SingleLine = true;
                    opts.TimestampFormat = "HH:mm:ss ";
                });
                builder.SetMinimumLevel(LogLevel.Information);
            });

            var ipc = new IpcClient(_loggerFactory.CreateLogger<IpcClient>());
            var vm = new MainWindowViewModel(ipc, _loggerFactory, HideWindow);

            _mainWindow = new MainWindow { DataContext = vm };

            _mainWindow.Closing += (s, e) =>
            {
                // Cancelling the close turns the close button into a hide, so this same window
                // instance stays alive for the tray and hotkey to show again.
                e.Cancel = true;
                _mainWindow.Hide();
            };

            _trayManager = new TrayIconManager(
                _mainWindow,
                _loggerFactory.CreateLogger<TrayIconManager>(),
                () => desktop.Shutdown());
            _trayManager.Show();

            // The hotkey callback posts the toggle through the dispatcher, so the window work runs
            // on the UI thread.
            _hotkey = HotkeyService.Create(
                _loggerFactory.CreateLogger<HotkeyService>(),
                () => Avalonia.Threading.Dispatcher.UIThread.Post(() => _trayManager.ToggleWindow()));
            _hotkey.Start();

            // The property stays null until this point, so any caller must allow for it being
            // unset.
            OnShowFromOtherInstance = () =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() => _trayManager?.ShowWindow());

            _notifications = new NotificationService(
                vm.Tickets,
                vm.Settings,
                ticketId =>
                {
                    _trayManager?.ShowWindow();
                    vm.OpenDetail(ticketId);
                },
                _loggerFactory.CreateLogger<NotificationService>());
            _notifications.AttachTo(_mainWindow);

            // Only show the window when not launched minimized.
            if (!Program.LaunchedAsMinimized)
                _trayManager.ShowWindow();

            // The discarded task lets startup finish without waiting for the connection, and its
            // exceptions are not observed here.
            _ = vm.ConnectAndBootstrapAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The view model is built before _mainWindow is assigned, so a call made that early does
    /// nothing.
    /// </summary>
    private void HideWindow() => _mainWindow?.Hide();
}
