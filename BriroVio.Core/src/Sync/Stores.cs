using System.Text.Json;

namespace BriroVio.Core.Sync;

/// <summary>
/// A loja de conteúdo: um arquivo por sha256, já descomprimido e conferido. Os builds são hardlinks
/// para cá, então o blob fica somente-leitura.
/// </summary>
public sealed class BlobStore(LauncherPaths paths)
{
    public string PathOf(string sha256) => Path.Combine(paths.StoreBlobs, sha256);

    /// <summary>Está na loja com o tamanho certo (o sha256 foi conferido quando entrou).</summary>
    public bool Has(string sha256, long size)
    {
        var info = new FileInfo(PathOf(sha256));
        return info.Exists && info.Length == size;
    }

    /// <summary>Os sha256 que a loja guarda.</summary>
    public IEnumerable<string> All() =>
        Directory.Exists(paths.StoreBlobs)
            ? Directory.EnumerateFiles(paths.StoreBlobs).Select(f => Path.GetFileName(f)!)
            : [];

    /// <summary>Põe na loja um arquivo já conferido (movido, não copiado).</summary>
    public void Add(string sha256, string checkedFile)
    {
        var dst = PathOf(sha256);
        Directory.CreateDirectory(paths.StoreBlobs);
        if (File.Exists(dst)) File.SetAttributes(dst, FileAttributes.Normal);
        Retry.Io(() => File.Move(checkedFile, dst, overwrite: true));
        File.SetAttributes(dst, FileAttributes.ReadOnly);
    }

    public void Delete(string sha256) => TryDelete(PathOf(sha256));

    /// <summary>Apaga se der; arquivo preso fica para a próxima limpeza.</summary>
    public static bool TryDelete(string path)
    {
        try
        {
            if (!File.Exists(path)) return true;
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

/// <summary>O install.json: o que está instalado, o atual e o anterior.</summary>
public sealed class StateStore(LauncherPaths paths)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Sem arquivo ainda, o estado vazio.</summary>
    public InstallStateFile Load()
    {
        if (!File.Exists(paths.StateFile)) return new InstallStateFile();
        return JsonSerializer.Deserialize<InstallStateFile>(File.ReadAllBytes(paths.StateFile), Json)
            ?? new InstallStateFile();
    }

    /// <summary>Grava num temporário e troca: um corte no meio não deixa meio arquivo.</summary>
    public void Save(InstallStateFile state)
    {
        Directory.CreateDirectory(paths.Root);
        var tmp = paths.StateFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(state, Json));
        Retry.Io(() => File.Move(tmp, paths.StateFile, overwrite: true));
    }
}
