namespace VelriVio.Core.Services;

/// <summary>Keeps the agent_token issued at enrollment; null when none is stored.</summary>
public interface IAgentTokenStore
{
    string? GetToken();
    void SetToken(string token);
    void Clear();
}
