/*
 * Hosts a borderless window that plays a timed backdrop carousel and mirrors each frame into a
 * caption and a row of per-slide progress indicators. The constructor builds the slide navigation
 * before it subscribes to frame events, so every fill border exists before a frame handler can
 * index it. Playback starts only once the window has opened. Each frame rewrites the caption text
 * only when the logical slide changes, while the caption's opacity, vertical offset and indicator
 * fill are set on every frame. Escape and the veil close the settings drawer through the view
 * model.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BriroVio.Core.Presentation;
using BriroVio.ViewModels;

namespace BriroVio.Views;

/// <summary>
/// The custom-chrome window: a backdrop carousel with its caption and slide
/// navigation, plus the settings drawer.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Track width in pixels; a slide's fill reaches this width when its Progress is 1.
    /// </summary>
    private const double IndicatorWidth = 48;

    private readonly MainViewModel viewModel;
    /// <summary>
    /// One fill per slide, indexed like Slides.All, so a frame's Logical index selects its fill
    /// directly.
    /// </summary>
    private readonly Border[] fills = new Border[Slides.All.Count];
    private readonly TranslateTransform captionShift = new();
    /// <summary>
    /// Starts at -1, which matches no slide index, so the first frame always loads the caption
    /// text.
    /// </summary>
    private int shownSlide = -1;

    public MainWindow()
        : this(new MainViewModel(null, new ScreenOptions(true), "dev", "https://api.launcher.example", "", null), null)
    {
    }

    public MainWindow(MainViewModel viewModel, TimeSpan? fixedAt = null)
    {
        this.viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        // The caption keeps a single transform instance, so each frame only adjusts its Y offset.
        Caption.RenderTransform = captionShift;

        BuildSlideNav();

        Carousel.FrameChanged += OnCarouselFrame;
        Carousel.Configure(Slides.Sources, Slides.CreateTimeline(), fixedAt);

        // Undecorated window, so it carries its own drag, chrome, Esc handling.
        TitleBar.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };
        MinimizeButton.Click += (_, _) => WindowState = WindowState.Minimized;
        CloseButton.Click += (_, _) => Close();
        SettingsVeil.PointerPressed += (_, _) => viewModel.SettingsOpen = false;

        // Playback begins only after the window is shown.
        Opened += (_, _) => Carousel.Start();
    }

    private void BuildSlideNav()
    {
        SlideNav.Children.Add(Arrow("ChevronLeftIcon", "Imagem anterior", () => Carousel.Previous()));
        for (var i = 0; i < fills.Length; i++)
        {
            // Copies the loop variable so each click handler keeps its own slide index.
            var index = i;
            fills[i] = new Border
            {
                Height = 6,
                Width = 0,
                CornerRadius = new CornerRadius(3),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = (IBrush)this.FindResource("GoldFillBrush")!,
            };
            var track = new Border
            {
                Width = IndicatorWidth,
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(Color.Parse("#52FFE9B0")),
                Child = fills[i],
            };
            var hit = new Border
            {
                Background = Brushes.Transparent,
                Padding = new Thickness(0, 12),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = track,
            };
            hit.PointerPressed += (_, e) =>
            {
                // Only a left press jumps to the slide; other buttons are ignored.
                if (e.GetCurrentPoint(hit).Properties.IsLeftButtonPressed) Carousel.GoTo(index);
            };
            ToolTip.SetTip(hit, Slides.All[i].Overline);
            SlideNav.Children.Add(hit);
        }
        SlideNav.Children.Add(Arrow("ChevronRightIcon", "Próxima imagem", () => Carousel.Next()));
    }

    private Button Arrow(string iconKey, string tip, Action click)
    {
        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = (Geometry)this.FindResource(iconKey)!,
            Stroke = (IBrush)this.FindResource("CreamBrush")!,
            StrokeThickness = 2.2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.None,
        };
        var button = new Button { Content = icon };
        button.Classes.Add("pill");
        button.Classes.Add("arrow");
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Applies one animation frame: the caption text is swapped only on a slide change, and the
    /// fade, offset and indicator widths follow the frame's values.
    /// </summary>
    private void OnCarouselFrame(CarouselFrame f)
    {
        if (f.Logical != shownSlide)
        {
            shownSlide = f.Logical;
            var slide = Slides.All[f.Logical];
            OverlineText.Text = slide.Overline;
            TitleText.Text = slide.Title;
            BodyText.Text = slide.Body;
        }
        Caption.Opacity = f.CaptionOpacity;
        // Ties the slide-in to the fade, e.g. opacity 0.5 gives a 7 px downward offset and opacity
        // 1 gives 0.
        captionShift.Y = (1 - f.CaptionOpacity) * 14;
        // Only the current slide shows a fill, e.g. Progress 0.25 gives 12 px, and every other
        // fill is reset to 0.
        for (var i = 0; i < fills.Length; i++)
            fills[i].Width = i == f.Logical ? IndicatorWidth * f.Progress : 0;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.Key)
        {
            case Key.Left:
                Carousel.Previous();
                e.Handled = true;
                break;
            case Key.Right:
                Carousel.Next();
                e.Handled = true;
                break;
            // Escape is marked handled only when it actually closed the drawer; otherwise it is
            // left for other handlers.
            case Key.Escape:
                if (viewModel.SettingsOpen)
                {
                    viewModel.SettingsOpen = false;
                    e.Handled = true;
                }
                break;
        }
    }

    private void OnChannelClick(object? sender, RoutedEventArgs e)
    {
        // A channel button carries its channel name in Tag; sources that are not buttons with a
        // string Tag do nothing.
        if (e.Source is Button { Tag: string channel })
            viewModel.SetChannelCommand.Execute(channel);
    }
}
