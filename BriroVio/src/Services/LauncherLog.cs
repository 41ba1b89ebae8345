/*
 * Appends timestamped lines to launcher.log in the logs folder and serializes writes with a lock.
 * IO and access errors are ignored, so logging never passes them to callers. Rotation happens only
 * in Create: a file over 1 MB is moved to launcher.log.1, replacing any earlier copy, so the file
 * can grow past the limit during one run.
 */
namespace BriroVio.Services;

/// <summary>Onde a fachada escreve o diagnóstico: curto, para anexar num pedido de suporte.</summary>
public sealed class LauncherLog
{
    private const long MaxBytes = 1024 * 1024;
    private readonly string path;
    private readonly object gate = new();

    private LauncherLog(string path) => this.path = path;

    /// <summary>Abre o caderno; passado de 1 MB, o anterior vira launcher.log.1.</summary>
    public static LauncherLog Create(Core.Sync.LauncherPaths paths)
    {
        var path = Path.Combine(paths.Logs, "launcher.log");
        try
        {
            Directory.CreateDirectory(paths.Logs);
            if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
            {
                File.Move(path, path + ".1", overwrite: true);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        return new LauncherLog(path);
    }

    public void Write(string line)
    {
        // Each line holds local time to the millisecond, the managed thread id in brackets, then
        // the text.
        var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {line}";
        lock (gate)
        {
            try
            {
                File.AppendAllText(path, text + Environment.NewLine);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }
}
