using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using BriroVio.Services;

namespace BriroVio;

public partial class App : Application
{
    /// <summary>A linha de comando, entregue pelo Main antes de a janela abrir.</summary>
    public LaunchOptions Options { get; set; } = new();

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a main window. It is built with the Options that
        // Program assigns through AfterSetup.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = Bootstrapper.CreateMainWindow(desktop, Options);
        base.OnFrameworkInitializationCompleted();
    }
}
