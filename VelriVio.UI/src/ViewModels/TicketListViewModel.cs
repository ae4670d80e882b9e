/*
 * Loads this machine's tickets from the agent into an observable collection for the list screen
 * and forwards navigation commands to INavigator. Loading starts in the constructor without being
 * awaited and can be repeated through the generated LoadCommand. Every change to bound state is
 * posted to the UI thread, so LoadAsync may continue on any thread after its await.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using VelriVio.Core.Ipc;
using VelriVio.UI.Services;

namespace VelriVio.UI.ViewModels;

/// <summary>
/// Every ticket of this machine, as the agent lists them.
/// </summary>
public sealed partial class TicketListViewModel : ObservableObject
{
    private readonly TicketingClient _tickets;
    private readonly INavigator _navigator;
    private readonly ILogger<TicketListViewModel> _logger;

    public ObservableCollection<TicketSummary> Tickets { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;

    public TicketListViewModel(TicketingClient tickets, INavigator navigator, ILogger<TicketListViewModel> logger)
    {
        _tickets = tickets;
        _navigator = navigator;
        _logger = logger;
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        Dispatcher.UIThread.Post(() =>
        {
            IsLoading = true;
            ErrorMessage = null;
        });

        try
        {
            // Each load gets its own 15-second limit. A timeout surfaces as an exception whose
            // message ends up in ErrorMessage.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var tickets = await _tickets.ListTicketsAsync(cts.Token);
            Dispatcher.UIThread.Post(() =>
            {
                // The collection is replaced whole, so a reload never duplicates entries.
                Tickets.Clear();
                foreach (var t in tickets) Tickets.Add(t);
                IsLoading = false;
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ListTickets failed");
            Dispatcher.UIThread.Post(() =>
            {
                IsLoading = false;
                ErrorMessage = ex.Message;
            });
        }
    }

    [RelayCommand]
    private void GoHome() => _navigator.GoHome();

    [RelayCommand]
    private void OpenTicket(int ticketId) => _navigator.OpenDetail(ticketId);
}
