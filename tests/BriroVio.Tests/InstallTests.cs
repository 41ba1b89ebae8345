/*
 * Exercises BuildInstaller end to end: each test publishes builds into a temporary dist directory,
 * reads the channel through LauncherApi from the StubServer started on that directory, and
 * installs into a separate data directory. The HttpClient sits on BlobRequests, which counts every
 * request whose path contains /blobs/. The tests assert on that count to show which blobs came
 * over the network and which were reused from the local store. Progress reports from each install
 * go into one shared list. Dispose stops the server, clears file attributes and then deletes the
 * whole temporary tree.
 */
using System.Text;
using System.Text.Json;
using BriroVio.Core.Api;
using BriroVio.Core.Distribution;
using BriroVio.Core.Sync;
using Xunit;

namespace BriroVio.Tests;

/// <summary>
/// Installing, updating and verifying a build through BuildInstaller as AppHost makes it,
/// with a real HttpClient against builds published by the stand-in and served on loopback.
/// </summary>
public sealed class InstallTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own fresh temporary tree
    /// under this root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("briro-install-").FullName;
    private readonly string dist;
    private readonly StubServer server;
    private readonly LauncherPaths paths;
    /// <summary>
    /// Created in a field initializer, so it already exists when the constructor body hands it to
    /// the HttpClient.
    /// </summary>
    private readonly BlobRequests counter = new();
    private readonly HttpClient http;
    /// <summary>
    /// Install adds to this list under a lock; the tests read only its last entry.
    /// </summary>
    private readonly List<InstallProgress> reports = [];

    public InstallTests()
    {
        dist = Directory.CreateDirectory(Path.Combine(root, "dist")).FullName;
        server = StubServer.Start(dist);
        // Installed files live under data, apart from dist, so a build on disk is never the
        // published copy itself.
        paths = new LauncherPaths(Path.Combine(root, "data"));
        // The HttpClient owns the counting handler and disposes it along with itself.
        http = new HttpClient(counter);
    }

    public void Dispose()
    {
        server.Dispose();
        http.Dispose();
        // Attributes are reset first so Directory.Delete does not fail on any file left read-only.
        foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(root, recursive: true);
    }

    /// <summary>
    /// With no key line, the installer knows only Publisher.TrustedKeyLine(). Passing another line
    /// gives an installer whose only key differs from it.
    /// </summary>
    private BuildInstaller Installer(string? keyLine = null) =>
        new(paths, http, [TrustedKey.Parse(keyLine ?? Publisher.TrustedKeyLine())], new DownloadOptions());

    /// <summary>Publishes a build whose exe says <paramref name="exe"/>; a.bin and b.bin share one blob.</summary>
    private string Publish(string build, string exe)
    {
        // Each build gets its own source directory, so publishing b2 cannot alter b1's files.
        var src = Path.Combine(root, "src-" + build);
        Directory.CreateDirectory(Path.Combine(src, "data"));
        File.WriteAllText(Path.Combine(src, "Pelralio.exe"), exe);
        // "peixe " is 6 bytes, so 5000 repeats make 30,000 bytes, the length the tests check.
        // a.bin and b.bin get identical bytes, so they share one hash and one blob.
        var shared = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("peixe ", 5000)));
        File.WriteAllBytes(Path.Combine(src, "data", "a.bin"), shared);
        File.WriteAllBytes(Path.Combine(src, "data", "b.bin"), shared);
        // build[^1] is the last character, so "b1" gets version "1.0.1". The returned value is
        // what the first test compares with ManifestSha256.
        return Publisher.Publish(src, dist, "stable", build, "1.0." + build[^1], "geo-1", "Pelralio.exe");
    }

    /// <summary>
    /// The channel is read again on every call, so a build published after the last read is
    /// announced.
    /// </summary>
    private Task<ChannelView> Channel() => new LauncherApi(http, server.Url).GetChannelAsync("stable");

    private Task<InstalledBuild> Install(BuildInstaller installer, ChannelView channel) =>
        installer.EnsureInstalledAsync(channel, new InlineProgress<InstallProgress>(p => { lock (reports) reports.Add(p); }),
            CancellationToken.None);

    [Fact]
    public async Task Install_ends_complete_and_current_with_a_shared_blob_fetched_once()
    {
        var sha = Publish("b1", "v1");
        var installer = Installer();
        var build = await Install(installer, await Channel());

        Assert.Equal(("b1", sha), (build.Id, build.ManifestSha256));
        Assert.Equal("v1", File.ReadAllText(build.ExePath));
        // b.bin has no blob of its own, so its full 30,000 bytes show the shared blob was written
        // to both paths.
        Assert.Equal(30_000, new FileInfo(Path.Combine(build.Dir, "data", "b.bin")).Length);
        Assert.True(File.Exists(Path.Combine(build.Dir, BuildInstaller.CompleteMarker)));
        // A new StateStore reads from disk, so this checks the persisted current build, not an
        // in-memory value.
        Assert.Equal("b1", new StateStore(paths).Load().Current);
        Assert.Equal("b1", Assert.Single(installer.Installed()).Id);
        Assert.Equal(2, counter.Count);   // exe + the one blob a.bin and b.bin share
        Assert.Equal(InstallPhase.Done, reports[^1].Phase);

        // Already installed: nothing fetched again.
        await Install(installer, await Channel());
        Assert.Equal(2, counter.Count);
    }

    [Fact]
    public async Task A_new_build_makes_the_first_previous_and_a_third_collects_the_oldest()
    {
        var installer = Installer();
        Publish("b1", "v1");
        await Install(installer, await Channel());
        Publish("b2", "v2");
        await Install(installer, await Channel());
        Assert.Equal(["b2", "b1"], installer.Installed().Select(b => b.Id));
        // b2's data blob matches b1's and is already in the store. Only the blob for the "v2" exe
        // is new, so the count goes from 2 to 3.
        Assert.Equal(3, counter.Count);   // b2 fetched only its new exe's blob

        Publish("b3", "v3");
        await Install(installer, await Channel());
        Assert.Equal(["b3", "b2"], installer.Installed().Select(b => b.Id));
        Assert.False(Directory.Exists(paths.GameDir("b1")));
        Assert.False(new StateStore(paths).Load().Builds.ContainsKey("b1"));
        // The three blobs left are the shared data blob and the v2 and v3 exe blobs.
        Assert.Equal(3, installer.Store.All().Count());   // v1's exe blob collected
    }

    [Fact]
    public async Task A_manifest_whose_sha256_or_signature_does_not_match_is_refused()
    {
        Publish("b1", "v1");
        var channel = await Channel();
        var installer = Installer();

        // The channel announces another sha256.
        var wrongSha = new ChannelView
        {
            Channel = channel.Channel, Build = channel.Build, Version = channel.Version, GeometryHash = channel.GeometryHash,
            DistBaseUrl = channel.DistBaseUrl, ManifestUrl = channel.ManifestUrl, ManifestSha256 = new string('0', 64),
        };
        // The manifest itself is untouched; only the announced hash differs, and that alone makes
        // the install fail.
        await Assert.ThrowsAsync<IntegrityException>(() => Install(installer, wrongSha));

        // A key the launcher does not trust.
        var otherKey = "other:" + Convert.ToBase64String(new byte[32].Select((_, i) => (byte)i).ToArray());
        await Assert.ThrowsAsync<BadSignatureException>(() => Install(Installer(otherKey), channel));

        // The bytes changed after signing, and the channel announces their new sha256.
        var manifestFile = Path.Combine(dist, "builds", "b1", "manifest.json");
        // This edits signed content. Updating the channel to the new hash then makes the hash
        // check pass, so only the signature check can reject it.
        var tampered = File.ReadAllText(manifestFile).Replace("geo-1", "geo-2");
        File.WriteAllText(manifestFile, tampered);
        var channelFile = Path.Combine(dist, "channels", "stable.json");
        File.WriteAllText(channelFile, File.ReadAllText(channelFile)
            .Replace(channel.ManifestSha256, BlobDecoder.Sha256Hex(Encoding.UTF8.GetBytes(tampered))));
        await Assert.ThrowsAsync<BadSignatureException>(async () => await Install(installer, await Channel()));


        Assert.Empty(installer.Installed());
        // A count of zero shows that every refusal happened before any blob was requested.
        Assert.Equal(0, counter.Count);
    }

    [Fact]
    public async Task Verify_repairs_deleted_files_from_the_store_and_from_the_dist_host()
    {
        Publish("b1", "v1");
        var installer = Installer();
        var channel = await Channel();
        var build = await Install(installer, channel);
        // The manifest is read from the installed copy to find the exe's hash, which is then
        // removed from the store.
        var manifest = ManifestReader.Parse(File.ReadAllBytes(paths.ManifestPath("b1")));

        File.Delete(Path.Combine(build.Dir, "data", "a.bin"));                                      // blob still in the store
        File.Delete(build.ExePath);
        installer.Store.Delete(manifest.Files.Single(f => f.Path == "Pelralio.exe").Sha256);       // must come from the host
        // a.bin is rebuilt from the shared blob still in the store. The exe blob is fetched once
        // more, which takes the count from 2 to 3.
        var report = await installer.VerifyAsync("b1", channel.DistBaseUrl,
            new InlineProgress<InstallProgress>(_ => { }), CancellationToken.None);

        Assert.True(report.Healthy);
        // Sorted with the ordinal comparer, so the order is fixed; manifest paths use forward
        // slashes.
        Assert.Equal(["Pelralio.exe", "data/a.bin"], report.RepairedPaths.Order(StringComparer.Ordinal));
        Assert.Equal("v1", File.ReadAllText(build.ExePath));
        Assert.Equal(30_000, new FileInfo(Path.Combine(build.Dir, "data", "a.bin")).Length);
        Assert.Equal(3, counter.Count);
    }

    [Theory]
    [InlineData("../escape.txt")]
    [InlineData("data/../../escape.txt")]
    [InlineData("/etc/passwd")]
    [InlineData("C:evil")]
    [InlineData("data\\..\\..\\x")]
    [InlineData("")]
    public void PathRules_refuse_a_path_leaving_the_build(string path)
    {
        // Each case covers one way out of the build root: parent segments, a rooted path, a
        // drive-relative path, backslash separators, and an empty path.
        Assert.Throws<ManifestException>(() => PathRules.SafeJoin(root, path));
        // A plain relative path is accepted. It comes back equal to Path.Combine, so its forward
        // slash maps to the platform separator.
        Assert.Equal(Path.Combine(root, "data", "a.bin"), PathRules.SafeJoin(root, "data/a.bin"));
    }

    [Theory]
    [InlineData("schema")]
    [InlineData("files")]
    [InlineData("size")]
    [InlineData("sha")]
    [InlineData("path")]
    [InlineData("bytes")]
    public void ManifestReader_enforces_schema_and_caps(string broken)
    {
        // Defaults give a valid entry: 64 lowercase hex characters and sizes of 1. Each case then
        // breaks exactly one rule.
        ManifestFile F(string path, long size = 1, string sha = "") =>
            new() { Path = path, Size = size, Sha256 = sha == "" ? new string('a', 64) : sha, CSize = 1 };
        var files = new List<ManifestFile> { F("Pelralio.exe") };
        switch (broken)
        {
            // Together with the exe this makes MaxFiles + 1 entries, one over the cap.
            case "files": files.AddRange(Enumerable.Range(0, Manifest.MaxFiles).Select(i => F($"f{i}"))); break;
            case "size": files.Add(F("big", Manifest.MaxFileSize + 1)); break;
            // This hash has the right length but is uppercase, so the reader requires lowercase
            // hex.
            case "sha": files.Add(F("upper", sha: new string('A', 64))); break;
            case "path": files.Add(F("../x")); break;
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new Manifest
        {
            Schema = broken == "schema" ? 2 : Manifest.SchemaVersion, Build = "b1", Executable = "Pelralio.exe", Files = files,
        });
        // Appending MaxManifestBytes zero bytes pushes the input past the size cap however short
        // the JSON was.
        if (broken == "bytes") bytes = [.. bytes, .. new byte[Manifest.MaxManifestBytes]];

        Assert.Throws<ManifestException>(() => ManifestReader.Parse(bytes));
    }

    /// <summary>Counts the blob requests that reach the dist host.</summary>
    private sealed class BlobRequests() : DelegatingHandler(new SocketsHttpHandler())
    {
        /// <summary>
        /// Downloads can overlap, so the count is changed with Interlocked and read with Volatile.
        /// </summary>
        private int count;
        public int Count => Volatile.Read(ref count);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.RequestUri!.AbsolutePath.Contains("/blobs/")) Interlocked.Increment(ref count);
            return base.SendAsync(request, ct);
        }
    }
}
