namespace VelriVio.Core.Services;

/// <summary>Result of applying a password to the RustDesk config: whether the new value was
/// verified, with an optional error detail.</summary>
public readonly record struct ApplyPasswordResult(bool Verified, string? ErrorDetail);

/// <summary>Applies a new RustDesk password and reports whether it was verified, with a
/// message on failure.</summary>
public static class SetRustDeskPasswordFlow
{
    public static async Task<(bool Ok, string? Error)> RunAsync(
        IRustDeskPasswordApplier applier,
        string newPassword,
        CancellationToken ct)
    {
        // ErrorDetail is only read when Verified is false.
        var apply = await applier.ApplyAsync(newPassword, ct);
        if (apply.Verified)
            return (true, null);
        // The user-facing message is in Romanian; when there is no detail, the generic word
        // "necunoscut" is used instead.
        return (false, "Nu s-a putut confirma parola nouă: " + (apply.ErrorDetail ?? "necunoscut"));
    }
}
