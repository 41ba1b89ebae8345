using BriroVio.Core.Sync;

namespace BriroVio.Core.Game;

/// <summary>Finds builds on disk, without the install state: a folder counts once its marker is there.</summary>
public static class GameLocator
{
    /// <summary>Whether the folder holds a build that was put together to the end.</summary>
    public static bool IsInstalledAt(string dir) =>
        File.Exists(Path.Combine(dir, BuildInstaller.CompleteMarker));

    /// <summary>The folder of some complete build under the data folder's game folder, or null.</summary>
    public static string? Locate(string root)
    {
        var games = new LauncherPaths(root).Games;
        if (!Directory.Exists(games)) return null;
        return Directory.EnumerateDirectories(games).FirstOrDefault(IsInstalledAt);
    }
}
