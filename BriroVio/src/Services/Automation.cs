/*
 * Drives the controller from command-line options by reacting to every StateChanged event. Four
 * flags captured by the handler make each action happen at most once. The test sign-in starts only
 * while signed out and when the "dev" provider is offered. Play is called the first time play is
 * possible. Shutdown is posted once the AutoExit condition holds. When no automation option is
 * set, no handler is attached.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using BriroVio.Core;

namespace BriroVio.Services;

/// <summary>Conduz o launcher pelas opções de linha de comando: login de teste, jogar e fechar.</summary>
internal static class Automation
{
    public static void Attach(LauncherController controller, LaunchOptions options,
        IClassicDesktopStyleApplicationLifetime desktop, Action<string> log)
    {
        if (options.AutoLogin is null && !options.AutoPlay && options.AutoExit is null)
        {
            return;
        }

        var loginStarted = false;
        var played = false;
        var sawRunning = false;
        var done = false;

        controller.StateChanged += _ =>
        {
            var state = controller.State;
            if (options.AutoLogin is not null && !loginStarted && state.Auth == AuthStatus.SignedOut
                && state.Providers.Contains("dev"))
            {
                loginStarted = true;
                // "dev:Ana" gives "ana". A value without the "dev:" prefix falls back to the
                // default account name, and the result is always lower-cased.
                var who = (options.AutoLogin.StartsWith("dev:", StringComparison.Ordinal)
                    ? options.AutoLogin.Substring(4)
                    : "pescador").ToLowerInvariant();
                log("automação: entrando com a conta de teste " + who);
                // Sign-in runs on the thread pool, so the event handler never waits for it. Only
                // faults are logged, and loginStarted stays true, so a failed login is not
                // retried.
                Task.Run(() => controller.SignInWithDevAsync(who)).ContinueWith(
                    t => log("automação: o login de teste falhou: " + t.Exception?.GetBaseException().Message),
                    TaskContinuationOptions.OnlyOnFaulted);
            }

            if (options.AutoPlay && state.Play.CanPlay && !played)
            {
                played = true;
                log("automação: jogando");
                controller.Play();
                // State is re-read after Play, so the checks below use the state as it is after
                // the call rather than the event's earlier snapshot.
                state = controller.State;
            }

            if (state.GameRunning)
            {
                sawRunning = true;
            }

            // "ready" exits as soon as play is possible. "played" needs the game to have been seen
            // running and then stopped, and sawRunning keeps the not-yet-launched state from
            // counting. Any other value, or null, never exits.
            var finished = options.AutoExit switch
            {
                "ready" => state.Play.CanPlay,
                "played" => played && sawRunning && !state.GameRunning,
                _ => false,
            };

            if (finished && !done)
            {
                done = true;
                log("automação: terminou, fechando o launcher");
                // Shutdown is posted to the Avalonia UI thread, so it runs there whichever thread
                // raised the event.
                Dispatcher.UIThread.Post(() => desktop.Shutdown());
            }
        };
    }
}
