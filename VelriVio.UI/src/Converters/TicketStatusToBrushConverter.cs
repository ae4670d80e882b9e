/*
 * Turns a ticket status string into one of five shared brushes for Avalonia bindings, matching
 * case-insensitively, and converts in one direction only.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace VelriVio.UI.Converters;

/// <summary>Maps a ticket status string to a colour.</summary>
public sealed class TicketStatusToBrushConverter : IValueConverter
{
    /// <summary>
    /// Shared instance for bindings; the converter keeps no state beyond the static brushes.
    /// </summary>
    public static readonly TicketStatusToBrushConverter Instance = new();

    /// <summary>
    /// Each brush is built once and reused, so a status always yields the same brush object.
    /// </summary>
    private static readonly IBrush Open            = new SolidColorBrush(Color.Parse("#3B82F6"));
    private static readonly IBrush InProgress      = new SolidColorBrush(Color.Parse("#F59E0B"));
    private static readonly IBrush WaitingCustomer = new SolidColorBrush(Color.Parse("#6366F1"));
    private static readonly IBrush Resolved        = new SolidColorBrush(Color.Parse("#10B981"));
    private static readonly IBrush Closed          = new SolidColorBrush(Color.Parse("#6B7280"));

    /// <summary>
    /// Null or non-string values give a null key and fall to the default arm, so they get the
    /// Closed brush like any unknown status; "in_progress" becomes IN_PROGRESS and gets InProgress.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value as string)?.ToUpperInvariant() switch
        {
            "OPEN"             => Open,
            "IN_PROGRESS"      => InProgress,
            "WAITING_CUSTOMER" => WaitingCustomer,
            "RESOLVED"         => Resolved,
            "CLOSED"           => Closed,
            _                  => Closed
        };

    /// <summary>
    /// Bindings that write back through this converter get NotSupportedException.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
