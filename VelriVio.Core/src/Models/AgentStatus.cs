/*
 * Data classes that carry an agent's hardware inventory, installed software, metric samples,
 * patches, script jobs and results, security events, SMART drive readings and update notices as
 * JSON through Newtonsoft.Json. Each property is bound to a snake_case key by JsonProperty, so a
 * C# property can be renamed without changing the wire format. Nested types travel inside their
 * parents: drives and network interfaces in HardwareInfo, top processes in MetricSample, and
 * component versions in UpdateInfo. Any property the JSON omits keeps its initializer default.
 */
using Newtonsoft.Json;

namespace VelriVio.Core.Models;

public class HardwareInfo
{
    [JsonProperty("cpu_model")]
    public string? CpuModel { get; set; }

    [JsonProperty("cpu_cores")]
    public int CpuCores { get; set; }

    [JsonProperty("ram_total_gb")]
    public double RamTotalGb { get; set; }

    [JsonProperty("os_architecture")]
    public string? OsArchitecture { get; set; }

    /// <summary>
    /// Unlike the string dates elsewhere in these models, this is a nullable DateTime, so
    /// Newtonsoft parses it into a date on read and writes null when it is unset.
    /// </summary>
    [JsonProperty("os_install_date")]
    public DateTime? OsInstallDate { get; set; }

    /// <summary>
    /// Both lists start empty rather than null, so callers can enumerate Drives and
    /// NetworkInterfaces on a new object or on one read from JSON that lacked these keys.
    /// </summary>
    [JsonProperty("drives")]
    public List<DriveInfoEntry> Drives { get; set; } = new();

    [JsonProperty("network_interfaces")]
    public List<NetworkInterfaceEntry> NetworkInterfaces { get; set; } = new();
}

public class DriveInfoEntry
{
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("label")]
    public string? Label { get; set; }

    /// <summary>
    /// Sizes are doubles in gigabytes, so fractional values are kept.
    /// </summary>
    [JsonProperty("total_gb")]
    public double TotalGb { get; set; }

    [JsonProperty("free_gb")]
    public double FreeGb { get; set; }

    [JsonProperty("format")]
    public string? Format { get; set; }

    [JsonProperty("type")]
    public string? Type { get; set; }
}

public class NetworkInterfaceEntry
{
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("mac")]
    public string? Mac { get; set; }

    /// <summary>
    /// Ip defaults to an empty string while Mac may be null, so only Mac can be written as null.
    /// </summary>
    [JsonProperty("ip")]
    public string Ip { get; set; } = string.Empty;

    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("is_primary")]
    public bool IsPrimary { get; set; }
}

public class InstalledSoftware
{
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("version")]
    public string? Version { get; set; }

    [JsonProperty("publisher")]
    public string? Publisher { get; set; }

    /// <summary>
    /// The install date is kept as raw text and is not parsed anywhere in this code.
    /// </summary>
    [JsonProperty("install_date")]
    public string? InstallDate { get; set; }

    [JsonProperty("install_location")]
    public string? InstallLocation { get; set; }

    [JsonProperty("size_bytes")]
    public long? SizeBytes { get; set; }
}

public class MetricSample
{
    [JsonProperty("ts")]
    public string Timestamp { get; set; } = DateTime.UtcNow.ToString("o");

    /// <summary>
    /// Every reading is nullable, so a value that was not taken is written as null rather than as
    /// zero.
    /// </summary>
    [JsonProperty("cpu_pct")]
    public double? CpuPct { get; set; }

    [JsonProperty("ram_used_mb")]
    public int? RamUsedMb { get; set; }

    [JsonProperty("ram_total_mb")]
    public int? RamTotalMb { get; set; }

    [JsonProperty("disk_read_mb")]
    public double? DiskReadMb { get; set; }

    [JsonProperty("disk_write_mb")]
    public double? DiskWriteMb { get; set; }

    [JsonProperty("net_rx_mb")]
    public double? NetRxMb { get; set; }

    [JsonProperty("net_tx_mb")]
    public double? NetTxMb { get; set; }

    /// <summary>
    /// Unlike the lists in HardwareInfo, this starts as null and must be checked before
    /// enumerating.
    /// </summary>
    [JsonProperty("top_processes")]
    public List<TopProcess>? TopProcesses { get; set; }
}

public class PatchInfo
{
    [JsonProperty("patch_id")]
    public string PatchId { get; set; } = string.Empty;

    [JsonProperty("title")]
    public string? Title { get; set; }

    [JsonProperty("category")]
    public string? Category { get; set; }

    /// <summary>
    /// Severity and Status fall back to "unknown" and "pending" when the JSON omits them.
    /// </summary>
    [JsonProperty("severity")]
    public string Severity { get; set; } = "unknown";

    [JsonProperty("status")]
    public string Status { get; set; } = "pending";

    [JsonProperty("installed_at")]
    public string? InstalledAt { get; set; }

    [JsonProperty("failure_reason")]
    public string? FailureReason { get; set; }
}

public class ScriptExecutionRequest
{
    [JsonProperty("script_id")]
    public int? ScriptId { get; set; }

    [JsonProperty("execution_id")]
    public int? ExecutionId { get; set; }

    [JsonProperty("language")]
    public string Language { get; set; } = string.Empty;

    [JsonProperty("content")]
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// A request without timeout_seconds gets 300 seconds.
    /// </summary>
    [JsonProperty("timeout_seconds")]
    public int TimeoutSeconds { get; set; } = 300;
}

public class ScriptExecutionResult
{
    [JsonProperty("exit_code")]
    public int ExitCode { get; set; }

    [JsonProperty("stdout")]
    public string Stdout { get; set; } = string.Empty;

    [JsonProperty("stderr")]
    public string Stderr { get; set; } = string.Empty;

    [JsonProperty("duration_seconds")]
    public double DurationSeconds { get; set; }

    /// <summary>
    /// TimedOut is a separate flag, so a timed-out run can be recognized without relying on
    /// ExitCode.
    /// </summary>
    [JsonProperty("timed_out")]
    public bool TimedOut { get; set; }
}

public class SecurityEvent
{
    [JsonProperty("event_type")]
    public string EventType { get; set; } = string.Empty;

    /// <summary>
    /// The timestamp defaults in the same way as MetricSample.Timestamp.
    /// </summary>
    [JsonProperty("ts")]
    public string Timestamp { get; set; } = DateTime.UtcNow.ToString("o");

    [JsonProperty("username")]
    public string? Username { get; set; }

    [JsonProperty("source_ip")]
    public string? SourceIp { get; set; }

    [JsonProperty("device_description")]
    public string? DeviceDescription { get; set; }

    [JsonProperty("device_id")]
    public string? DeviceId { get; set; }

    /// <summary>
    /// This is left as a bare integer with no mapping in this code.
    /// </summary>
    [JsonProperty("logon_type")]
    public int? LogonType { get; set; }

    [JsonProperty("detail")]
    public string? Detail { get; set; }
}

public class SmartSnapshot
{
    [JsonProperty("drive_model")]
    public string? DriveModel { get; set; }

    [JsonProperty("drive_serial")]
    public string DriveSerial { get; set; } = string.Empty;

    [JsonProperty("drive_device")]
    public string? DriveDevice { get; set; }

    [JsonProperty("protocol")]
    public string? Protocol { get; set; }

    /// <summary>
    /// "unknown" is used when the JSON omits smart_status.
    /// </summary>
    [JsonProperty("smart_status")]
    public string SmartStatus { get; set; } = "unknown";

    [JsonProperty("temperature_c")]
    public int? TemperatureC { get; set; }

    [JsonProperty("power_on_hours")]
    public int? PowerOnHours { get; set; }

    [JsonProperty("reallocated_sectors")]
    public int? ReallocatedSectors { get; set; }

    [JsonProperty("pending_sectors")]
    public int? PendingSectors { get; set; }

    [JsonProperty("uncorrectable_errors")]
    public int? UncorrectableErrors { get; set; }

    [JsonProperty("capacity_bytes")]
    public long? CapacityBytes { get; set; }

    /// <summary>
    /// Declared as object, so Newtonsoft reads whatever JSON shape arrives into its own token types
    /// rather than a fixed class.
    /// </summary>
    [JsonProperty("attributes")]
    public object? Attributes { get; set; }
}

public class TopProcess
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("pid")]
    public int Pid { get; set; }

    [JsonProperty("cpu_pct")]
    public double? CpuPct { get; set; }

    [JsonProperty("ram_mb")]
    public int? RamMb { get; set; }
}

public class UpdateInfo
{
    [JsonProperty("version")]
    public string Version { get; set; } = string.Empty;

    [JsonProperty("download_url")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonProperty("sha256")]
    public string? Sha256 { get; set; }

    /// <summary>
    /// Size is a long, so files larger than int range still fit.
    /// </summary>
    [JsonProperty("size")]
    public long Size { get; set; }

    [JsonProperty("filename")]
    public string? Filename { get; set; }

    /// <summary>
    /// Null when the notice carries no per-component versions.
    /// </summary>
    [JsonProperty("components")]
    public ComponentVersions? Components { get; set; }

    [JsonProperty("published_at")]
    public string? PublishedAt { get; set; }

    [JsonProperty("release_notes")]
    public string? ReleaseNotes { get; set; }
}

public class ComponentVersions
{
    [JsonProperty("agent_version")]
    public string? AgentVersion { get; set; }

    [JsonProperty("rustdesk_version")]
    public string? RustDeskVersion { get; set; }
}

public class UpdateSuiteData
{
    [JsonProperty("command_id")]
    public string CommandId { get; set; } = string.Empty;

    /// <summary>
    /// Only CommandId is non-null, and it defaults to an empty string. The other fields may be
    /// absent.
    /// </summary>
    [JsonProperty("download_url")]
    public string? DownloadUrl { get; set; }

    [JsonProperty("checksum")]
    public string? Checksum { get; set; }

    [JsonProperty("version")]
    public string? Version { get; set; }
}
