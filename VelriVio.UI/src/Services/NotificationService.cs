/*
 * Turns ticket events pushed by the agent through TicketingClient into toasts in the main window.
 * The constructor subscribes at once, so events can arrive before AttachTo; until a window is
 * attached, _manager is null and matching events are dropped silently. OnEvent filters on the
 * event type, a numeric ticketId in the JSON payload and the ticket on screen, then posts the
 * toast to the UI thread.
 */
using System;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using VelriVio.Core.Ipc;
using VelriVio.UI.Localization;
using VelriVio.UI.Settings;

namespace VelriVio.UI.Services;

/// <summary>
/// Shows an in-window notification for each ticket.message_added or ticket.status_changed event
/// whose ticket is not the one on screen; clicking it opens that ticket.
/// </summary>
public sealed class NotificationService
{
    private readonly TicketingClient _tickets;
    private readonly Action<int> _openTicket;
    private readonly ILogger<NotificationService> _logger;
    private WindowNotificationManager? _manager;

    public NotificationService(TicketingClient tickets, UiSettings settings, Action<int> openTicket,
        ILogger<NotificationService> logger)
    {
        _tickets = tickets;
        _openTicket = openTicket;
        _logger = logger;
        _tickets.EventReceived += OnEvent;
    }

    public void AttachTo(Window window) =>
        _manager = new WindowNotificationManager(window) { Position = NotificationPosition.TopRight, MaxItems = 3 };

    private void OnEvent(IpcEvent evt)
    {
        var title = evt.Type switch
        {
            "ticket.message_added" => L.ToastMessageAdded,
            "ticket.status_changed" => L.ToastStatusChanged,
            _ => null,
        };
        if (title is null || evt.Payload is not JsonElement el) return;
        if (!el.TryGetProperty("ticketId", out var idEl) || !idEl.TryGetInt32(out var id)) return;
        // A null CurrentlyViewingTicketId never equals an id, so with no ticket open every
        // matching event notifies.
        if (id == _tickets.CurrentlyViewingTicketId) return;

        _logger.LogInformation("Notifying {Type} for ticket {Id}", evt.Type, id);
        Dispatcher.UIThread.Post(() => _manager?.Show(new Notification(title, string.Format(L.ToastOpenHint, id),
            NotificationType.Information, TimeSpan.FromSeconds(10), onClick: () => _openTicket(id))));
    }
}
