/*
 * Immutable per-frame carousel state: two slide indices plus fade, motion and caption values.
 */
namespace BriroVio.Core.Presentation;

public readonly record struct CarouselFrame(
    int Current,
    int Next,
    double Fade,
    double CurrentMotion,
    double NextMotion,
    int Logical,
    double Progress,
    double CaptionOpacity);
