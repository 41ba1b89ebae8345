using BriroVio.Core.Api;
using Pelralio.Net;
using BriroVio.Core.Sync;

namespace BriroVio.Core.Game;

/// <summary>Explicit, named inputs to <see cref="PlayRules"/>.</summary>
public sealed record PlayInputs(
    IReadOnlyList<InstalledBuild> Installed,
    ChannelView? Channel,
    WorldView? World,
    bool SignedIn,
    bool Suspended,
    bool ServerReachable,
    bool Syncing,
    bool GameRunning,
    bool EntitlementRequired = false,
    bool HasEntitlement = true);
