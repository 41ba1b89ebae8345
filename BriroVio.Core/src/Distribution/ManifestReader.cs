using System.Text.Json;
using BriroVio.Core.Sync;

namespace BriroVio.Core.Distribution;

/// <summary>O manifesto não se lê, ou passa dos limites que o <see cref="Manifest"/> declara.</summary>
public sealed class ManifestException(string message) : Exception(message);

/// <summary>Bytes já autenticados → <see cref="Manifest"/>, com esquema, tetos e caminhos conferidos.</summary>
public static class ManifestReader
{
    public static Manifest Parse(byte[] bytes)
    {
        if (bytes.Length > Manifest.MaxManifestBytes)
            throw new ManifestException($"manifesto com {bytes.Length} bytes passa do teto");
        Manifest? m;
        try { m = JsonSerializer.Deserialize<Manifest>(bytes); }
        catch (JsonException e) { throw new ManifestException("manifesto ilegível: " + e.Message); }
        if (m is null) throw new ManifestException("manifesto vazio");
        if (m.Schema != Manifest.SchemaVersion)
            throw new ManifestException($"esquema {m.Schema} do manifesto, esperado {Manifest.SchemaVersion}");
        // O id vira nome de pasta em game/: um segmento só.
        if (!PathRules.IsSafe(m.Build) || m.Build.Contains('/'))
            throw new ManifestException($"id de build inválido: {m.Build}");
        if (m.Files.Count > Manifest.MaxFiles)
            throw new ManifestException($"{m.Files.Count} arquivos passam do teto de {Manifest.MaxFiles}");
        foreach (var f in m.Files)
        {
            if (!PathRules.IsSafe(f.Path))
                throw new ManifestException($"caminho inválido: {f.Path}");
            if (f.Size < 0 || f.Size > Manifest.MaxFileSize || f.CSize < 0)
                throw new ManifestException($"tamanho fora do limite: {f.Path}");
            // O sha256 vira nome de arquivo na loja e pedaço de URL: só hex minúsculo.
            if (f.Sha256.Length != 64 || !f.Sha256.All(char.IsAsciiHexDigitLower))
                throw new ManifestException($"sha256 inválido: {f.Path}");
        }
        return m;
    }
}

/// <summary>O manifesto baixado e conferido, com os bytes e a assinatura que se guardam em disco.</summary>
public sealed record FetchedManifest(Manifest Manifest, string Sha256, byte[] Bytes, byte[] Signature);

/// <summary>
/// Baixa o manifesto do canal: os bytes têm de dar o sha256 que o canal anuncia e a assinatura
/// (<c>&lt;url&gt;.sig</c>) tem de conferir com uma chave de confiança, antes de qualquer leitura.
/// </summary>
public sealed class ManifestFetcher(HttpClient http, IReadOnlyList<TrustedKey> trusted, TimeSpan timeout)
{
    public async Task<FetchedManifest> FetchAsync(string url, string sha256, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            var bytes = await GetAsync(url, Manifest.MaxManifestBytes, cts.Token).ConfigureAwait(false);
            var got = BlobDecoder.Sha256Hex(bytes);
            if (!string.Equals(got, sha256, StringComparison.Ordinal))
                throw new IntegrityException($"o manifesto tem sha256 {got[..12]}…, o canal anuncia outro");
            var signature = await GetAsync(url + ".sig", 1024, cts.Token).ConfigureAwait(false);
            SignatureVerifier.Verify(bytes, signature, trusted);
            return new FetchedManifest(ManifestReader.Parse(bytes), got, bytes, signature);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("o manifesto não chegou a tempo");
        }
    }

    /// <summary>O corpo inteiro, mas sem passar de <paramref name="max"/> bytes.</summary>
    private async Task<byte[]> GetAsync(string url, int max, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int n;
        while ((n = await body.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + n > max) throw new ManifestException($"{url} passa de {max} bytes");
            buffer.Write(chunk, 0, n);
        }
        return buffer.ToArray();
    }
}
