/*
 * Puts one tray icon on the Avalonia application and drives the main window from it. Show must run
 * after the application exists, because it registers the icon on Application.Current. The menu's
 * Exit item calls the supplied action and does not close the window itself.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Microsoft.Extensions.Logging;
using VelriVio.UI.Localization;

namespace VelriVio.UI.Tray;

/// <summary>
/// The tray icon: a click toggles the window; its menu shows the window or exits the app.
/// </summary>
public sealed class TrayIconManager
{
    private readonly Window _window;
    private readonly ILogger<TrayIconManager> _logger;
    private readonly Action _exit;

    public TrayIconManager(Window window, ILogger<TrayIconManager> logger, Action exit)
    {
        _window = window;
        _logger = logger;
        _exit = exit;
    }

    public void Show()
    {
        var show = new NativeMenuItem(L.TrayShow);
        show.Click += (_, _) => ShowWindow();
        var exit = new NativeMenuItem(L.TrayExit);
        exit.Click += (_, _) => _exit();

        var icon = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://VelriVio.UI/src/Assets/app-icon.png"))),
            ToolTipText = L.AppTitle,
            Menu = new NativeMenu { Items = { show, exit } },
            IsVisible = true,
        };
        icon.Clicked += (_, _) => ToggleWindow();
        TrayIcon.SetIcons(Application.Current!, new TrayIcons { icon });
        _logger.LogInformation("Tray icon shown");
    }

    public void ShowWindow()
    {
        _window.Show();
        // Show alone does not restore a minimized window, so the state is reset before Activate
        // brings it to the front.
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    public void ToggleWindow()
    {
        // The window is hidden, not closed, so it and its state survive for the next toggle.
        if (_window.IsVisible) _window.Hide();
        else ShowWindow();
    }
}
