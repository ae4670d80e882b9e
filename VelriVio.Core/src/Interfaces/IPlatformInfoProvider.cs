/*
 * Declares a hardware lookup that may return null and a detailed OS version string.
 */
using VelriVio.Core.Models;

namespace VelriVio.Core.Interfaces;

public interface IPlatformInfoProvider
{
    HardwareInfo? GetHardwareInfo();
    string GetDetailedOsVersion();
}
