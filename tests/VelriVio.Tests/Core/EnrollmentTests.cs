/*
 * Tests enrollment in two layers. EnrollmentClient is driven through a stub handler to check how
 * HTTP status and body map to an outcome kind, and what JSON it posts to agent/enroll.
 * EnrollmentCoordinator is driven through a client with a fixed outcome. Those tests check when
 * the code file is deleted, how IsEnrolled and the wait methods follow a successful redeem, and
 * that all pending waiters are released together.
 */
using Microsoft.Extensions.Logging.Abstractions;
using VelriVio.Core.Services;

namespace VelriVio.Tests.Core;

public class EnrollmentTests
{
    /// <summary>
    /// The base URL has no trailing slash, and the request must still land on /agent/enroll.
    /// </summary>
    private static EnrollmentClient Client(StubHandler handler) =>
        new(new HttpClient(handler), new AgentConfiguration { BackendHttpsUrl = "https://backend.test" },
            NullLogger<EnrollmentClient>.Instance);

    /// <summary>
    /// A 200 with an empty agent_token counts as a network error, not success; 503 is a network
    /// error and 404 an invalid code.
    /// </summary>
    [Theory]
    [InlineData(200, """{"agent_token":"abc","machine_id":3}""", EnrollOutcomeKind.Success)]
    [InlineData(200, """{"agent_token":"","machine_id":3}""", EnrollOutcomeKind.NetworkError)]
    [InlineData(409, "{}", EnrollOutcomeKind.Conflict)]
    [InlineData(503, "{}", EnrollOutcomeKind.NetworkError)]
    [InlineData(404, "{}", EnrollOutcomeKind.InvalidCode)]
    public async Task Status_maps_to_outcome(int status, string body, EnrollOutcomeKind kind)
    {
        var handler = StubHandler.Json(status, body);
        var outcome = await Client(handler).RedeemAsync("CODE", "id1", "peer1", "host1", default);
        Assert.Equal(kind, outcome.Kind);
        // A token is returned only on success; every other kind carries null.
        Assert.Equal(kind == EnrollOutcomeKind.Success ? "abc" : null, outcome.AgentToken);
        var (req, sent) = Assert.Single(handler.Seen);
        Assert.Equal("https://backend.test/agent/enroll", req.RequestUri!.ToString());
        // The body is compared as a string, so field names, snake_case and field order are all
        // pinned.
        Assert.Equal("""{"code":"CODE","rustdesk_id":"id1","peer_id":"peer1","hostname":"host1"}""",
            System.Text.Encoding.UTF8.GetString(sent));
    }

    [Fact]
    public async Task Transport_failure_is_a_network_error()
    {
        // A thrown HttpRequestException becomes a NetworkError outcome instead of escaping the
        // call.
        var outcome = await Client(new StubHandler(_ => throw new HttpRequestException("refused")))
            .RedeemAsync("CODE", "id", "id", "h", default);
        Assert.Equal(EnrollOutcomeKind.NetworkError, outcome.Kind);
    }

    private sealed class FixedClient(EnrollOutcome outcome) : IEnrollmentClient
    {
        public Task<EnrollOutcome> RedeemAsync(string code, string rustDeskId, string peerId, string hostname, CancellationToken ct)
            => Task.FromResult(outcome);
    }

    [Theory]
    [InlineData(EnrollOutcomeKind.Success, true, false)]
    [InlineData(EnrollOutcomeKind.InvalidCode, false, false)]
    [InlineData(EnrollOutcomeKind.Conflict, false, false)]
    [InlineData(EnrollOutcomeKind.NetworkError, false, true)]
    public async Task Code_file_is_kept_only_after_a_network_error(EnrollOutcomeKind kind, bool enrolled, bool fileKept)
    {
        // Each row writes a fresh code file; it survives only a network error, while invalid-code
        // and conflict outcomes delete it just as success does.
        using var dir = new TempDir();
        var codeFile = dir.File("enrollment.code");
        File.WriteAllText(codeFile, "CODE\n");
        var store = new MemoryTokenStore();
        var coordinator = new EnrollmentCoordinator(new FixedClient(new EnrollOutcome(kind, kind == EnrollOutcomeKind.Success ? "tok" : null)),
            store, codeFile, NullLogger<EnrollmentCoordinator>.Instance);

        Assert.Equal(enrolled, await coordinator.TryAutoEnrollFromFileAsync("id", "id", "h", default));
        Assert.Equal(fileKept, File.Exists(codeFile));
        Assert.Equal(enrolled, coordinator.IsEnrolled);
        // With a short timeout the wait returns the enrolled state instead of blocking: true at
        // once after success, false after 50 ms otherwise.
        Assert.Equal(enrolled, await coordinator.WaitUntilEnrolledAsync(TimeSpan.FromMilliseconds(50), default));
    }

    [Fact]
    public async Task Success_without_token_counts_as_invalid_and_no_file_is_no_attempt()
    {
        // The code file path does not exist, so the automatic attempt returns false; EnrollAsync
        // then gets Success with a null token and reports the invalid-code message.
        var coordinator = new EnrollmentCoordinator(new FixedClient(new EnrollOutcome(EnrollOutcomeKind.Success, null)),
            new MemoryTokenStore(), "/nonexistent/enrollment.code", NullLogger<EnrollmentCoordinator>.Instance);
        Assert.False(await coordinator.TryAutoEnrollFromFileAsync("id", "id", "h", default));
        var result = await coordinator.EnrollAsync("CODE", "id", "id", "h", default);
        Assert.Equal(new VelriVio.Core.Models.EnrollResultDto(false,
            "Enrollment code invalid or expired — generate a new one in the portal."), result);
    }

    [Fact]
    public async Task Every_waiter_wakes_when_enrollment_succeeds()
    {
        // An empty code-file path is enough here because only EnrollAsync is used.
        var coordinator = new EnrollmentCoordinator(new FixedClient(new EnrollOutcome(EnrollOutcomeKind.Success, "tok")),
            new MemoryTokenStore(), "", NullLogger<EnrollmentCoordinator>.Instance);
        // Waiters with and without a timeout are started before enrolling, so one success has to
        // complete all three.
        var waiters = new[] { coordinator.WaitUntilEnrolledAsync(default), coordinator.WaitUntilEnrolledAsync(default) };
        var timed = coordinator.WaitUntilEnrolledAsync(TimeSpan.FromSeconds(5), default);
        Assert.True((await coordinator.EnrollAsync("CODE", "id", "id", "h", default)).Ok);
        await Task.WhenAll(waiters).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(await timed);
    }
}
