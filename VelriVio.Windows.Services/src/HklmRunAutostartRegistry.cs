/*
 * Reads, adds and deletes a named string value under the machine-wide Run key. Each method opens
 * its own key handle and disposes it before returning, so calls share no state.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using VelriVio.Core.Services;

namespace VelriVio.Windows.Services;

/// <summary>
/// Writes and removes an HKLM autostart entry. Targets
/// <c>HKLM\Software\Microsoft\Windows\CurrentVersion\Run</c>. Requires
/// elevation at write time.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HklmRunAutostartRegistry : IAutostartRegistry
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public bool IsRegistered(string valueName)
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RunKeyPath);
        // Only presence is tested, so a value of any kind or content counts as registered, and a
        // missing key gives false.
        return key?.GetValue(valueName) is not null;
    }

    public void Register(string valueName, string command)
    {
        // CreateSubKey makes the key if it is absent, so the first write also works where no Run
        // key exists yet.
        using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RunKeyPath, true)
            ?? throw new InvalidOperationException(
                $"Cannot open or create HKLM\\{RunKeyPath}");
        key.SetValue(valueName, command, RegistryValueKind.String);
    }

    public void Unregister(string valueName)
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RunKeyPath, true);
        // With no key there is nothing to remove, and a missing value is ignored below, so
        // repeated calls are harmless.
        if (key is null) return;
        key.DeleteValue(valueName, throwOnMissingValue: false);
    }
}
