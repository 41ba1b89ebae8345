/*
 * Runs a fixed battery of checks in order and writes a plain-text report, returning 0 when every
 * check passed and 1 otherwise. Each check is a delegate handed to the local Check, which catches
 * any exception, counts it and records an ERRO line, so one failing check never stops the ones
 * after it. The checks cover JSON deserialization of the network DTOs, the body the launcher API
 * sends for the test login (captured by CapturingHandler instead of going over the network),
 * signature verification and parsing of an embedded manifest, and decoding of an embedded zstd
 * blob. They also cover a save-then-load round trip of three stores inside a fresh temporary
 * folder that is deleted afterwards. Embedded test data comes from Resource, and assertions go
 * through Guard.
 */
using Newtonsoft.Json;
using BriroVio.Core.Distribution;
using BriroVio.Core.Session;
using BriroVio.Core.Settings;
using BriroVio.Core.Sync;
using System.Net;
using System.Reflection;
using System.Text;
using Api = BriroVio.Core.Api;
using Net = Pelralio.Net;

namespace BriroVio.Services;

/// <summary>
/// Conferência rápida do pacote, chamada <c>--selftest</c>. O launcher é janela sem console, então
/// teste pelo terminal acusaria falso negativo; este roda tudo: desserialização dos DTOs, o corpo
/// do login de teste, a assinatura do manifesto do publicador e
/// o descompressor de blocos zstd streaming, contra os vetores canônicos, e o <b>guardar/recuperar</b>
/// da sessão, das configurações e do estado da instalação dentro de uma pasta temporária.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// The file at reportPath is overwritten at the end with a header line, one line per check and
    /// a summary line.
    /// </summary>
    public static int Run(string reportPath)
    {
        // The header names the running version, so a report can be matched to the build that wrote
        // it.
        var lines = new List<string> { $"launcher {AppHost.Version}" };
        var failed = 0;
        // Check runs its test synchronously and in call order; lines and failed are shared by
        // every check through the closure.
        void Check(string name, Action test)
        {
            try
            {
                test();
                // The spaces after ok line the check names up with the ERRO prefix of failed
                // checks.
                lines.Add($"ok    {name}");
            }
            catch (Exception ex)
            {
                failed++;
                // Only the exception's type name and message are kept, with no stack trace, so
                // each failure stays on one line.
                lines.Add($"ERRO  {name}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        Check("DTO: lista de provedores", () =>
        {
            var v = JsonConvert.DeserializeObject<Net.ProvidersView>("{\"providers\":[\"google\",\"dev\"]}")!;
            Guard(v.Providers.Count == 2, "esperava 2 provedores");
        });

        Check("DTO: login (data com fuso)", () =>
        {
            var v = JsonConvert.DeserializeObject<Net.TokenLogin>(
                "{\"id\":\"p\",\"nickname\":\"n\",\"token\":\"t\",\"expiresAt\":\"2030-01-01T00:00:00Z\"}")!;
            Guard(v.ExpiresAt.Year == 2030, "ano");
        });

        Check("DTO: perfil com coleção e inventário", () =>
        {
            var v = JsonConvert.DeserializeObject<Net.MeView>(
                "{\"id\":\"p\",\"nickname\":\"Marina\",\"money\":12,\"regionId\":\"baia\"," +
                "\"discovered\":{\"a\":\"2026-01-01T00:00:00Z\",\"b\":\"2026-01-02T00:00:00Z\"}," +
                "\"owned\":[\"x\"],\"baitStock\":{\"minhoca\":3},\"equipped\":{\"rod\":\"r\"}}")!;
            // A single Guard covers the dictionary, the list, the nested dictionary value and the
            // nested object, so a mismatch in any of them gives the same message.
            Guard(v.Discovered.Count == 2 && v.Owned.Count == 1 && v.BaitStock["minhoca"] == 3 && v.Equipped.Rod == "r", "campos do perfil");
        });

        Check("DTO: mundo", () =>
        {
            var v = JsonConvert.DeserializeObject<Net.WorldView>("{\"geometryHash\":\"g\",\"minClientVersion\":\"0.1.0\",\"hour\":12.5}")!;
            Guard(v.GeometryHash == "g", "geometryHash");
        });

        Check("DTO: canal e lista de canais", () =>
        {
            var c = JsonConvert.DeserializeObject<Api.ChannelView>(
                "{\"channel\":\"stable\",\"build\":\"b\",\"version\":\"1.0.0\",\"geometryHash\":\"g\",\"distBaseUrl\":\"u\",\"manifestUrl\":\"m\",\"manifestSha256\":\"s\"}")!;
            var list = JsonConvert.DeserializeObject<Api.ChannelsResponse>(
                "{\"channels\":[{\"name\":\"stable\",\"public\":true,\"build\":\"b\",\"version\":\"1.0.0\"}]}")!;
            // Single throws unless the list holds exactly one channel, which also fails the check.
            Guard(c.Build == "b" && list.Channels.Single().Name == "stable", "canal");
        });

        Check("DTO: erro da API com detalhes", () =>
        {
            var e = JsonConvert.DeserializeObject<Net.ApiErrorBody>(
                "{\"error\":{\"code\":\"rate_limited\",\"message\":\"m\",\"details\":{\"retryAfterSeconds\":7}}}")!;
            // The check is that the 7 inside details comes back out as RetryAfterSeconds.
            Guard(new Net.ApiException(429, e.Error.Code, e.Error.Message, e.Error.Details).RetryAfterSeconds == 7, "retryAfterSeconds");
        });

        Check("corpo do login de teste", () =>
        {
            var handler = new CapturingHandler("{\"id\":\"p\",\"nickname\":\"n\",\"token\":\"t\",\"expiresAt\":\"2030-01-01T00:00:00Z\"}");
            var api = new Api.LauncherApi(new HttpClient(handler), "http://x.test");
            api.DevLoginAsync("pescador").GetAwaiter().GetResult();
            // The sent body goes into the failure message so the report shows what was serialized;
            // a null Body compares unequal and concatenates as empty.
            Guard(handler.Body == "{\"name\":\"pescador\"}", "corpo enviado: " + handler.Body);
        });

        // --- decodificação e autenticidade do pacote do publicador (mesmo código do caminho real) ---
        // Read on first use inside a check, so a missing resource fails that check, not the run.
        var manifest = new Lazy<byte[]>(() => Resource("golden-manifest.json"));

        Check("assinatura Ed25519 e leitura do manifesto do publicador", () =>
        {
            // Trim drops surrounding whitespace, such as a trailing newline, from the stored key
            // text before parsing.
            var key = TrustedKey.Parse(Encoding.UTF8.GetString(Resource("golden.pub")).Trim());
            SignatureVerifier.Verify(manifest.Value, Resource("golden-manifest.json.sig"), new List<TrustedKey> { key });
            Guard(ManifestReader.Parse(manifest.Value).Files.Count > 0, "manifesto sem arquivos");
        });

        Check("manifesto adulterado é recusado", () =>
        {
            var key = TrustedKey.Parse(Encoding.UTF8.GetString(Resource("golden.pub")).Trim());
            // Cloning keeps the shared lazily loaded array intact for the other check that reads
            // it.
            var tampered = (byte[])manifest.Value.Clone();
            // Only the lowest bit of the middle byte changes: for a 1000-byte manifest, that is
            // byte 500.
            tampered[tampered.Length / 2] ^= 1;
            try
            {
                // Any exception other than BadSignatureException escapes this try and is reported
                // by Check under its own type.
                SignatureVerifier.Verify(tampered, Resource("golden-manifest.json.sig"), new List<TrustedKey> { key });
            }
            catch (BadSignatureException)
            {
                return; // esperado: a assinatura não confere
            }
            // Reaching this line means Verify returned normally for the tampered bytes.
            throw new InvalidOperationException("aceitou um manifesto adulterado");
        });

        Check("blob zstd do publicador (tamanho e SHA-256)", () =>
        {
            using var output = new MemoryStream();
            var compressed = new MemoryStream(Resource("golden-blob.zst"));
            // GetResult rethrows the task's own exception rather than an AggregateException, so
            // the report shows the decoder's error type.
            BlobDecoder.DecodeAsync(
                compressed,
                output,
                90_000,
                Encoding.UTF8.GetString(Resource("golden-blob.sha256")).Trim()).GetAwaiter().GetResult();
            Guard(output.Length == 90_000, "tamanho " + output.Length);
        });

        // --- persistência: grava e lê de volta numa pasta temporária ---
        var temp = Path.Combine(Path.GetTempPath(), "pelralio-selftest-" + Guid.NewGuid().ToString("N"));
        try
        {
            // This line is outside any Check, so an exception here leaves Run: the finally block
            // still removes the folder, but no report is written.
            var paths = new LauncherPaths(temp);

            Check("sessão guardada (DPAPI)", () =>
            {
                // Save and Load use separate store instances, so the session must come back
                // through the files under paths; its expiry is a day after the time passed to
                // Load.
                new SessionStore(paths).Save(new SavedSession(
                    "https://s.test", "tok-0123456789abcdef", "p", "Marina", DateTimeOffset.UtcNow.AddDays(1)));
                var back = new SessionStore(paths).Load("https://s.test", DateTimeOffset.UtcNow);
                Guard(back?.Nickname == "Marina", "a sessão não voltou");
            });

            Check("configurações", () =>
            {
                new SettingsStore(paths).Save(new LauncherSettings { Channel = "beta" });
                Guard(new SettingsStore(paths).Load().Channel == "beta", "canal");
            });

            Check("estado da instalação", () =>
            {
                // Unlike the two checks above, one store instance both saves and loads.
                var store = new StateStore(paths);
                var state = new InstallStateFile { Current = "b1" };
                state.Builds["b1"] = new BuildRecord { Version = "1.0.0", Executable = "Pelralio.exe" };
                store.Save(state);
                Guard(store.Load().Builds["b1"].Executable == "Pelralio.exe", "estado");
            });
        }
        finally
        {
            // Only IOException is swallowed; the recursive delete removes whatever the three
            // stores wrote.
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch (IOException) { }
        }

        lines.Add(failed == 0 ? "TUDO CERTO" : $"{failed} FALHA(S)");
        File.WriteAllLines(reportPath, lines);
        return failed != 0 ? 1 : 0;
    }

    /// <summary>Lê um recurso embutido do próprio assembly, que fica num arquivo único sem extração nenhuma.</summary>
    private static byte[] Resource(string name)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // A missing resource becomes FileNotFoundException, which the calling Check records as
        // ERRO.
        using var stream = assembly.GetManifestResourceStream("selftest/" + name)
            ?? throw new FileNotFoundException("recurso embutido ausente: " + name);
        using var output = new MemoryStream();
        // The whole resource is copied into memory, so callers get a standalone byte array.
        stream.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>Afirmação dentro da bateria; falha de condição vira "ERRO" no relatório com o motivo.</summary>
    internal static void Guard(bool condition, string what)
    {
        // The message passed as what is the text Check writes into the report.
        if (!condition) throw new InvalidOperationException(what);
    }

    /// <summary>Handler que guarda o corpo enviado e responde com um JSON fixo, sem rede.</summary>
    private sealed class CapturingHandler : HttpMessageHandler
    {
        private readonly string response;
        public CapturingHandler(string response) => this.response = response;
        public string? Body { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Body holds the request content as text, or null when the request carried no content.
            Body = request.Content == null ? null : await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Every request gets the same 200 response with the fixed JSON, whatever its URL or
            // method.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(response, Encoding.UTF8, "application/json") };
        }
    }
}
