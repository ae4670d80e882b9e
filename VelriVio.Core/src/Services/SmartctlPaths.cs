/*
 * Gives the per-OS location of the bundled smartctl; each property is recomputed on every read.
 */
namespace VelriVio.Core.Services;

public static class SmartctlPaths
{
    /// <summary>
    /// Windows uses the common application data folder; any OS that is neither Windows nor Linux
    /// gets the Library path.
    /// </summary>
    public static string BundledSmartctlDir =>
        OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Nordenor", "VelriVio", "bin")
            : OperatingSystem.IsLinux()
                ? "/var/lib/selretec-agent/bin"
                : "/Library/Application Support/VelriVio/bin";

    public static string BundledSmartctlFileName => OperatingSystem.IsWindows() ? "smartctl.exe" : "smartctl";

    public static string BundledSmartctlPath => Path.Combine(BundledSmartctlDir, BundledSmartctlFileName);
}
