/*
 * Shared test doubles: an HTTP handler that records requests, an in-memory token store and a
 * temporary directory that deletes itself.
 */
using VelriVio.Core.Services;

namespace VelriVio.Tests;

sealed class StubHandler(Func<HttpRequestMessage, Task<HttpResponseMessage>> respond) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, byte[] Body)> Seen { get; } = new();

    /// <summary>
    /// The body is read before respond runs, so it is recorded even when the responder throws; a
    /// request without content records an empty array.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Seen.Add((request, request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(ct)));
        return await respond(request);
    }

    /// <summary>
    /// Answers every request with the same status and JSON body.
    /// </summary>
    public static StubHandler Json(int status, string json) => new(_ => Task.FromResult(
        new HttpResponseMessage((System.Net.HttpStatusCode)status)
        { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") }));
}

sealed class MemoryTokenStore(string? token = null) : IAgentTokenStore
{
    public string? Token = token;
    public string? GetToken() => Token;
    public void SetToken(string token) => Token = token;
    public void Clear() => Token = null;
}

sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance creates its own new directory under the system temp folder, with the prefix
    /// velrivio-.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("velrivio-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Cleanup errors are swallowed, so a locked file cannot fail a test when it is disposed.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}
