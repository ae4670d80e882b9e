/*
 * Covers the diagnostic bundle and the IPC framing. DiagnosticBundleService is fed one fake that
 * answers as platform info, monitor and event-log reader, plus an HttpClient whose every request
 * throws. Its zip output is unpacked into a name-to-text map for the assertions. The framing test
 * writes two length-prefixed JSON frames to one memory stream and reads them back in order, then
 * checks a clean end of stream and a truncated prefix.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging.Abstractions;
using VelriVio.Core.Interfaces;
using VelriVio.Core.Ipc;
using VelriVio.Core.Models;
using VelriVio.Core.Services;

namespace VelriVio.Tests.Core;

public class DiagnosticBundleServiceTests
{
    /// <summary>
    /// The service-running probe throws, and the bundle reports that field as null instead of
    /// failing the whole collection.
    /// </summary>
    private sealed class Sources(IReadOnlyList<EventLogEntry> events) : IPlatformInfoProvider, IRustDeskMonitorService, IEventLogReader
    {
        public HardwareInfo? GetHardwareInfo() => new() { CpuModel = "Test CPU", CpuCores = 4 };
        public string GetDetailedOsVersion() => "TestOS 1.0";
        public bool IsRustDeskInstalled() => true;
        public bool IsRustDeskServiceRunning() => throw new InvalidOperationException("no service manager");
        public string? GetRustDeskExecutablePath() => "/usr/bin/rustdesk";
        public Task<string?> GetRustDeskIdAsync() => Task.FromResult<string?>("111222333");
        public Task<IReadOnlyList<EventLogEntry>> GetRecentAsync(int maxCount, TimeSpan window, CancellationToken ct) => Task.FromResult(events);
    }

    private static async Task<Dictionary<string, string>> Collect(IReadOnlyList<EventLogEntry> events)
    {
        // Every request fails, so the public IP lookup falls back to unknown.
        var http = new HttpClient(new StubHandler(_ => throw new HttpRequestException("offline")));
        var service = new DiagnosticBundleService(new Sources(events), new Sources(events), new Sources(events), http,
            NullLogger<DiagnosticBundleService>.Instance);
        var bytes = await service.CollectAsync(default);
        // The size cap is checked on every bundle, including the oversized one below.
        Assert.True(bytes.Length <= DiagnosticBundleService.MaxBundleBytes);
        using var zip = new ZipArchive(new MemoryStream(bytes));
        // Keys is compared as a sequence in the seven-entry test, so entry order is checked as
        // well as names.
        return zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
    }

    [Fact]
    public async Task Bundle_holds_the_seven_entries()
    {
        var entries = await Collect([new EventLogEntry(DateTimeOffset.UtcNow, "kernel", "Warning", @"C:\Users\ann\a")]);
        Assert.Equal(["manifest.json", "hardware.json", "os.json", "network.json", "agent-recent.log",
            "system-events.txt", "rustdesk-status.json"], entries.Keys);
        Assert.Contains("\"cpuModel\": \"Test CPU\"", entries["hardware.json"]);
        Assert.Contains("TestOS 1.0", entries["os.json"]);
        Assert.Contains("\"publicIp\": \"unknown\"", entries["network.json"]);
        // Event messages are scrubbed, so the user folder name becomes <USER>.
        Assert.Contains(@"kernel: C:\Users\<USER>\a", entries["system-events.txt"]);
        Assert.Contains("\"serviceRunning\": null", entries["rustdesk-status.json"]);
        Assert.Contains("\"rustDeskId\": \"111222333\"", entries["rustdesk-status.json"]);
        // With no events, the file holds a single comment line instead of being empty.
        Assert.Equal("# No Warning+ events in the last 24 hours.\n", (await Collect([]))["system-events.txt"]);
    }

    [Fact]
    public async Task Bundle_over_the_cap_drops_the_event_log()
    {
        // Fifty entries of 150,000 random bytes each, Base64-encoded to 200,000 characters apiece,
        // give about 10 MB of text that compresses poorly and pushes the bundle past the cap.
        var noise = Enumerable.Range(0, 50).Select(_ => new EventLogEntry(DateTimeOffset.UtcNow, "s", "Error",
            Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(150_000)))).ToList();
        var entries = await Collect(noise);
        // Only the event log is replaced by a marker line; the other six entries stay, so the
        // count is still seven.
        Assert.Equal("# Event log omitted (bundle size cap exceeded)\n", entries["system-events.txt"]);
        Assert.Equal(7, entries.Count);
    }
}

public class IpcFramingTests
{
    [Fact]
    public async Task Frame_round_trips_and_a_closed_stream_reads_null()
    {
        var ms = new MemoryStream();
        // Both frames sit back to back in one stream; the first four bytes are read back as an
        // Int32 to get the first frame's length prefix.
        await IpcFraming.WriteFrameAsync(ms, IpcEnvelope.Create("1", "tickets.get", new { ticketId = 5 }), default);
        await IpcFraming.WriteFrameAsync(ms, IpcResponse.Failure("1", "boom"), default);
        var firstLength = BitConverter.ToInt32(ms.ToArray(), 0);
        ms.Position = 0;

        var frame = (await IpcFraming.ReadFrameAsync(ms, default))!;
        // The returned frame is the payload alone, without its prefix, so its length equals that
        // prefix.
        Assert.Equal(firstLength, frame.Length);
        var req = System.Text.Json.JsonSerializer.Deserialize<IpcEnvelope>(frame, IpcFraming.JsonOptions)!;
        Assert.Equal(("req", "tickets.get"), (req.Kind, req.Method));
        // Payload deserializes as a JsonElement, so its fields are read through GetProperty.
        Assert.Equal(5, ((System.Text.Json.JsonElement)req.Payload!).GetProperty("ticketId").GetInt32());
        var resp = System.Text.Json.JsonSerializer.Deserialize<IpcResponse>((await IpcFraming.ReadFrameAsync(ms, default))!, IpcFraming.JsonOptions)!;
        // Equality with a freshly built failure holds, so IpcResponse compares by value.
        Assert.Equal(IpcResponse.Failure("1", "boom"), resp);
        // A stream that ends exactly at a frame boundary reads as null.
        Assert.Null(await IpcFraming.ReadFrameAsync(ms, default));
        // Two bytes cannot hold the length prefix, so a stream ending inside it throws
        // EndOfStreamException instead of returning null.
        await Assert.ThrowsAsync<EndOfStreamException>(() => IpcFraming.ReadFrameAsync(new MemoryStream([9, 0]), default));
    }
}
