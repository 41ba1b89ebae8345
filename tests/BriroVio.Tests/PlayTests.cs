/*
 * Tests three layers: LauncherState.WithPlay's play decision, LauncherController launching a real
 * shell script and watching it exit, and ScreenModelBuilder's text for each scene. Ready builds a
 * state that can play: online, signed in, with the channel, world geometry and installed build b1
 * at version 1.0 all matching. Each test derives the variant it needs with `with`. FakeApi and
 * FakeInstaller supply the server and an install already on disk, so no network or download is
 * involved.
 */
using BriroVio.Core;
using BriroVio.Core.Api;
using BriroVio.Core.Game;
using BriroVio.Core.Presentation;
using BriroVio.Core.Session;
using BriroVio.Core.Settings;
using BriroVio.Core.Sync;
using Pelralio.Net;
using Xunit;

namespace BriroVio.Tests;

/// <summary>The play rules, starting the game, and what the window shows.</summary>
public sealed class PlayTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("briro-play-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// The defaults match Ready's world geometry and Build's id, version and hash.
    /// </summary>
    private static ChannelView Channel(string build = "b1", string version = "1.0", string geometry = "geo-1") => new()
    {
        Channel = "stable", Build = build, Version = version, GeometryHash = geometry,
        DistBaseUrl = "http://127.0.0.1:1/dist", ManifestUrl = "http://127.0.0.1:1/m", ManifestSha256 = "sha-1",
    };

    /// <summary>
    /// The exe is game.sh, a shell script that the launch test writes and runs.
    /// </summary>
    private static InstalledBuild Build(string dir) =>
        new("b1", "1.0", "geo-1", "sha-1", dir, Path.Combine(dir, "game.sh"));

    /// <summary>
    /// The profile's 12, 64 and 4500 appear on screen as "12/64" and "4.500".
    /// </summary>
    private static LauncherState Ready(string dir) => new()
    {
        Connection = ConnectionStatus.Online,
        Auth = AuthStatus.SignedIn,
        Profile = new Profile("p1", "marina", 12, 64, 4500),
        Providers = ["google", "dev"],
        Channel = Channel(),
        World = new WorldView { GeometryHash = "geo-1", MinClientVersion = "1.0" },
        Installed = [Build(dir)],
        AvailableChannels = ["beta", "stable"],
    };

    [Fact]
    public void PlayRulesThroughWithPlayKeepTheirPriority()
    {
        var ready = Ready(Path.Combine(root, "game", "b1"));
        var ok = ready.WithPlay().Play;
        Assert.True(ok.CanPlay);
        Assert.Equal("b1", ok.Build!.Id);
        // A default PlayState cannot play.
        Assert.False(new PlayState().CanPlay);

        void Blocked(LauncherState s, PlayBlocker blocker, BlockedReason reason = BlockedReason.None)
        {
            var play = s.WithPlay().Play;
            Assert.False(play.CanPlay);
            Assert.Equal((blocker, reason), (play.Blocker, play.Reason));
        }

        // Each blocker wins over every one below it.
        var worst = ready with { Connection = ConnectionStatus.Offline, Auth = AuthStatus.Suspended, Installed = [] };
        Blocked(worst with { GameRunning = true }, PlayBlocker.Running, BlockedReason.AlreadyRunning);
        Blocked(worst, PlayBlocker.ServerUnavailable);
        Blocked(worst with { Connection = ConnectionStatus.Online }, PlayBlocker.Suspended);
        Blocked(ready with { Auth = AuthStatus.SignedOut, Installed = [] }, PlayBlocker.NeedsLogin);

        // Signed in, nothing usable installed: why depends on the channel and the sync.
        var empty = ready with { Installed = [] };
        Blocked(empty, PlayBlocker.NoBuild, BlockedReason.NotInstalled);
        Blocked(empty with { Sync = SyncStatus.Syncing }, PlayBlocker.Downloading, BlockedReason.NotInstalled);
        // The channel's geometry geo-2 differs from the world's geo-1, so the reason becomes
        // WaitingForServer instead of NoBuild.
        Blocked(empty with { Channel = Channel(geometry: "geo-2") }, PlayBlocker.WaitingForServer, BlockedReason.NotInstalled);
        Blocked(empty with { Channel = null }, PlayBlocker.NoBuild, BlockedReason.NoChannel);

        // A build older than the world's minimum is not offered; the channel's newer one is missing.
        var old = ready with { World = new WorldView { GeometryHash = "geo-1", MinClientVersion = "1.1" }, Channel = Channel("b2", "1.1") };
        // The world now needs 1.1, so installed b1 at 1.0 no longer fits. The channel's b2 is not
        // installed, which gives MissingFiles.
        var missing = old.WithPlay().Play;
        Assert.Equal((PlayBlocker.NoBuild, BlockedReason.MissingFiles), (missing.Blocker, missing.Reason));
        Assert.Equal(Path.Combine(root, "game", "b2"), missing.ExpectedDirectory);

        // An installed build that still fits plays even while the next one downloads.
        Assert.True((ready with { Sync = SyncStatus.Syncing, Channel = Channel("b2", "1.1") }).WithPlay().Play.CanPlay);
    }

    [Theory]
    [InlineData(3, true)]
    [InlineData(0, false)]
    public async Task PlayStartsTheGameWithTheTicketAndWatchesItClose(int exitCode, bool crash)
    {
        // EnsureCreated runs before paths.Games is used for the build directory.
        var paths = new LauncherPaths(root);
        paths.EnsureCreated();
        var dir = Path.Combine(paths.Games, "b1");
        Directory.CreateDirectory(dir);
        var build = Build(dir);
        // Written without a run permission: GameLauncher must give it one.
        File.WriteAllText(build.ExePath,
            $"#!/bin/sh\necho \"$BRIROVIO $PELRALIO_SESSION_TOKEN\" > seen.txt\nexit {exitCode}\n");

        var api = new FakeApi();
        var controller = new LauncherController(api, new FakeInstaller(build), new SessionStore(paths),
            new SettingsStore(paths), new GameLauncher(), options: new ControllerOptions { Getenv = _ => null });
        await controller.RefreshAsync();
        // Play only becomes possible after the refresh and the dev sign-in.
        await controller.SignInWithDevAsync("ana");
        Assert.True(controller.State.Play.CanPlay);

        controller.Play();
        await controller.GameWatcher.WaitAsync(TimeSpan.FromSeconds(10));

        // BRIROVIO arrives as 1 and the session token as the ticket DevLoginAsync returned.
        Assert.Equal("1 " + FakeApi.Ticket, File.ReadAllText(Path.Combine(dir, "seen.txt")).Trim());
        var s = controller.State;
        Assert.False(s.GameRunning);
        // A nonzero exit code shows up in PlayError with its number; exit code 0 leaves PlayError
        // null.
        if (crash) Assert.Contains("código 3", s.PlayError);
        else Assert.Null(s.PlayError);
        Assert.Equal(2, api.MeCalls); // the session is checked again after the game
    }

    [Fact]
    public void ScreenShowsEachScene()
    {
        var ready = Ready(Path.Combine(root, "game", "b1")).WithPlay();

        var signedIn = ScreenModelBuilder.Build(ready);
        Assert.Equal(AccountPanel.SignedIn, signedIn.Account);
        // The initial is the nickname's first letter in uppercase. The bar fraction is 12/64, and
        // money uses dot grouping.
        Assert.Equal(("M", "12/64", 12 / 64d, true, "4.500"),
            (signedIn.Initial, signedIn.CollectionText, signedIn.CollectionFraction, signedIn.HasCollectionBar, signedIn.MoneyText));
        Assert.True(signedIn.CanPlay && signedIn.CanSignOut && signedIn.CanVerify && signedIn.ShowChannels);
        Assert.Equal((StatusTone.Good, "Jogar", "Versão 1.0", ""), (signedIn.Tone, signedIn.PlayLabel, signedIn.GameVersionText, signedIn.RetryLabel));

        var syncing = ScreenModelBuilder.Build((ready with
        {
            Auth = AuthStatus.SignedOut, Profile = null, Installed = [], Sync = SyncStatus.Syncing,
            Progress = new InstallProgress(InstallPhase.Downloading, 25_000_000, 100_000_000, 3, 10, 5_000_000, TimeSpan.FromSeconds(15)),
        }).WithPlay());
        Assert.True(syncing.ShowProgress && !syncing.ProgressIndeterminate && !syncing.CanPlay && !syncing.CanVerify);
        // 25,000,000 of 100,000,000 bytes gives a fraction of 0.25.
        Assert.Equal(0.25, syncing.ProgressFraction);
        Assert.Equal(("Baixando o jogo…", "25,0 MB de 100,0 MB · 5,0 MB/s · faltam 15 s", "Baixando…", "?"),
            (syncing.StatusTitle, syncing.StatusDetail, syncing.PlayLabel, syncing.Initial));

        var offline = ScreenModelBuilder.Build((ready with { Connection = ConnectionStatus.Offline }).WithPlay());
        Assert.Equal((AccountPanel.Offline, StatusTone.Warn, "Tentar de novo"), (offline.Account, offline.Tone, offline.RetryLabel));
        Assert.False(offline.CanPlay);

        var failed = ScreenModelBuilder.Build(
            (ready with { Auth = AuthStatus.SignedOut, Profile = null, AuthError = "Você cancelou o login." }).WithPlay(),
            new ScreenOptions(GoogleLogin: false));
        Assert.Equal((AccountPanel.SignedOut, "Você cancelou o login.", "Entre para jogar"), (failed.Account, failed.AuthError, failed.StatusTitle));
        Assert.True(failed.ShowDevLogin && !failed.ShowGoogleLogin && !failed.CanSignOut && !failed.CanPlay);
    }

    /// <summary>The server as far as play needs it: one channel, one world, the test sign-in.</summary>
    private sealed class FakeApi : ILauncherApi
    {
        /// <summary>
        /// This ticket is the token DevLoginAsync returns and the script echoes back.
        /// </summary>
        public const string Ticket = "ticket-0123456789abcdef";
        /// <summary>
        /// A public field, so GetMeAsync can update it with Interlocked.
        /// </summary>
        public int MeCalls;
        public string? Token { get; set; }
        /// <summary>
        /// Returns the default channel whatever name is asked for.
        /// </summary>
        public Task<ChannelView> GetChannelAsync(string name, CancellationToken ct = default) => Task.FromResult(Channel());
        public Task<WorldView> GetWorldAsync(CancellationToken ct = default) =>
            Task.FromResult(new WorldView { GeometryHash = "geo-1", MinClientVersion = "1.0" });
        public Task<IReadOnlyList<string>> GetProvidersAsync(CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<string>>(["dev"]);
        public Task<ChannelsResponse> ListChannelsAsync(CancellationToken ct = default) => Task.FromResult(new ChannelsResponse());
        public Task<MeView> GetMeAsync(CancellationToken ct = default)
        {
            Interlocked.Increment(ref MeCalls);
            return Task.FromResult(new MeView { Id = "p1", Nickname = "ana" });
        }
        public Task<int> GetSpeciesTotalAsync(CancellationToken ct = default) => Task.FromResult(64);
        public Task<TokenLogin> DevLoginAsync(string name, CancellationToken ct = default) => Task.FromResult(new TokenLogin
        {
            Id = "p1", Nickname = name, Token = Ticket, ExpiresAt = DateTimeOffset.UtcNow.AddDays(1),
        });
        public Task LogoutAsync(CancellationToken ct = default) => Task.CompletedTask;
    }

    /// <summary>An install that is already there.</summary>
    private sealed class FakeInstaller(InstalledBuild build) : IBuildInstaller
    {
        /// <summary>
        /// Always reports the one build it was given. EnsureInstalledAsync returns that build
        /// without downloading, and VerifyAsync throws.
        /// </summary>
        public IReadOnlyList<InstalledBuild> Installed() => [build];
        public Task<InstalledBuild> EnsureInstalledAsync(ChannelView channel, IProgress<InstallProgress> progress, CancellationToken ct) =>
            Task.FromResult(build);
        public Task<VerifyReport> VerifyAsync(string buildId, string distBaseUrl, IProgress<InstallProgress> progress, CancellationToken ct) =>
            throw new NotSupportedException();
    }
}
