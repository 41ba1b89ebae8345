using System.Diagnostics;
using System.Text.RegularExpressions;
using BriroVio.Core.Api;
using BriroVio.Core.Game;
using BriroVio.Core.Session;
using BriroVio.Core.Settings;
using BriroVio.Core.Sync;
using Pelralio.Net;

namespace BriroVio.Core;

/// <summary>
/// The launcher's brain: keeps the picture of the server fresh, installs what the channel offers,
/// runs the sign-in, starts the game, and says so through <see cref="State"/>.
/// </summary>
public sealed class LauncherController
{
    /// <summary>
    /// Fixed at construction from the saved settings and the environment; sessions are saved and
    /// cleared under this address, so a change of server needs a new controller.
    /// </summary>
    public string ServerUrl { get; }

    private readonly ILauncherApi api;
    private readonly IBuildInstaller installer;
    private readonly ISessionStore sessions;
    private readonly ISettingsStore settings;
    private readonly IGameLauncher launcher;
    private readonly Func<CancellationToken, Task<TokenLogin>>? googleLogin;
    private readonly ControllerOptions options;
    private readonly Action<string>? log;

    private LauncherState state;
    private string? token;
    private string wantedChannel;
    private CancellationTokenSource? signInCts;
    private CancellationTokenSource? syncCts;
    /// <summary>
    /// 1 while Play is starting a game, 0 otherwise; swapped atomically so a double click starts at
    /// most one game.
    /// </summary>
    private int launching;
    private readonly object gate = new();

    /// <summary>
    /// One thing at a time over the game directory. The polling loop and "Verificar arquivos" both
    /// write to it, and they must not write at once.
    /// </summary>
    private readonly SemaphoreSlim refresh = new(1, 1);

    public LauncherController(
        ILauncherApi api,
        IBuildInstaller installer,
        ISessionStore sessions,
        ISettingsStore settings,
        IGameLauncher launcher,
        Func<CancellationToken, Task<TokenLogin>>? googleLogin = null,
        ControllerOptions? options = null,
        Action<string>? log = null)
    {
        this.api = api;
        this.installer = installer;
        this.sessions = sessions;
        this.settings = settings;
        this.launcher = launcher;
        this.googleLogin = googleLogin;
        this.options = options ?? new ControllerOptions();
        this.log = log;

        var saved = settings.Load();
        wantedChannel = saved.Channel;
        ServerUrl = saved.EffectiveServer(this.options.Getenv);

        state = Evaluate(new LauncherState
        {
            ServerUrl = ServerUrl,
            ChannelName = wantedChannel,
            Installed = installer.Installed(),
        });
    }

    /// <summary>Runs each time the state changes. May come from a background task.</summary>
    public event Action<LauncherState>? StateChanged;

    /// <summary>
    /// The task that is watching the game, if there is one. Kept for tests: when it completes,
    /// the launcher has seen the game shut.
    /// </summary>
    public Task GameWatcher { get; private set; } = Task.CompletedTask;

    public LauncherState State
    {
        get { lock (gate) return state; }
    }

    private static LauncherState Evaluate(LauncherState s) => s.WithPlay();

    /// <summary>
    /// The event is raised outside the lock, so a handler that reads State or calls Update again
    /// cannot deadlock on the gate.
    /// </summary>
    private void Update(Func<LauncherState, LauncherState> change)
    {
        LauncherState next;
        lock (gate)
        {
            // Every change passes through Evaluate, so Play is recomputed from the fields it
            // depends on and never goes stale.
            state = Evaluate(change(state));
            next = state;
        }
        StateChanged?.Invoke(next);
    }

    /// <summary>Keeps the picture fresh until <paramref name="ct"/> is cancelled.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // Counts consecutive polls spent offline; it indexes OfflineBackoff and resets on the
        // first online poll.
        var offlineTries = 0;
        while (!ct.IsCancellationRequested)
        {
            try { await RefreshAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) { log?.Invoke("erro ao conferir o servidor: " + e); }

            var s = State;
            TimeSpan wait;
            if (s.Connection != ConnectionStatus.Online)
            {
                // The index stops at the last entry, so with delays of 2, 5 and 30 seconds the
                // fourth and later offline polls all wait 30.
                wait = options.OfflineBackoff[Math.Min(offlineTries++, options.OfflineBackoff.Length - 1)];
            }
            else
            {
                offlineTries = 0;
                // A failed install is retried on its own interval instead of waiting for the
                // normal refresh.
                wait = s.Sync == SyncStatus.Failed ? options.FailedSyncRetry : options.RefreshInterval;
            }

            // Any cancellation of the wait ends the loop; RefreshAsync only ends it when the
            // caller's token was the one cancelled.
            try { await options.Delay(wait, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Asks the server once and updates the state.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Shared with VerifyFilesAsync, so a poll never reads or installs while the files are
        // being verified.
        await refresh.WaitAsync(ct).ConfigureAwait(false);
        try { await RefreshCoreAsync(ct).ConfigureAwait(false); }
        finally { refresh.Release(); }
    }

    private async Task RefreshCoreAsync(CancellationToken ct)
    {
        // The saved session is checked on the first refresh, not when the window opens.
        if (State.Auth == AuthStatus.Unknown)
            await CheckSavedSessionAsync(ct).ConfigureAwait(false);

        var fetched = await FetchChannelAsync(wantedChannel, ct).ConfigureAwait(false);
        // The channel request already marked the state offline; asking for the world would only
        // fail again.
        if (fetched.Unreachable) return;

        WorldView? world;
        try { world = await api.GetWorldAsync(ct).ConfigureAwait(false); }
        catch (ApiException e)
        {
            log?.Invoke("servidor indisponível: " + e.Message);
            Update(s => s with { Connection = ConnectionStatus.Offline });
            return;
        }

        await ApplyChannelAsync(fetched.View, world, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets a channel, falling back to stable when the one asked for is unknown or not allowed.
    /// </summary>
    private async Task<ChannelFetch> FetchChannelAsync(string name, CancellationToken ct)
    {
        try
        {
            var channel = await api.GetChannelAsync(name, ct).ConfigureAwait(false);
            // Only a success on the channel the player chose clears the error; a success on the
            // stable fallback keeps the warning visible.
            if (name == wantedChannel)
                Update(s => s with { ChannelError = null });
            return new ChannelFetch(channel, Unreachable: false);
        }
        catch (ApiException e) when (e.Code == "unknown_channel")
        {
            // Falls back to stable once; if stable is unknown too, the recursion stops there with
            // no channel.
            if (name != "stable")
            {
                Update(s => s with
                {
                    ChannelError = $"O canal “{name}” não existe ou você não tem acesso a ele. Estou usando o estável.",
                });
                return await FetchChannelAsync("stable", ct).ConfigureAwait(false);
            }
            Update(s => s with { ChannelError = "O jogo ainda não foi publicado." });
            // The server answered, so this is not offline: the state stays online with no build to
            // offer.
            return new ChannelFetch(null, Unreachable: false);
        }
        catch (ApiException e)
        {
            log?.Invoke("servidor indisponível: " + e.Message);
            Update(s => s with { Connection = ConnectionStatus.Offline });
            return new ChannelFetch(null, Unreachable: true);
        }
    }

    private async Task ApplyChannelAsync(ChannelView? channel, WorldView world, CancellationToken ct)
    {
        Update(s => s with
        {
            Connection = ConnectionStatus.Online,
            Channel = channel,
            World = world,
            ChannelName = channel?.Channel ?? s.ChannelName,
            Installed = installer.Installed(),
        });

        // Providers are fetched until a list arrives, and not while signed in, when the sign-in
        // buttons are hidden.
        if (State.Providers.Count == 0 && State.Auth != AuthStatus.SignedIn)
        {
            try
            {
                var providers = await api.GetProvidersAsync(ct).ConfigureAwait(false);
                Update(s => s with { Providers = providers });
            }
            catch (ApiException e) { log?.Invoke("não consegui a lista de provedores de login: " + e.Message); }
        }

        await LoadChannelListAsync(ct).ConfigureAwait(false);
        if (channel != null)
            await SyncIfNeededAsync(channel, ct).ConfigureAwait(false);
    }

    private async Task LoadChannelListAsync(CancellationToken ct)
    {
        try
        {
            var list = await api.ListChannelsAsync(ct).ConfigureAwait(false);
            // Sorted ordinally so the list does not reorder between polls.
            var names = list.Channels.Select(c => c.Name).Order(StringComparer.Ordinal).ToList();
            Update(s => s with { AvailableChannels = names });
        }
        catch (ApiException e) { log?.Invoke("não consegui a lista de canais: " + e.Message); }
    }

    /// <summary>
    /// Installs what the channel offers, if it is not already here. A channel change cancels the
    /// download in progress.
    /// </summary>
    private async Task SyncIfNeededAsync(ChannelView channel, CancellationToken ct)
    {
        var installed = installer.Installed();
        // Only the newest installed build is compared; both the build id and the manifest hash
        // must match, so a republished manifest reinstalls.
        if (installed.Count > 0
            && installed[0].Id == channel.Build
            && installed[0].ManifestSha256 == channel.ManifestSha256)
        {
            return;
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Published so SetChannelAsync can cancel this download; the linked source also ends it
        // when the refresh itself is cancelled.
        lock (gate) syncCts = cts;

        Update(s => s with { Sync = SyncStatus.Syncing, SyncError = null, Progress = null });
        try
        {
            await installer.EnsureInstalledAsync(channel,
                new InlineProgress<InstallProgress>(p => Update(s => s with { Progress = p })),
                cts.Token).ConfigureAwait(false);
            Update(s => s with { Sync = SyncStatus.Idle, Progress = null, Installed = installer.Installed() });
        }
        catch (OperationCanceledException)
        {
            Update(s => s with { Sync = SyncStatus.Idle, Progress = null, Installed = installer.Installed() });
            // A channel change ends quietly here and the following refresh installs the new
            // channel; only a cancelled caller token goes on up.
            ct.ThrowIfCancellationRequested();
        }
        catch (Exception e)
        {
            log?.Invoke("a instalação falhou: " + e);
            Update(s => s with
            {
                Sync = SyncStatus.Failed,
                Progress = null,
                SyncError = LauncherText.Sync(e),
                Installed = installer.Installed(),
            });
        }
        finally
        {
            // Cleared only if still ours, so a later sync's source is never wiped by this one.
            lock (gate) { if (ReferenceEquals(syncCts, cts)) syncCts = null; }
        }
    }

    /// <summary>
    /// Reads the saved session, if there is one, and checks it with the server.
    /// </summary>
    private async Task CheckSavedSessionAsync(CancellationToken ct)
    {
        var saved = sessions.Load(ServerUrl, options.Now());
        if (saved is null)
        {
            Update(s => s with { Auth = AuthStatus.SignedOut });
            return;
        }

        // The token is applied before the profile request, which is what proves it works.
        token = saved.Token;
        api.Token = saved.Token;

        var (outcome, profile) = await FetchProfileAsync(ct).ConfigureAwait(false);
        ApplyOutcome(outcome, profile);
    }

    /// <summary>
    /// Unreachable keeps the saved session, and the next check decides; a sign-in waiting on it
    /// goes back to unknown, which the next refresh checks.
    /// </summary>
    private enum SessionOutcome { Ok, Invalid, Suspended, Unreachable }

    /// <summary>
    /// Asks the server who this session belongs to. One place decides what each answer means, so
    /// the opening check and the check after the game closes cannot disagree.
    /// </summary>
    private async Task<(SessionOutcome Outcome, Profile? Profile)> FetchProfileAsync(CancellationToken ct)
    {
        try
        {
            var me = await api.GetMeAsync(ct).ConfigureAwait(false);

            // The total is cosmetic: without it the profile still shows what was discovered.
            int? total = null;
            try { total = await api.GetSpeciesTotalAsync(ct).ConfigureAwait(false); }
            catch (ApiException e) { log?.Invoke("não consegui o total de espécies: " + e.Message); }

            return (SessionOutcome.Ok, new Profile(
                me.Id, me.Nickname, me.Discovered?.Count ?? 0, total > 0 ? total : null, me.Money));
        }
        catch (ApiException e) when (e.Status == 401) { return (SessionOutcome.Invalid, null); }
        catch (ApiException e) when (e.Status == 403) { return (SessionOutcome.Suspended, null); }
        catch (ApiException e)
        {
            log?.Invoke($"não consegui o perfil: {e.Message}");
            return (SessionOutcome.Unreachable, null);
        }
    }

    private void ApplyOutcome(SessionOutcome outcome, Profile? profile)
    {
        switch (outcome)
        {
            case SessionOutcome.Ok:
                Update(s => s with { Auth = AuthStatus.SignedIn, Profile = profile, AuthError = null });
                break;
            case SessionOutcome.Invalid:
                // Dropped on 401 so the dead token is not sent again or reloaded on the next
                // start.
                DropSession();
                Update(s => s with { Auth = AuthStatus.SignedOut, Profile = null });
                break;
            case SessionOutcome.Suspended:
                // The session is dropped even for a suspension; the player has to sign in again
                // once it is lifted.
                DropSession();
                Update(s => s with { Auth = AuthStatus.Suspended, Profile = null, AuthError = null });
                break;
            case SessionOutcome.Unreachable:
                Update(s => s.Auth == AuthStatus.SigningIn ? s with { Auth = AuthStatus.Unknown } : s);
                break;
        }
    }

    private void DropSession()
    {
        token = null;
        api.Token = null;
        try { sessions.Clear(ServerUrl); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { log?.Invoke("não consegui apagar a sessão guardada: " + e.Message); }
    }

    private void StartSession(TokenLogin login)
    {
        token = login.Token;
        api.Token = login.Token;
        try
        {
            sessions.Save(new SavedSession(ServerUrl, login.Token, login.Id, login.Nickname, login.ExpiresAt));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { log?.Invoke("não consegui guardar a sessão: " + e.Message); }
    }

    /// <summary>
    /// Signs in with the Google desktop client. Returns when the browser brings the link back, the
    /// wait expires, or <see cref="CancelSignIn"/> is called.
    /// </summary>
    public Task SignInWithGoogleAsync()
    {
        if (googleLogin is null) return Task.CompletedTask;
        return SignInAsync(googleLogin);
    }

    /// <summary>Identidade sem senha para o servidor de testes.</summary>
    public Task SignInWithDevAsync(string name)
    {
        if (!State.Providers.Contains("dev")) return Task.CompletedTask;
        return SignInAsync(ct => api.DevLoginAsync(name, ct));
    }

    private async Task SignInAsync(Func<CancellationToken, Task<TokenLogin>> login)
    {
        // Only from SignedOut or Suspended, so a second press during a sign-in or while signed in
        // does nothing.
        if (State.Auth is not (AuthStatus.SignedOut or AuthStatus.Suspended)) return;

        using var cts = new CancellationTokenSource();
        lock (gate) signInCts = cts;
        Update(s => s with { Auth = AuthStatus.SigningIn, AuthError = null });
        try
        {
            var tokenLogin = await login(cts.Token).ConfigureAwait(false);
            StartSession(tokenLogin);
            // Uses the sign-in token, so CancelSignIn also stops the profile request.
            var (outcome, profile) = await FetchProfileAsync(cts.Token).ConfigureAwait(false);
            ApplyOutcome(outcome, profile);
        }
        catch (OperationCanceledException)
        {
            // A cancelled sign-in returns to SignedOut without an error message.
            Update(s => s with { Auth = AuthStatus.SignedOut });
        }
        catch (ApiException e)
        {
            log?.Invoke($"entrar: {e.Message}");
            Update(s => s with { Auth = AuthStatus.SignedOut, AuthError = ErrorText.Describe(e) });
        }
        catch (Exception e)
        {
            log?.Invoke("entrar: " + e);
            Update(s => s with { Auth = AuthStatus.SignedOut, AuthError = LauncherText.Auth(e) });
        }
        finally
        {
            lock (gate) if (ReferenceEquals(signInCts, cts)) signInCts = null;
        }
    }

    public void CancelSignIn()
    {
        CancellationTokenSource? cts;
        lock (gate) cts = signInCts;
        // The source may be disposed between the read and Cancel when the sign-in ends; that case
        // is ignored.
        try { cts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public async Task SignOutAsync()
    {
        // Cancelled first so a sign-in finishing during logout cannot sign the player back in.
        CancelSignIn();
        try { await api.LogoutAsync().ConfigureAwait(false); }
        catch (ApiException e) { log?.Invoke("o servidor não confirmou a saída: " + e.Message); }
        // The local session is dropped even when the server did not confirm the logout.
        DropSession();
        Update(s => s with { Auth = AuthStatus.SignedOut, Profile = null, AuthError = null });
        // A launcher that started signed in never fetched the providers; the sign-in buttons need them.
        await RefreshQuietlyAsync().ConfigureAwait(false);
    }

    private async Task RefreshQuietlyAsync()
    {
        try { await RefreshAsync().ConfigureAwait(false); }
        catch (Exception e) { log?.Invoke("erro ao conferir o servidor: " + e.Message); }
    }

    /// <summary>
    /// Starts the game. The build is fixed when the button is pressed: a channel that changes
    /// while the game is open changes the next press, not this session.
    /// </summary>
    public void Play()
    {
        if (Interlocked.Exchange(ref launching, 1) == 1) return;
        try
        {
            var s = State;
            // Both the computed Play state and a live token are required; the token is what the
            // game is started with.
            if (!s.Play.CanPlay || token is null) return;
            RunningGame game;
            try
            {
                game = launcher.Start(s.Play.Build!, token);
            }
            catch (Exception e) when (e is InvalidOperationException or IOException
                                       or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
            {
                log?.Invoke("não consegui abrir o jogo: " + e.Message);
                Update(x => x with { PlayError = "Não consegui abrir o jogo. Tente “Verificar arquivos” nas configurações." });
                return;
            }

            Update(x => x with { GameRunning = true, PlayError = null });
            // Held so tests can await the end of this game.
            GameWatcher = WatchGameAsync(game, Stopwatch.StartNew());
        }
        finally
        {
            // Always released, so a failed or blocked start does not lock the button.
            Volatile.Write(ref launching, 0);
        }
    }

    private async Task WatchGameAsync(RunningGame game, Stopwatch clock)
    {
        int code;
        try { code = await game.Exited.ConfigureAwait(false); }
        catch (Exception e)
        {
            log?.Invoke("não consegui acompanhar o jogo: " + e.Message);
            // An exit that could not be observed counts as nonzero, so it is reported as a crash
            // if it happens early.
            code = -1;
        }

        // Only a nonzero exit within CrashWindow counts as a crash: code 1 after 10 s does, code 1
        // after 20 s does not.
        var crashed = code != 0 && clock.Elapsed < CrashWindow;
        Update(s => s with
        {
            GameRunning = false,
            PlayError = crashed
                ? $"O jogo fechou logo ao abrir (código {code}). Tente “Verificar arquivos” nas configurações."
                : null,
        });

        // A session that died while the game was open has to come out now, not at the next press.
        if (token is null) return;
        var (outcome, profile) = await FetchProfileAsync(CancellationToken.None).ConfigureAwait(false);
        ApplyOutcome(outcome, profile);
        if (State.Auth != AuthStatus.SignedIn) await RefreshQuietlyAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Checks the installed files against the manifest and puts right what is wrong. Two things
    /// wait their turn: the game would not open a half-written directory, and the next poll must
    /// not read one either.
    /// </summary>
    public async Task VerifyFilesAsync(CancellationToken ct = default)
    {
        var s = State;
        var build = s.Installed.FirstOrDefault();
        var channel = s.Channel;
        // Nothing to verify without an installed build and a channel that gives the download
        // address; verifying while the game runs would rewrite files in use.
        if (build is null || channel is null || s.GameRunning) return;

        await refresh.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // LastVerify is cleared so the window does not show the previous report next to a new
            // run.
            Update(x => x with { Sync = SyncStatus.Syncing, Progress = null, SyncError = null, LastVerify = null });
            try
            {
                var report = await installer.VerifyAsync(
                    build.Id, channel.DistBaseUrl,
                    new InlineProgress<InstallProgress>(p => Update(x => x with { Progress = p })),
                    ct).ConfigureAwait(false);
                Update(x => x with
                {
                    Sync = SyncStatus.Idle,
                    Progress = null,
                    LastVerify = report,
                    Installed = installer.Installed(),
                    SyncError = report.Healthy ? null : $"{report.Failed} arquivo(s) não puderam ser refeitos. Tente de novo ou reinstale o jogo.",
                });
            }
            catch (OperationCanceledException)
            {
                Update(x => x with { Sync = SyncStatus.Idle, Progress = null });
                // Unlike an install, a cancelled verify goes back to the caller.
                throw;
            }
            catch (Exception e)
            {
                log?.Invoke("a verificação falhou: " + e);
                Update(x => x with
                {
                    Sync = SyncStatus.Failed,
                    Progress = null,
                    SyncError = LauncherText.Sync(e),
                    Installed = installer.Installed(),
                });
            }
        }
        finally { refresh.Release(); }
    }

    private static readonly TimeSpan CrashWindow = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The server checks the same shape before it honours the header; disagreeing places turn into
    /// a bug report that cannot be reproduced.
    /// </summary>
    private static readonly Regex ChannelNamePattern =
        new(@"^[a-z0-9][a-z0-9-]{0,31}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly record struct ChannelFetch(ChannelView? View, bool Unreachable);

    /// <summary>
    /// Asks to follow another channel — a tester switching to the channel where they test. The
    /// server is the judge of what a customer can ask for.
    /// </summary>
    public async Task SetChannelAsync(string name, CancellationToken ct = default)
    {
        // Normalized before the check, so " Beta " becomes "beta"; null becomes empty and fails
        // the pattern.
        name = (name ?? "").Trim().ToLowerInvariant();

        if (!ChannelNamePattern.IsMatch(name))
        {
            Update(s => s with { ChannelError = "Nome de canal inválido." });
            return;
        }
        // Returns only when the wish and the channel in use already match; after a fallback to
        // stable, choosing the same name again retries it.
        if (name == wantedChannel && State.ChannelName == name)
            return;

        // Asks before it commits. A wrong name is something the customer typed.
        try { await api.GetChannelAsync(name, ct).ConfigureAwait(false); }
        catch (ApiException e) when (e.Code == "unknown_channel")
        {
            Update(s => s with { ChannelError = $"O canal “{name}” não existe ou você não tem acesso a ele." });
            return;
        }
        catch (ApiException e)
        {
            Update(s => s with { ChannelError = ErrorText.Describe(e) });
            return;
        }

        // Kept in memory even if saving fails, so the choice holds until the launcher closes.
        wantedChannel = name;
        var saved = settings.Load();
        saved.Channel = name;
        try { settings.Save(saved); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { log?.Invoke("não consegui gravar o canal: " + e.Message); }

        Update(s => s with { ChannelError = null });

        CancellationTokenSource? cts;
        lock (gate) cts = syncCts;
        // Cancels the download for the old channel so the refresh below can start the new one.
        try { cts?.Cancel(); } catch (ObjectDisposedException) { }

        // Waits behind any running poll or verify, since it takes the same semaphore.
        await RefreshAsync(ct).ConfigureAwait(false);
    }
}
