// Stand-in for the game's build publisher: turns a folder into a published build in a dist root, the
// layout the launcher downloads from. Not the real publisher. It signs with its own TEST key
// (stubs/keys/test-publisher.key, committed on purpose, never trust it outside this machine).
//   DIST/blobs/<sha256>                    zstd of a file's content, named by the content's sha256
//   DIST/builds/<build>/manifest.json      the manifest (schema 1)
//   DIST/builds/<build>/manifest.json.sig  Ed25519 signature of manifest.json's bytes (64 raw bytes)
//   DIST/channels/<channel>.json           {"channel","build","version","geometryHash","manifestSha256"}
// Usage: PelralioServer publish --src DIR --dist DIST --build ID --version V --exe REL/PATH
//                               [--channel stable] [--geometry HASH] [--key FILE]
// It prints on stdout the "<id>:<base64>" key line for BRIROVIO_TRUSTED_KEYS.
using System.Security.Cryptography;
using System.Text.Json;
using BriroVio.Core.Distribution;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;
using ZstdSharp;

public static class Publisher
{
    public static int Run(string[] args)
    {
        var opts = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2) opts[args[i].TrimStart('-')] = args[i + 1];
        string? Opt(string name) => opts.GetValueOrDefault(name);
        if (Opt("src") is not { } src || Opt("dist") is not { } dist || Opt("build") is not { } build
            || Opt("version") is not { } version || Opt("exe") is not { } exe)
        {
            Console.Error.WriteLine("uso: PelralioServer publish --src DIR --dist DIST --build ID --version V --exe CAMINHO " +
                                    "[--channel stable] [--geometry HASH] [--key ARQUIVO]");
            return 2;
        }
        var channel = Opt("channel") ?? "stable";
        var key = Opt("key");
        var sha = Publish(src, dist, channel, build, version, Opt("geometry") ?? "geo-1", exe, key);
        Console.Error.WriteLine($"publicado: {build} ({version}) no canal {channel}, manifesto {sha}");
        Console.WriteLine(TrustedKeyLine(key));
        return 0;
    }

    /// <summary>Publishes srcDir as build into distRoot and points channel at it; returns the manifest's sha256.</summary>
    public static string Publish(string srcDir, string distRoot, string channel, string build, string version,
                                 string geometryHash, string executable, string? keyFile = null)
    {
        var blobs = Directory.CreateDirectory(Path.Combine(distRoot, "blobs")).FullName;
        var files = new List<ManifestFile>();
        foreach (var path in Directory.EnumerateFiles(srcDir, "*", SearchOption.AllDirectories)
                     .OrderBy(p => p, StringComparer.Ordinal))
        {
            string sha;
            using (var input = File.OpenRead(path)) sha = Convert.ToHexStringLower(SHA256.HashData(input));
            var blob = Path.Combine(blobs, sha);
            if (!File.Exists(blob))
            {
                var tmp = blob + ".tmp";
                using (var input = File.OpenRead(path))
                using (var output = File.Create(tmp))
                using (var zstd = new CompressionStream(output))
                    input.CopyTo(zstd);
                File.Move(tmp, blob, overwrite: true);
            }
            files.Add(new ManifestFile
            {
                Path = Path.GetRelativePath(srcDir, path).Replace('\\', '/'),
                Size = new FileInfo(path).Length,
                Sha256 = sha,
                CSize = new FileInfo(blob).Length,
            });
        }

        if (!files.Any(f => f.Path == executable))
            throw new ArgumentException($"o executável {executable} não está em {srcDir}");
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new Manifest
        {
            Schema = Manifest.SchemaVersion,
            Build = build,
            Version = version,
            CreatedAt = DateTimeOffset.UtcNow.ToString("O"),
            GeometryHash = geometryHash,
            Executable = executable,
            Files = files,
        }, new JsonSerializerOptions { WriteIndented = true });
        var (id, secret) = LoadKey(keyFile);
        var signature = new byte[Ed25519.SignatureSize];
        Ed25519.Sign(secret, 0, manifest, 0, manifest.Length, signature, 0);

        var buildDir = Directory.CreateDirectory(Path.Combine(distRoot, "builds", build)).FullName;
        File.WriteAllBytes(Path.Combine(buildDir, "manifest.json"), manifest);
        File.WriteAllBytes(Path.Combine(buildDir, "manifest.json.sig"), signature);
        var manifestSha = BlobDecoder.Sha256Hex(manifest);
        Directory.CreateDirectory(Path.Combine(distRoot, "channels"));
        File.WriteAllBytes(Path.Combine(distRoot, "channels", channel + ".json"), JsonSerializer.SerializeToUtf8Bytes(
            new { channel, build, version, geometryHash, manifestSha256 = manifestSha }));
        return manifestSha;
    }

    /// <summary>The "&lt;id&gt;:&lt;base64 public key&gt;" line the launcher trusts for this key.</summary>
    public static string TrustedKeyLine(string? keyFile = null)
    {
        var (id, secret) = LoadKey(keyFile);
        var pub = new byte[Ed25519.PublicKeySize];
        Ed25519.GeneratePublicKey(secret, 0, pub, 0);
        return id + ":" + Convert.ToBase64String(pub);
    }

    /// <summary>
    /// The key file holds one line "&lt;id&gt;:&lt;base64 32-byte secret&gt;". Without --key, the test key in
    /// stubs/keys/ (found upwards from the program). A --key file that does not exist yet is created, id = its name.
    /// </summary>
    private static (string Id, byte[] Secret) LoadKey(string? keyFile)
    {
        keyFile ??= DefaultKeyFile();
        if (!File.Exists(keyFile))
        {
            var secret = new byte[Ed25519.SecretKeySize];
            Ed25519.GeneratePrivateKey(new SecureRandom(), secret);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keyFile))!);
            File.WriteAllText(keyFile, Path.GetFileNameWithoutExtension(keyFile) + ":" + Convert.ToBase64String(secret) + "\n");
        }
        var line = File.ReadAllText(keyFile).Trim();
        var colon = line.IndexOf(':');
        return (line[..colon], Convert.FromBase64String(line[(colon + 1)..]));
    }

    private static string DefaultKeyFile()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "stubs", "keys", "test-publisher.key");
            if (File.Exists(candidate)) return candidate;
        }
        throw new FileNotFoundException("chave de teste stubs/keys/test-publisher.key não encontrada; use --key ARQUIVO");
    }
}
