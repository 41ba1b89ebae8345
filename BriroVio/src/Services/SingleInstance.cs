using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BriroVio.Services;

/// <summary>
/// Garante uma instância por raiz de dados e traz a janela já aberta para frente quando outra
/// aparece. Protege o jogo inteiro: duas
/// instâncias disputariam <c>install.json</c>, o staging e a janela.
/// </summary>
public static class SingleInstance
{
    // Mantido até o processo morrer: sem uma referência viva o mutex pode ser
    // coletado e o SO solta o mutex a qualquer momento.
    private static Mutex? held;

    /// <summary>Título da janela principal (a dos retratos de Conta); a de progresso de
    /// atualização tem outro título e não é foco de uma segunda instância.</summary>
    public const string MainWindowTitle = "Pelralio";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowW(string? className, string windowName);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int cmd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>Tenta ser a instância dono da raiz; <c>false</c> se já existe uma.</summary>
    public static bool TryAcquire(string dataRoot)
    {
        // Hash da raiz, para instâncias portáteis de raízes diferentes poderem coexistir.
        var full = Path.GetFullPath(dataRoot).ToLowerInvariant();
        // Uses 16 hex characters (64 bits) of the hash of the lowercased full path. Differing
        // casing or relative forms of the same folder therefore map to one mutex.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full)))[..16];
        // Owned from creation. "Local\" scopes the name to the current session, so other logon
        // sessions do not block each other.
        held = new Mutex(true, "Local\\BriroVio-" + hash, out var created);
        if (!created)
        {
            // Releases the handle to the other instance's mutex so this process keeps no hold on
            // it.
            held.Dispose();
            held = null;
        }

        return created;
    }

    /// <summary>Restaura e coloca em primeiro plano a janela principal da instância já aberta, se achar.</summary>
    public static void FocusExisting()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // A null class name matches any top-level window with exactly this title.
        var window = FindWindowW(null, MainWindowTitle);
        if (window == IntPtr.Zero)
        {
            return;
        }

        ShowWindow(window, 9); // SW_RESTORE: des-minimiza e mostra
        SetForegroundWindow(window);
    }
}
