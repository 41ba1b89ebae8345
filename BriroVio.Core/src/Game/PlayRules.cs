using BriroVio.Core.Sync;
using Pelralio.Net;

namespace BriroVio.Core.Game;

/// Why "Jogar" is disabled. One reason at a time, the top one.
public enum PlayBlocker
{
    None,
    Running,           // o cliente jogando por cima do botão de novo
    ServerUnavailable,
    Suspended,         // conta suspensa, jogar não
    Downloading,       // validando e baixando o client: não é parado, é a espera
    NeedsLogin,
    NoBuild,           // nenhum pacote instalado serve ao mundo
    WaitingForServer   // o build do channel ainda não bate com o mundo
}

/// Play precisa bater por versão E geometria. Só versão e entra no cliente
/// errado, servidor de outro commit.
public static class PlayRules
{
    /// Geometria bate exatamente; a versão não pode ser mais antiga que a
    /// mínima que o mundo pede.
    public static bool Compatible(string buildVersion, string buildGeometryHash, WorldView? world) =>
        world is not null && !string.IsNullOrEmpty(world.GeometryHash) &&
        string.Equals(buildGeometryHash, world.GeometryHash, StringComparison.Ordinal) &&
        !ClientVersion.IsOlder(buildVersion, world.MinClientVersion);

    /// O primeiro instalado compatível com o mundo
    public static InstalledBuild? PickCompatible(IReadOnlyList<InstalledBuild> installed, WorldView? world) =>
        installed.FirstOrDefault(b => Compatible(b.Version, b.GeometryHash, world));

    /// A lógica do botão, separada da UI para testar sem clicar
    public static PlayDecision Evaluate(PlayInputs i)
    {
        // Order is the priority: the first matching check wins, so a running client hides every
        // other reason and login is only asked for once the server is reachable and the account
        // isn't suspended.
        if (i.GameRunning) return new(PlayBlocker.Running, null);
        if (!i.ServerReachable) return new(PlayBlocker.ServerUnavailable, null);
        if (i.Suspended) return new(PlayBlocker.Suspended, null);
        if (!i.SignedIn) return new(PlayBlocker.NeedsLogin, null);

        // A missing entitlement reports NoBuild rather than a reason of its own, so the button
        // looks the same as when no package fits.
        if (i.EntitlementRequired && !i.HasEntitlement)
            return new(PlayBlocker.NoBuild, null);

        // An installed match enables play even while a sync is running or the channel build
        // doesn't fit yet.
        var ready = PickCompatible(i.Installed, i.World);
        if (ready is not null) return new(PlayBlocker.None, ready);

        // With no installed match, a channel build that doesn't fit the world means downloading
        // won't help yet; a null channel skips this and falls through to Downloading or NoBuild.
        if (i.Channel is not null && !Compatible(i.Channel.Version, i.Channel.GeometryHash, i.World))
            return new(PlayBlocker.WaitingForServer, null);
        return new(i.Syncing ? PlayBlocker.Downloading : PlayBlocker.NoBuild, null);
    }
}
