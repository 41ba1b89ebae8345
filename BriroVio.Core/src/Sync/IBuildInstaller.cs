using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BriroVio.Core.Api;

namespace BriroVio.Core.Sync;

/// <summary>
/// Installs and verifies game builds, reporting progress as it goes.
/// </summary>
public interface IBuildInstaller
{
    IReadOnlyList<InstalledBuild> Installed();
    /// <summary>
    /// Returns the build for the channel once it is installed, reporting each phase through the
    /// progress sink and stopping when the token is cancelled.
    /// </summary>
    Task<InstalledBuild> EnsureInstalledAsync(ChannelView channel, IProgress<InstallProgress> progress, CancellationToken ct);
    /// <summary>
    /// Checks an already installed build by its id against files under the given base address,
    /// reporting progress as it goes.
    /// </summary>
    Task<VerifyReport> VerifyAsync(string buildId, string distBaseUrl, IProgress<InstallProgress> progress, CancellationToken ct);
}
