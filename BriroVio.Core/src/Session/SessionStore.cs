using System.Security.Cryptography;
using System.Text;
using BriroVio.Core.Sync;
using Newtonsoft.Json;

namespace BriroVio.Core.Session;

/// <summary>
/// Keeps one session per server in <see cref="LauncherPaths.SessionFile"/>. On Windows the file is
/// sealed with DPAPI for the current user; elsewhere only the user may read it (mode 0600).
/// </summary>
public sealed class SessionStore(LauncherPaths paths) : ISessionStore
{
    private static readonly byte[] Entropy = "BriroVio.Session"u8.ToArray();
    private readonly object gate = new();

    public SavedSession? Load(string server, DateTimeOffset now)
    {
        lock (gate)
        {
            return ReadAll().TryGetValue(server, out var s) && s.ExpiresAt > now ? s : null;
        }
    }

    public void Save(SavedSession session)
    {
        lock (gate)
        {
            var all = ReadAll();
            all[session.Server] = session;
            WriteAll(all);
        }
    }

    public void Clear(string server)
    {
        lock (gate)
        {
            var all = ReadAll();
            if (all.Remove(server)) WriteAll(all);
        }
    }

    /// <summary>
    /// A file that cannot be read back (another user's DPAPI seal, a torn write) counts as no
    /// session: the player signs in again.
    /// </summary>
    private Dictionary<string, SavedSession> ReadAll()
    {
        var file = paths.SessionFile;
        if (!File.Exists(file)) return [];
        try
        {
            var bytes = File.ReadAllBytes(file);
            if (OperatingSystem.IsWindows())
                bytes = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
            return JsonConvert.DeserializeObject<Dictionary<string, SavedSession>>(Encoding.UTF8.GetString(bytes)) ?? [];
        }
        catch (Exception e) when (e is JsonException or CryptographicException) { return []; }
    }

    /// <summary>
    /// Written beside and moved over, so a crash never leaves half a file; the mode is set before
    /// the token is written.
    /// </summary>
    private void WriteAll(Dictionary<string, SavedSession> all)
    {
        var file = paths.SessionFile;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(all));
        if (OperatingSystem.IsWindows())
            bytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);

        var temp = file + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write))
        {
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(stream.SafeFileHandle, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            stream.Write(bytes);
        }
        File.Move(temp, file, overwrite: true);
    }
}
