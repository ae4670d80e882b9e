/*
 * Maps the smart_* commands onto SmartctlInvoker. smart_scan reads devices in scan order and keeps
 * only non-null snapshots, so the list can be shorter than the scan, or empty. The three self-test
 * commands derive from SmartDeviceHandler, which resolves args.serial to a device and type before
 * the subclass's RunAsync runs. Every failure throws an exception rather than returning an error
 * result.
 */
using Newtonsoft.Json.Linq;
using VelriVio.Core.Interfaces;
using VelriVio.Core.Models;
using VelriVio.Core.Services;

namespace VelriVio.Core.Handlers;

/// <summary>smart_scan: the SMART snapshot of every disk smartctl finds. No args.</summary>
public class SmartScanHandler : ICommandHandler
{
    private readonly SmartctlInvoker _smartctl;

    public string CommandName => "smart_scan";

    public SmartScanHandler(SmartctlInvoker smartctl)
    {
        _smartctl = smartctl;
    }

    public async Task<object> HandleAsync(JObject? args, CancellationToken cancellationToken)
    {
        var snapshots = new List<SmartSnapshot>();
        foreach (var (device, type) in await _smartctl.ScanDevicesAsync(cancellationToken))
        {
            var snapshot = await _smartctl.ReadSnapshotAsync(device, type, cancellationToken);
            // A device whose snapshot comes back null is left out, and no error is raised.
            if (snapshot != null) snapshots.Add(snapshot);
        }
        return snapshots;
    }
}

/// <summary>A self-test command on the disk whose serial is args.serial.</summary>
public abstract class SmartDeviceHandler : ICommandHandler
{
    protected readonly SmartctlInvoker Smartctl;

    public abstract string CommandName { get; }

    protected SmartDeviceHandler(SmartctlInvoker smartctl)
    {
        Smartctl = smartctl;
    }

    public async Task<object> HandleAsync(JObject? args, CancellationToken cancellationToken)
    {
        var serial = args?["serial"]?.ToString();
        // Whitespace-only or missing serials are rejected before smartctl is called.
        if (string.IsNullOrWhiteSpace(serial))
            throw new ArgumentException($"{CommandName}: serial is required");

        var disk = await Smartctl.ResolveDeviceBySerialAsync(serial, cancellationToken)
            ?? throw new InvalidOperationException($"No disk with serial '{serial}' found");
        // args cannot be null here, since the serial was just read from it.
        return await RunAsync(disk.Device, disk.Type, args!, cancellationToken);
    }

    protected abstract Task<object> RunAsync(string device, string type, JObject args, CancellationToken ct);
}

/// <summary>smart_self_test. Args: { "serial": "...", "test_type": "short" | "long" }</summary>
public class SmartSelfTestHandler(SmartctlInvoker smartctl) : SmartDeviceHandler(smartctl)
{
    public override string CommandName => "smart_self_test";

    protected override async Task<object> RunAsync(string device, string type, JObject args, CancellationToken ct)
    {
        // test_type is passed on unchecked; only missing or blank values are rejected here.
        var testType = args["test_type"]?.ToString();
        if (string.IsNullOrWhiteSpace(testType))
            throw new ArgumentException("smart_self_test: test_type is required");

        var (success, message) = await Smartctl.StartSelfTestAsync(device, type, testType, ct);
        // The invoker's message is kept in both the failure and the success result.
        if (!success) throw new InvalidOperationException($"Self-test not started: {message}");
        return new { device, test_type = testType, message };
    }
}

/// <summary>smart_self_test_status. Args: { "serial": "..." }</summary>
public class SmartSelfTestStatusHandler(SmartctlInvoker smartctl) : SmartDeviceHandler(smartctl)
{
    public override string CommandName => "smart_self_test_status";

    /// <summary>
    /// A null progress reading becomes an error rather than an empty result.
    /// </summary>
    protected override async Task<object> RunAsync(string device, string type, JObject args, CancellationToken ct) =>
        await Smartctl.ReadSelfTestProgressAsync(device, type, ct)
        ?? throw new InvalidOperationException($"Self-test status of {device} could not be read");
}

/// <summary>smart_self_test_abort. Args: { "serial": "..." }</summary>
public class SmartSelfTestAbortHandler(SmartctlInvoker smartctl) : SmartDeviceHandler(smartctl)
{
    public override string CommandName => "smart_self_test_abort";

    protected override async Task<object> RunAsync(string device, string type, JObject args, CancellationToken ct)
    {
        // The call returns no status, so aborted is true whenever it does not throw.
        await Smartctl.AbortSelfTestAsync(device, type, ct);
        return new { device, aborted = true };
    }
}
