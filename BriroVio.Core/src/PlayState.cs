using BriroVio.Core.Game;
using BriroVio.Core.Sync;

namespace BriroVio.Core;

/// <summary>Why the game cannot start, in the words <see cref="LauncherText.PlayBlocked"/> has for it.</summary>
public enum BlockedReason
{
    /// <summary>Nothing about the game itself: play is open, or the account or the server is what waits.</summary>
    None,
    NotInstalled,
    MissingFiles,
    AlreadyRunning,
    NoChannel,
}

/// <summary>
/// The Play check of a <see cref="LauncherState"/>: the decision of <see cref="PlayRules"/>, plus the
/// reason and folder the messages need.
/// </summary>
/// <param name="ExpectedDirectory">Where the build should be, when its files are what is missing.</param>
public sealed record PlayState(PlayDecision Decision, BlockedReason Reason = BlockedReason.None,
                               string? ExpectedDirectory = null)
{
    /// <summary>Before any check: the server has not been heard from, so nothing can start.</summary>
    public PlayState() : this(new PlayDecision(PlayBlocker.ServerUnavailable, null)) { }

    public PlayBlocker Blocker => Decision.Blocker;
    public InstalledBuild? Build => Decision.Build;
    public bool CanPlay => Decision.CanPlay;
}
