namespace BriroVio.Core.Sync;

/// <summary>
/// What the installer is doing.
/// </summary>
public enum InstallPhase
{
    Checking,
    Downloading,
    Installing,
    Verifying,
    /// <summary>
    /// Reported when the installer has finished.
    /// </summary>
    Done,
}
