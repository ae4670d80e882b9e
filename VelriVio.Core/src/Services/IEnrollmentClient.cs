namespace VelriVio.Core.Services;

public enum EnrollOutcomeKind
{
    Success,
    Conflict,
    NetworkError,
    InvalidCode,
}

/// <summary>Redeems an enrollment code for an agent_token.</summary>
public interface IEnrollmentClient
{
    Task<EnrollOutcome> RedeemAsync(string code, string rustDeskId, string peerId, string hostname, CancellationToken ct);
}
