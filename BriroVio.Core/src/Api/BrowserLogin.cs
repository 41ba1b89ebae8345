using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Pelralio.Net;

namespace BriroVio.Core.Api;

/// <summary>
/// Sign-in through the system browser: the server's page for the provider is opened with a
/// loopback return address and a random state, and the answer comes back to that address as
/// <c>?state=&amp;token=&amp;id=&amp;nickname=&amp;expiresAt=</c> (or <c>?state=&amp;error=</c>).
/// </summary>
public static class BrowserLogin
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Waits for the browser to come back. Ends with <see cref="TimeoutException"/> after
    /// <paramref name="timeout"/>, <see cref="OperationCanceledException"/> when
    /// <paramref name="ct"/> is cancelled, <see cref="BrowserLoginException"/> when the server
    /// answers with an error. <paramref name="api"/> is not asked anything here: the caller checks
    /// the token with it right after.
    /// </summary>
    public static async Task<TokenLogin> Run(ILauncherApi api, string server, string provider,
        Action<string> openBrowser, TimeSpan timeout, CancellationToken ct)
    {
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        using var listener = Listen(out var returnUrl);

        openBrowser($"{server.TrimEnd('/')}/v1/auth/{Uri.EscapeDataString(provider)}/start"
            + $"?redirect_uri={Uri.EscapeDataString(returnUrl)}&state={state}");

        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(timeout);
        var stop = Task.Delay(Timeout.Infinite, wait.Token);
        while (true)
        {
            var next = listener.GetContextAsync();
            if (await Task.WhenAny(next, stop).ConfigureAwait(false) != next)
            {
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException("o navegador não voltou a tempo");
            }

            var context = await next.ConfigureAwait(false);
            var query = context.Request.QueryString;
            // Anything without our state is not the answer to this sign-in, and is not waited out.
            if (query["state"] != state)
            {
                Reply(context, 400, "Este endereço não esperava esta resposta.");
                continue;
            }
            if (query["error"] is { } error)
            {
                Reply(context, 400, "O login não foi concluído. Volte ao launcher e tente de novo.");
                throw new BrowserLoginException(error);
            }

            Reply(context, 200, "Pronto! Você já pode voltar ao launcher.");
            return new TokenLogin
            {
                Token = query["token"] ?? throw new BrowserLoginException("resposta sem token"),
                Id = query["id"] ?? "",
                Nickname = query["nickname"] ?? "",
                ExpiresAt = DateTimeOffset.Parse(query["expiresAt"] ?? "", CultureInfo.InvariantCulture),
            };
        }
    }

    /// <summary>
    /// Listens on a free loopback port. The port is found with a socket first, so another process
    /// can take it in between: that case tries again.
    /// </summary>
    private static HttpListener Listen(out string returnUrl)
    {
        for (var attempt = 0; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            returnUrl = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(returnUrl);
            try
            {
                listener.Start();
                return listener;
            }
            catch (HttpListenerException) when (attempt < 5)
            {
                listener.Close();
            }
        }
    }

    private static void Reply(HttpListenerContext context, int status, string text)
    {
        var html = Encoding.UTF8.GetBytes(
            $"<!doctype html><meta charset=\"utf-8\"><title>Pelralio</title><p>{WebUtility.HtmlEncode(text)}</p>");
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = html.Length;
        context.Response.OutputStream.Write(html);
        context.Response.Close();
    }
}

/// <summary>A browser sign-in that could not be started or that the server refused.</summary>
public sealed class BrowserLoginException(string message) : Exception(message);
