namespace VelriVio.Core.Services;

public interface ISmartctlProvisioner
{
    /// <summary>The bundled smartctl's path, or null to use the system smartctl.</summary>
    Task<string?> EnsureAsync(CancellationToken ct);
}
