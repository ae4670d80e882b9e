using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Logging;
using VelriVio.Core.Services;

namespace VelriVio.Windows.Services;

/// <summary>
/// Persists the agent's enrolled bearer token using Windows DPAPI
/// (<see cref="ProtectedData"/>) with the machine scope (LocalMachine) and
/// a fixed additional entropy value tied to the agent. The file is readable only by SYSTEM and
/// the Administrators, since machine scope lets any account that reads it decrypt it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsAgentTokenStore : IAgentTokenStore
{
    /// <summary>
    /// Changing this value makes every stored token unreadable, because Unprotect needs the same
    /// entropy that Protect used.
    /// </summary>
    private static readonly byte[] AdditionalEntropy = Encoding.UTF8.GetBytes("VelriVio.AgentToken.v1");

    private readonly ILogger<WindowsAgentTokenStore> _logger;
    private readonly string _filePath;

    public WindowsAgentTokenStore(ILogger<WindowsAgentTokenStore> logger)
    {
        _logger = logger;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelriVio");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "agent.token");
    }

    public string? GetToken()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            var cipher = File.ReadAllText(_filePath).Trim();
            if (string.IsNullOrEmpty(cipher))
            {
                return null;
            }

            var bytes = Convert.FromBase64String(cipher);
            // Machine scope lets any account on this computer decrypt, and the file cannot be
            // decrypted on another machine.
            var plain = ProtectedData.Unprotect(bytes, AdditionalEntropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex)
        {
            // Any read, Base64 or decryption failure is logged and reported as no token, the same
            // as a missing file.
            _logger.LogWarning(ex, "Failed to read agent token from {Path}", _filePath);
            return null;
        }
    }

    public void SetToken(string token)
    {
        var plain = Encoding.UTF8.GetBytes(token);
        var cipher = ProtectedData.Protect(plain, AdditionalEntropy, DataProtectionScope.LocalMachine);
        var encoded = Convert.ToBase64String(cipher);
        // Replaces the whole file. Unlike reading, errors here are not caught and reach the
        // caller. The file's access list is set to SYSTEM and the Administrators before the
        // token is written into it.
        var security = new FileSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl, AccessControlType.Allow));
        using (File.Open(_filePath, FileMode.OpenOrCreate)) { }
        new FileInfo(_filePath).SetAccessControl(security);
        File.WriteAllText(_filePath, encoded);
        _logger.LogInformation("Agent token persisted at {Path}", _filePath);
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }
        }
        catch (Exception ex)
        {
            // A failed delete is only logged, so the token may remain on disk after Clear returns.
            _logger.LogWarning(ex, "Could not delete agent token file");
        }
    }
}
