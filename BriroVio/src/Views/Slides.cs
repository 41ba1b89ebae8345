using BriroVio.Core.Presentation;

namespace BriroVio.Views;

/// The launcher's carousel of in-game scenes.
public static class Slides
{
    /// <summary>
    /// How long each slide stays fully visible before the crossfade to the next one starts.
    /// </summary>
    public static readonly TimeSpan Hold = TimeSpan.FromSeconds(6.5);
    public static readonly TimeSpan Fade = TimeSpan.FromSeconds(1.4);

    /// The crossfade timeline for the carousel: one slide per entry, each
    /// held and then faded into the next.
    public static CarouselTimeline CreateTimeline() => new(All.Count, Hold, Fade);

    /// <summary>
    /// Entry order is carousel order, and `Sources` is built index for index from it. This field
    /// must stay above `Sources`, because static initializers run in textual order and `Sources`
    /// would otherwise read a null `All`.
    /// </summary>
    public static readonly IReadOnlyList<Slide> All = new[]
    {
        new Slide("01-baia-dourada", "BAÍA DOURADA", "Lance a linha\nao pôr do sol",
            "O dia passa no mundo todo: a luz da baía muda a cada hora, e a pescaria acompanha."),
        new Slide("02-ilhas", "ILHAS", "Navegue entre\nas ilhas",
            "Embarque no seu bote e descubra novos cantos do mar para pescar."),
        new Slide("03-cerejeiras", "RECANTO DAS CEREJEIRAS", "Pesque entre\nas cerejeiras",
            "Cada região tem o seu jeito, os seus peixes e a sua paisagem."),
        new Slide("04-lanternas", "NOITE DE LANTERNAS", "Quando as\nlanternas acendem",
            "O porto ganha uma luz âmbar e a noite fica ainda mais bonita para pescar."),
        new Slide("05-chuva", "CHUVA NA BAÍA", "Até a chuva\ntem o seu charme",
            "Equipe a vara, a carretilha e a isca certas e encare o tempo que vier."),
    };

    public static IReadOnlyList<Uri> Sources { get; } = All
        .Select(s => new Uri($"avares://BriroVio/Assets/Carousel/{s.Image}.jpg"))
        .ToList();
}

/// One carousel slide: the image's file name under Assets/Carousel and its caption.
public sealed record Slide(string Image, string Overline, string Title, string Body);
