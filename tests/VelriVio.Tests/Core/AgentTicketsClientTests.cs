/*
 * Checks the agent's ticket HTTP client against a stub handler that records each request and its
 * body. The tests rebuild the expected signature on their own and compare it to the X-Signature
 * header. That signature is an HMAC-SHA256 keyed by the stored token, taken over
 * METHOD:path:timestamp:hex SHA-256 of the body. They also pin how error responses become
 * AgentApiException, and that a missing token stops the call before any request goes out.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using VelriVio.Core.Services;

namespace VelriVio.Tests.Core;

public class AgentTicketsClientTests
{
    /// <summary>
    /// Builds a client whose ID provider always returns 123456789 and whose token store holds the
    /// given token; passing null leaves the store empty, which the no-token test relies on.
    /// </summary>
    private static AgentTicketsClient Client(StubHandler handler, string? token = "tok") =>
        new(new HttpClient(handler), () => "123456789", new MemoryTokenStore(token),
            new AgentConfiguration { BackendHttpsUrl = "https://backend.test/" }, NullLogger<AgentTicketsClient>.Instance);

    [Fact]
    public async Task Signs_method_api_path_seconds_and_body_hash_with_the_token()
    {
        var handler = StubHandler.Json(200,
            """{"id":7,"ticket_number":"T-7","subject":"s","status":"RESOLVED","priority":"LOW","created_at":"2026-01-01T00:00:00Z"}""");

        var detail = await Client(handler).CloseAsync(7, default);

        var (req, body) = Assert.Single(handler.Seen);
        // Close sends an empty JSON object, so the body hash covers the two bytes of "{}" rather
        // than zero bytes.
        Assert.Equal("{}", Encoding.UTF8.GetString(body));
        Assert.Equal("123456789", req.Headers.GetValues("X-RustDesk-ID").Single());
        var ts = req.Headers.GetValues("X-Timestamp").Single();
        // The timestamp is read back from the request instead of predicted, so the check does not
        // depend on the clock; the signed path starts at /api with no host.
        var canonical = $"POST:/api/agent/tickets/7/close:{ts}:{Convert.ToHexStringLower(SHA256.HashData(body))}";
        var expected = Convert.ToHexStringLower(HMACSHA256.HashData("tok"u8, Encoding.UTF8.GetBytes(canonical)));
        Assert.Equal(expected, req.Headers.GetValues("X-Signature").Single());
        Assert.Equal("RESOLVED", detail.Summary.Status);
        Assert.Empty(detail.Messages);
    }

    [Fact]
    public async Task Query_string_stays_out_of_the_signed_path()
    {
        var handler = StubHandler.Json(200, """{"items":[],"total":0,"skip":5,"limit":10}""");
        await Client(handler).ListAsync(5, 10);
        var (req, _) = Assert.Single(handler.Seen);
        Assert.Equal("?skip=5&limit=10", req.RequestUri!.Query);
        var ts = req.Headers.GetValues("X-Timestamp").Single();
        // The query string is left out of the signed path, and a GET with no content hashes zero
        // bytes.
        var canonical = $"GET:/api/agent/tickets:{ts}:{Convert.ToHexStringLower(SHA256.HashData([]))}";
        Assert.Equal(Convert.ToHexStringLower(HMACSHA256.HashData("tok"u8, Encoding.UTF8.GetBytes(canonical))),
            req.Headers.GetValues("X-Signature").Single());
    }

    /// <summary>
    /// The message comes from a JSON detail field when there is one, otherwise it is the raw body
    /// whole; status code and raw body are kept either way.
    /// </summary>
    [Theory]
    [InlineData("""{"detail":"Ticket is closed"}""", "Ticket is closed")]
    [InlineData("gateway down", "gateway down")]
    public async Task Error_carries_the_detail_or_the_raw_body(string body, string message)
    {
        var ex = await Assert.ThrowsAsync<AgentApiException>(() => Client(StubHandler.Json(409, body)).GetAsync(1, default));
        Assert.Equal(message, ex.Message);
        Assert.Equal(409, ex.StatusCode);
        Assert.Equal(body, ex.RawBody);
    }

    [Fact]
    public async Task Nothing_is_sent_without_a_token()
    {
        var handler = StubHandler.Json(200, "{}");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Client(handler, token: null).GetAsync(1, default));
        Assert.StartsWith("Agent token not provisioned", ex.Message);
        // An empty Seen list shows the token check runs before the handler is reached.
        Assert.Empty(handler.Seen);
    }
}
