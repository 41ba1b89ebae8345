using Newtonsoft.Json;

namespace BriroVio.Core.Api;

/// <summary>The build a channel offers and where to download it.</summary>
public sealed class ChannelView
{
    [JsonProperty("channel")] public string Channel { get; init; } = "";
    [JsonProperty("build")] public string Build { get; init; } = "";
    [JsonProperty("version")] public string Version { get; init; } = "";
    [JsonProperty("geometryHash")] public string GeometryHash { get; init; } = "";
    [JsonProperty("distBaseUrl")] public string DistBaseUrl { get; init; } = "";
    [JsonProperty("manifestUrl")] public string ManifestUrl { get; init; } = "";
    [JsonProperty("manifestSha256")] public string ManifestSha256 { get; init; } = "";
}

/// <summary>The channels the server lists.</summary>
public sealed class ChannelsResponse
{
    [JsonProperty("channels")] public List<ChannelEntry> Channels { get; init; } = [];
}

/// <summary>One channel of <see cref="ChannelsResponse"/>.</summary>
public sealed class ChannelEntry
{
    [JsonProperty("name")] public string Name { get; init; } = "";
    [JsonProperty("public")] public bool Public { get; init; }
    [JsonProperty("build")] public string Build { get; init; } = "";
    [JsonProperty("version")] public string Version { get; init; } = "";
}

/// <summary>
/// The signed-in player as the window shows them. Total is null when the server did not say how
/// many species there are.
/// </summary>
public sealed record Profile(string Id, string Nickname, int Discovered, int? Total, long Money);
