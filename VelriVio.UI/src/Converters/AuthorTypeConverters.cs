/*
 * Six one-way value converters turn a thread author-type string into what a reply bubble shows: a
 * background, border or accent brush, a localized author label, or a bool for system-only styling.
 * Each one matches the string case-insensitively, exposes one shared static Instance and throws
 * from ConvertBack.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using VelriVio.UI.Localization;

namespace VelriVio.UI.Converters;

/// <summary>
/// Converts a thread author type ("CLIENT" / "ADMIN" / "SYSTEM") into
/// the bubble background brush.
/// </summary>
public sealed class AuthorTypeToBrushConverter : IValueConverter
{
    /// <summary>
    /// One shared instance serves every binding, since the converter has no instance state and its
    /// brushes are static fields created once.
    /// </summary>
    public static readonly AuthorTypeToBrushConverter Instance = new();

    private static readonly IBrush ClientBrush = new SolidColorBrush(Color.Parse("#0F60A5FA"));   // blue-400/6 — requester, neutral
    private static readonly IBrush AdminBrush  = new SolidColorBrush(Color.Parse("#1334D399"));   // emerald-400/8 — agent
    private static readonly IBrush SystemBrush = new SolidColorBrush(Color.Parse("#1AF59E0B"));   // amber-400/10 — system event

    /// <summary>
    /// The string is upper-cased with the invariant culture, so "admin" and "Admin" both match
    /// "ADMIN". A null or non-string value makes the switch input null, which falls to the discard
    /// arm, so unknown authors get the requester's look. For example, "system" becomes "SYSTEM" and
    /// yields SystemBrush.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => (value as string)?.ToUpperInvariant() switch
        {
            "ADMIN" => AdminBrush,
            "SYSTEM" => SystemBrush,
            _ => ClientBrush,
        };

    /// <summary>
    /// Only one-way bindings work with this converter; a two-way binding would reach this throw
    /// when pushing a value back.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Converts an author type into the bubble border brush.
/// </summary>
public sealed class AuthorTypeToBorderConverter : IValueConverter
{
    public static readonly AuthorTypeToBorderConverter Instance = new();

    private static readonly IBrush ClientBorder = new SolidColorBrush(Color.Parse("#3060A5FA"));
    private static readonly IBrush AdminBorder = new SolidColorBrush(Color.Parse("#3034D399"));
    private static readonly IBrush SystemBorder = new SolidColorBrush(Color.Parse("#40F59E0B"));

    /// <summary>
    /// Matching works as in AuthorTypeToBrushConverter, with the client border as the fallback for
    /// null or unknown values.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => (value as string)?.ToUpperInvariant() switch
        {
            "ADMIN" => AdminBorder,
            "SYSTEM" => SystemBorder,
            _ => ClientBorder,
        };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Left-side accent for reply cards: blue requester, emerald agent, amber system.
/// </summary>
public sealed class AuthorTypeToAccentConverter : IValueConverter
{
    public static readonly AuthorTypeToAccentConverter Instance = new();

    private static readonly IBrush ClientAccent = new SolidColorBrush(Color.Parse("#3B82F6"));
    private static readonly IBrush AdminAccent = new SolidColorBrush(Color.Parse("#10B981"));
    private static readonly IBrush SystemAccent = new SolidColorBrush(Color.Parse("#F59E0B"));

    /// <summary>
    /// Null or unknown values fall back to the client accent, as in the other brush converters.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => (value as string)?.ToUpperInvariant() switch
        {
            "ADMIN" => AdminAccent,
            "SYSTEM" => SystemAccent,
            _ => ClientAccent,
        };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Converts the author type into a display-language label (You / Support / System).
/// </summary>
public sealed class AuthorTypeToLabelConverter : IValueConverter
{
    public static readonly AuthorTypeToLabelConverter Instance = new();

    /// <summary>
    /// Unlike the brush converters, CLIENT is matched explicitly and anything else is returned
    /// unchanged instead of getting the client label. For example, "BOT" shows as "BOT", while null
    /// shows as an empty string. The L properties are read on each call, so the label follows the
    /// UI culture current at that moment.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => (value as string)?.ToUpperInvariant() switch
        {
            "ADMIN" => L.AuthorSupport,
            "SYSTEM" => L.AuthorSystem,
            "CLIENT" => L.AuthorYou,
            _ => value ?? string.Empty,
        };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>For italic styling: SYSTEM authors get italic text.</summary>
public sealed class AuthorTypeIsSystemConverter : IValueConverter
{
    public static readonly AuthorTypeIsSystemConverter Instance = new();

    /// <summary>
    /// Returns a boxed bool; a null or non-string value compares unequal to "SYSTEM" and yields
    /// false.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => string.Equals(value as string, "SYSTEM", StringComparison.OrdinalIgnoreCase);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// The negation of AuthorTypeIsSystemConverter, so a null or non-string value yields true; a
/// binding can show an element for every author but SYSTEM without a separate inverting step.
/// </summary>
public sealed class AuthorTypeIsNotSystemConverter : IValueConverter
{
    public static readonly AuthorTypeIsNotSystemConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => !string.Equals(value as string, "SYSTEM", StringComparison.OrdinalIgnoreCase);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
