namespace VelriVio.Core.Services;

/// <summary>Sets RustDesk's permanent password and verifies that it was written.</summary>
public interface IRustDeskPasswordApplier
{
    Task<ApplyPasswordResult> ApplyAsync(string newPassword, CancellationToken ct);
}
