using BriroVio.Core.Sync;

namespace BriroVio.Core.Game;

/// <summary>
/// Outcome of the Play check: what blocks play, and the installed build if any.
/// Play is possible only when nothing blocks it and a build is installed.
/// </summary>
public sealed record PlayDecision(PlayBlocker Blocker, InstalledBuild? Build)
{
    /// <summary>
    /// A None blocker with a null Build still returns false.
    /// </summary>
    public bool CanPlay => Blocker == PlayBlocker.None && Build != null;
}
