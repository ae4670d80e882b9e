using Microsoft.Extensions.Logging;
using VelriVio.Core.Models;

namespace VelriVio.Core.Services;

/// <summary>Owns the first-run enrollment: the one-shot enroll call, persistence of the
/// agent_token, and the gate that is released once enrollment succeeds.</summary>
public sealed class EnrollmentCoordinator
{
    private readonly IEnrollmentClient _client;
    private readonly IAgentTokenStore _tokenStore;
    private readonly string _codeFilePath;
    private readonly ILogger<EnrollmentCoordinator> _logger;
    /// <summary>
    /// Starts at 0 with a maximum of 1: waiters block until Release, and a second Release would
    /// throw SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(0, 1);
    /// <summary>
    /// Becomes 1 on the first release; the Interlocked swap makes sure the gate is released only
    /// once, even if enrollment succeeds twice.
    /// </summary>
    private int _released;

    public EnrollmentCoordinator(
        IEnrollmentClient client,
        IAgentTokenStore tokenStore,
        string codeFilePath,
        ILogger<EnrollmentCoordinator> logger)
    {
        _client = client;
        _tokenStore = tokenStore;
        _codeFilePath = codeFilePath;
        _logger = logger;
    }

    public bool IsEnrolled => !string.IsNullOrEmpty(_tokenStore.GetToken());

    /// <summary>Manual enroll from the UI. Returns a UI-facing result with a message on failure.</summary>
    public async Task<EnrollResultDto> EnrollAsync(string code, string rustDeskId, string peerId, string hostname, CancellationToken ct)
    {
        var outcome = await RedeemAndApplyAsync(code, rustDeskId, peerId, hostname, ct).ConfigureAwait(false);
        return outcome switch
        {
            EnrollOutcomeKind.Success => new EnrollResultDto(true, null),
            EnrollOutcomeKind.Conflict => new EnrollResultDto(false, "This machine is already registered to another account."),
            EnrollOutcomeKind.NetworkError => new EnrollResultDto(false, "Network error — check the connection and try again."),
            _ => new EnrollResultDto(false, "Enrollment code invalid or expired — generate a new one in the portal."),
        };
    }

    /// <summary>
    /// The token is stored before the gate opens, so released waiters find IsEnrolled true.
    /// </summary>
    private async Task<EnrollOutcomeKind> RedeemAndApplyAsync(string code, string rustDeskId, string peerId, string hostname, CancellationToken ct)
    {
        EnrollOutcome outcome;
        try
        {
            outcome = await _client.RedeemAsync(code, rustDeskId, peerId, hostname, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Enrollment request failed (network)");
            return EnrollOutcomeKind.NetworkError;
        }

        if (outcome.Kind == EnrollOutcomeKind.Success)
        {
            // A Success result without a token is treated as a definitive rejection, which causes
            // the file path to delete the code.
            if (string.IsNullOrEmpty(outcome.AgentToken))
                return EnrollOutcomeKind.InvalidCode;
            _tokenStore.SetToken(outcome.AgentToken);
            _logger.LogInformation("Enrollment succeeded; agent_token stored.");
            Release();
            return EnrollOutcomeKind.Success;
        }
        return outcome.Kind;
    }

    /// <summary>Blocks until enrollment completes.</summary>
    public async Task WaitUntilEnrolledAsync(CancellationToken ct)
    {
        // A token that is already stored skips the gate, which otherwise would only open through
        // Release in this process.
        if (IsEnrolled) return;
        // Each waiter that gets through hands the single permit on, so every waiter wakes.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        _gate.Release();
    }

    public async Task<bool> WaitUntilEnrolledAsync(TimeSpan timeout, CancellationToken ct)
    {
        if (IsEnrolled) return true;
        // Returns false on timeout; cancellation throws OperationCanceledException. A waiter that
        // gets through hands the permit on.
        if (!await _gate.WaitAsync(timeout, ct).ConfigureAwait(false)) return false;
        _gate.Release();
        return true;
    }

    /// <summary>Headless path: read the enrollment code from the configured file, redeem it and
    /// apply the agent_token. The file is deleted unless the attempt failed with a network error.</summary>
    public async Task<bool> TryAutoEnrollFromFileAsync(string rustDeskId, string peerId, string hostname, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_codeFilePath) || !File.Exists(_codeFilePath))
            return false;

        string code;
        try
        {
            // Trimming removes the trailing newline that editors commonly add to the file.
            code = (await File.ReadAllTextAsync(_codeFilePath, ct).ConfigureAwait(false)).Trim();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read enrollment.code file");
            return false;
        }

        var outcome = await RedeemAndApplyAsync(code, rustDeskId, peerId, hostname, ct).ConfigureAwait(false);

        // Delete the code file once it has been consumed (success) or rejected for a definitive
        // reason (invalid/expired/conflict) — a bad code must never be retried.
        // Only a transient network failure leaves it in place.
        if (outcome != EnrollOutcomeKind.NetworkError)
        {
            // A failed delete is ignored, so a leftover file may be read again on the next
            // attempt.
            try { File.Delete(_codeFilePath); } catch { /* ignore */ }
        }

        return outcome == EnrollOutcomeKind.Success;
    }

    private void Release()
    {
        if (Interlocked.Exchange(ref _released, 1) == 0)
            _gate.Release();
    }
}
