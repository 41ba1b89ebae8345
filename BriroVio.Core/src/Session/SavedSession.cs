namespace BriroVio.Core.Session;

/// <summary>A sign-in kept for the next start, for one server.</summary>
public sealed record SavedSession(string Server, string Token, string Id, string Nickname, DateTimeOffset ExpiresAt);
