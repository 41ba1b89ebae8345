namespace BriroVio.Core.Presentation;

/// <summary>
/// Construction options for a screen.
/// </summary>
public sealed record ScreenOptions(bool GoogleLogin = true);
