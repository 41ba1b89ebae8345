using BriroVio.Core.Distribution;

namespace BriroVio.Core.Sync;

/// <summary>
/// Baixa o blob de um arquivo do manifesto de <c>&lt;distBaseUrl&gt;/blobs/&lt;sha256&gt;</c>,
/// descomprime conferindo tamanho e sha256 (BlobDecoder) e só então o põe na loja.
/// </summary>
public sealed class BlobDownloader(HttpClient http, BlobStore store, LauncherPaths paths, string distBaseUrl,
                                   Action<string>? log)
{
    /// <summary>Garante o blob na loja; <paramref name="addBytes"/> recebe os bytes comprimidos que chegam.</summary>
    public async Task EnsureAsync(ManifestFile file, Action<long> addBytes, CancellationToken ct)
    {
        // If the blob is already stored with the expected size, no request is made and addBytes is
        // never called.
        if (store.Has(file.Sha256, file.Size)) return;
        var url = distBaseUrl.TrimEnd('/') + "/blobs/" + file.Sha256;
        Directory.CreateDirectory(paths.StoreTemp);
        // A fresh GUID per call keeps two concurrent downloads of one blob off the same temp file.
        // CreateNew fails rather than overwrite one.
        var tmp = Path.Combine(paths.StoreTemp, file.Sha256 + "." + Guid.NewGuid().ToString("N") + ".tmp");

        try
        {
            // ResponseHeadersRead streams the body instead of buffering the whole blob in memory.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // The output is closed before store.Add, so the file is complete and no longer held
            // open when it is handed over.
            await using (var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                             81920, FileOptions.Asynchronous))
            {
                var counted = new CountingStream(body, addBytes);
                await BlobDecoder.DecodeAsync(counted, output, file.Size, file.Sha256, ct).ConfigureAwait(false);
            }
            // Only reached after DecodeAsync has checked both size and sha256.
            store.Add(file.Sha256, tmp);
        }
        catch (IntegrityException e)
        {
            // Only integrity failures are logged here. HTTP and IO errors propagate without a log
            // line.
            log?.Invoke($"blob {file.Sha256[..12]}… ({file.Path}) não confere: {e.Message}");
            throw;
        }
        finally
        {
            // This also runs after a successful Add.
            BlobStore.TryDelete(tmp);
        }
    }

    /// <summary>Só leitura: repassa e conta os bytes lidos.</summary>
    private sealed class CountingStream(Stream inner, Action<long> onRead) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => Counted(inner.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
            Counted(await inner.ReadAsync(buffer, ct).ConfigureAwait(false));

        /// <summary>
        /// The array overload goes through the Memory one, so both read paths are counted.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        private int Counted(int n)
        {
            // End of stream (0) is not reported, so addBytes only ever receives positive counts.
            if (n > 0) onRead(n);
            return n;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
