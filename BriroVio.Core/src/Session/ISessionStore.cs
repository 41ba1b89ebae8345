using System;

namespace BriroVio.Core.Session;

/// <summary>
/// The launcher's persisted per-server sign-in.
/// </summary>
public interface ISessionStore
{
    /// <summary>
    /// Returns null when no sign-in is stored for the server; the caller supplies the current time.
    /// </summary>
    SavedSession? Load(string server, DateTimeOffset now);
    void Save(SavedSession session);
    void Clear(string server);
}
