using Org.BouncyCastle.Math.EC.Rfc8032;

namespace BriroVio.Core.Distribution;

/// <summary>
/// Uma chave pública de confiança: <see cref="Id"/> + chave Ed25519 com 32 bytes em
/// <see cref="PublicKey"/>.
///
/// Validação de formato em <see cref="Parse"/>. Falha cedo e CLARO pra não acabar
/// confundindo "chave certa, formato errado" com "tudo bem".
/// </summary>
public sealed record TrustedKey(string Id, byte[] PublicKey)
{
    /// <summary>
    /// Converte <c>"&lt;id&gt;:&lt;base64 da chave pública&gt;"</c> em <see cref="TrustedKey"/>.
    /// </summary>
    /// <exception cref="FormatException">Se o formato não bate.</exception>
    public static TrustedKey Parse(string text)
    {
        // Split at the first colon; -1 (no colon) and 0 (empty id) are both rejected.
        var idx = text.Trim().IndexOf(':');
        if (idx <= 0)
            throw new FormatException("chave pública fora do formato (esperado <id>:<base64>)");

        // Slice the trimmed text, since idx was measured on it; leading whitespace would otherwise
        // shift both parts.
        var id = text.Trim()[..idx];
        var b64 = text.Trim()[(idx + 1)..];

        byte[] bytes;
        try { bytes = Convert.FromBase64String(b64); }
        catch (FormatException) { throw new FormatException("chave pública: base64 inválido"); }

        // Empty base64 decodes to zero bytes and fails here; only 32-byte keys pass.
        if (bytes.Length != Ed25519.PublicKeySize)
            throw new FormatException("chave pública: tamanho errado");

        return new TrustedKey(id, bytes);
    }
}
