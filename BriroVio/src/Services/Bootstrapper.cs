/*
 * Chooses between the real window and a preview window. The real path builds the Host through
 * AppHost and wraps its controller in the view model. When the window opens, it starts the
 * controller loop and the optional self-update loop, both stopped by one token cancelled on
 * desktop exit, and then attaches automation. The preview path fills the view model from a canned
 * state and can save a PNG of the window and shut down.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BriroVio.Core;
using BriroVio.Core.Presentation;
using BriroVio.Core.Sync;
using BriroVio.ViewModels;
using BriroVio.Views;

namespace BriroVio.Services;

/// <summary>
/// Monta a janela certa. Preview abre com dados falsos, sem rede e sem login:
/// é o que deixa a tela testável em qualquer máquina e permite tirar print.
/// </summary>
public static class Bootstrapper
{
    public static Window CreateMainWindow(IClassicDesktopStyleApplicationLifetime desktop, LaunchOptions options)
    {
        return options.IsPreview ? CreatePreview(desktop, options) : CreateReal(desktop, options);
    }

    private static Window CreateReal(IClassicDesktopStyleApplicationLifetime desktop, LaunchOptions options)
    {
        var host = AppHost.Create(options);
        var viewModel = new MainViewModel(host.Controller, new ScreenOptions(true), host.LauncherVersion, host.ServerUrl,
            host.Paths.Games, host.Log.Write);
        var window = new MainWindow(viewModel);
        var stop = new CancellationTokenSource();

        // Cancelling on Exit ends both background loops through the shared token.
        desktop.Exit += (_, _) => stop.Cancel();
        window.Opened += (_, _) =>
        {
            // Each loop runs inside Guard, so an exception is logged instead of being left
            // unobserved on a discarded task.
            _ = Guard(host, "o ciclo do launcher", () => host.Controller.RunAsync(stop.Token));
            if (host.Updater is not null)
            {
                _ = Guard(host, "a autoatualização", () => SelfUpdateLoop(host, viewModel, stop.Token));
            }
            // A automação roda depois do ciclo, nunca no lugar dele.
            Automation.Attach(host.Controller, options, desktop, host.Log.Write);
        };
        return window;
    }

    /// <summary>Um loop parado não pode matar o context do Avalonia em silêncio.</summary>
    private static async Task Guard(Host host, string what, Func<Task> run)
    {
        try
        {
            await run().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            host.Log.Write($"{what} parou com erro: {error}");
        }
    }

    /// <summary>
    /// Verifica o launcher a cada poucas horas – só fora do jogo: trocar a pasta com o
    /// jogo aberto estoura em arquivo preso.
    /// </summary>
    private static async Task SelfUpdateLoop(Host host, MainViewModel viewModel, CancellationToken ct)
    {
        // Checks once right away, then every 4 hours. While the game is running the check is
        // skipped and the full wait starts again. On cancellation Task.Delay throws, and Guard
        // absorbs it.
        while (!ct.IsCancellationRequested)
        {
            if (!host.Controller.State.GameRunning)
            {
                // Progress reports are posted to the UI thread to show the update banner and its
                // percent. When UpdateAsync returns false, the banner flag is cleared.
                var updated = await host.Updater!.UpdateAsync(percent => Dispatcher.UIThread.Post(() =>
                {
                    viewModel.Updating = true;
                    viewModel.UpdatePercent = percent;
                }), ct).ConfigureAwait(false);
                if (!updated)
                {
                    Dispatcher.UIThread.Post(() => viewModel.Updating = false);
                }
            }
            await Task.Delay(TimeSpan.FromHours(4), ct).ConfigureAwait(false);
        }
    }

    private static Window CreatePreview(IClassicDesktopStyleApplicationLifetime desktop, LaunchOptions options)
    {
        // CreateMainWindow routes here only when IsPreview is set.
        var name = options.Preview!;
        var viewModel = new MainViewModel(null, new ScreenOptions(true), "1.0.0", "https://api.game.example",
            @"C:\Users\você\AppData\Local\Pelralio\game");
        // Besides the canned state, "settings" also opens the settings panel and "launcher-update"
        // shows the update banner at 42%.
        viewModel.Apply(PreviewStates.Create(name));
        viewModel.SettingsOpen = name == "settings";
        if (name == "launcher-update")
        {
            viewModel.Updating = true;
            viewModel.UpdatePercent = 42;
        }

        // At, if given, sets the delay in seconds, so At=3 gives 3 s. Otherwise a screenshot
        // request gives 2 s, and with neither the delay is null.
        TimeSpan? delay = options.At is { } at
            ? TimeSpan.FromSeconds(at)
            : options.ShotPath is null ? null : TimeSpan.FromSeconds(2);
        var window = new MainWindow(viewModel, delay);

        if (options.ShotPath is { } shot)
        {
            // Dá 1,1 segundo à tela depois de aberta antes do print.
            window.Opened += (_, _) => DispatcherTimer.RunOnce(() =>
            {
                try
                {
                    // Shutdown sits in finally, so the app closes even when saving the image
                    // throws.
                    Save(window, shot, options.Scale);
                }
                finally
                {
                    desktop.Shutdown();
                }
            }, TimeSpan.FromMilliseconds(1100));
        }
        return window;
    }

    private static void Save(Window window, string path, double scale)
    {
        // Size is the window bounds times scale, truncated: a 960×600 window at scale 2 gives
        // 1920×1200 pixels at 192 DPI. The output folder is created before saving.
        var pixels = new PixelSize((int)(window.Bounds.Width * scale), (int)(window.Bounds.Height * scale));
        using var bitmap = new RenderTargetBitmap(pixels, new Avalonia.Vector(96 * scale, 96 * scale));
        bitmap.Render(window);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        bitmap.Save(path, new PngBitmapEncoderOptions());
    }
}
