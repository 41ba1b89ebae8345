/*
 * Runs the launcher's account flow end to end against a StubServer on a free loopback port, with a
 * fresh temporary root per test holding the published channel files and the launcher's data
 * folder. Tests build several LauncherControllers over the same paths, so a later controller sees
 * the session and settings an earlier one saved; that is how persistence is checked. ProfileOutage
 * sits in front of the API's HttpClient to fail only the profile call, and Publish writes channel
 * files that the stub reads again on every request. Dispose stops the server before deleting the
 * whole root.
 */
using BriroVio.Core;
using BriroVio.Core.Api;
using BriroVio.Core.Game;
using BriroVio.Core.Session;
using BriroVio.Core.Settings;
using BriroVio.Core.Sync;
using Pelralio.Net;
using Xunit;

namespace BriroVio.Tests;

/// <summary>
/// The server calls, signing in and out, the saved session and the channel setting,
/// through LauncherController with the real API and stores against the stand-in server.
/// </summary>
public sealed class AccountTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own root, server and data
    /// folder and no test sees another's accounts or files.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("briro-account-").FullName;
    private readonly StubServer server;
    private readonly LauncherPaths paths;
    private readonly HttpClient http = new();

    public AccountTests()
    {
        // The channels folder must exist before Publish, because File.WriteAllText does not create
        // missing directories.
        Directory.CreateDirectory(Path.Combine(root, "dist", "channels"));
        // With the default port 0 the stub probes for a free loopback port and retries the bind up
        // to five times, so tests can run side by side.
        server = StubServer.Start(Path.Combine(root, "dist"));
        paths = new LauncherPaths(Path.Combine(root, "data"));
        paths.EnsureCreated();
    }

    public void Dispose()
    {
        server.Dispose();
        http.Dispose();
        Directory.Delete(root, recursive: true);
    }

    /// <summary>
    /// Every call makes a new controller over the shared paths. Getenv points the server variable
    /// at the stub, which is why ServerUrl equals server.Url. The default openBrowser does nothing,
    /// so a Google sign-in can only end by cancellation or after the wait, 10 s unless given. A
    /// custom client replaces only the API's HttpClient; BuildInstaller keeps the shared one.
    /// </summary>
    private LauncherController Controller(Action<string>? openBrowser = null, TimeSpan? wait = null, HttpClient? client = null)
    {
        var api = new LauncherApi(client ?? http, server.Url);
        return new LauncherController(api,
            new BuildInstaller(paths, http, []), new SessionStore(paths), new SettingsStore(paths), new GameLauncher(),
            googleLogin: ct => BrowserLogin.Run(api, server.Url, "google", openBrowser ?? (_ => { }),
                wait ?? TimeSpan.FromSeconds(10), ct),
            options: new ControllerOptions { Getenv = n => n == LauncherSettings.ServerVariable ? server.Url : null });
    }

    /// <summary>
    /// Writes the fields the stub's Channel answer reads (build, version, geometryHash,
    /// manifestSha256); with $$ single braces stay literal JSON and only {{...}} is interpolated.
    /// </summary>
    private void Publish(string channel, string build) => File.WriteAllText(
        Path.Combine(root, "dist", "channels", channel + ".json"),
        $$"""{"channel":"{{channel}}","build":"{{build}}","version":"1.0","geometryHash":"geo-1","manifestSha256":"none"}""");

    [Fact]
    public async Task DevSignIn_IsKeptForTheNextStart()
    {
        var first = Controller();
        Assert.Equal(server.Url, first.ServerUrl);
        await first.RefreshAsync();
        Assert.Equal(ConnectionStatus.Online, first.State.Connection);
        Assert.Equal(AuthStatus.SignedOut, first.State.Auth);
        Assert.Equal(["google", "dev"], first.State.Providers);

        await first.SignInWithDevAsync("pescador");
        Assert.Equal(AuthStatus.SignedIn, first.State.Auth);
        // The new account has an empty Discovered map, so 0, and the total is the stub's default
        // species count of 64.
        Assert.Equal(("pescador", 0, (int?)64), (first.State.Profile!.Nickname, first.State.Profile.Discovered, first.State.Profile.Total));
        // The saved session file must be readable and writable by its owner only; the check needs
        // Unix file modes, so it is skipped on Windows.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(paths.SessionFile));

        // Same data folder and no sign-in: the signed-in state can only come from the session the
        // first controller saved.
        var next = Controller();
        await next.RefreshAsync();
        Assert.Equal(AuthStatus.SignedIn, next.State.Auth);
        Assert.Equal(first.State.Profile, next.State.Profile);
    }

    /// <summary>Answers 503 to the profile request while <see cref="Fail"/> is set.</summary>
    private sealed class ProfileOutage() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Starts true so the profile call right after sign-in fails with 503.
        /// </summary>
        public bool Fail { get; set; } = true;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Fail && request.RequestUri!.AbsolutePath == "/v1/me"
                ? Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable))
                : base.SendAsync(request, ct);
    }

    [Fact]
    public async Task SignIn_ProfileUnreachable_TheNextRefreshChecksItAgain()
    {
        var outage = new ProfileOutage();
        var c = Controller(client: new HttpClient(outage));
        await c.RefreshAsync();
        await c.SignInWithDevAsync("pescador");
        // The sign-in got a token, but the profile could not be fetched, so the state is Unknown,
        // neither SignedIn nor SignedOut.
        Assert.Equal(AuthStatus.Unknown, c.State.Auth);

        outage.Fail = false;
        await c.RefreshAsync();
        Assert.Equal(AuthStatus.SignedIn, c.State.Auth);
        Assert.Equal("pescador", c.State.Profile?.Nickname);
    }

    [Fact]
    public async Task SavedSession_401DropsIt_403ShowsTheSuspension()
    {
        var sessions = new SessionStore(paths);
        // The stub has never issued this token, so its /v1/me answers 401.
        sessions.Save(new SavedSession(server.Url, "not-a-token-of-this-server", "p", "x", DateTimeOffset.UtcNow.AddDays(1)));
        var stale = Controller();
        await stale.RefreshAsync();
        Assert.Equal(AuthStatus.SignedOut, stale.State.Auth);
        Assert.Null(sessions.Load(server.Url, DateTimeOffset.UtcNow));

        var c = Controller();
        await c.RefreshAsync();
        await c.SignInWithDevAsync("banido");
        // The stub checks the suspended names by nickname on every /v1/me call, so the token saved
        // just before now gets 403.
        server.Suspend("banido");
        var later = Controller();
        await later.RefreshAsync();
        Assert.Equal(AuthStatus.Suspended, later.State.Auth);
        Assert.Null(later.State.Profile);
        // A suspension also clears the saved session, like the 401 case above.
        Assert.Null(sessions.Load(server.Url, DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task SignOut_TellsTheServerAndForgetsTheSession()
    {
        var c = Controller();
        await c.RefreshAsync();
        await c.SignInWithDevAsync("pescador");
        // Kept so that, after signing out, the test can show the server no longer accepts it.
        var token = new SessionStore(paths).Load(server.Url, DateTimeOffset.UtcNow)!.Token;
        // Restored from the saved session, so it never fetched the providers before signing out.
        var restored = Controller();
        await restored.RefreshAsync();
        Assert.Empty(restored.State.Providers);

        await restored.SignOutAsync();
        Assert.Equal(AuthStatus.SignedOut, restored.State.Auth);
        Assert.Null(restored.State.Profile);
        Assert.Equal(["google", "dev"], restored.State.Providers);
        Assert.Null(new SessionStore(paths).Load(server.Url, DateTimeOffset.UtcNow));
        // The stub's logout removed this token from its table, so a direct profile call with it
        // gets 401.
        var e = await Assert.ThrowsAsync<ApiException>(() => new LauncherApi(http, server.Url) { Token = token }.GetMeAsync());
        Assert.Equal(401, e.Status);
    }

    [Fact]
    public async Task Channel_UnknownFallsBackToStable_KnownChoiceIsSaved()
    {
        Publish("stable", "b1");
        Publish("beta", "b2");
        // The saved choice names a channel with no published file, so the stub answers 404 for it.
        new SettingsStore(paths).Save(new LauncherSettings { Channel = "nightly" });
        var c = Controller();
        await c.RefreshAsync();
        Assert.Equal("stable", c.State.Channel?.Channel);
        Assert.Equal($"{server.Url}/dist/builds/b1/manifest.json", c.State.Channel?.ManifestUrl);
        Assert.Contains("“nightly” não existe", c.State.ChannelError);
        // The stub lists channel files in ordinal order, so beta comes before stable.
        Assert.Equal(["beta", "stable"], c.State.AvailableChannels);

        // The stub's channel-name pattern accepts only lowercase, so "Beta " only works if the
        // launcher trims and lowercases it first; the saved value "beta" shows it does.
        await c.SetChannelAsync("Beta ");
        Assert.Null(c.State.ChannelError);
        Assert.Equal("b2", c.State.Channel?.Build);
        Assert.Equal("beta", new SettingsStore(paths).Load().Channel);
    }

    [Fact]
    public async Task NoAnswer_IsOffline()
    {
        var c = Controller();
        // Closing the listener before the refresh leaves no answer at all, which must read as
        // Offline rather than an error state.
        server.Dispose();
        await c.RefreshAsync();
        Assert.Equal(ConnectionStatus.Offline, c.State.Connection);
    }

    [Fact]
    public async Task Google_ComesBackThroughLoopback()
    {
        using var browser = new HttpClient();
        var c = Controller(url => _ = browser.GetAsync(url));
        await c.RefreshAsync();
        await c.SignInWithGoogleAsync();
        Assert.Equal(AuthStatus.SignedIn, c.State.Auth);
        Assert.Equal("google-user", c.State.Profile?.Nickname);
        Assert.Equal("google-user", new SessionStore(paths).Load(server.Url, DateTimeOffset.UtcNow)?.Nickname);
    }

    [Fact]
    public async Task Google_CancelOrTimeout_BackToSignedOutQuietly()
    {
        var c = Controller();
        await c.RefreshAsync();
        // Not awaited yet, so the SigningIn state can be checked while the login is still waiting.
        var signIn = c.SignInWithGoogleAsync();
        Assert.Equal(AuthStatus.SigningIn, c.State.Auth);
        c.CancelSignIn();
        await signIn;
        Assert.Equal(AuthStatus.SignedOut, c.State.Auth);
        Assert.Null(c.State.AuthError);

        // Nothing opens the URL here, so the sign-in ends by the 200 ms wait running out, and that
        // too must leave no AuthError.
        var slow = Controller(wait: TimeSpan.FromMilliseconds(200));
        await slow.RefreshAsync();
        await slow.SignInWithGoogleAsync();
        Assert.Equal(AuthStatus.SignedOut, slow.State.Auth);
        Assert.Null(slow.State.AuthError);
    }
}
