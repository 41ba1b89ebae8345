// Stand-in for Pelralio's game server and its distribution host: one small HttpListener program on
// 127.0.0.1 that answers every call LauncherApi makes from its own in-memory state (accounts made
// by the test sign-in, random tokens, a stand-in Google page that sends the browser straight back
// to the launcher's loopback address) and serves the publisher's output folder under /dist/.
//   PelralioServer serve --port N --dist DIR [--geometry H] [--min-client V] [--species N] [--suspend NAME]...
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BriroVio.Core.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public sealed class StubServer : IDisposable
{
    /// <summary>The same shape the launcher checks before it sends the channel header.</summary>
    private static readonly Regex ChannelName = new(@"^[a-z0-9][a-z0-9-]{0,31}$");
    private static readonly TimeSpan TokenLife = TimeSpan.FromDays(30);

    private readonly HttpListener listener;
    private readonly string dist;
    private readonly string geometryHash;
    private readonly string minClientVersion;
    private readonly int speciesTotal;
    private readonly object gate = new();
    private readonly Dictionary<string, Account> accounts = new();
    private readonly Dictionary<string, Account> tokens = new();
    private readonly HashSet<string> suspended = new();

    private sealed class Account(string id, string nickname)
    {
        public string Id { get; } = id;
        public string Nickname { get; } = nickname;
        public long Money { get; set; }
        public Dictionary<string, DateTimeOffset> Discovered { get; } = new();
    }

    public string Url { get; }

    private StubServer(HttpListener listener, string url, string dist, string geometryHash, string minClientVersion, int speciesTotal)
    {
        this.listener = listener;
        Url = url;
        this.dist = Path.GetFullPath(dist);
        this.geometryHash = geometryHash;
        this.minClientVersion = minClientVersion;
        this.speciesTotal = speciesTotal;
        _ = AcceptLoopAsync();
    }

    /// <summary>Starts listening on 127.0.0.1 (port 0: a free one) and serves <paramref name="distRoot"/>.</summary>
    public static StubServer Start(string distRoot, int port = 0, string geometryHash = "geo-1",
        string minClientVersion = "0.1.0", int speciesTotal = 64)
    {
        for (var attempt = 0; ; attempt++)
        {
            var p = port;
            if (p == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                p = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var url = $"http://127.0.0.1:{p}";
            var listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            try
            {
                listener.Start();
                return new StubServer(listener, url, distRoot, geometryHash, minClientVersion, speciesTotal);
            }
            catch (HttpListenerException) when (port == 0 && attempt < 5)
            {
                listener.Close();
            }
        }
    }

    /// <summary>From now on the account of this name is held as suspended: its token gets 403.</summary>
    public void Suspend(string name)
    {
        lock (gate) suspended.Add(name);
    }

    public void Dispose() => listener.Close();

    /// <summary><c>PelralioServer serve ...</c>: runs until the process is killed.</summary>
    public static async Task<int> Run(string[] args)
    {
        int port = 0, species = 64;
        string? distRoot = null;
        string geometry = "geo-1", minClient = "0.1.0";
        var suspend = new List<string>();
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                case "--dist": distRoot = args[i + 1]; break;
                case "--geometry": geometry = args[i + 1]; break;
                case "--min-client": minClient = args[i + 1]; break;
                case "--species": species = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                case "--suspend": suspend.Add(args[i + 1]); break;
                default: distRoot = null; i = args.Length; break;
            }
        }
        if (distRoot is null || args.Length % 2 != 0)
        {
            Console.Error.WriteLine("uso: PelralioServer serve --port N --dist DIR [--geometry H] [--min-client V] [--species N] [--suspend NOME]...");
            return 2;
        }

        using var server = Start(distRoot, port, geometry, minClient, species);
        foreach (var name in suspend) server.Suspend(name);
        Console.WriteLine($"servidor de teste em {server.Url} (dist: {server.dist})");
        await Task.Delay(Timeout.Infinite);
        return 0;
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = request.Url!.AbsolutePath;
            var route = (request.HttpMethod, path) switch
            {
                ("GET", "/v1/launcher/channel") => Channel(request),
                ("GET", "/v1/launcher/channels") => Channels(),
                ("GET", "/v1/world") => Json(new JObject
                {
                    ["geometryHash"] = geometryHash,
                    ["minClientVersion"] = minClientVersion,
                    ["hour"] = DateTime.UtcNow.TimeOfDay.TotalHours,
                }),
                ("GET", "/v1/auth/providers") => Json(new JObject { ["providers"] = new JArray("google", "dev") }),
                ("POST", "/v1/auth/dev") => DevLogin(request),
                ("GET", "/v1/auth/google/start") => GoogleStart(request, response),
                ("POST", "/v1/auth/logout") => Logout(request),
                ("GET", "/v1/me") => Me(request),
                ("GET", "/v1/species/total") => Json(new JObject { ["total"] = speciesTotal }),
                ("GET", _) when path.StartsWith("/dist/", StringComparison.Ordinal) => DistFile(path),
                _ => Error(404, "not_found", "rota desconhecida"),
            };
            response.StatusCode = route.Status;
            if (route.Body != null)
            {
                response.ContentType = route.ContentType;
                response.ContentLength64 = route.Body.Length;
                response.OutputStream.Write(route.Body);
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"{request.HttpMethod} {request.Url}: {e}");
            response.StatusCode = 500;
        }
        finally
        {
            try { response.Close(); } catch (Exception) { }
        }
    }

    private readonly record struct Answer(int Status, byte[]? Body, string ContentType = "application/json");

    private static Answer Json(JToken body, int status = 200)
        => new(status, Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));

    private static Answer Error(int status, string code, string message)
        => Json(new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } }, status);

    private Answer Channel(HttpListenerRequest request)
    {
        var name = request.Headers[LauncherApi.ChannelHeader] ?? "stable";
        if (!ChannelName.IsMatch(name)) return Error(400, "invalid_channel", "nome de canal inválido");
        var file = Path.Combine(dist, "channels", name + ".json");
        if (!File.Exists(file)) return Error(404, "unknown_channel", $"canal desconhecido: {name}");

        var published = JObject.Parse(File.ReadAllText(file));
        var build = (string?)published["build"];
        return Json(JObject.FromObject(new ChannelView
        {
            Channel = name,
            Build = build ?? "",
            Version = (string?)published["version"] ?? "",
            GeometryHash = (string?)published["geometryHash"] ?? "",
            ManifestSha256 = (string?)published["manifestSha256"] ?? "",
            DistBaseUrl = $"{Url}/dist",
            ManifestUrl = $"{Url}/dist/builds/{build}/manifest.json",
        }));
    }

    /// <summary>Read from the folder on each request, so a publish while running shows up.</summary>
    private Answer Channels()
    {
        var list = new JArray();
        var folder = Path.Combine(dist, "channels");
        if (Directory.Exists(folder))
        {
            foreach (var file in Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal))
            {
                var published = JObject.Parse(File.ReadAllText(file));
                list.Add(new JObject
                {
                    ["name"] = Path.GetFileNameWithoutExtension(file),
                    ["public"] = true,
                    ["build"] = published["build"],
                    ["version"] = published["version"],
                });
            }
        }
        return Json(new JObject { ["channels"] = list });
    }

    private Answer DistFile(string path)
    {
        var full = Path.GetFullPath(Path.Combine(dist, Uri.UnescapeDataString(path["/dist/".Length..])));
        if (!full.StartsWith(dist + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
            return Error(404, "not_found", "arquivo não publicado");
        return new Answer(200, File.ReadAllBytes(full), "application/octet-stream");
    }

    private Answer DevLogin(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        string? name;
        try { name = (string?)JObject.Parse(reader.ReadToEnd())["name"]; }
        catch (JsonException) { name = null; }
        if (string.IsNullOrWhiteSpace(name)) return Error(400, "bad_request", "informe o nome");
        return Json(SignIn(name.Trim()));
    }

    /// <summary>
    /// Stand-in for Google's page: signs in as "google-user" at once and sends the browser back to
    /// the launcher's loopback address with what BrowserLogin reads.
    /// </summary>
    private Answer GoogleStart(HttpListenerRequest request, HttpListenerResponse response)
    {
        var back = request.QueryString["redirect_uri"];
        var state = request.QueryString["state"];
        if (back is null || state is null || !back.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
            return Error(400, "bad_request", "redirect_uri (loopback) e state são obrigatórios");

        var login = SignIn("google-user");
        var query = string.Join("&", new[] { "state", "token", "id", "nickname", "expiresAt" }
            .Select(k => $"{k}={Uri.EscapeDataString(k == "state" ? state : (string)login[k]!)}"));
        response.RedirectLocation = back + (back.Contains('?') ? "&" : "?") + query;
        return new Answer(302, null);
    }

    /// <summary>Finds or makes the account of this name and gives it a new random token.</summary>
    private JObject SignIn(string name)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Account account;
        lock (gate)
        {
            if (!accounts.TryGetValue(name, out account!))
                accounts[name] = account = new Account("p-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(), name);
            tokens[token] = account;
        }
        return new JObject
        {
            ["id"] = account.Id,
            ["nickname"] = account.Nickname,
            ["token"] = token,
            ["expiresAt"] = DateTimeOffset.UtcNow.Add(TokenLife).ToString("o", CultureInfo.InvariantCulture),
        };
    }

    private Account? Caller(HttpListenerRequest request, out string? token)
    {
        var header = request.Headers["Authorization"];
        token = header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;
        lock (gate) return token != null && tokens.TryGetValue(token, out var a) ? a : null;
    }

    private Answer Me(HttpListenerRequest request)
    {
        var account = Caller(request, out _);
        if (account is null) return Error(401, "unauthorized", "sessão desconhecida ou encerrada");
        lock (gate)
        {
            if (suspended.Contains(account.Nickname)) return Error(403, "account_suspended", "conta suspensa");
            return Json(new JObject
            {
                ["id"] = account.Id,
                ["nickname"] = account.Nickname,
                ["money"] = account.Money,
                ["discovered"] = JObject.FromObject(account.Discovered),
            });
        }
    }

    private Answer Logout(HttpListenerRequest request)
    {
        if (Caller(request, out var token) is null) return Error(401, "unauthorized", "sessão desconhecida ou encerrada");
        lock (gate) tokens.Remove(token!);
        return new Answer(204, null);
    }
}
