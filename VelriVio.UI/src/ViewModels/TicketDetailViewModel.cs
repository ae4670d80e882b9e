/*
 * Shows a single ticket's summary and message thread, and lets the user reply or mark it resolved.
 * The constructor records the ticket as the one being viewed on the shared client, subscribes to
 * its pushed events and starts the first load. LoadAsync rebuilds the state: it runs once at
 * construction, after each reply or close, and whenever a matching event arrives. Dispose clears
 * the viewed ticket and unsubscribes. Until that happens, the client's event keeps a reference to
 * this instance.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using VelriVio.Core.Ipc;
using VelriVio.UI.Services;

namespace VelriVio.UI.ViewModels;

public sealed partial class TicketDetailViewModel : ObservableObject, IDisposable
{
    private readonly int _ticketId;
    private readonly TicketingClient _tickets;
    private readonly INavigator _navigator;
    private readonly ILogger<TicketDetailViewModel> _logger;

    public ObservableCollection<TicketMessageDto> Messages { get; } = new();

    [ObservableProperty] private TicketSummary? _summary;
    [ObservableProperty] private string _newReply = "";
    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy))] private bool _isSending;
    public bool IsBusy => IsSending;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isClosed;

    public TicketDetailViewModel(int ticketId, TicketingClient tickets, INavigator navigator,
        ILogger<TicketDetailViewModel> logger)
    {
        _ticketId = ticketId;
        _tickets = tickets;
        _navigator = navigator;
        _logger = logger;

        // Cleared again in GoBack and in Dispose.
        _tickets.CurrentlyViewingTicketId = ticketId;
        _tickets.EventReceived += OnEvent;
        // Fire-and-forget, which is acceptable because LoadAsync catches and reports its own
        // failures.
        _ = LoadAsync();
    }

    private void OnEvent(IpcEvent evt)
    {
        // Example: a "ticket.message_added" event whose payload holds ticketId 42 reloads the view
        // while ticket 42 is shown. The same event for ticket 7 is ignored.
        if (evt.Type != "ticket.message_added" && evt.Type != "ticket.status_changed") return;
        // Payloads that are not JsonElement are dropped without any error.
        if (evt.Payload is not System.Text.Json.JsonElement el) return;
        if (!el.TryGetProperty("ticketId", out var idEl)) return;
        if (!idEl.TryGetInt32(out var id) || id != _ticketId) return;
        _ = LoadAsync();
    }

    [RelayCommand]
    private void GoBack()
    {
        _tickets.CurrentlyViewingTicketId = null;
        _navigator.OpenList();
    }

    [RelayCommand]
    private async Task SendReply()
    {
        // Null-safe trim. A whitespace-only reply returns before any busy state is set.
        var text = (NewReply ?? "").Trim();
        if (string.IsNullOrEmpty(text)) return;
        Dispatcher.UIThread.Post(() =>
        {
            IsSending = true;
            ErrorMessage = null;
        });
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
            await _tickets.PostMessageAsync(_ticketId, text, cts.Token);
            // The box is cleared only after the post succeeds, so on failure the typed text stays
            // for a retry.
            Dispatcher.UIThread.Post(() => NewReply = "");
            // LoadAsync handles its own errors, so the catch below only sees failures from
            // posting.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PostMessage failed");
            Dispatcher.UIThread.Post(() => ErrorMessage = ex.Message);
        }
        finally
        {
            // Runs on both the success and failure paths, so the busy flag cannot stay stuck.
            Dispatcher.UIThread.Post(() => IsSending = false);
        }
    }

    [RelayCommand]
    private async Task MarkResolved()
    {
        Dispatcher.UIThread.Post(() =>
        {
            IsSending = true;
            ErrorMessage = null;
        });
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
            // IsClosed is not set here. It follows from the reloaded status.
            await _tickets.CloseAsync(_ticketId, cts.Token);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Close ticket failed");
            Dispatcher.UIThread.Post(() => ErrorMessage = ex.Message);
        }
        finally
        {
            Dispatcher.UIThread.Post(() => IsSending = false);
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            // Each load gets its own 15-second timeout.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
            var detail = await _tickets.GetAsync(_ticketId, cts.Token);
            // A null result leaves every field unchanged, including IsLoading, which stays true if
            // this was the first load.
            if (detail == null) return;
            Dispatcher.UIThread.Post(() =>
            {
                Summary = detail.Summary;
                // The list is replaced rather than merged, so repeated event-driven reloads do not
                // duplicate messages.
                Messages.Clear();
                foreach (var m in detail.Messages) Messages.Add(m);
                // Only "RESOLVED" or "CLOSED" count as closed; "OPEN", for example, gives false.
                IsClosed = detail.Summary.Status is "RESOLVED" or "CLOSED";
                IsLoading = false;
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GetTicket failed");
            Dispatcher.UIThread.Post(() =>
            {
                // Clears IsLoading so the loading state ends, while any messages from an earlier
                // load stay on screen.
                ErrorMessage = ex.Message;
                IsLoading = false;
            });
        }
    }

    public void Dispose()
    {
        _tickets.CurrentlyViewingTicketId = null;
        _tickets.EventReceived -= OnEvent;
    }
}
