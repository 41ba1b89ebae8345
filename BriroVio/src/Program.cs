using Avalonia;
using BriroVio.Core.Sync;
using BriroVio.Services;
using Velopack;

namespace BriroVio;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // O Velopack primeiro: nos ganchos de instalar/desinstalar ele roda e encerra o processo.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => AppHost.RemoveUserData())
            .Run();

        var options = LaunchOptions.Parse(args);
        if (options.SelfTest is { } report)
            return SelfTest.Run(report);

        // Uma instância por pasta de dados: a segunda entrega o foco à primeira e sai.
        if (!SingleInstance.TryAcquire(LauncherPaths.DefaultRoot()))
        {
            SingleInstance.FocusExisting();
            return 0;
        }

        return BuildAvaloniaApp()
            .AfterSetup(b => ((App)b.Instance!).Options = options)
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect();
}
