using Pelralio.Net;

namespace BriroVio.Core.Api;

/// <summary>
/// The line the player sees for a failed server call, in the voice of <see cref="LauncherText"/>.
/// Never the server's raw message.
/// </summary>
public static class ErrorText
{
    public static string Describe(ApiException e) => e.Status switch
    {
        0 => "Não consegui alcançar o servidor. Tente de novo em instantes.",
        401 => "Sua sessão expirou. Entre de novo.",
        403 => "O servidor não deixou esta conta fazer isso.",
        429 => e.RetryAfterSeconds is int s && s > 0
            ? $"Muitas tentativas. Tente de novo em {s} s."
            : "Muitas tentativas. Espere um pouco e tente de novo.",
        >= 500 => "O servidor está com problemas. Tente de novo em instantes.",
        _ => "O servidor recusou o pedido. Tente de novo.",
    };
}
