/*
 * Loads an embedded executable and its version text from an assembly's manifest resources into one
 * record. Unlike the binary loader, it has no fallback, and a missing resource throws.
 */
using System;
using System.IO;
using System.Reflection;

namespace VelriVio.Core.Services;

/// <summary>
/// Loads the UI executable's bytes and its plain-text version, both embedded as manifest
/// resources. A missing resource throws InvalidOperationException.
/// </summary>
public sealed record EmbeddedUiPayload(byte[] Bytes, string Version)
{
    public static EmbeddedUiPayload LoadFrom(
        Assembly source,
        string binaryResourceName,
        string versionResourceName)
    {
        var bytes = ReadAllBytes(source, binaryResourceName);
        // Trim removes surrounding whitespace such as a trailing newline; an empty or blank
        // resource gives an empty version.
        var version = ReadAllText(source, versionResourceName).Trim();
        return new EmbeddedUiPayload(bytes, version);
    }

    private static byte[] ReadAllBytes(Assembly asm, string name)
    {
        // Throws with the resource name and assembly name when the resource is absent.
        using var stream = asm.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Embedded resource '{name}' not found in {asm.GetName().Name}");
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    private static string ReadAllText(Assembly asm, string name)
    {
        using var stream = asm.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Embedded resource '{name}' not found in {asm.GetName().Name}");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
