using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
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
/// Landing screen content. Loads the most recent tickets via the agent IPC bridge
/// and reloads them whenever the IPC connection is (re-)established.
/// </summary>
public sealed partial class HomeViewModel : ObservableObject, IDisposable
{
    private readonly TicketingClient _tickets;
    private readonly INavigator _navigator;
    private readonly ILogger<HomeViewModel> _logger;

    public ObservableCollection<TicketSummary> RecentTickets { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;

    public HomeViewModel(
        TicketingClient tickets,
        INavigator navigator,
        ILogger<HomeViewModel> logger)
    {
        _tickets = tickets;
        _navigator = navigator;
        _logger = logger;
        // Subscribing before the first load means a connection made while that load is still
        // running triggers a second load, whose posted results replace the first's.
        _tickets.Connected += OnIpcConnected;
        // Fire-and-forget: LoadRecentAsync catches its own failures and reports them through
        // ErrorMessage, so nothing is lost by discarding the task.
        _ = LoadRecentAsync();
    }

    private void OnIpcConnected() => Dispatcher.UIThread.Post(() => { _ = LoadRecentAsync(); });

    /// <summary>Unsubscribes from Connected when the screen is left, so the client does not keep this view model.</summary>
    public void Dispose() => _tickets.Connected -= OnIpcConnected;

    public async Task LoadRecentAsync()
    {
        // Posted rather than set directly because this method also runs from the constructor and
        // from the Connected handler, which may not be on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            IsLoading = true;
            ErrorMessage = null;
        });

        try
        {
            // Retry once after a 5-second delay if the first attempt fails
            // with the well-known "Agent token not provisioned" message,
            // which can happen while the agent is still starting up.
            var tickets = await FetchWithTokenProvisioningRetryAsync();

            // A null result is treated as no tickets, so the list is cleared rather than an error
            // shown; only the first three are kept.
            var latest = (tickets ?? new List<TicketSummary>()).Take(3);
            Dispatcher.UIThread.Post(() =>
            {
                RecentTickets.Clear();
                foreach (var t in latest) RecentTickets.Add(t);
                IsLoading = false;
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LoadRecentAsync failed");
            Dispatcher.UIThread.Post(() =>
            {
                IsLoading = false;
                // The raw exception message is shown to the user as is.
                ErrorMessage = ex.Message;
            });
        }
    }

    /// <summary>
    /// One pessimistic retry on first-run token-provisioning race.
    /// Bubbles non-provisioning errors straight to the caller so the
    /// error UI matches real failures.
    /// </summary>
    private async Task<IReadOnlyList<TicketSummary>> FetchWithTokenProvisioningRetryAsync()
    {
        // Each attempt gets its own 10-second budget, so the worst case is about 10 s + 5 s delay
        // + 10 s = 25 s before an error reaches the caller.
        using (var firstCts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
        {
            try
            {
                return await _tickets.ListTicketsAsync(firstCts.Token);
            }
            catch (Exception ex) when (IsTokenNotProvisioned(ex))
            {
                _logger.LogInformation(
                    "Ticket fetch hit token-not-provisioned race on first try; retrying once in 5 s");
            }
        }

        // Only reached when the first attempt failed with the provisioning message; any other
        // exception has already left the method.
        await Task.Delay(TimeSpan.FromSeconds(5));

        using var retryCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // No filter here: a second provisioning failure propagates like any other error.
        return await _tickets.ListTicketsAsync(retryCts.Token);
    }

    /// <summary>
    /// Matches on the message text with ordinal comparison, so any change in wording or case on the
    /// agent side disables the retry.
    /// </summary>
    private static bool IsTokenNotProvisioned(Exception ex) =>
        ex.Message?.Contains("Agent token not provisioned", StringComparison.Ordinal) == true;

    [RelayCommand]
    private void RequestHelp() => _navigator.OpenNewTicket();

    [RelayCommand]
    private void SeeAll() => _navigator.OpenList();

    [RelayCommand]
    private void OpenTicket(int ticketId) => _navigator.OpenDetail(ticketId);
}
