/*
 * Implements IFileSystem on the local disk with file existence, file-version lookup and deletion,
 * a polling wait until a file can be opened for exclusive writing, and writes that land in a
 * sibling ".new" file before being moved over the target.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using VelriVio.Core.Services;

namespace VelriVio.Windows.Services;

/// <summary>
/// <see cref="IFileSystem"/> on the local disk; the version is the executable's file version.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsFileSystem : IFileSystem
{
    public bool FileExists(string path) => File.Exists(path);

    public string? GetFileVersion(string path) => FileVersionInfo.GetVersionInfo(path).FileVersion;

    /// <summary>
    /// Returns true as soon as the file is missing or can be opened for writing with no sharing. An
    /// IOException before the deadline retries every 100 ms, so a one-second timeout allows about
    /// ten tries, and the first IOException after the deadline gives false. Other exception types,
    /// and cancellation of ct during the delay, propagate to the caller.
    /// </summary>
    public async Task<bool> WaitForFileWritableAsync(string path, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            try
            {
                if (!File.Exists(path)) return true;
                using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None)) return true;
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(100, ct);
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    public async Task WriteAllBytesAtomicAsync(string path, byte[] bytes, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The bytes go to path + ".new" first, so the target is replaced only after the whole
        // buffer has been written.
        var tmp = path + ".new";
        await File.WriteAllBytesAsync(tmp, bytes, ct);
        File.Move(tmp, path, overwrite: true);
    }

    public void DeleteFile(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
