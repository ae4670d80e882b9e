/*
 * Collects a snapshot of the machine's hardware and OS from .NET APIs and, outside Windows, from
 * /proc/cpuinfo. GetHardwareInfo builds a HardwareInfo in one pass: the CPU name, logical
 * processor count, memory and architecture, then one entry for each ready drive and each network
 * interface that is up. Byte counts are divided by Gb and rounded to one decimal place. Nothing is
 * cached, so each call reads the drives and interfaces again.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using VelriVio.Core.Interfaces;
using VelriVio.Core.Models;

namespace VelriVio.Core.Services;

/// <summary>Hardware and OS facts read through .NET's own APIs.</summary>
public sealed class PlatformInfoProvider : IPlatformInfoProvider
{
    /// <summary>
    /// Bytes per gibibyte; for example, 17179869184 bytes / Gb = 16.0 after rounding.
    /// </summary>
    private const double Gb = 1024d * 1024 * 1024;

    /// <summary>
    /// Drives that are not ready are filtered out before their size or label is read. RamTotalGb is
    /// the memory the GC reports as available to the process, not a separate hardware query.
    /// </summary>
    public HardwareInfo? GetHardwareInfo() => new()
    {
        CpuModel = CpuModel(),
        CpuCores = Environment.ProcessorCount,
        RamTotalGb = Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / Gb, 1),
        OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
        Drives = DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => new DriveInfoEntry
        {
            Name = d.Name,
            Label = d.VolumeLabel,
            TotalGb = Math.Round(d.TotalSize / Gb, 1),
            FreeGb = Math.Round(d.AvailableFreeSpace / Gb, 1),
            Format = d.DriveFormat,
            Type = d.DriveType.ToString(),
        }).ToList(),
        NetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .Select(n =>
            {
                // Ip is the first IPv4 unicast address, or empty when the interface has none.
                // IsPrimary is true for every up interface with at least one gateway, so more than
                // one entry can be primary.
                var ip = n.GetIPProperties();
                return new NetworkInterfaceEntry
                {
                    Name = n.Name,
                    Mac = n.GetPhysicalAddress().ToString(),
                    Ip = ip.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                        ?.Address.ToString() ?? string.Empty,
                    Type = n.NetworkInterfaceType.ToString(),
                    IsPrimary = ip.GatewayAddresses.Count > 0,
                };
            }).ToList(),
    };

    public string GetDetailedOsVersion() => RuntimeInformation.OSDescription;

    private static string CpuModel()
    {
        // On Windows the CPU description comes from an environment variable, with the process
        // architecture name as the fallback.
        if (OperatingSystem.IsWindows())
            return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? RuntimeInformation.ProcessArchitecture.ToString();
        var line = File.Exists("/proc/cpuinfo")
            ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name", StringComparison.Ordinal))
            : null;
        // Keeps the text after the first colon, so "model name : X" gives "X". When the file is
        // absent or has no such line, the result falls back to the process architecture name, for
        // example X64.
        return line?[(line.IndexOf(':') + 1)..].Trim() ?? RuntimeInformation.ProcessArchitecture.ToString();
    }
}
