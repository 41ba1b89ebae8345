using BriroVio.Core;
using BriroVio.Core.Sync;

namespace BriroVio.Services;

/// <summary>Shared app state: paths, log, sync controller, self-updater,
/// server URL and launcher version.</summary>
public sealed record Host(LauncherPaths Paths, LauncherLog Log,
    LauncherController Controller, SelfUpdater? Updater, string ServerUrl,
    string LauncherVersion);
