namespace BriroVio.Core.Presentation;

/// <summary>
/// The colour of the status line.
/// </summary>
public enum StatusTone
{
    /// <summary>
    /// Used for plain status text that is neither good, a warning nor an error.
    /// </summary>
    Neutral,
    Good,
    Warn,
    Error,
}
