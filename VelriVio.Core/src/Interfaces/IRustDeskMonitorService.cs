/*
 * Declares checks for install and service state, plus executable path and ID lookups.
 */
namespace VelriVio.Core.Interfaces;

public interface IRustDeskMonitorService
{
    bool IsRustDeskInstalled();
    bool IsRustDeskServiceRunning();
    string? GetRustDeskExecutablePath();
    Task<string?> GetRustDeskIdAsync();
}
