/*
 * Stores the token as plain text in one file. GetToken returns null for a missing, blank or
 * unreadable file, logging read errors. SetToken creates the directory, writes the file with
 * owner-only read and write, then applies that mode again. Clear deletes the file and only logs
 * failures.
 */
using Microsoft.Extensions.Logging;

namespace VelriVio.Core.Services;

/// <summary>Keeps the agent token in a file that only its owner (root) may read or write.</summary>
public sealed class FileAgentTokenStore : IAgentTokenStore
{
    private readonly string _filePath;
    private readonly ILogger<FileAgentTokenStore> _logger;

    public FileAgentTokenStore(string filePath, ILogger<FileAgentTokenStore> logger)
    {
        _filePath = filePath;
        _logger = logger;
    }

    public string? GetToken()
    {
        try
        {
            // Trimming makes a whitespace-only file count as no token.
            var token = File.Exists(_filePath) ? File.ReadAllText(_filePath).Trim() : null;
            return string.IsNullOrEmpty(token) ? null : token;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read agent token from {Path}", _filePath);
            return null;
        }
    }

    public void SetToken(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        // FileMode.Create truncates an existing file. UnixCreateMode applies only when the file is
        // newly created.
        using (var stream = new FileStream(_filePath, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        }))
        using (var writer = new StreamWriter(stream))
            writer.Write(token);
        // An existing file keeps its mode on open, so it is set again.
        File.SetUnixFileMode(_filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        // Failures in SetToken are not caught and reach the caller.
        _logger.LogInformation("Agent token persisted at {Path}", _filePath);
    }

    public void Clear()
    {
        try { File.Delete(_filePath); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not delete agent token file"); }
    }
}
