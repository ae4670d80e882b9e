namespace VelriVio.Core.Services;

/// <summary>File operations the UI bootstrap needs.</summary>
public interface IFileSystem
{
    bool FileExists(string path);
    /// <summary>The file's product version, or null when it has none.</summary>
    string? GetFileVersion(string path);
    /// <summary>True once the file can be opened for writing (or does not exist) within the timeout.</summary>
    Task<bool> WaitForFileWritableAsync(string path, TimeSpan timeout, CancellationToken ct);
    Task WriteAllBytesAtomicAsync(string path, byte[] bytes, CancellationToken ct);
    void DeleteFile(string path);
}
