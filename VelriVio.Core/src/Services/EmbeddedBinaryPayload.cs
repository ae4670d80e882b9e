using System;
using System.IO;
using System.Reflection;

namespace VelriVio.Core.Services;

/// <summary>
/// Loader for a binary embedded as a manifest resource, together with its plain-text
/// version resource. Returns null when the binary resource is missing; the version
/// falls back to "0" when its resource is missing or empty.
/// </summary>
public sealed record EmbeddedBinaryPayload(byte[] Bytes, string Version)
{
    public static EmbeddedBinaryPayload? TryLoadFrom(
        Assembly source,
        string binaryResourceName,
        string versionResourceName)
    {
        // The binary is read first. A missing binary returns null without opening the version
        // resource.
        using var binaryStream = source.GetManifestResourceStream(binaryResourceName);
        if (binaryStream is null) return null;

        using var ms = new MemoryStream();
        binaryStream.CopyTo(ms);

        string version = "0";
        using var versionStream = source.GetManifestResourceStream(versionResourceName);
        if (versionStream is not null)
        {
            using var reader = new StreamReader(versionStream);
            // Whitespace-only text trims to empty and keeps the "0" fallback.
            var raw = reader.ReadToEnd().Trim();
            if (!string.IsNullOrEmpty(raw)) version = raw;
        }

        return new EmbeddedBinaryPayload(ms.ToArray(), version);
    }
}
