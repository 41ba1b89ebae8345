using System.Buffers;
using System.Security.Cryptography;
using ZstdSharp;

namespace BriroVio.Core.Distribution;

public sealed class IntegrityException(string message) : Exception(message);

/// Blob remoto -> conteúdo, com tamanho e sha256 do conteúdo conferidos
/// contra o manifesto.
public static class BlobDecoder
{
    const int BufferSize = 128 * 1024;

    /// `compressed` é o frame zstd, lido a partir da posição atual;
    /// `destination` recebe o conteúdo. Fechar os dois fica com quem chama.
    public static async Task DecodeAsync(Stream compressed, Stream destination,
        long size, string sha256, CancellationToken ct = default)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            long total = 0;
            // leaveOpen keeps the caller's compressed stream open after the decoder is disposed,
            // so the caller still owns it.
            using (var dec = new DecompressionStream(compressed, leaveOpen: true, bufferSize: 0))
            {
                while (true)
                {
                    // manifesto mentiu ou blob corrompeu: lê no máximo um byte além do tamanho, não o resto todo
                    int want = (int)Math.Min(buf.Length, size + 1 - total);
                    // want reaches zero only once total is size + 1, and the size check below then
                    // throws.
                    if (want <= 0) break;
                    int n;
                    // Decoder failures become IntegrityException, so callers handle one exception
                    // type for any bad blob; cancellation passes through unchanged.
                    try { n = await dec.ReadAsync(buf.AsMemory(0, want), ct).ConfigureAwait(false); }
                    catch (ZstdSharp.ZstdException e) { throw new IntegrityException("fluxo zstd inválido: " + e.Message); }
                    catch (InvalidDataException e) { throw new IntegrityException("fluxo zstd inválido: " + e.Message); }
                    catch (EndOfStreamException) { throw new IntegrityException("fluxo zstd cortado"); }
                    if (n == 0) break;
                    total += n;
                    hash.AppendData(buf, 0, n);
                    await destination.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                }
            }

            // Bytes were already written to destination before this check, so on any throw the
            // caller holds partial or unverified content.
            if (total != size)
                throw new IntegrityException(total > size
                    ? $"o blob tem mais bytes que os {size} do manifesto"
                    : $"tamanho {total}, esperado {size}");

            // The hex is lowercase and compared ordinally, so a manifest sha256 in uppercase never
            // matches.
            var got = Convert.ToHexStringLower(hash.GetHashAndReset());
            if (!string.Equals(got, sha256, StringComparison.Ordinal))
                throw new IntegrityException($"sha256 {got[..12]}…, esperado {sha256[..12]}…");
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }

    /// sha256 e tamanho de um fluxo, lido até o fim.
    public static async Task<(string sha256, long size)> HashAsync(Stream stream, CancellationToken ct = default)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = ArrayPool<byte>.Shared.Rent(BufferSize);
        long total = 0;
        try
        {
            int n;
            // Reads from the current position to the end of the stream; size counts only those
            // bytes.
            while ((n = await stream.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false)) > 0)
            { hash.AppendData(buf, 0, n); total += n; }
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
        return (Convert.ToHexStringLower(hash.GetHashAndReset()), total);
    }

    public static string Sha256Hex(ReadOnlySpan<byte> data) =>
        Convert.ToHexStringLower(SHA256.HashData(data));
}
