using Pelralio.Net;

namespace BriroVio.Core.Api;

/// <summary>
/// What the launcher asks the game server. Every failure, an error answer or no answer at all,
/// comes out as <see cref="ApiException"/>; a cancelled caller token stays an
/// <see cref="OperationCanceledException"/>.
/// </summary>
public interface ILauncherApi
{
    /// <summary>The session token, sent with every request once set; null for none.</summary>
    string? Token { get; set; }

    Task<ChannelView> GetChannelAsync(string name, CancellationToken ct = default);
    Task<WorldView> GetWorldAsync(CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetProvidersAsync(CancellationToken ct = default);
    Task<ChannelsResponse> ListChannelsAsync(CancellationToken ct = default);
    Task<MeView> GetMeAsync(CancellationToken ct = default);
    Task<int> GetSpeciesTotalAsync(CancellationToken ct = default);
    Task<TokenLogin> DevLoginAsync(string name, CancellationToken ct = default);
    Task LogoutAsync(CancellationToken ct = default);
}
