namespace BriroVio.Core.Presentation;

/// <summary>
/// Linha do carrossel da notícia. Tudo aqui é conta pura — sem relógio, sem imagem,
/// sem XAML — para o comportamento ser o mesmo na tela e no teste.
///
/// Cada imagem fica inteira por <c>hold</c>; entre elas, <c>fade</c> de mistura. O ciclo de um slide
/// é hold+fade, e o carrossel é a sequência desses ciclos.
/// </summary>
public sealed class CarouselTimeline
{
    private readonly double hold;
    private readonly double fade;
    private readonly double cycle;

    /// <param name="count">quantidade de imagens (mínimo 2 — com uma só não é carrossel)</param>
    /// <param name="hold">quanto tempo cada imagem fica inteira na tela</param>
    /// <param name="fade">duração da mistura entre imagens</param>
    public CarouselTimeline(int count, TimeSpan hold, TimeSpan fade)
    {
        if (count < 2)
            throw new ArgumentOutOfRangeException(nameof(count), "um carrossel precisa de pelo menos duas imagens");
        // A positive fade keeps the cycle above zero, so the divisions by cycle and fade are
        // defined.
        if (hold <= TimeSpan.Zero || fade <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(hold), "os tempos precisam ser positivos");

        Count = count;
        this.hold = hold.TotalSeconds;
        this.fade = fade.TotalSeconds;
        cycle = this.hold + this.fade;
    }

    public int Count { get; }

    /// <summary>Tempo de um ciclo completo (uma imagem inteira + a mistura que a entrega à próxima).</summary>
    public TimeSpan Cycle => TimeSpan.FromSeconds(cycle);

    /// <summary>Instante em que o slide de <paramref name="index"/> é exato (0 = início da linha).</summary>
    public TimeSpan StartOf(int index) => TimeSpan.FromSeconds(Math.Max(0, index) * cycle);

    /// <summary>
    /// Instante a partir do qual o slide de <paramref name="index"/> está assentado — o fim de
    /// sua mistura.
    /// </summary>
    public TimeSpan SettledAt(int index) => index <= 0
        ? TimeSpan.Zero
        : TimeSpan.FromSeconds(index * cycle + fade / 2);

    private static double Smooth(double x)
    {
        x = Math.Clamp(x, 0d, 1d);
        // This curve gives 0 at 0 and 1 at 1, with zero slope at both ends, so the blend starts
        // and stops without a jump.
        return x * x * (3d - 2d * x);
    }

    /// <summary>
    /// O quadro do carrossel no instante <paramref name="elapsed"/> — índice de cada imagem em
    /// cena, o quanto a mistura avançou e o progresso de movimento de cada uma.
    /// </summary>
    public CarouselFrame At(TimeSpan elapsed)
    {
        double t = Math.Max(0d, elapsed.TotalSeconds);
        double half = fade / 2;

        // Negative times are already clamped to 0 above. Using long keeps long elapsed times from
        // overflowing before the modulo.
        long abs = (long)Math.Floor(t / cycle);
        double offset = t - abs * cycle;
        int idx = (int)(abs % Count);
        double progress = Math.Clamp(offset / cycle, 0d, 1d);

        // Blends are centred on cycle boundaries and span half a fade on each side. For example,
        // with hold 4 s and fade 2 s, the cycle is 6 s, and t=5.5 gives nearest 1 with offset
        // -0.5.
        long nearest = (long)Math.Round(t / cycle);
        double mixOffset = t - nearest * cycle;

        long from, to;
        double mix;
        // The nearest >= 1 check means there is no blend around t=0. The epsilon sends exact
        // window edges to the unblended branch, where mix is 0.
        if (nearest >= 1 && Math.Abs(mixOffset) < half - 1e-9)
        {
            // Mistura viva com a imagem anterior: curva suave, plana nas duas extremidades.
            mix = Smooth((mixOffset + half) / fade);
            from = nearest - 1;
            to = nearest;
        }
        else
        {
            mix = 0d;
            from = abs;
            to = abs + 1;
        }

        // Settle is 1 outside a blend and 0 across the middle half of it. For example, mix 0.25 or
        // 0.75 gives 0, and mix 0.1 gives 0.6.
        double settle = mix <= 0d || mix >= 1d
            ? 1d
            : Math.Clamp((Math.Abs(2d * mix - 1d) - 0.5) * 2d, 0d, 1d);

        return new CarouselFrame((int)(from % Count), (int)(to % Count), mix,
            Motion(from, t), Motion(to, t), idx, progress, settle);
    }

    /// <summary>
    /// Progresso de movimento do slide de índice absoluto <paramref name="abs"/> — `0` antes da
    /// sua entrada, `1` ao fim da mistura que o entrega ao próximo.
    /// </summary>
    private double Motion(long abs, double t)
    {
        double half = fade / 2;
        // Motion runs from half a fade before this slide's boundary to half a fade after the next
        // one, so it covers both of its blends. Slide 0 starts at 0 because it has no incoming
        // blend.
        double enter = abs == 0 ? 0d : abs * cycle - half;
        double leave = (abs + 1) * cycle + half;
        return Math.Clamp((t - enter) / (leave - enter), 0d, 1d);
    }
}
