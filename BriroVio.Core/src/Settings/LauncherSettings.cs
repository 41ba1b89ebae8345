using Newtonsoft.Json;

namespace BriroVio.Core.Settings;

/// <summary>What the launcher remembers between starts.</summary>
public sealed class LauncherSettings
{
    /// <summary>The game's own server, used when neither the environment nor the settings name one.</summary>
    public const string GameServer = "https://api.game.example";

    /// <summary>The environment variable that points the launcher at another server.</summary>
    public const string ServerVariable = "BRIROVIO_SERVER";

    [JsonProperty("channel")] public string Channel { get; set; } = "stable";

    /// <summary>A server chosen in the settings file; null for the game's own.</summary>
    [JsonProperty("server")] public string? Server { get; set; }

    /// <summary>
    /// The environment first, then the saved server, then the game's own address.
    /// <paramref name="getenv"/> defaults to the process environment.
    /// </summary>
    public string EffectiveServer(Func<string, string?>? getenv = null)
    {
        var fromEnv = (getenv ?? Environment.GetEnvironmentVariable)(ServerVariable);
        if (!string.IsNullOrWhiteSpace(fromEnv)) return fromEnv.Trim();
        return string.IsNullOrWhiteSpace(Server) ? GameServer : Server.Trim();
    }
}
