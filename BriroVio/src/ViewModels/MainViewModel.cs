using BriroVio.Core;
using BriroVio.Core.Presentation;
using System.Diagnostics;
using System.Windows.Input;

namespace BriroVio.ViewModels;

/// A synchronous command: runs the action on the calling (UI) thread.
public sealed class RelayCommand(Action<object?> run) : ICommand
{
    /// <summary>
    /// `CanExecute` is always true, so there is never a change to announce and handlers are not
    /// stored.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => run(parameter);
}

/// Where every control lives is decided by `ScreenModelBuilder` alone; this
/// maps a `ScreenModel` onto the `INotifyPropertyChanged` surface the XAML binds.
public sealed class MainViewModel : ObservableObject
{
    private readonly LauncherController? controller;
    private readonly ScreenOptions options;
    private readonly string? gameFolder; // where the game lives (for "Abrir pasta do jogo")
    private readonly string devName; // dev-login account display name (default "pescador")
    private readonly Action<string>? log;
    private int applyQueued;

    public MainViewModel(
        LauncherController? controller,
        ScreenOptions options,
        string launcherVersion,
        string serverUrl,
        string gameFolder,
        Action<string>? log = null)
    {
        this.controller = controller;
        this.options = options;
        this.log = log;
        this.gameFolder = gameFolder;
        // BRIROVIO_DEV_NAME overrides the dev-login account name.
        var dev = Environment.GetEnvironmentVariable("BRIROVIO_DEV_NAME");
        // An empty or unset variable falls back to "pescador". Any other value is lowercased, so
        // "Ana" becomes "ana".
        devName = string.IsNullOrEmpty(dev) ? "pescador" : dev.ToLowerInvariant();
        LauncherVersionText = $"BriroVio {launcherVersion}";
        // An absolute URL shows only its host. Anything that does not parse shows as given.
        ServerText = Uri.TryCreate(serverUrl, UriKind.Absolute, out var u) ? u.Host : serverUrl;
        FolderText = gameFolder;

        // `Fire` returns at once when the controller is null, so the `controller!` inside these
        // lambdas only runs with a controller.
        PlayCommand = new RelayCommand(_ => controller?.Play());
        GoogleLoginCommand = new RelayCommand(_ => Fire(() => controller!.SignInWithGoogleAsync(), controller));
        DevLoginCommand = new RelayCommand(_ => Fire(() => controller!.SignInWithDevAsync(devName), controller));
        CancelLoginCommand = new RelayCommand(_ => controller?.CancelSignIn());
        RetryCommand = new RelayCommand(_ => Fire(() => controller!.RefreshAsync(), controller));
        // The settings panel closes on the UI thread before the sign-out starts in the background.
        SignOutCommand = new RelayCommand(_ => { SettingsOpen = false; Fire(() => controller!.SignOutAsync(), controller); });
        VerifyCommand = new RelayCommand(_ => Fire(() => controller!.VerifyFilesAsync(), controller));
        ToggleSettingsCommand = new RelayCommand(_ => SettingsOpen = !SettingsOpen);
        CloseSettingsCommand = new RelayCommand(_ => SettingsOpen = false);
        OpenFolderCommand = new RelayCommand(_ => OpenFolder());
        SetChannelCommand = new RelayCommand(p => { if (p is string name) Fire(() => controller!.SetChannelAsync(name), controller); });

        // Without a controller nothing ever raises state changes, and the screen stays at the
        // empty state.
        if (controller is not null)
            controller.StateChanged += _ => QueueApply(); // engine threads -> UI hop

        // Builds the first screen now, before any state event arrives.
        Apply(controller?.State ?? new LauncherState());
    }

    public ScreenModel Screen
    {
        get;
        private set
        {
            field = value;
            Raise();
        }
    } = ScreenModelBuilder.Build(new LauncherState());

    public bool SettingsOpen
    {
        get;
        set => Set(ref field, value);
    }

    /// Whether the launcher is downloading its own update.
    public bool Updating
    {
        get;
        set => Set(ref field, value);
    }

    /// Update download progress 0–100; 0 or less means the progress is not
    /// known yet. Drives the progress bar and the update text.
    public int UpdatePercent
    {
        get;
        set
        {
            // Dependent texts are re-raised only when `Set` reports an actual change.
            if (Set(ref field, value))
            {
                Raise(nameof(UpdateText));
                Raise(nameof(UpdateIndeterminate));
            }
        }
    }

    public bool UpdateIndeterminate => UpdatePercent <= 0;
    public string UpdateText => UpdatePercent <= 0
        ? "Procurando a atualização…"
        : $"Baixando a atualização · {UpdatePercent}%";

    /// The channel picker's items (`Screen.Channels`, named and marked),
    /// rebuilt for every Screen snapshot.
    public IReadOnlyList<ChannelChoice> ChannelChoices
    {
        get;
        private set
        {
            field = value;
            Raise();
        }
    } = [];

    // Chrome text (not part of the screen model, which is about the game state).
    public string LauncherVersionText { get; }
    public string ServerText { get; }
    public string FolderText { get; }

    public ICommand PlayCommand { get; }
    public ICommand GoogleLoginCommand { get; }
    public ICommand DevLoginCommand { get; }
    public ICommand CancelLoginCommand { get; }
    public ICommand RetryCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand VerifyCommand { get; }
    public ICommand ToggleSettingsCommand { get; }
    public ICommand CloseSettingsCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand SetChannelCommand { get; }

    // State events fire on the engine's background threads; one queued UI hop
    // applies each burst, latest state winning.
    private void QueueApply()
    {
        // A previous value of 1 means a post is already pending. That post reads the controller's
        // state when it runs, so it still applies the newest state.
        if (Interlocked.Exchange(ref applyQueued, 1) == 1) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Cleared before reading state, so an event raised during `Apply` queues a new post
            // instead of being dropped.
            Volatile.Write(ref applyQueued, 0);
            // Only subscribed when the controller is non-null.
            Apply(controller!.State);
        });
    }

    public void Apply(LauncherState state)
    {
        // `Screen` is assigned first because the choices below read its channels and selection.
        Screen = ScreenModelBuilder.Build(state, options);
        // The picker's items mirror the screen: one choice per selectable
        // channel, labelled, with the selected one marked.
        ChannelChoices = Screen.Channels
            .Select(c => new ChannelChoice(c, ChannelLabel(c), c == Screen.SelectedChannel))
            .ToList();
    }

    /// Picker labels: known channels get a Portuguese text, any other
    /// channel shows its own name.
    private static string ChannelLabel(string name) => name switch
    {
        "stable" => "Estável",
        "beta" => "Beta",
        _ => name,
    };

    /// Commands are sync `Execute` entry points; the engine calls are async
    /// and must never hang the (only) window's UI thread.
    private void Fire(Func<Task> action, LauncherController? c)
    {
        if (c is null) return;
        // `Task.Run` also keeps the synchronous start of the engine call off the UI thread. The
        // task is discarded, so failures are caught and logged here.
        Task.Run(async () =>
        {
            try
            {
                await action().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancel sets its own nav; state events drive the UI either way.
            }
            catch (Exception ex)
            {
                log?.Invoke("erro numa ação da tela: " + ex);
            }
        });
    }

    private void OpenFolder()
    {
        try
        {
            // Creates the folder when missing so the shell has a path to open. This is a no-op
            // when it already exists.
            Directory.CreateDirectory(gameFolder!);
            // Quoted so a path containing spaces reaches explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + gameFolder + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception)
        {
            log?.Invoke("não abri a pasta do jogo: " + ex.Message);
        }
    }
}
