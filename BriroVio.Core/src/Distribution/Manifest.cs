using System.Text.Json.Serialization;

namespace BriroVio.Core.Distribution;

/// Tabela de conteúdo da build, um JSON só.
public sealed class Manifest
{
    public const int SchemaVersion = 1;
    /// <summary>
    /// 64 &lt;&lt; 20 is 64 MiB.
    /// </summary>
    public const int MaxManifestBytes = 64 << 20;   // teto do JSON
    public const int MaxFiles = 50_000;             // teto de arquivos
    /// <summary>
    /// 2L &lt;&lt; 30 is 2 GiB; the L keeps the shift in long, since 2 &lt;&lt; 30 overflows int.
    /// </summary>
    public const long MaxFileSize = 2L << 30;       // 2 GiB por arquivo

    [JsonPropertyName("schema")] public int Schema { get; init; }
    [JsonPropertyName("build")] public string Build { get; init; } = "";
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("createdAt")] public string CreatedAt { get; init; } = "";
    [JsonPropertyName("gitCommit")] public string GitCommit { get; init; } = "";
    [JsonPropertyName("unity")] public string Unity { get; init; } = "";
    [JsonPropertyName("geometryHash")] public string GeometryHash { get; init; } = "";
    [JsonPropertyName("executable")] public string Executable { get; init; } = "";
    [JsonPropertyName("files")] public List<ManifestFile> Files { get; init; } = new();

    /// Bytes comprimidos a baixar: arquivos com o mesmo sha256 dividem um blob,
    /// que conta uma vez só.
    [JsonIgnore]
    public long TotalCompressed => Files.DistinctBy(f => f.Sha256).Sum(f => f.CSize);

    /// Tamanho total do conteúdo descompactado.
    [JsonIgnore]
    public long TotalSize => Files.Sum(f => f.Size);
}

public sealed class ManifestFile
{
    [JsonPropertyName("path")] public string Path { get; init; } = "";
    [JsonPropertyName("size")] public long Size { get; init; }
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
    /// Tamanho do blob comprimido (igual em todo arquivo com o mesmo sha256).
    [JsonPropertyName("csize")] public long CSize { get; init; }
}
