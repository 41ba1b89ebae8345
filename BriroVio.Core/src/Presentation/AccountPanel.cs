namespace BriroVio.Core.Presentation;

/// <summary>
/// Which account panel state the launcher is in.
/// </summary>
public enum AccountPanel
{
    /// <summary>
    /// The launcher has not yet settled which of the other panel states applies.
    /// </summary>
    Checking,

    SignedOut,

    SigningIn,

    SignedIn,

    Suspended,

    Offline,
}
