namespace VelriVio.Core.Services;

/// <summary>The agent's settings, loaded from agent.json.</summary>
public sealed class AgentConfiguration
{
    public string BackendHttpsUrl { get; set; } = string.Empty;
}
