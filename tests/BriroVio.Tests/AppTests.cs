/*
 * Tests the desktop app with Avalonia's headless platform: the built-in self-test battery, the
 * preview window's carousel and settings drawer, a full automated dev sign-in, install, play and
 * exit against a StubServer serving a build from Publisher, removal of the data folder, and
 * CarouselTimeline's timing math. The window test and the automation test need a dispatcher or a
 * live controller loop; the others call plain methods.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using BriroVio.Core;
using BriroVio.Core.Api;
using BriroVio.Core.Distribution;
using BriroVio.Core.Game;
using BriroVio.Core.Presentation;
using BriroVio.Core.Session;
using BriroVio.Core.Settings;
using BriroVio.Core.Sync;
using BriroVio.Services;
using BriroVio.ViewModels;
using BriroVio.Views;

namespace BriroVio.Tests;

public class AppTests
{
    /// <summary>
    /// HeadlessUnitTestSession.StartNew below is given this type and builds its headless app from
    /// this static method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [Fact]
    public void SelfTestBatteryPasses()
    {
        var report = Path.GetTempFileName();
        try
        {
            // On failure the whole report becomes the assertion message; on success its last line
            // must be the fixed success marker.
            var code = SelfTest.Run(report);
            var lines = File.ReadAllLines(report);
            Assert.True(code == 0, string.Join("\n", lines));
            Assert.Equal("TUDO CERTO", lines[^1]);
        }
        finally { File.Delete(report); }
    }

    [Fact]
    public async Task PreviewSceneShowsItsPanelTheCarouselMovesAndTheDrawerOpensAndCloses()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(AppTests));
        // Windows and controls may only be touched on the session's UI thread, so the whole test
        // runs inside Dispatch.
        await session.Dispatch(() =>
        {
            var vm = new MainViewModel(null, new ScreenOptions(true), "1.0.0", "https://api.game.example", "/tmp/game");
            vm.Apply(PreviewStates.Create("signedout"));
            var window = new MainWindow(vm, TimeSpan.Zero);
            window.Show();

            bool Shown(string text) => window.GetVisualDescendants().OfType<TextBlock>()
                .Any(t => t.Text == text && t.IsEffectivelyVisible);
            Assert.True(Shown("Entre para pescar"));
            Assert.True(Shown("Conta de teste"));
            Assert.False(Shown("Ancorado por enquanto"));

            // The carousel: → and ← move the caption to the next and back to the first slide, wrapping.
            var overline = window.FindControl<TextBlock>("OverlineText")!;
            Assert.Equal(Slides.All[0].Overline, overline.Text);
            // One → reaches slide 1, then two ← go back past slide 0 to the last one, which proves
            // the wrap-around.
            window.KeyPress(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
            Assert.Equal(Slides.All[1].Overline, overline.Text);
            window.KeyPress(Key.Left, RawInputModifiers.None, PhysicalKey.ArrowLeft, null);
            window.KeyPress(Key.Left, RawInputModifiers.None, PhysicalKey.ArrowLeft, null);
            Assert.Equal(Slides.All[^1].Overline, overline.Text);

            var drawer = window.FindControl<Panel>("Drawer")!;
            Assert.False(drawer.IsVisible);
            vm.ToggleSettingsCommand.Execute(null);
            Assert.True(drawer.IsVisible);
            // The drawer opened by the command must also close on Escape.
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Assert.False(drawer.IsVisible);
            window.Close();
        }, CancellationToken.None);
    }

    [Fact]
    public async Task AutomationSignsInPlaysAndClosesOnALiveController()
    {
        var root = Directory.CreateTempSubdirectory("briro-auto-").FullName;
        try
        {
            var src = Directory.CreateDirectory(Path.Combine(root, "src")).FullName;
            // The script writes the BRIROVIO variable into ran.txt in its working directory; the
            // later check expects "1" in the build's game folder.
            File.WriteAllText(Path.Combine(src, "game.sh"), "#!/bin/sh\necho \"$BRIROVIO\" > ran.txt\n");
            var dist = Path.Combine(root, "dist");
            // Publishes and signs build b1 on the stable channel; the installer below trusts only
            // Publisher's key, so the signature must check out for the install to go through.
            Publisher.Publish(src, dist, "stable", "b1", "0.5.0", "geo-1", "game.sh");
            using var server = StubServer.Start(dist);
            var paths = new LauncherPaths(Path.Combine(root, "data"));
            var http = new HttpClient();
            var controller = new LauncherController(new LauncherApi(http, server.Url),
                new BuildInstaller(paths, http, [TrustedKey.Parse(Publisher.TrustedKeyLine())]),
                new SessionStore(paths), new SettingsStore(paths), new GameLauncher(null),
                options: new ControllerOptions
                {
                    Getenv = k => k == LauncherSettings.ServerVariable ? server.Url : null,
                    RefreshInterval = TimeSpan.FromMilliseconds(100),
                });

            // The shutdown itself is posted to Avalonia's UI thread; the automation's last word says it asked for it.
            var closing = new TaskCompletionSource();
            // The test waits for the automation's closing line instead of the app's shutdown,
            // which is only posted to the UI thread.
            Automation.Attach(controller, LaunchOptions.Parse(["--auto-login", "dev:Ana", "--auto-play", "--auto-exit", "played"]),
                new ClassicDesktopStyleApplicationLifetime(),
                line => { if (line.Contains("fechando o launcher")) closing.TrySetResult(); });
            using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var run = controller.RunAsync(stop.Token);
            await closing.Task.WaitAsync(stop.Token);
            // Cancelling stops RunAsync so the await below returns.
            stop.Cancel();
            await run;

            // The stub keeps a dev name as sent apart from trimming, so "ana" from "Ana" shows the
            // launcher lowercases it before signing in.
            Assert.Equal("ana", controller.State.Profile?.Nickname);
            Assert.Equal("1", File.ReadAllText(Path.Combine(paths.GameDir("b1"), "ran.txt")).Trim());
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void UninstallRemovesTheDataFolderReadOnlyFilesIncluded()
    {
        var home = Directory.CreateTempSubdirectory("briro-xdg-").FullName;
        var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Points the default data root into a temporary folder; the old value is put back in
        // finally.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            var file = Path.Combine(LauncherPaths.DefaultRoot(), "game", "b1", "Pelralio.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "x");
            // A read-only file inside the data folder must not stop RemoveUserData from deleting
            // it.
            File.SetAttributes(file, FileAttributes.ReadOnly);
            AppHost.RemoveUserData();
            Assert.False(Directory.Exists(Path.Combine(home, "Pelralio")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public void CarouselCrossFadesAcrossEachBoundaryAndWraps()
    {
        // The checks fit slides 6 s apart (4 s plus 2 s) with the 2 s fade centred on each
        // boundary: at 1 s there is no fade, at 6 s slide 0 is halfway into slide 1, and 18 s is
        // the boundary from the last slide back to slide 0.
        var line = new CarouselTimeline(3, TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(2));
        Assert.Equal((0, 1, 0d, 1d), Pick(line.At(TimeSpan.FromSeconds(1))));
        // At the 6 s boundary slide 0 is half blended into slide 1, the caption hidden.
        Assert.Equal((0, 1, 0.5, 0d), Pick(line.At(TimeSpan.FromSeconds(6))));
        Assert.Equal((2, 0, 0.5, 0d), Pick(line.At(TimeSpan.FromSeconds(18))));
        // A single slide has nothing to fade into and is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => new CarouselTimeline(1, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)));

        // Fade is rounded to three places so exact equality does not trip over floating-point
        // noise.
        static (int, int, double, double) Pick(CarouselFrame f) => (f.Current, f.Next, Math.Round(f.Fade, 3), f.CaptionOpacity);
    }
}
