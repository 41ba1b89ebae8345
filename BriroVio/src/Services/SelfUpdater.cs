using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace BriroVio.Services;

/// <summary>
/// <para>
/// Autoatualização do <b>launcher</b> (com o app já instalado), pela feed do Velopack sobre o
/// canal <b>público</b> do CDN. O pacote do <b>jogo</b> tem publicador próprio
/// (<c>BriroVio.Core.Distribution</c>), feito do zero e verificado por
/// Ed25519.
/// </para>
/// <para>
/// <b>Publicar</b> (no build com a versão carimbada):
/// <c>dotnet publish src\launcher\src --framework net10.0-windows10.0.19041.0 -r win-x64 -p:PublishSingleFile=false -p:SelfContained=true -p:TargetFrameworks= -o src\launcher\build\velopack-app</c>
/// e depois <c>vpk pack --packId Pelralio --packVersion &lt;v&gt; --packDir src\launcher\build\velopack-app --mainExe Pelralio.exe</c>;
/// sobem os <c>RELEASES</c>, os <c>*.nupkg</c> e o <c>Pelralio-win-Setup.exe</c> para
/// <c>dist/public/pelralio/launcher/</c>. Sem o empacotador, <see cref="UpdateAsync"/> falha e segue na
/// versão instalada (a seção "Atualização" da Central conta a falha).
/// </para>
/// </summary>
public sealed class SelfUpdater
{
    /// <summary>
    /// Destino padrão do feed: a URL pública do CDN para o canal estável.
    /// </summary>
    public const string DefaultFeed = "https://cdn.updates.example/public/pelralio/launcher/";

    private readonly UpdateManager manager;
    private readonly Action<string> log;

    public SelfUpdater(string feedUrl, Action<string> log)
    {
        manager = new UpdateManager(feedUrl);
        this.log = log;
    }

    /// <summary>
    /// Override do feed pela variável de ambiente <c>BRIROVIO_UPDATE_URL</c> (testes contra um
    /// feed local); valor vazio ou ausente cai no <see cref="DefaultFeed"/>.
    /// </summary>
    public static string FeedFrom(Func<string, string?> getenv)
    {
        var env = getenv("BRIROVIO_UPDATE_URL");
        // An empty value is treated like an unset one. Whitespace is not trimmed, so a value of
        // spaces is used as the feed URL.
        return string.IsNullOrEmpty(env) ? DefaultFeed : env;
    }

    /// <summary>False fora do estilo instalado (modo portátil): a autoatualização é no-op.</summary>
    public bool IsInstalled => manager.IsInstalled;

    /// <summary>
    /// Reports "dev" when the manager has no current version, as in a portable or unpacked run.
    /// </summary>
    public string CurrentVersion => manager.CurrentVersion?.ToString() ?? "dev";

    /// <summary>
    /// Procura, baixa e aplica a atualização do launcher; devolve <c>true</c> quando baixou e vai
    /// reiniciar na versão nova, <c>false</c> quando não havia versão nova ou a operação falhou.
    /// A aplicação em si reinicia o processo.
    /// </summary>
    public async Task<bool> UpdateAsync(Action<int> progress, CancellationToken ct)
    {
        // Returns before any network access when the app is not installed.
        if (!manager.IsInstalled)
        {
            return false;
        }

        try
        {
            var info = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            // A null result means there is no newer release on the feed.
            if (info == null)
            {
                return false;
            }

            log($"atualização do launcher: {manager.CurrentVersion} -> {info.TargetFullRelease.Version} ({info.DeltasToTarget.Length} delta(s))");
            // Progress is bracketed with 0 and 100, so the UI always sees both the start and the
            // end whatever the download reports.
            progress(0);
            await manager.DownloadUpdatesAsync(info, progress, ct).ConfigureAwait(false);
            progress(100);
            log("aplicando a atualização do launcher e reiniciando");
            // This call restarts the process, so the return below is reached only if it returns.
            manager.ApplyUpdatesAndRestart(info);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log("a autoatualização falhou (segue na versão atual): " + ex.Message);
            return false;
        }
    }
}
