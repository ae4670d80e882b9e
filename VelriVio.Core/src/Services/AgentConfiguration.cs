namespace VelriVio.Core.Services;

/// <summary>The agent's settings, loaded from agent.json.</summary>
public sealed class AgentConfiguration
{
    public string BackendHttpsUrl { get; set; } = string.Empty;

    /// <summary>The RustDesk executable; empty for the per-OS default.</summary>
    public string? RustDeskPath { get; set; }

    /// <summary>The RustDesk service's RustDesk.toml; empty for the per-OS default.</summary>
    public string? RustDeskConfigPath { get; set; }
}
