/*
 * Defines the JSON records for install state: a schema number, nullable current and previous
 * strings, and a map of BuildRecord entries holding each build's version, hashes, executable and
 * install time. The JsonPropertyName attributes fix the stored key names, so renaming a C#
 * property leaves the file format unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BriroVio.Core.Sync;

/// <summary>One installed build.</summary>
public sealed class BuildRecord
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("geometryHash")]
    public string GeometryHash { get; set; } = "";

    [JsonPropertyName("manifestSha256")]
    public string ManifestSha256 { get; set; } = "";

    [JsonPropertyName("executable")]
    public string Executable { get; set; } = "";

    [JsonPropertyName("installedAt")]
    public DateTimeOffset InstalledAt { get; set; }
}

/// <summary>
/// Install state: what builds are installed, which one is current, and what was
/// current before it.
/// </summary>
public sealed class InstallStateFile
{
    [JsonPropertyName("schema")]
    public int Schema { get; set; } = 1;

    [JsonPropertyName("current")]
    public string? Current { get; set; }

    [JsonPropertyName("previous")]
    public string? Previous { get; set; }

    /// <summary>
    /// Keys compare ordinally, so two keys that differ only in letter case are separate entries.
    /// </summary>
    [JsonPropertyName("builds")]
    public Dictionary<string, BuildRecord> Builds { get; set; } =
        new(StringComparer.Ordinal);
}
