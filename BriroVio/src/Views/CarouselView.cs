using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using BriroVio.Core.Presentation;

namespace BriroVio.Views;

public sealed class CarouselView : Control
{
    private CarouselTimeline? timeline;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private TimeSpan origin;
    private TimeSpan? fixedTime;
    private CarouselFrame frame;
    private bool running;
    private Bitmap?[] images = Array.Empty<Bitmap>();
    private CarouselFrame? manualFrom;
    private int manualTo;
    private double manualToMotion;
    private TimeSpan manualStart;
    private static readonly TimeSpan ManualFade = TimeSpan.FromMilliseconds(450);

    // Per-slide Ken-Burns geometry: (startScale, endScale, startAnchorX,
    // endAnchorX, startAnchorY, endAnchorY). The anchor biases the crop
    // across the oversized cover fit; the scale then grows or shrinks.
    private static readonly (double, double, double, double, double, double)[] Moves =
    {
        (1.00, 1.090, 0.60, 0.40, 0.50, 0.45),
        (1.090, 1.010, 0.30, 0.55, 0.40, 0.50),
        (1.020, 1.100, 0.45, 0.65, 0.60, 0.40),
        (1.100, 1.000, 0.70, 0.40, 0.45, 0.55),
    };

    public event Action<CarouselFrame>? FrameChanged;

    public int Count => timeline?.Count ?? 0;
    public CarouselFrame Frame => frame;

    public CarouselView()
    {
        IsHitTestVisible = false;
        ClipToBounds = true;
        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.HighQuality);
    }

    public void Configure(IReadOnlyList<Uri> sources, CarouselTimeline timeline, TimeSpan? fixedAt = null)
    {
        this.timeline = timeline;
        fixedTime = fixedAt;
        images = new Bitmap?[sources.Count];
        // Throws on an empty list. The first image is decoded synchronously so Paint always has a
        // fallback while the rest load.
        images[0] = Load(sources[0]);
        for (var n = 1; n < sources.Count; n++)
        {
            var index = n;
            Task.Run(() => Load(sources[index])).ContinueWith(t =>
            {
                // A failed load leaves its slot null, and Paint keeps using image 0 for it.
                if (!t.IsCompletedSuccessfully) return;
                Dispatcher.UIThread.Post(() => { images[index] = t.Result; InvalidateVisual(); });
            });
        }
        Tick();
    }

    // 1920 px of width is more than any window ever shows, and caps the
    // decode memory.
    private static Bitmap Load(Uri uri)
    {
        using var s = AssetLoader.Open(uri);
        return Bitmap.DecodeToWidth(s, 1920, BitmapInterpolationMode.HighQuality);
    }

    private TimeSpan Now => fixedTime ?? origin + clock.Elapsed;

    public void Start()
    {
        if (running || fixedTime is not null) return;
        running = true;
        // AnimationFrame drives the carousel. DispatcherTimer is backed by a
        // stopwatch with OS-timer granularity (~15 ms), which reads as stutter
        // in the cross-fade; the compositor clock is the right one.
        RequestFrame();
    }

    public void Stop() => running = false;

    private void RequestFrame()
    {
        // Not attached yet, so retry at render priority until a TopLevel exists.
        if (TopLevel.GetTopLevel(this) is { } top) top.RequestAnimationFrame(OnAnimationFrame);
        else Dispatcher.UIThread.Post(RequestFrame, DispatcherPriority.Render);
    }

    private void OnAnimationFrame(TimeSpan _)
    {
        if (!running) return;
        Tick();
        RequestFrame();
    }

    private void Tick()
    {
        if (timeline is null) return;
        var now = Now;
        frame = timeline.At(now);
        if (manualFrom is not null && now - manualStart >= ManualFade)
        {
            // Shifting origin makes Now equal SettledAt(manualTo) at this instant, so the shared
            // timeline carries on from the chosen slide's settled point instead of snapping back
            // to where the clock had run on to.
            origin = timeline.SettledAt(manualTo) - clock.Elapsed;
            manualFrom = null;
            frame = timeline.At(Now);
        }
        // During a manual fade, captions show the target slide at full opacity with zero progress.
        FrameChanged?.Invoke(manualFrom is null ? frame
            : frame with { Logical = manualTo, Progress = 0, CaptionOpacity = 1 });
        InvalidateVisual();
    }

    public void GoTo(int index)
    {
        if (timeline is null) return;
        // Wraps in both directions: with Count 4, -1 gives 3 and 4 gives 0.
        index = ((index % timeline.Count) + timeline.Count) % timeline.Count;
        var current = manualFrom is null ? frame.Logical : manualTo;
        // Only a settled, unchanged slide is a no-op; during a fade, a repeat restarts the fade
        // from the frame shown now.
        if (index == current && manualFrom is null) return;
        // During a fade, what is on screen is the old snapshot crossing to the target.
        manualFrom = manualFrom is { } old
            ? old with { Next = manualTo, NextMotion = manualToMotion, Fade = Smooth((Now - manualStart) / ManualFade) }
            : frame;
        manualTo = index;
        // The target is another image already in motion. Remember what it
        // currently renders, then ride its own motion clock to its own crop
        // instead of restarting motion 0 from up-left.
        manualToMotion = timeline.At(timeline.SettledAt(index)).CurrentMotion;
        manualStart = Now;
        if (fixedTime is not null)
        {
            // A fixed time never advances, so Now - manualStart would stay zero and the fade would
            // never finish; jump straight to the settled time with no fade.
            fixedTime = timeline.SettledAt(index);
            manualFrom = null;
        }
        Tick();
    }

    public void Next() => GoTo((manualFrom is null ? frame.Logical : manualTo) + 1);
    public void Previous() => GoTo((manualFrom is null ? frame.Logical : manualTo) - 1);

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (timeline is null || Bounds.Width <= 0 || Bounds.Height <= 0) return;
        if (manualFrom is { } old)
        {
            var pos = Smooth((Now - manualStart) / ManualFade);
            Paint(context, old.Current, old.CurrentMotion, 1);
            // The old frame's own cross-fade is still drawn, so the snapshot does not pop at the
            // start of the fade.
            if (old.Fade > 0) Paint(context, old.Next, old.NextMotion, old.Fade);
            Paint(context, manualTo, manualToMotion, pos);
            return;
        }
        Paint(context, frame.Current, frame.CurrentMotion, 1);
        if (frame.Fade > 0) Paint(context, frame.Next, frame.NextMotion, frame.Fade);
    }

    private static double Smooth(double x)
    {
        x = Math.Clamp(x, 0, 1);
        return x * x * (3.0 - 2.0 * x);
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    private void Paint(DrawingContext context, int index, double motion, double opacity)
    {
        var image = index < images.Length ? images[index] ?? images[0] : images[0];
        if (image is null || opacity <= 0) return;
        var (startScale, endScale, startX, endX, startY, endY) = Moves[index % Moves.Length];
        // The clock is linear; easing the phase makes the crossfade begin and
        // end at zero velocity, so the image reads drifting -> settling ->
        // drifting instead of gliding at constant speed through the caption.
        var t = Smooth(motion);
        var size = image.Size;
        // Cover fit: the larger ratio fills both axes. A 1920×1080 image in a 1000×1000 view
        // scales by 0.926, which is 1778 px wide.
        var scale = Math.Max(Bounds.Width / size.Width, Bounds.Height / size.Height) * Lerp(startScale, endScale, t);
        var w = size.Width * scale;
        var h = size.Height * scale;
        // w is at least the view width, so x is zero or negative. An anchor of 0 shows the left
        // edge and 1 the right: 0.6 of -778 gives -467.
        var x = (Bounds.Width - w) * Lerp(startX, endX, t);
        var y = (Bounds.Height - h) * Lerp(startY, endY, t);
        using var layer = context.PushOpacity(Math.Clamp(opacity, 0, 1));
        context.DrawImage(image, new Rect(size), new Rect(x, y, w, h));
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // A detached view stops its loop, and Start must be called again after reattaching.
        running = false;
        base.OnDetachedFromVisualTree(e);
    }
}
