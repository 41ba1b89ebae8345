using System.Net.Http;
using BriroVio.Core.Api;
using BriroVio.Core.Game;
using BriroVio.Core.Sync;
using Pelralio.Net;

namespace BriroVio.Core;

/// <summary>
/// The words the customer is shown when something goes wrong. One place so the window and the
/// log say the same thing.
/// </summary>
public static class LauncherText
{
    /// <summary>
    /// Why the game cannot be started, or null when it can.
    /// </summary>
    public static string? WhyCannotPlay(PlayState play, string installRoot)
    {
        if (play.CanPlay) return null;
        // When the expected directory still holds a game, the blocking reason stands as given.
        if (play.Reason is BlockedReason.MissingFiles && play.ExpectedDirectory != null
            && GameLocator.IsInstalledAt(play.ExpectedDirectory))
            return PlayBlocked(play.Reason);

        var build = GameLocator.Locate(installRoot);
        // Without any build on disk, missing files are reported as not installed, since there is
        // nothing to repair.
        return PlayBlocked(build is not null ? play.Reason : BlockedReason.NotInstalled);
    }

    /// <summary>Why the game cannot be started. Null when there is nothing to block.</summary>
    public static string? PlayBlocked(BlockedReason reason) => reason switch
    {
        BlockedReason.NotInstalled => "O jogo ainda não foi instalado.",
        BlockedReason.MissingFiles => "Os arquivos do jogo sumiram. Toque em “Verificar arquivos”.",
        BlockedReason.AlreadyRunning => "O jogo já está aberto.",
        BlockedReason.NoChannel => "O jogo ainda não foi publicado.",
        _ => null,
    };

    /// <summary>Why an install did not end. Never an ApiException's raw text, never a stack trace.</summary>
    public static string Sync(Exception? e) => e switch
    {
        null => "A instalação não terminou.",
        OperationCanceledException => "A instalação foi cancelada.",
        ApiException or HttpRequestException => "Não consegui alcançar o servidor para baixar o jogo.",
        TimeoutException => "O servidor demorou demais para responder.",
        InstallBlockedException b => b.Blocker switch
        {
            BuildBlocker.GameSeemsRunning =>
                "O jogo parece estar aberto. Feche-o (veja a bandeja do sistema) e tente de novo.",
            BuildBlocker.UnknownProcesses =>
                "Ainda existe algo do jogo em execução, mas não consegui encontrar o processo. " +
                "Feche o jogo, aguarde um minuto e tente de novo.",
            _ => "Este computador não guarda a configuração do jogo onde o programa trabalha.",
        },
        _ => "Não consegui baixar o jogo. Tente de novo.",
    };

    /// <summary>Why signing in did not end. Null for a sign-in that was simply cancelled.</summary>
    public static string? Auth(Exception? e) => e switch
    {
        null or OperationCanceledException or TimeoutException => null,
        ApiException or HttpRequestException => "Não consegui alcançar o servidor. Tente de novo em instantes.",
        _ => "Não consegui concluir o login. Tente de novo.",
    };
}
