/*
 * Builds a fake LauncherState for each preview name. It starts from one online, signed-in, idle
 * state whose single installed build matches the channel, then derives the other scenes with
 * `with` expressions. Some scenes change auth, connection or sync, and some swap in progress, an
 * error or a newer channel. Names lists the names this switch recognizes. Every result goes
 * through WithPlay before it is returned.
 */
using BriroVio.Core;
using BriroVio.Core.Api;
using BriroVio.Core.Presentation;
using BriroVio.Core.Sync;
using BriroVio.ViewModels;
using BriroVio.Views;
using Pelralio.Net;

namespace BriroVio.Services;

/// <summary>
/// Estados falsos do preview, para tirar print de cada cena sem servidor nem login.
/// </summary>
public static class PreviewStates
{
    public static readonly string[] Names =
    {
        "welcome", "signedout", "signingin", "connecting", "offline", "syncing", "updating-game",
        "ready", "running", "error", "suspended", "failedlogin", "settings", "launcher-update",
    };

    /// <summary>
    /// Nome fora da lista devolve o estado pronto para jogar.
    /// </summary>
    public static LauncherState Create(string name)
    {
        var installed = new InstalledBuild("0.5.0-g1a2b3c4", "0.5.0", "geo-1", "sha-a",
            @"C:\Users\você\AppData\Local\Pelralio\game\0.5.0-g1a2b3c4",
            @"C:\Users\você\AppData\Local\Pelralio\game\0.5.0-g1a2b3c4\Pelralio.exe");
        var channel = ChannelFor("0.5.0-g1a2b3c4", "0.5.0");
        var ready = new LauncherState
        {
            Connection = ConnectionStatus.Online,
            Auth = AuthStatus.SignedIn,
            Sync = SyncStatus.Idle,
            Profile = new Profile("p1", "Marina", 12, 64, 4500),
            Providers = ["google"],
            Channel = channel,
            World = new WorldView { GeometryHash = "geo-1" },
            Installed = [installed],
            ServerUrl = "https://api.game.example",
            AvailableChannels = ["beta", "stable"],
            ChannelName = "stable",
        };

        var signedOut = ready with { Auth = AuthStatus.SignedOut, Profile = null };
        var state = name switch
        {
            "welcome" => signedOut,
            "signedout" => signedOut with { Providers = ["google", "dev"] },
            "failedlogin" => signedOut with { AuthError = "Você cancelou o login com o Google." },
            "signingin" => signedOut with { Auth = AuthStatus.SigningIn },
            "connecting" => new LauncherState { ServerUrl = ready.ServerUrl },
            "offline" => ready with { Connection = ConnectionStatus.Offline },
            "syncing" => signedOut with
            {
                Installed = [],
                Sync = SyncStatus.Syncing,
                Progress = new InstallProgress(InstallPhase.Downloading, 30 * 1024 * 1024, 82_944_000,
                    38, 203, 12_400_000, TimeSpan.FromSeconds(4)),
            },
            "updating-game" => ready with
            {
                Sync = SyncStatus.Syncing,
                Channel = ChannelFor("0.6.0-g9f8e7d6", "0.6.0"),
                Progress = new InstallProgress(InstallPhase.Downloading, 176 * 1024, 241_000, 1, 2,
                    2_400_000, TimeSpan.FromSeconds(1)),
            },
            "running" => ready with { GameRunning = true },
            "error" => ready with
            {
                Installed = [],
                Sync = SyncStatus.Failed,
                SyncError = "Falta espaço em disco: libere pelo menos 400 MB e tente de novo.",
            },
            "suspended" => ready with { Auth = AuthStatus.Suspended, Profile = null },
            "settings" => ready with { LastVerify = new VerifyReport(installed.Id, 203, 0, [], []) },
            _ => ready,
        };
        return state.WithPlay();

        // The geometry hash and manifest hash match the installed build's "geo-1" and "sha-a", so
        // the default channel lines up with what is installed.
        static ChannelView ChannelFor(string build, string version)
            => new()
            {
                Channel = "stable", Build = build, Version = version, GeometryHash = "geo-1",
                DistBaseUrl = "https://cdn.game.example/public/game", ManifestUrl = "x", ManifestSha256 = "sha-a",
            };
    }
}
