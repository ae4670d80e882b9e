/*
 * Tests three installers of bundled content. UiBootstrapOrchestrator is driven through one fake
 * that stands in for the file system, autostart registry and process killer. The fake records each
 * side effect as a string in Calls, so the order of kill, wait, write and register can be
 * asserted. The payload tests load resources from this test assembly. SmartctlProvisioner writes
 * to the real bundled path and is checked to repair a binary whose bytes changed.
 */
using Microsoft.Extensions.Logging.Abstractions;
using VelriVio.Core.Services;

namespace VelriVio.Tests.Core;

public class UiBootstrapOrchestratorTests
{
    /// <summary>
    /// One object implements all three interfaces, so every call lands in a single ordered Calls
    /// list; FileExists follows Version, so a null Version models a missing executable.
    /// </summary>
    private sealed class Fakes : IFileSystem, IAutostartRegistry, IProcessKiller
    {
        public string? Version;
        public bool Registered;
        public List<string> Calls = new();
        public bool FileExists(string path) => Version is not null;
        public string? GetFileVersion(string path) => Version;
        /// <summary>
        /// Returns false, yet the expected call list still shows a write right after wait, so a
        /// false result does not stop the write.
        /// </summary>
        public Task<bool> WaitForFileWritableAsync(string path, TimeSpan timeout, CancellationToken ct) { Calls.Add("wait"); return Task.FromResult(false); }
        public Task WriteAllBytesAtomicAsync(string path, byte[] bytes, CancellationToken ct) { Calls.Add($"write {path} {bytes.Length}"); return Task.CompletedTask; }
        public void DeleteFile(string path) => Calls.Add("delete " + path);
        public bool IsRegistered(string valueName) => Registered;
        public void Register(string valueName, string command) => Calls.Add($"register {valueName} {command}");
        public void Unregister(string valueName) => Calls.Add("unregister " + valueName);
        public int KillByName(string processName, TimeSpan waitForExit) { Calls.Add("kill " + processName); return 1; }
    }

    /// <summary>
    /// The payload is three bytes with version 2.0.0, which is why the expected write line ends in
    /// 3 and why Version 2.0.0 counts as current.
    /// </summary>
    private static UiBootstrapOrchestrator Create(Fakes f) => new(new EmbeddedUiPayload([1, 2, 3], "2.0.0"), f, f, f,
        @"C:\Program Files\VelriVio\VelriVio.UI.exe", "VelriVioUI", "VelriVio.UI", NullLogger<UiBootstrapOrchestrator>.Instance);

    [Fact]
    public async Task Fast_path_touches_nothing_when_version_and_autostart_match()
    {
        var f = new Fakes { Version = "2.0.0", Registered = true };
        await Create(f).EnsureAsync(default);
        Assert.Empty(f.Calls);
    }

    /// <summary>
    /// Each row breaks one fast-path condition: an older version, a missing autostart entry, or no
    /// file at all. Any one of them runs the whole sequence, including kill and rewrite when only
    /// registration was missing.
    /// </summary>
    [Theory]
    [InlineData("1.9.0", true)]
    [InlineData("2.0.0", false)]
    [InlineData(null, true)]
    public async Task Full_path_kills_writes_and_registers_minimized(string? version, bool registered)
    {
        var f = new Fakes { Version = version, Registered = registered };
        await Create(f).EnsureAsync(default);
        // The registered command quotes the path, which contains a space, and appends --minimized.
        Assert.Equal(["kill VelriVio.UI", "wait", @"write C:\Program Files\VelriVio\VelriVio.UI.exe 3",
            @"register VelriVioUI ""C:\Program Files\VelriVio\VelriVio.UI.exe"" --minimized"], f.Calls);
    }

    [Fact]
    public async Task Uninstall_kills_unregisters_and_deletes()
    {
        // Uninstall needs no prior state: with null Version and false Registered it still kills,
        // unregisters and deletes, in that order.
        var f = new Fakes();
        await Create(f).UninstallAsync(default);
        Assert.Equal(["kill VelriVio.UI", "unregister VelriVioUI", @"delete C:\Program Files\VelriVio\VelriVio.UI.exe"], f.Calls);
    }
}

public class EmbeddedPayloadTests
{
    /// <summary>
    /// The test assembly carries resources named tool.bin and tool.version; the none.* names are
    /// used as resources that do not exist.
    /// </summary>
    private static readonly System.Reflection.Assembly Asm = typeof(EmbeddedPayloadTests).Assembly;

    [Fact]
    public void Binary_payload_trims_version_falls_back_to_zero_and_is_null_when_missing()
    {
        // The version text is trimmed, a missing version resource gives version 0, and a missing
        // binary makes TryLoadFrom return null.
        var p = EmbeddedBinaryPayload.TryLoadFrom(Asm, "tool.bin", "tool.version")!;
        Assert.Equal(("BINARY-BYTES", "7.4.1"), (System.Text.Encoding.ASCII.GetString(p.Bytes), p.Version));
        Assert.Equal("0", EmbeddedBinaryPayload.TryLoadFrom(Asm, "tool.bin", "none.version")!.Version);
        Assert.Null(EmbeddedBinaryPayload.TryLoadFrom(Asm, "none.bin", "tool.version"));
    }

    [Fact]
    public void Ui_payload_requires_both_resources()
    {
        // Unlike the binary payload, the UI payload throws when either resource is missing, and
        // the message quotes the missing name in single quotes.
        Assert.Equal("7.4.1", EmbeddedUiPayload.LoadFrom(Asm, "tool.bin", "tool.version").Version);
        Assert.Contains("'none.version'", Assert.Throws<InvalidOperationException>(
            () => EmbeddedUiPayload.LoadFrom(Asm, "tool.bin", "none.version")).Message);
        Assert.Throws<InvalidOperationException>(() => EmbeddedUiPayload.LoadFrom(Asm, "none.bin", "tool.version"));
    }
}

/// <summary>Writes the real bundled path, so it runs apart from the agent tests that probe it.</summary>
[Collection("agent")]
public class SmartctlProvisionerTests
{
    /// <summary>
    /// Both calls return the same path; the second one rewrites the binary although the .version
    /// sidecar still matches, so the sidecar alone does not decide whether to write.
    /// </summary>
    [Fact]
    public async Task A_changed_binary_beside_a_matching_sidecar_is_rewritten()
    {
        var provisioner = new SmartctlProvisioner(NullLogger<SmartctlProvisioner>.Instance,
            typeof(SmartctlProvisionerTests).Assembly, "tool.bin", "tool.version");
        var path = SmartctlPaths.BundledSmartctlPath;
        // Both files are deleted afterwards, so the shared bundled path is left empty for the
        // other tests in the agent collection.
        try
        {
            Assert.Equal(path, await provisioner.EnsureAsync(default));
            File.WriteAllText(path, "OTHER-BYTES");
            Assert.Equal(path, await provisioner.EnsureAsync(default));
            Assert.Equal(("BINARY-BYTES", "7.4.1"), (File.ReadAllText(path), File.ReadAllText(path + ".version")));
        }
        finally { File.Delete(path); File.Delete(path + ".version"); }
    }
}
