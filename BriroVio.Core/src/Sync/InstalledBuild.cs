using System.Text.Json.Serialization;

namespace BriroVio.Core.Sync;

/// <summary>
/// A build that has been fully installed and is ready to run.
/// </summary>
public sealed record InstalledBuild(
    string Id,              // "v2026.05.23-2e2be8f"
    string Version,         // "2026.05.23"
    string GeometryHash,
    string ManifestSha256,
    string Dir,
    string ExePath);
