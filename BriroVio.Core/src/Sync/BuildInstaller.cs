using BriroVio.Core.Api;
using BriroVio.Core.Distribution;

namespace BriroVio.Core.Sync;

/// <summary>Baixa os blobs do canal, monta o build e aponta o canal.</summary>
public sealed class BuildInstaller : IBuildInstaller
{
    /// <summary>Último arquivo escrito numa pasta de build: se não existe, a pasta está incompleta.</summary>
    public const string CompleteMarker = ".pelralio-complete";

    private readonly LauncherPaths paths;
    private readonly HttpClient http;
    private readonly IReadOnlyList<TrustedKey> trusted;
    private readonly DownloadOptions options;
    private readonly Action<string>? log;
    private readonly Func<long> freeSpace;
    private readonly BlobStore store;
    private readonly StateStore state;
    private readonly SemaphoreSlim gate = new(1, 1);

    public BuildInstaller(LauncherPaths paths, HttpClient http, IReadOnlyList<TrustedKey> trusted,
                          DownloadOptions? options = null, Action<string>? log = null,
                          Func<long>? freeSpace = null)
    {
        this.paths = paths;
        this.http = http;
        this.trusted = trusted;
        this.options = options ?? new DownloadOptions();
        this.log = log;
        this.freeSpace = freeSpace ?? (() => FreeSpaceOf(paths.Root));
        store = new BlobStore(paths);
        state = new StateStore(paths);
    }

    public BlobStore Store => store;

    /// <summary>Espaço livre de onde a coisa mora; se o .NET não disser, não bloqueia nada.</summary>
    private static long FreeSpaceOf(string path)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace; }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException) { return long.MaxValue; }
    }

    /// <summary>Builds já montados e completos. A ordem: o atual primeiro, depois o anterior.</summary>
    public IReadOnlyList<InstalledBuild> Installed()
    {
        var st = state.Load();
        var found = new List<InstalledBuild>();
        foreach (var id in new[] { st.Current, st.Previous })
        {
            if (id is null || !st.Builds.TryGetValue(id, out var rec)) continue;
            if (found.Any(b => b.Id == id)) continue;
            var dir = paths.GameDir(id);
            var exe = Path.Combine(dir, rec.Executable.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(Path.Combine(dir, CompleteMarker)) && File.Exists(exe))
                found.Add(new InstalledBuild(id, rec.Version, rec.GeometryHash, rec.ManifestSha256, dir, exe));
        }
        return found;
    }

    /// <summary>Garante que o build do canal está montado e aponta o canal para ele.</summary>
    public async Task<InstalledBuild> EnsureInstalledAsync(ChannelView channel, IProgress<InstallProgress>? progress,
                                                           CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            paths.EnsureCreated();
            // Já montado: só garante que o canal aponta para ele.
            var done = Installed().FirstOrDefault(b => b.Id == channel.Build && b.ManifestSha256 == channel.ManifestSha256);
            if (done is not null)
            {
                Promote(done.Id);   // Garante que de fato está no canal atual, sem confiar no que veio antes
                progress?.Report(new InstallProgress(InstallPhase.Done, 0, 0, 0, 0, 0, null));
                return done;
            }

            progress?.Report(new InstallProgress(InstallPhase.Checking, 0, 0, 0, 0, 0, null));
            var fetched = await new ManifestFetcher(http, trusted, options.ManifestTimeout)
                .FetchAsync(channel.ManifestUrl, channel.ManifestSha256, ct).ConfigureAwait(false);
            var m = fetched.Manifest;
            if (m.Build != channel.Build || m.Version != channel.Version || m.GeometryHash != channel.GeometryHash)
                throw new ChannelMismatchException(
                    $"o manifesto ({m.Build}, {m.Version}) não é o do canal {channel.Channel} ({channel.Build}, {channel.Version})");

            // O que falta: os blobs que a loja já tem não entram no download e nem no espaço necessário.
            var missing = m.Files.Where(f => !store.Has(f.Sha256, f.Size)).DistinctBy(f => f.Sha256).ToList();
            long bytesTotal = missing.Sum(f => f.CSize);
            long needed = bytesTotal + missing.Sum(f => f.Size) + 64L * 1024 * 1024;   // Loja + montagem + colchão
            long free = freeSpace();
            if (needed > free) throw new NotEnoughDiskException(needed, free);

            if (missing.Count > 0)
                await DownloadAsync(channel, missing, bytesTotal, progress, ct).ConfigureAwait(false);

            var installed = await Task.Run(() => Assemble(fetched, progress, ct), ct).ConfigureAwait(false);
            progress?.Report(new InstallProgress(InstallPhase.Done, bytesTotal, bytesTotal,
                m.Files.Count, m.Files.Count, 0, null));
            return installed;
        }
        finally { gate.Release(); }
    }

    /// <summary>Baixa os blobs que faltam, do origin e depois do host de backup, em paralelo limitado.</summary>
    private async Task DownloadAsync(ChannelView channel, List<ManifestFile> missing, long bytesTotal,
                                     IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        var downloader = new BlobDownloader(http, store, paths, channel.DistBaseUrl, log);
        var reporter = new ProgressReporter(progress, InstallPhase.Downloading, bytesTotal, missing.Count);
        await Parallel.ForEachAsync(missing,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.Parallelism), CancellationToken = ct },
            async (file, token) =>
            {
                await downloader.EnsureAsync(file, reporter.AddBytes, token).ConfigureAwait(false);
                reporter.FileDone();
            }).ConfigureAwait(false);
        reporter.Finish();
    }

    /// <summary>Monta game/<id>/ a partir da loja por hardlink/cópia, grava o estado e promove o canal.</summary>
    private InstalledBuild Assemble(FetchedManifest fetched, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        var m = fetched.Manifest;
        var final = paths.GameDir(m.Build);
        var partial = final + ".partial-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            // Tudo pronto antes do rename: a pasta nunca aparece pela metade.
            var reporter = new ProgressReporter(progress, InstallPhase.Installing, 0, m.Files.Count);
            foreach (var file in m.Files)
            {
                ct.ThrowIfCancellationRequested();
                var dst = PathRules.SafeJoin(partial, file.Path);   // Caminho inseguro não entra nem montando
                var src = store.PathOf(file.Sha256);
                if (!File.Exists(src)) throw new IntegrityException(file.Path + " sumiu da loja antes de montar o build");
                FileLinker.Link(src, dst);
                reporter.FileDone();
            }
            // O marcador por último: sem ele a pasta conta como incompleta.
            File.WriteAllText(Path.Combine(partial, CompleteMarker), fetched.Sha256);
            if (Directory.Exists(final)) DeleteDirectory(final);   // Sobra de uma tentativa que fugiu no meio
            Retry.Io(() => Directory.Move(partial, final));
        }
        catch
        {
            TryDeleteDirectory(partial);   // Não some o motivo do erro por conta disso
            throw;
        }

        // Manifesto e assinatura guardados: a verificação oficial depois relê daqui, sem rede.
        WriteAtomic(paths.ManifestPath(m.Build), fetched.Bytes);
        WriteAtomic(paths.SignaturePath(m.Build), fetched.Signature);

        var current = state.Load();
        current.Builds[m.Build] = new BuildRecord
        {
            Version = m.Version,
            GeometryHash = m.GeometryHash,
            ManifestSha256 = fetched.Sha256,
            Executable = m.Executable,
            InstalledAt = DateTimeOffset.UtcNow,
        };
        if (current.Current != m.Build)   // Já sendo o atual, o anterior fica como está
        {
            current.Previous = current.Current;
            current.Current = m.Build;
        }
        state.Save(current);   // A ordem no disco aqui é o ponto de recuperação se a faxina abaixo for cortada
        CollectGarbage();
        log?.Invoke($"build {m.Build} instalado ({m.Files.Count} arquivos)");
        return new InstalledBuild(m.Build, m.Version, m.GeometryHash, fetched.Sha256, final,
            Path.Combine(final, m.Executable.Replace('/', Path.DirectorySeparatorChar)));
    }

    /// <summary>O canal passar a apontar para um build que já está na loja (promover e reparar).</summary>
    private void Promote(string buildId)
    {
        var st = state.Load();
        if (st.Current == buildId) return;
        st.Previous = st.Current;
        st.Current = buildId;
        state.Save(st);
    }

    /// <summary>
    /// Apaga o que ninguém precisa mais: builds que não são nem o atual nem o anterior (e as sobras em
    /// disco que ninguém cita), blobs que nenhum manifesto guardado usa e restos velhos de parte e de temp.
    /// </summary>
    public void CollectGarbage()
    {
        var st = state.Load();
        var keep = new HashSet<string>(StringComparer.Ordinal);
        if (st.Current is not null) keep.Add(st.Current);
        if (st.Previous is not null) keep.Add(st.Previous);

        // Os builds: só sai do estado o que deu para tirar do disco.
        foreach (var id in st.Builds.Keys.Where(k => !keep.Contains(k)).ToList())
        {
            if (TryDeleteDirectory(paths.GameDir(id)) || !Directory.Exists(paths.GameDir(id)))
            {
                BlobStore.TryDelete(paths.ManifestPath(id));
                BlobStore.TryDelete(paths.SignaturePath(id));
                st.Builds.Remove(id);
            }
        }
        // Pasta de build que ninguém mais cita (estado perdido, promoção cortada): lixo mesmo.
        if (Directory.Exists(paths.Games))
            foreach (var dir in Directory.EnumerateDirectories(paths.Games))
            {
                var name = Path.GetFileName(dir);
                if (!keep.Contains(name) && !st.Builds.ContainsKey(name)) TryDeleteDirectory(dir);
            }
        state.Save(st);

        // Os blobs: a união das listas dos manifestos guardados.
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in keep)
        {
            try
            {
                foreach (var file in ManifestReader.Parse(File.ReadAllBytes(paths.ManifestPath(id))).Files)
                    used.Add(file.Sha256);
            }
            catch (Exception e) when (e is IOException or ManifestException or UnauthorizedAccessException)
            {
                log?.Invoke($"limpeza: não li o manifesto de {id}; a loja fica como está");
                return;   // Melhor guardar a mais que apagar o que falta
            }
        }
        foreach (var sha in store.All().Where(sha => !used.Contains(sha)).ToList()) store.Delete(sha);

        SweepOld(paths.StoreTemp, TimeSpan.FromDays(1));
        SweepOld(paths.StoreParts, TimeSpan.FromDays(7));
    }

    private static void SweepOld(string dir, TimeSpan age)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.EnumerateFiles(dir))
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > age) BlobStore.TryDelete(file);
    }

    /// <summary>
    /// Revalida byte a byte e troca o que não confere pelo blob do manifesto. Build passado ou de depois,
    /// tanto faz: só confia na loja quem está validado em origem, e reparar não é mudar de canal.
    /// A pasta abre com FileShare.ReadWrite: se o jogo estiver aberto, o atrito é do refresh automático
    /// (ele aborta), mas aqui roda o desinstalar, o reparar e o verificar pela mão, e deles ninguém aborta.
    /// </summary>
    public async Task<VerifyReport> VerifyAsync(string buildId, string distBaseUrl,
                                                IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        var manifestPath = paths.ManifestPath(buildId);
        if (!File.Exists(manifestPath))
            throw new IntegrityException($"o manifesto do build {buildId} não está guardado; reinstale o jogo");
        var manifest = ManifestReader.Parse(File.ReadAllBytes(manifestPath));

        var corrupt = new List<string>();
        long bytesTotal = manifest.Files.Sum(f => f.Size);
        var reporter = new ProgressReporter(progress, InstallPhase.Verifying, bytesTotal, manifest.Files.Count);

        await Parallel.ForEachAsync(manifest.Files,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.Parallelism), CancellationToken = ct },
            async (file, token) =>
            {
                var path = PathRules.SafeJoin(paths.GameDir(buildId), file.Path);
                if (!await FileMatchesAsync(path, file, token).ConfigureAwait(false))
                {
                    lock (corrupt) corrupt.Add(file.Path);
                }
                reporter.AddBytes(file.Size);
                reporter.FileDone();
            }).ConfigureAwait(false);
        if (corrupt.Count == 0) progress?.Report(new InstallProgress(InstallPhase.Done, bytesTotal, bytesTotal, manifest.Files.Count, manifest.Files.Count, 0, null));

        var repaired = new List<string>();
        foreach (var path in corrupt)
        {
            var file = manifest.Files.First(f => f.Path == path);
            if (store.Has(file.Sha256, file.Size)) { FileLinker.Link(store.PathOf(file.Sha256), PathRules.SafeJoin(paths.GameDir(buildId), path)); repaired.Add(path); log?.Invoke($"reparado: {path}"); continue; }
            if (distBaseUrl == "") continue;          // Sem o host de backup do canal, corrompido vira falha
            try
            {
                await new BlobDownloader(http, store, paths, distBaseUrl, log)
                    .EnsureAsync(file, _ => { }, ct).ConfigureAwait(false);
                FileLinker.Link(store.PathOf(file.Sha256), PathRules.SafeJoin(paths.GameDir(buildId), path));
                repaired.Add(path);
                log?.Invoke($"reparado do backup: {path}");
            }
            catch (Exception e) when (e is IntegrityException or IOException or HttpRequestException)
            {
                log?.Invoke($"não foi possível reparar {path}: {e.Message}");
            }
        }
        var remaining = corrupt.Where(p => !repaired.Contains(p)).ToList();
        return new VerifyReport(buildId, manifest.Files.Count, bytesTotal, remaining, repaired);
    }

    /// <summary>O arquivo como ele está dá para ler sem trancar o jogo.</summary>
    private static async Task<bool> FileMatchesAsync(string path, ManifestFile f, CancellationToken ct)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != f.Size) return false;
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var (sha, _) = await BlobDecoder.HashAsync(stream, ct).ConfigureAwait(false);
            return sha == f.Sha256;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }   // Outro processo com o arquivo na mão
    }

    private static void WriteAtomic(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(tmp, data);
        Retry.Io(() => File.Move(tmp, path, overwrite: true));
    }

    /// <summary>Apaga uma árvore inteira, tirando antes o somente-leitura dos arquivos.</summary>
    private static void DeleteDirectory(string dir)
    {
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            if ((File.GetAttributes(file) & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(file, FileAttributes.Normal);
        Retry.Io(() => Directory.Delete(dir, recursive: true));
    }

    /// <summary>Para limpeza: uma pasta travada volta depois; o que ficar fora conta como sobra.</summary>
    private static bool TryDeleteDirectory(string dir)
    {
        try { if (Directory.Exists(dir)) DeleteDirectory(dir); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
