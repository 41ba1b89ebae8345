namespace BriroVio.Core;

/// <summary>
/// What <see cref="LauncherController"/> takes from outside: the environment, its waits and its
/// clock. Tests replace them; the defaults are the real ones.
/// </summary>
public sealed class ControllerOptions
{
    /// <summary>Reads an environment variable (the server address may come from there).</summary>
    public Func<string, string?> Getenv { get; init; } = Environment.GetEnvironmentVariable;

    /// <summary>The waits between offline polls; the last one repeats.</summary>
    public TimeSpan[] OfflineBackoff { get; init; } =
        [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30)];

    /// <summary>The wait between polls while online.</summary>
    public TimeSpan RefreshInterval { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>The shorter wait after a failed install, so it is tried again sooner.</summary>
    public TimeSpan FailedSyncRetry { get; init; } = TimeSpan.FromSeconds(15);

    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;

    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
}
