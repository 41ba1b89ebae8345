using System.Diagnostics;
using BriroVio.Core.Sync;
using Pelralio.Net;

namespace BriroVio.Core.Game;

/// <summary>Starts an installed build of the game.</summary>
public interface IGameLauncher
{
    /// <summary>Starts the build with the session ticket; throws when it cannot be started.</summary>
    RunningGame Start(InstalledBuild build, string token);
}

/// <summary>A game that was started. <see cref="Exited"/> completes with its exit code.</summary>
public sealed record RunningGame(Task<int> Exited);

/// <summary>
/// Starts the game's executable in its build folder with the ticket where
/// <see cref="LauncherHandoff"/> reads it.
/// </summary>
public sealed class GameLauncher(Action<string>? log = null) : IGameLauncher
{
    public RunningGame Start(InstalledBuild build, string token)
    {
        EnsureRunnable(build.ExePath);
        var info = new ProcessStartInfo(build.ExePath)
        {
            WorkingDirectory = build.Dir,
            UseShellExecute = false,
        };
        info.Environment[LauncherHandoff.TokenVariable] = token;
        info.Environment[LauncherHandoff.LauncherVariable] = "1";

        var process = Process.Start(info)
            ?? throw new InvalidOperationException("o processo do jogo não começou");
        log?.Invoke($"jogo aberto: build {build.Id}, pid {process.Id}");
        return new RunningGame(WaitAsync(process));
    }

    private async Task<int> WaitAsync(Process process)
    {
        using (process)
        {
            await process.WaitForExitAsync().ConfigureAwait(false);
            var code = process.ExitCode;
            log?.Invoke($"o jogo fechou (código {code})");
            return code;
        }
    }

    /// <summary>
    /// Files put together from the download store carry no run permission; where the file system
    /// keeps one, the executable gets it for its owner.
    /// </summary>
    private static void EnsureRunnable(string exe)
    {
        if (OperatingSystem.IsWindows()) return;
        var mode = File.GetUnixFileMode(exe);
        if ((mode & UnixFileMode.UserExecute) == 0)
            File.SetUnixFileMode(exe, mode | UnixFileMode.UserExecute);
    }
}
