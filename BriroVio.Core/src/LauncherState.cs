using BriroVio.Core.Api;
using BriroVio.Core.Game;
using BriroVio.Core.Sync;
using Pelralio.Net;

namespace BriroVio.Core;

public enum ConnectionStatus
{
    Unknown,
    Online,
    Offline,
}

public enum AuthStatus
{
    /// <summary>
    /// Before the saved session has been checked; the first refresh replaces it.
    /// </summary>
    Unknown,

    /// <summary>No session.</summary>
    SignedOut,

    SigningIn,
    SignedIn,

    /// <summary>
    /// The server will not let this account play.
    /// Says so instead of hiding the account: suspendir é revogável, e o cliente precisa saber
    /// que o motivo da espera não é o jogo.
    /// </summary>
    Suspended,
}

/// <summary>
/// Failed makes the polling loop retry sooner; Idle covers both finished and cancelled.
/// </summary>
public enum SyncStatus
{
    Idle,
    Syncing,
    Failed,
}

/// <summary>What the player sees. Immutable: the window renders the one it was given.</summary>
public sealed record LauncherState
{
    public string ServerUrl { get; init; } = "";

    public ConnectionStatus Connection { get; init; }
    public AuthStatus Auth { get; init; }
    public SyncStatus Sync { get; init; }

    public Profile? Profile { get; init; }

    /// <summary>Builds installed here. An empty list is the honest shape of "never installed a build".</summary>
    public IReadOnlyList<InstalledBuild> Installed { get; init; } = [];

    /// <summary>The channel the server currently offers. Null before the first successful contact.</summary>
    public ChannelView? Channel { get; init; }

    public WorldView? World { get; init; }
    public IReadOnlyList<string> Providers { get; init; } = [];

    /// <summary>The channel this launcher is following, which may not be one there is a build on.</summary>
    public string ChannelName { get; init; } = "stable";
    public IReadOnlyList<string> AvailableChannels { get; init; } = [];
    public string? ChannelError { get; init; }

    public bool GameRunning { get; init; }
    public InstallProgress? Progress { get; init; }
    public string? SyncError { get; init; }
    public string? AuthError { get; init; }
    public string? PlayError { get; init; }

    /// <summary>The last "Verificar arquivos" that ended, one way or the other.</summary>
    public VerifyReport? LastVerify { get; init; }

    /// <summary>
    /// Derived: Update recomputes this after every change, so values set by hand are overwritten.
    /// </summary>
    public PlayState Play { get; init; } = new();

    /// <summary>This state with <see cref="Play"/> worked out again by <see cref="PlayRules"/>.</summary>
    public LauncherState WithPlay()
    {
        var decision = PlayRules.Evaluate(new PlayInputs(
            Installed, Channel, World,
            SignedIn: Auth == AuthStatus.SignedIn,
            Suspended: Auth == AuthStatus.Suspended,
            ServerReachable: Connection == ConnectionStatus.Online,
            Syncing: Sync == SyncStatus.Syncing,
            GameRunning: GameRunning));

        // Builds on disk and none of them usable: the channel's build, beside them under game/,
        // is the one whose files are missing.
        var reason = decision.Blocker switch
        {
            PlayBlocker.Running => BlockedReason.AlreadyRunning,
            PlayBlocker.NoBuild or PlayBlocker.Downloading or PlayBlocker.WaitingForServer =>
                Channel is null ? BlockedReason.NoChannel
                : Installed.Count > 0 && decision.Blocker == PlayBlocker.NoBuild ? BlockedReason.MissingFiles
                : BlockedReason.NotInstalled,
            _ => BlockedReason.None,
        };
        var expected = reason == BlockedReason.MissingFiles
            ? Path.Combine(Path.GetDirectoryName(Installed[0].Dir) ?? "", Channel!.Build)
            : null;
        return this with { Play = new PlayState(decision, reason, expected) };
    }
}
