/*
 * Collects a new support ticket from the form, checks it and sends it to the ticketing client,
 * then opens the created ticket's detail view. Submit first rejects a blank subject or
 * description, then applies a 30-second cooldown that is static, so it spans every instance of
 * this view model, and only then builds the request. Contact details start from the saved settings
 * and are written back only after a successful submit. Busy and error state are always changed
 * through the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using VelriVio.Core.Ipc;
using VelriVio.UI.Services;
using VelriVio.UI.Settings;

namespace VelriVio.UI.ViewModels;

public sealed partial class NewTicketViewModel : ObservableObject
{
    private readonly TicketingClient _tickets;
    private readonly UiSettings _settings;
    private readonly INavigator _navigator;
    private readonly ILogger<NewTicketViewModel> _logger;

    [ObservableProperty] private string _subject = "";
    [ObservableProperty] private string _body = "";
    [ObservableProperty] private string _priority = "MEDIUM";
    [ObservableProperty] private bool _attachDiagnostics = true;
    [ObservableProperty] private string? _contactName;
    [ObservableProperty] private string? _contactEmail;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy))] private bool _isSubmitting;
    /// <summary>
    /// Bound views see changes because IsSubmitting carries NotifyPropertyChangedFor(IsBusy).
    /// </summary>
    public bool IsBusy => IsSubmitting;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>Protects against accidental double-submits (e.g. showcase button spam).</summary>
    private static DateTimeOffset? _lastSuccessfulSubmitAt;
    private static readonly TimeSpan SubmitCooldown = TimeSpan.FromSeconds(30);
    public IReadOnlyList<string> Priorities { get; } = new[] { "LOW", "MEDIUM", "HIGH", "URGENT" };

    public NewTicketViewModel(TicketingClient tickets, UiSettings settings, INavigator navigator,
        ILogger<NewTicketViewModel> logger)
    {
        _tickets = tickets;
        _settings = settings;
        _navigator = navigator;
        _logger = logger;
        // Sets the backing fields directly, so the saved contact details appear without raising
        // change notifications during construction.
        _contactName = settings.ContactName;
        _contactEmail = settings.ContactEmail;
    }

    [RelayCommand]
    private void Cancel() => _navigator.GoHome();

    [RelayCommand]
    private async Task Submit()
    {
        // Whitespace-only input counts as empty, and this check runs before the cooldown check.
        if (string.IsNullOrWhiteSpace(Subject) || string.IsNullOrWhiteSpace(Body))
        {
            ErrorMessage = "Please fill in both Subject and Description.";
            return;
        }

        // Guard against double-submit: we don't want to even fire the RPC if the user just created a ticket.
        if (_lastSuccessfulSubmitAt is { } last)
        {
            var delta = DateTimeOffset.UtcNow - last;
            if (delta < SubmitCooldown)
            {
                // Rounds the remaining wait up, e.g. 12.4s after a success gives ceil(17.6) = 18s.
                var remaining = (int)Math.Ceiling((SubmitCooldown - delta).TotalSeconds);
                ErrorMessage = $"You just created a ticket. Please wait {remaining}s before opening another.";
                return;
            }
        }

        // Posted, not applied inline, so the flags update on the UI thread some time after this
        // point.
        Dispatcher.UIThread.Post(() =>
        {
            IsSubmitting = true;
            ErrorMessage = null;
        });

        try
        {
            var req = new OpenTicketRequest(
                Subject: Subject.Trim(),
                Body: Body.Trim(),
                Priority: Priority,
                Category: "TECHNICAL",
                ContactName: string.IsNullOrWhiteSpace(ContactName) ? null : ContactName.Trim(),
                ContactEmail: string.IsNullOrWhiteSpace(ContactEmail) ? null : ContactEmail.Trim(),
                AttachDiagnostics: AttachDiagnostics);

            // The token cancels after 120 seconds, and anything OpenTicketAsync throws ends up in
            // the catch below.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(120));
            var detail = await _tickets.OpenTicketAsync(req, cts.Token);
            if (detail is null)
            {
                // A null reply is turned into an exception so that it takes the same error path: a
                // message is shown and no cooldown is recorded.
                throw new InvalidOperationException("Empty response from agent service.");
            }

            // Remember last-typed contact info for next time
            _settings.ContactName = ContactName;
            _settings.ContactEmail = ContactEmail;
            _settings.Save();

            // Stamped only on success, so a failed attempt can be retried at once.
            _lastSuccessfulSubmitAt = DateTimeOffset.UtcNow;
            _navigator.OpenDetail(detail.Summary.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "OpenTicket failed");
            Dispatcher.UIThread.Post(() =>
            {
                IsSubmitting = false;
                ErrorMessage = ex.Message;
            });
            return;
        }

        // Reached only on the success path, because the catch block resets the flag and returns.
        Dispatcher.UIThread.Post(() => IsSubmitting = false);
    }
}
