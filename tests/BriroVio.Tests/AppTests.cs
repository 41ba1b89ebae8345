using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using BriroVio.Core.Presentation;
using BriroVio.Services;
using BriroVio.ViewModels;
using BriroVio.Views;

namespace BriroVio.Tests;

public class AppTests
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [Fact]
    public void SelfTestBatteryPasses()
    {
        var report = Path.GetTempFileName();
        try
        {
            var code = SelfTest.Run(report);
            var lines = File.ReadAllLines(report);
            Assert.True(code == 0, string.Join("\n", lines));
            Assert.Equal("TUDO CERTO", lines[^1]);
        }
        finally { File.Delete(report); }
    }

    [Fact]
    public async Task PreviewSceneShowsItsPanelAndTheDrawerOpensAndCloses()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(AppTests));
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

            var drawer = window.FindControl<Panel>("Drawer")!;
            Assert.False(drawer.IsVisible);
            vm.ToggleSettingsCommand.Execute(null);
            Assert.True(drawer.IsVisible);
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Assert.False(drawer.IsVisible);
            window.Close();
        }, CancellationToken.None);
    }
}
