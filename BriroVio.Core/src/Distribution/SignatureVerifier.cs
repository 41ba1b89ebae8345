using Org.BouncyCastle.Math.EC.Rfc8032;

namespace BriroVio.Core.Distribution;

/// <summary>A assinatura não confere com nenhuma chave de confiança.</summary>
public sealed class BadSignatureException(string message) : Exception(message);

/// <summary>Ed25519 (BouncyCastle) sobre os bytes exatos do manifesto.</summary>
public static class SignatureVerifier
{
    /// <summary>Passa se conferir com qualquer uma das chaves; senão <see cref="BadSignatureException"/>.</summary>
    public static void Verify(byte[] data, byte[] signature, IReadOnlyList<TrustedKey> keys)
    {
        if (keys.Count == 0)
            throw new BadSignatureException($"nenhuma chave de confiança configurada ({TrustedKeys.EnvironmentVariable})");
        if (signature.Length == Ed25519.SignatureSize
            && keys.Any(k => Ed25519.Verify(signature, 0, k.PublicKey, 0, data, 0, data.Length)))
            return;
        throw new BadSignatureException("a assinatura do manifesto não confere com nenhuma chave de confiança");
    }
}

/// <summary>As chaves em que o launcher confia, da variável de ambiente <see cref="EnvironmentVariable"/>.</summary>
public static class TrustedKeys
{
    /// <summary>Uma ou mais chaves <c>&lt;id&gt;:&lt;base64&gt;</c>, separadas por ';' ou espaço.</summary>
    public const string EnvironmentVariable = "BRIROVIO_TRUSTED_KEYS";

    /// <summary>Sem a variável, lista vazia: nenhum manifesto passa.</summary>
    public static IReadOnlyList<TrustedKey> FromEnvironment() =>
        (Environment.GetEnvironmentVariable(EnvironmentVariable) ?? "")
            .Split([';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(TrustedKey.Parse)
            .ToList();
}
