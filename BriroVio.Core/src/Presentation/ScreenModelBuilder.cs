/*
 * Build reads every field of the screen from one state: Account picks the sign-in panel, Status
 * picks the single headline by priority, and small formatters turn progress, transfer, nickname
 * and verify reports into text. Progress figures count only while Sync is Syncing; at any other
 * time progress is treated as null, so the bar and the download wording disappear. Version text
 * prefers the build chosen by the Play check and falls back to any installed one.
 */
using System.Globalization;
using BriroVio.Core.Game;
using BriroVio.Core.Sync;
using Pelralio.UI;

namespace BriroVio.Core.Presentation;

/// <summary>
/// Turns a <see cref="LauncherState"/> into what the window shows. Pure: the same state gives the
/// same screen, so every scene can be checked without a window.
/// </summary>
public static class ScreenModelBuilder
{
    public static ScreenModel Build(LauncherState state, ScreenOptions? options = null)
    {
        // A null options gets the defaults, which decide among other things whether the Google
        // button can show.
        options ??= new ScreenOptions();
        var (title, detail, tone) = Status(state);
        // Outside Syncing a leftover report is dropped, so a finished or failed install shows no
        // stale numbers.
        var progress = state.Sync == SyncStatus.Syncing ? state.Progress : null;
        var fraction = Fraction(progress);
        var profile = state.Profile;
        // When the Play check chose no build, the first installed one still names a version for
        // the footer.
        var build = state.Play.Build ?? state.Installed.FirstOrDefault();

        // Collection example: Discovered 30 and Total 120 give "30/120" and a 0.25 bar; Total null
        // gives "30 espécies" and no bar; Total 0 gives text but no bar, since the fraction would
        // divide by zero. The Play label ranks a running game first, then an open Play, then the
        // sync phase, and otherwise keeps "Jogar" on a disabled button.
        return new ScreenModel
        {
            Account = Account(state),
            Nickname = profile?.Nickname ?? "",
            Initial = Initial(profile?.Nickname),
            CollectionText = profile is null ? ""
                : profile.Total is int total ? $"{Fmt.Int(profile.Discovered)}/{Fmt.Int(total)}"
                : $"{Fmt.Int(profile.Discovered)} espécies",
            CollectionFraction = profile?.Total is > 0
                ? Math.Clamp(profile.Discovered / (double)profile.Total.Value, 0, 1) : 0,
            HasCollectionBar = profile?.Total is > 0,
            MoneyText = profile is null ? "" : Fmt.Int(profile.Money),

            StatusTitle = title,
            StatusDetail = detail,
            Tone = tone,
            ShowProgress = state.Sync == SyncStatus.Syncing,
            ProgressIndeterminate = state.Sync == SyncStatus.Syncing && fraction is null,
            ProgressFraction = fraction ?? 0,
            RetryLabel = state.Sync == SyncStatus.Failed || state.Connection == ConnectionStatus.Offline
                ? "Tentar de novo" : "",

            CanPlay = state.Play.CanPlay,
            PlayLabel = state.GameRunning ? "Jogando"
                : state.Play.CanPlay ? "Jogar"
                : state.Sync == SyncStatus.Syncing ? (progress?.Phase == InstallPhase.Verifying ? "Verificando…" : "Baixando…")
                : "Jogar",
            ShowGoogleLogin = options.GoogleLogin && state.Providers.Contains("google"),
            ShowDevLogin = state.Providers.Contains("dev"),
            AuthError = state.AuthError ?? "",

            GameVersionText = build is not null ? $"Versão {build.Version}"
                : state.Channel is not null ? $"Versão {state.Channel.Version} (não instalada)"
                : "Jogo não instalado",
            CanVerify = state.Installed.Count > 0 && state.Channel is not null && !state.GameRunning
                && state.Sync != SyncStatus.Syncing,
            Verifying = progress?.Phase == InstallPhase.Verifying,
            VerifyResult = VerifyText(state.LastVerify),

            ShowChannels = state.AvailableChannels.Count > 1,
            Channels = state.AvailableChannels,
            SelectedChannel = state.ChannelName,
            ChannelError = state.ChannelError ?? "",
            CanSignOut = state.Auth == AuthStatus.SignedIn,
        };
    }

    /// <summary>
    /// Any Auth value other than SigningIn, SignedIn and Suspended, once connection and auth are
    /// known, shows the signed-out panel.
    /// </summary>
    private static AccountPanel Account(LauncherState s)
    {
        // Offline first: a saved session the server could not check leaves Auth unknown.
        if (s.Connection == ConnectionStatus.Offline) return AccountPanel.Offline;
        // An unknown connection or unknown auth means a check is still pending, so neither signed
        // in nor out is claimed.
        if (s.Connection == ConnectionStatus.Unknown || s.Auth == AuthStatus.Unknown) return AccountPanel.Checking;
        return s.Auth switch
        {
            AuthStatus.SigningIn => AccountPanel.SigningIn,
            AuthStatus.SignedIn => AccountPanel.SignedIn,
            AuthStatus.Suspended => AccountPanel.Suspended,
            _ => AccountPanel.SignedOut,
        };
    }

    /// <summary>The status line: the first of these that applies is what the player most needs to know.</summary>
    private static (string Title, string Detail, StatusTone Tone) Status(LauncherState s)
    {
        // A running game outranks every other line, even a lost connection.
        if (s.GameRunning)
            return ("O jogo está aberto", "Bom jogo! Fico aqui esperando você voltar.", StatusTone.Good);
        if (s.Connection == ConnectionStatus.Unknown)
            return ("Conectando…", "Procurando o servidor do Pelralio.", StatusTone.Neutral);
        if (s.Connection == ConnectionStatus.Offline)
            return ("Sem conexão com o servidor", "Tento de novo sozinho daqui a pouco.", StatusTone.Warn);
        // The wording says update instead of game once any build is installed.
        if (s.Sync == SyncStatus.Syncing)
            return SyncStatusText(s.Progress, updating: s.Installed.Count > 0);
        if (s.PlayError is not null)
            return ("O jogo não abriu direito", s.PlayError, StatusTone.Error);
        // Failed means the install itself stopped; an error under any other sync status is read as
        // files a repair could not redo.
        if (s.SyncError is not null)
            return (s.Sync == SyncStatus.Failed ? "A instalação não terminou" : "Alguns arquivos não foram refeitos",
                s.SyncError, StatusTone.Error);

        // Empty when no build was chosen, leaving the ready line without detail.
        var version = s.Play.Build is { } b ? $"Versão {b.Version}" : "";
        // The default arm covers the remaining blockers, taking the text for Play.Reason from
        // LauncherText and a not-installed line when that gives null.
        return s.Play.Blocker switch
        {
            PlayBlocker.None => ("Pronto para jogar", version, StatusTone.Good),
            PlayBlocker.Suspended => ("Conta suspensa",
                "Esta conta não pode jogar por enquanto. Se achar que é engano, fale com o suporte.", StatusTone.Error),
            PlayBlocker.NeedsLogin => s.Auth == AuthStatus.SigningIn
                ? ("Entrando…", "Termine o login na janela do navegador.", StatusTone.Neutral)
                : ("Entre para jogar", "Sua conta guarda a coleção e o dinheiro entre uma pescaria e outra.", StatusTone.Neutral),
            PlayBlocker.WaitingForServer => ("Aguardando o servidor",
                "A versão nova do jogo ainda não combina com o mundo. Já, já libera.", StatusTone.Warn),
            PlayBlocker.Downloading => SyncStatusText(null, updating: s.Installed.Count > 0),
            _ => (LauncherText.PlayBlocked(s.Play.Reason) ?? "O jogo ainda não foi instalado.", "", StatusTone.Warn),
        };
    }

    private static (string, string, StatusTone) SyncStatusText(InstallProgress? p, bool updating)
    {
        var what = updating ? "a atualização" : "o jogo";
        // A null report or a phase not listed here is shown as still preparing.
        return p?.Phase switch
        {
            InstallPhase.Verifying => ("Verificando arquivos…", Files(p), StatusTone.Neutral),
            InstallPhase.Downloading => ($"Baixando {what}…", Transfer(p), StatusTone.Neutral),
            InstallPhase.Installing => ($"Instalando {what}…", Files(p), StatusTone.Neutral),
            InstallPhase.Done => ("Quase lá…", "", StatusTone.Neutral),
            _ => ($"Preparando {what}…", "Conferindo o que falta baixar.", StatusTone.Neutral),
        };
    }

    /// <summary>Bytes when the phase counts them, else files; null when there is nothing to count yet.</summary>
    private static double? Fraction(InstallProgress? p)
    {
        if (p is null) return null;
        // Bytes win over files when both are counted: 250 of 1000 bytes gives 0.25 whatever the
        // file counts say; the clamp keeps an overshoot at 1.
        if (p.BytesTotal > 0) return Math.Clamp(p.BytesDone / (double)p.BytesTotal, 0, 1);
        if (p.FilesTotal > 0) return Math.Clamp(p.FilesDone / (double)p.FilesTotal, 0, 1);
        // Null leaves the bar indeterminate instead of stuck at zero.
        return null;
    }

    /// <summary>
    /// Empty until a file total is known, so no "0 de 0" is shown.
    /// </summary>
    private static string Files(InstallProgress p) =>
        p.FilesTotal > 0 ? $"{Fmt.Int(p.FilesDone)} de {Fmt.Int(p.FilesTotal)} arquivos" : "";

    private static string Transfer(InstallProgress p)
    {
        // Example: 12,345,678 of 50,000,000 bytes reads "12,3 MB de 50,0 MB", then the rate and
        // time left, joined by " · ".
        var parts = new List<string> { $"{Mb(p.BytesDone)} de {Mb(p.BytesTotal)}" };
        if (p.Rate > 0) parts.Add($"{Mb(p.Rate)}/s");
        // Under a minute counts seconds, never below 1: 0.2 s shows "faltam 1 s"; from a minute up
        // it rounds minutes up, so 90 s shows "faltam 2 min".
        if (p.Remaining is { } left)
            parts.Add(left.TotalSeconds < 60 ? $"faltam {Math.Max(1, (int)Math.Ceiling(left.TotalSeconds))} s"
                : $"faltam {(int)Math.Ceiling(left.TotalMinutes)} min");
        return string.Join(" · ", parts);
    }

    /// <summary>Megabytes with a decimal comma, as the player reads them.</summary>
    private static string Mb(double bytes) =>
        (bytes / 1_000_000).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " MB";

    private static string Initial(string? nickname)
    {
        // Symbols are skipped: "_zé" gives "Z". The default char is not a letter or digit, so it
        // marks that none was found and "?" is shown.
        var c = (nickname ?? "").FirstOrDefault(char.IsLetterOrDigit);
        return c == default ? "?" : char.ToUpperInvariant(c).ToString();
    }

    private static string VerifyText(VerifyReport? r)
    {
        if (r is null) return "";
        // Files that stayed broken outrank repairs, so a partial repair still reads as a problem.
        if (r.Failed > 0)
            return $"{Fmt.Int(r.Failed)} arquivo(s) com problema não puderam ser refeitos. Tente de novo ou reinstale o jogo.";
        if (r.RepairedPaths.Count > 0)
            return $"{Fmt.Int(r.RepairedPaths.Count)} arquivo(s) refeito(s); agora está tudo certo com os {Fmt.Int(r.Files)} arquivos.";
        return $"Tudo certo: {Fmt.Int(r.Files)} arquivos conferidos.";
    }
}
