using System.Runtime.InteropServices;
using BriroVio.Core.Distribution;

namespace BriroVio.Core.Sync;

/// <summary>Os caminhos do manifesto: relativos, com '/', e nunca saindo da pasta do build.</summary>
public static class PathRules
{
    /// <summary>
    /// Verdadeiro para "a/b.txt"; falso para vazio, absoluto, "..", ".", segmento vazio, '\' ou ':'
    /// (no Windows, drive e fluxo alternativo).
    /// </summary>
    public static bool IsSafe(string relative) =>
        relative.Length > 0
        && relative.IndexOfAny(['\\', ':', '\0']) < 0
        && relative.Split('/').All(s => s.Length > 0 && s != "." && s != "..");

    /// <summary>root + caminho do manifesto; <see cref="ManifestException"/> se ele sairia de root.</summary>
    public static string SafeJoin(string root, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        if (!IsSafe(relative) || !full.StartsWith(rootFull, StringComparison.Ordinal))
            throw new ManifestException($"caminho inseguro no manifesto: {relative}");
        return full;
    }
}

/// <summary>Põe um blob da loja no build: hardlink, senão cópia.</summary>
public static class FileLinker
{
    /// <summary>Cria a pasta de <paramref name="dst"/> e troca o que já estiver lá.</summary>
    public static void Link(string src, string dst)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        if (File.Exists(dst))
            Retry.Io(() =>
            {
                File.SetAttributes(dst, FileAttributes.Normal);
                File.Delete(dst);
            });
        // Hardlink falha entre volumes ou em sistema de arquivos sem suporte: aí vai cópia.
        if (!TryHardLink(src, dst)) Retry.Io(() => File.Copy(src, dst, overwrite: true));
    }

    private static bool TryHardLink(string src, string dst)
    {
        try
        {
            return OperatingSystem.IsWindows() ? CreateHardLinkW(dst, src, IntPtr.Zero) : link(src, dst) == 0;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int link(string oldpath, string newpath);

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateHardLinkW(string newFileName, string existingFileName, IntPtr securityAttributes);
}

/// <summary>Operação de arquivo que outro processo (antivírus, indexador) pode segurar por um instante.</summary>
public static class Retry
{
    private const int Attempts = 5;

    public static void Io(Action action)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (Exception e) when (attempt < Attempts && e is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(50 * attempt);
            }
        }
    }
}
