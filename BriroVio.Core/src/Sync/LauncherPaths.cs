namespace BriroVio.Core.Sync;

/// <summary>
/// Onde o launcher guarda tudo, a partir de uma raiz só (por padrão a pasta de dados locais do
/// usuário, <c>Pelralio</c>). Nada aqui toca o disco além de <see cref="EnsureCreated"/>.
/// </summary>
public sealed class LauncherPaths(string root)
{
    /// <summary>A raiz dos dados do launcher.</summary>
    public string Root { get; } = Path.GetFullPath(root);

    /// <summary>LocalApplicationData/Pelralio (no Linux, respeita XDG_DATA_HOME).</summary>
    public static string DefaultRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "Pelralio");

    /// <summary>Os builds montados, uma pasta por id.</summary>
    public string Games => Path.Combine(Root, "game");

    /// <summary>A loja: blobs conferidos, manifestos guardados, temporários e partes.</summary>
    public string Store => Path.Combine(Root, "store");
    public string StoreBlobs => Path.Combine(Store, "blobs");
    public string StoreManifests => Path.Combine(Store, "manifests");
    public string StoreTemp => Path.Combine(Store, "temp");
    public string StoreParts => Path.Combine(Store, "parts");

    public string Logs => Path.Combine(Root, "logs");

    /// <summary>O estado da instalação (atual, anterior, builds).</summary>
    public string StateFile => Path.Combine(Root, "install.json");
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public string SessionFile => Path.Combine(Root, "session.json");

    /// <summary>A pasta do build: o nome dela é o próprio id (a limpeza compara um com o outro).</summary>
    public string GameDir(string id) => Path.Combine(Games, id);

    public string ManifestPath(string id) => Path.Combine(StoreManifests, id + ".json");

    public string SignaturePath(string id) => ManifestPath(id) + ".sig";

    public void EnsureCreated()
    {
        foreach (var dir in new[] { Root, Games, StoreBlobs, StoreManifests, StoreTemp, StoreParts, Logs })
            Directory.CreateDirectory(dir);
    }
}

/// <summary>Como o launcher baixa: prazos e quantos blobs de uma vez.</summary>
public sealed class DownloadOptions
{
    /// <summary>Prazo para baixar o manifesto e a assinatura.</summary>
    public TimeSpan ManifestTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Blobs baixados ao mesmo tempo (e arquivos conferidos ao mesmo tempo).</summary>
    public int Parallelism { get; init; } = 4;
}
