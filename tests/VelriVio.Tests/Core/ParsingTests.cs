/*
 * Checks parsing rules and small helpers. SmartctlInvoker.ParseSnapshot turns smartctl JSON into a
 * drive snapshot. ReadSelfTestProgressAsync is run against a shell script that answers --version
 * and otherwise prints a canned JSON file. The rest covers the output chunker, event-log
 * scrubbing, the password verifier that reads a TOML config, and the flow that turns an apply
 * result into an (ok, error) pair.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using VelriVio.Core.Services;

namespace VelriVio.Tests.Core;

public class SmartctlInvokerTests
{
    [Fact]
    public void Snapshot_reads_ata_attributes_and_downgrades_on_pending_sectors()
    {
        var json = JObject.Parse("""
            {"model_name":"Disk X","serial_number":"S1","device":{"protocol":"ATA"},"smart_status":{"passed":true},
             "temperature":{"current":34},"power_on_time":{"hours":1200},"user_capacity":{"bytes":500107862016},
             "ata_smart_attributes":{"table":[{"id":5,"raw":{"value":5000000000}},{"id":197,"raw":{"value":2}},{"id":198,"raw":{"value":0}}]}}
            """);
        // Attribute 5 has a raw value of 5,000,000,000, above int.MaxValue, so ReallocatedSectors
        // is clamped to int.MaxValue; attribute 197 at 2 turns a passed status into warning.
        var s = SmartctlInvoker.ParseSnapshot("/dev/sda", "sat", json);
        Assert.Equal(("S1", "Disk X", "ATA", "warning"), (s.DriveSerial, s.DriveModel, s.Protocol, s.SmartStatus));
        // The expected tuple maps attribute 5 to reallocated, 197 to pending and 198 to
        // uncorrectable.
        Assert.Equal((34, 1200, int.MaxValue, 2, 0), (s.TemperatureC, s.PowerOnHours, s.ReallocatedSectors, s.PendingSectors, s.UncorrectableErrors));
        Assert.Equal(500107862016, s.CapacityBytes);
    }

    [Fact]
    public void Snapshot_of_nvme_without_serial_uses_device_and_media_errors()
    {
        // With no serial the device path is used as DriveSerial, a failed status becomes
        // failure_predicted, and NVMe media_errors fill ReallocatedSectors.
        var s = SmartctlInvoker.ParseSnapshot("/dev/nvme0", "nvme", JObject.Parse(
            """{"smart_status":{"passed":false},"nvme_smart_health_information_log":{"media_errors":3}}"""));
        Assert.Equal(("/dev/nvme0", "nvme", "failure_predicted", 3), (s.DriveSerial, s.Protocol, s.SmartStatus, s.ReallocatedSectors));
        // A JSON object with no fields gives the status unknown.
        Assert.Equal("unknown", SmartctlInvoker.ParseSnapshot("/dev/sdb", "sat", new JObject()).SmartStatus);
    }

    /// <summary>
    /// Rows cover ATA running, where 30 percent remaining is reported as 70 done, and ATA finished
    /// with a failing log entry that carries its first error LBA. NVMe running reports its own
    /// completion percent, NVMe finished reads result value 0 as passed, and no data at all falls
    /// back to unknown.
    /// </summary>
    [Theory]
    [InlineData("""{"ata_smart_data":{"self_test":{"status":{"remaining_percent":30,"string":"in progress"}}}}""", true, 70, "in progress", null, null)]
    [InlineData("""{"ata_smart_data":{"self_test":{"status":{"string":"done"}}},"ata_smart_self_test_log":{"standard":{"table":[{"status":{"value":114,"string":"Completed: read failure"},"lba_of_first_error":4242}]}}}""", false, 100, "Completed: read failure", false, 4242L)]
    [InlineData("""{"nvme_self_test_log":{"current_self_test_operation":{"value":1,"string":"Short"},"current_self_test_completion_percent":40}}""", true, 40, "Short", null, null)]
    [InlineData("""{"nvme_self_test_log":{"current_self_test_operation":{"value":0},"table":[{"self_test_result":{"value":0,"string":"Completed"}}]}}""", false, 100, "Completed", true, null)]
    [InlineData("{}", false, 100, "unknown", null, null)]
    public async Task Self_test_progress_from_smartctl_json(string json, bool running, int pct, string result, bool? passed, long? lba)
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("out.json"), json);
        var tool = dir.File("smartctl");
        // The script exits 0 on --version and prints the canned JSON for any other arguments, so
        // it needs a Unix shell.
        File.WriteAllText(tool, $"#!/bin/sh\n[ \"$1\" = --version ] && exit 0\ncat '{dir.File("out.json")}'\n");
        // Without the execute bit the script could not be started from the tool path.
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserExecute);

        var progress = await new SmartctlInvoker(NullLogger.Instance, tool).ReadSelfTestProgressAsync("/dev/sda", "sat", default);
        Assert.Equal(new SelfTestProgress(running, pct, result, passed, lba), progress);
    }
}

public class SmallRulesTests
{
    [Fact]
    public void Chunker_flushes_stdout_before_stderr_on_dispose_and_ignores_a_null_callback()
    {
        var chunks = new List<(string, string)>();
        // Lines are buffered per stream and flushed on dispose with stdout before stderr, even
        // though stderr was written first; each appended line ends with a newline.
        using (var chunker = new StreamingChunker((stream, text) => chunks.Add((stream, text))))
        {
            chunker.AppendStderr("err1");
            chunker.AppendStdout("out1");
            chunker.AppendStdout("out2");
        }
        var nl = Environment.NewLine;
        Assert.Equal([("stdout", $"out1{nl}out2{nl}"), ("stderr", $"err1{nl}")], chunks);
        // A null callback is allowed, and appends are then dropped without throwing.
        using var silent = new StreamingChunker(null);
        silent.AppendStdout("dropped");
    }

    [Fact]
    public void Event_log_line_scrubs_user_and_machine_paths()
    {
        // Scrubbing writes the users folder as C:\Users and puts <USER> in place of user folder
        // names in both path styles. It puts <MACHINE> in place of the UNC server name, and the
        // level is padded before the source.
        var e = new EventLogEntry(new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.Zero), "Disk", "Error",
            @"c:\users\anna\x.txt /Users/bob/y \\fileserver\share\z");
        Assert.Equal(@"[2026-03-04 05:06:07] Error    Disk: C:\Users\<USER>\x.txt /Users/<USER>/y \\<MACHINE>\share\z",
            e.ToScrubbedString());
    }

    /// <summary>
    /// The service not running fails first, and an empty or missing password field fails. A value
    /// equal to the previous one fails. A changed value passes, with the key matched regardless of
    /// case and an equals sign allowed inside the quoted value.
    /// </summary>
    [Theory]
    [InlineData(false, "password = 'new'", "old", false, "serviciul RustDesk nu rulează")]
    [InlineData(true, "password = ''", "old", false, "câmpul password lipsește după setare")]
    [InlineData(true, "id = 'x'", "old", false, "câmpul password lipsește după setare")]
    [InlineData(true, "password = \"old\"", "old", false, "parola nu s-a schimbat (repeat-set ignorat)")]
    [InlineData(true, "rendezvous = 'a=b'\nPassword = 'new=1'", "old", true, null)]
    public void Password_verifier_rules(bool running, string config, string before, bool verified, string? detail)
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("RustDesk.toml"), config);
        Assert.Equal(new PasswordVerifyResult(verified, detail),
            new RustDeskPasswordVerifier().Verify(dir.File("RustDesk.toml"), before, running));
        // A missing file reads as null instead of throwing.
        Assert.Null(RustDeskPasswordVerifier.ReadPasswordField(dir.File("missing.toml")));
    }

    private sealed class Applier(ApplyPasswordResult result) : IRustDeskPasswordApplier
    {
        public Task<ApplyPasswordResult> ApplyAsync(string newPassword, CancellationToken ct) => Task.FromResult(result);
    }

    /// <summary>
    /// A verified apply gives (true, null); otherwise the error puts a fixed prefix before the
    /// verifier detail and uses a fallback word when the detail is null.
    /// </summary>
    [Theory]
    [InlineData(true, null, true, null)]
    [InlineData(false, "serviciul RustDesk nu rulează", false, "Nu s-a putut confirma parola nouă: serviciul RustDesk nu rulează")]
    [InlineData(false, null, false, "Nu s-a putut confirma parola nouă: necunoscut")]
    public async Task Password_flow_reports_the_verification(bool verified, string? detail, bool ok, string? error)
    {
        Assert.Equal((ok, error), await SetRustDeskPasswordFlow.RunAsync(new Applier(new(verified, detail)), "pw", default));
    }
}
