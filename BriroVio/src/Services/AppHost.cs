/*
 * Builds the launcher's object graph from one data root. Paths are created and the log opened
 * first, then a single HttpClient is shared by the API client and the build installer, and the
 * server address read from saved settings is handed to the API, the browser login callback and the
 * returned Host. A self-updater is added unless the options turn it off. The class also supplies
 * the version string used in the log and the User-Agent, and a helper that wipes the whole data
 * root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;
using BriroVio.Core;
using BriroVio.Core.Api;
using BriroVio.Core.Distribution;
using BriroVio.Core.Game;
using BriroVio.Core.Session;
using BriroVio.Core.Settings;
using BriroVio.Core.Sync;
using Pelralio.Net;

namespace BriroVio.Services;

/// <summary>
/// Monta o launcher: o controle, a sincronização e o login. O login, único passo
/// externo, vira função.
/// </summary>
public static class AppHost
{
    public static string Version
    {
        get
        {
            // With no entry assembly or no informational version attribute this falls back to
            // "0.0.0"; Split('+')[0] keeps the part before any '+', so "1.4.2+abc123" becomes
            // "1.4.2" and a value without '+' is returned whole.
            var v = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? "0.0.0";
            // O rodapé do git some: ali cabe só o número.
            return v.Split('+')[0];
        }
    }

    public static Host Create(LaunchOptions options)
    {
        var paths = new LauncherPaths(LauncherPaths.DefaultRoot());
        // The directories exist before the log, the settings store and the session store are built
        // on them.
        paths.EnsureCreated();
        var log = LauncherLog.Create(paths);
        log.Write($"launcher {Version} abriu (dados em {paths.Root})");

        var http = CreateHttp();
        var settingsStore = new SettingsStore(paths);
        // The server is read once here, and this same value goes to the API client, the Google
        // login callback and the Host.
        var server = settingsStore.Load().EffectiveServer();
        var api = new LauncherApi(http, server);
        var installer = new BuildInstaller(paths, http, TrustedKeys.FromEnvironment(), new DownloadOptions(), log: log.Write);
        var sessions = new SessionStore(paths);
        var launcher = new GameLauncher(log.Write);

        // Google login is passed as a delegate that only needs a cancellation token; BrowserLogin
        // receives OpenBrowser to show the page and waits at most its default timeout.
        var controller = new LauncherController(
            api, installer, sessions, settingsStore, launcher,
            googleLogin: ct => BrowserLogin.Run(api, server, "google", OpenBrowser, BrowserLogin.DefaultTimeout, ct),
            log: log.Write);

        // The updater stays null when self-update is disabled, so callers must check it before
        // use.
        SelfUpdater? updater = null;
        if (!options.NoSelfUpdate)
        {
            updater = new SelfUpdater(SelfUpdater.FeedFrom(Environment.GetEnvironmentVariable), log.Write);
        }

        return new Host(paths, log, controller, updater, server, Version);
    }

    /// <summary>
    /// Creates the one client used for both API calls and build downloads. A connection must open
    /// within 15 s, pooled connections are recycled every 5 minutes, and up to 16 run per server.
    /// </summary>
    private static HttpClient CreateHttp()
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = DecompressionMethods.None, // bytes brutos: o hash confere
            MaxConnectionsPerServer = 16,
        };
        // O tempo total cortaria o download no meio do arquivo.
        var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        // The User-Agent carries the trimmed version, for example "BriroVio/1.4.2".
        client.DefaultRequestHeaders.UserAgent.ParseAdd("BriroVio/" + Version);
        return client;
    }

    /// <summary>Abre a página no navegador do sistema, sem depender de um pacote.</summary>
    private static void OpenBrowser(string url)
    {
        // Only absolute http or https URLs reach the shell. Anything else, or a failure to start
        // the handler, surfaces as BrowserLoginException.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new BrowserLoginException("erro");
        }
        try
        {
            // UseShellExecute lets the operating system open the URL with its default browser.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            throw new BrowserLoginException("erro");
        }
    }

    /// <summary>
    /// Deletes the data root recursively. A missing root returns at once, and IO or access errors
    /// are swallowed, so a partial delete ends silently.
    /// </summary>
    public static void RemoveUserData()
    {
        try
        {
            var root = LauncherPaths.DefaultRoot();
            if (!Directory.Exists(root))
            {
                return;
            }
            // O builds/ é somente-leitura por desenho: sem isto o Delete para no meio.
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                try
                {
                    // Errors are caught per file, so one locked file does not stop clearing the
                    // read-only flag on the rest.
                    if ((File.GetAttributes(file) & FileAttributes.ReadOnly) != 0)
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                    }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                }
            }
            Directory.Delete(root, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}
