using System.Globalization;

namespace BriroVio.Services;

/// <summary>
/// A linha de comando do launcher, uma opção por flag (o README lista todas).
/// </summary>
public sealed record LaunchOptions
{
    /// <summary>--preview NAME: abre a cena de <see cref="PreviewStates"/>, sem rede nem login.</summary>
    public string? Preview { get; init; }
    public bool IsPreview => Preview is not null;
    /// <summary>--shot PATH: grava o PNG da janela e fecha.</summary>
    public string? ShotPath { get; init; }
    /// <summary>--at SECONDS: o instante do carrossel, parado.</summary>
    public double? At { get; init; }
    /// <summary>--scale N: a escala do PNG.</summary>
    public double Scale { get; init; } = 1;
    public bool NoSelfUpdate { get; init; }
    /// <summary>--auto-login dev:NAME</summary>
    public string? AutoLogin { get; init; }
    public bool AutoPlay { get; init; }
    /// <summary>--auto-exit ready|played</summary>
    public string? AutoExit { get; init; }
    /// <summary>--selftest REPORT: roda a bateria e grava o relatório.</summary>
    public string? SelfTest { get; init; }

    public static LaunchOptions Parse(string[] args)
    {
        var o = new LaunchOptions();
        for (var i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} pede um valor");
            o = args[i] switch
            {
                "--preview" => o with { Preview = Next() },
                "--shot" => o with { ShotPath = Next() },
                "--at" => o with { At = double.Parse(Next(), CultureInfo.InvariantCulture) },
                "--scale" => o with { Scale = double.Parse(Next(), CultureInfo.InvariantCulture) },
                "--no-self-update" => o with { NoSelfUpdate = true },
                "--auto-login" => o with { AutoLogin = Next() },
                "--auto-play" => o with { AutoPlay = true },
                "--auto-exit" => o with { AutoExit = Next() },
                "--selftest" => o with { SelfTest = Next() },
                _ => o,
            };
        }
        return o;
    }
}
