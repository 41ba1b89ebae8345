/*
 * Immutable snapshot of everything the launcher window shows, built through init-only properties.
 * A new state is made by constructing a fresh model or copying one with a `with` expression. The
 * computed `Is…`, `Has…` and `Show…` flags come from `Account`, `Tone` or string lengths, so views
 * can bind to plain booleans.
 */
namespace BriroVio.Core.Presentation;

/// <summary>
/// Everything the launcher window renders.
/// </summary>
public sealed record ScreenModel
{
    public AccountPanel Account { get; init; }

    /// <summary>
    /// Each flag compares the single `Account` value, so at most one of these six is true; if
    /// `Account` holds any other value, all are false.
    /// </summary>
    public bool IsChecking => Account == AccountPanel.Checking;
    public bool IsSignedOut => Account == AccountPanel.SignedOut;
    public bool IsSigningIn => Account == AccountPanel.SigningIn;
    public bool IsSignedIn => Account == AccountPanel.SignedIn;
    public bool IsSuspended => Account == AccountPanel.Suspended;
    public bool IsOffline => Account == AccountPanel.Offline;
    public bool IsGood => Tone == StatusTone.Good;
    public bool IsWarn => Tone == StatusTone.Warn;
    public bool IsError => Tone == StatusTone.Error;
    /// <summary>
    /// An empty string means absent. Both texts default to empty, so a fresh model shows neither.
    /// </summary>
    public bool HasStatusDetail => StatusDetail.Length > 0;
    public bool HasVerifyResult => VerifyResult.Length > 0;

    public string Nickname { get; init; } = "";
    public string Initial { get; init; } = "?";
    public string CollectionText { get; init; } = "";
    public double CollectionFraction { get; init; }
    public bool HasCollectionBar { get; init; }
    public string MoneyText { get; init; } = "";
    public string StatusTitle { get; init; } = "";
    public string StatusDetail { get; init; } = "";
    public StatusTone Tone { get; init; }

    public bool ShowProgress { get; init; }
    public bool ProgressIndeterminate { get; init; }
    public double ProgressFraction { get; init; }
    public string RetryLabel { get; init; } = "";
    /// <summary>
    /// Retry visibility follows from the label alone, so there is no separate flag to keep in sync.
    /// </summary>
    public bool ShowRetry => RetryLabel.Length > 0;
    public bool CanPlay { get; init; }
    public string PlayLabel { get; init; } = "Jogar";
    public bool ShowGoogleLogin { get; init; }
    public bool ShowDevLogin { get; init; }
    public string AuthError { get; init; } = "";
    public bool HasAuthError => AuthError.Length > 0;

    public string GameVersionText { get; init; } = "";
    public bool CanVerify { get; init; }
    public bool Verifying { get; init; }
    public string VerifyResult { get; init; } = "";
    public bool ShowChannels { get; init; }
    /// <summary>
    /// Defaults to an empty collection. Record equality compares this list by reference, not by its
    /// contents.
    /// </summary>
    public IReadOnlyList<string> Channels { get; init; } = [];
    public string SelectedChannel { get; init; } = "";
    public string ChannelError { get; init; } = "";
    public bool HasChannelError => ChannelError.Length > 0;
    public bool CanSignOut { get; init; }
}
