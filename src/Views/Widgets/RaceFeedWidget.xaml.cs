using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvsaZo.Services;
using L = EvsaZo.Localization.L;

namespace EvsaZo.Views.Widgets;

/// <summary>Actividad de carrera estilo transmisión: placas que entran por la izquierda, se quedan un rato y se
/// desvanecen (o, en vista previa, se quedan quietas para ajustar).</summary>
public partial class RaceFeedWidget : UserControl, IPlacementPreview
{
    private static readonly Duration FadeIn = TimeSpan.FromMilliseconds(260);
    private static readonly Duration FadeOut = TimeSpan.FromMilliseconds(450);
    private static readonly Brush RestBrush = new SolidColorBrush(Color.FromRgb(0xC9, 0xD1, 0xDF));

    // Anchos de columna comunes a todas las placas, para alinear etiquetas, nombres, flechas y el resultado.
    private const double TagWidth = 108;
    private const double WhoWidth = 170;
    private const double ArrowWidth = 22;
    private const double WhomWidth = 150;
    private const double DetailWidth = 84;

    private readonly RaceFeedService _feed = RaceFeedService.Instance;
    private bool _preview;

    public RaceFeedWidget()
    {
        InitializeComponent();
        // The handler is attached for the life of the widget; every message posted outside a
        // placement preview becomes a plate with the lifetime from the current settings.
        _feed.MessagePosted += Show;
    }

    public void Show(FeedMessage message)
    {
        // During a placement preview only the still sample plates are shown.
        if (!_preview) Add(message, TimeSpan.FromSeconds(_feed.Settings.Seconds));
    }

    private void Add(FeedMessage message, TimeSpan? lifetime)
    {
        // A setting of zero or below still keeps one plate; the oldest plates leave first, so with
        // max 3 and 3 showing, one is dropped before the new one is added, leaving 3.
        int max = Math.Max(1, _feed.Settings.MaxMessages);
        while (Items.Children.Count >= max) Items.Children.RemoveAt(0);

        FrameworkElement plate = BuildPlate(message);
        // A null lifetime skips the animations and the timer, so preview plates stay fully opaque
        // until the preview ends.
        if (lifetime is null) { Items.Children.Add(plate); return; }     // vista previa: quieta y permanente

        // The plate starts 24 px to the left and transparent, then slides to 0 and fades in over
        // the same 260 ms.
        var slide = new TranslateTransform(-24, 0);
        plate.RenderTransform = slide;
        plate.Opacity = 0;
        Items.Children.Add(plate);
        plate.BeginAnimation(OpacityProperty, new DoubleAnimation(1, FadeIn));
        slide.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(0, FadeIn) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

        // Each plate owns its timer and stops it on the first tick, so every plate fades exactly
        // once after its lifetime.
        var timer = new DispatcherTimer { Interval = lifetime.Value };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            var fade = new DoubleAnimation(0, FadeOut);
            // The plate is removed only once the fade ends; if it was already evicted by the cap
            // or cleared by the preview, the removal finds nothing and changes nothing.
            fade.Completed += (_, _) => Items.Children.Remove(plate);
            plate.BeginAnimation(OpacityProperty, fade);
        };
        timer.Start();
    }

    /// <summary>Placa de transmisión: etiqueta de color + columnas comunes para que nombres, flechas y el
    /// resultado queden alineados en todos los tipos de aviso.</summary>
    private FrameworkElement BuildPlate(FeedMessage message)
    {
        // Messages involving the user always get the hot accent, whatever their kind; otherwise
        // the kind picks the colour.
        Brush accent = message.InvolvesMe ? (Brush)FindResource("BroadcastHotBrush")
            : message.Kind switch
            {
                FeedKind.OffTrack => (Brush)FindResource("BroadcastBadBrush"),
                FeedKind.FastestLap => (Brush)FindResource("BroadcastPurpleBrush"),
                FeedKind.Pit => new SolidColorBrush(Color.FromRgb(0x5A, 0x66, 0x7D)),
                FeedKind.Leader => new SolidColorBrush(Color.FromRgb(0xE8, 0xB4, 0x00)),
                _ => (Brush)FindResource("BroadcastAccentBrush")
            };
        // The result colour depends only on the kind, so a user's own off-track still shows the
        // bad colour on its result.
        Brush outcome = message.Kind switch
        {
            FeedKind.OffTrack => (Brush)FindResource("BroadcastBadBrush"),
            FeedKind.FastestLap => (Brush)FindResource("BroadcastPurpleBrush"),
            FeedKind.Pit => RestBrush,
            _ => (Brush)FindResource("BroadcastTextBrush")
        };
        // Only overtakes and leader changes draw the arrow and show the second name in full text
        // colour; other kinds show it in the rest colour.
        bool hasArrow = message.Kind is FeedKind.Overtake or FeedKind.Leader;

        var grid = new Grid();
        // The first 4 px column holds the colour strip; fixed widths keep every column aligned
        // across plates, giving each plate a width of 538 px.
        foreach (double width in new[] { 4, TagWidth, WhoWidth, ArrowWidth, WhomWidth, DetailWidth })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });

        Add(grid, 0, new Border { Background = accent });                                          // franja de color
        Add(grid, 1, new Border { Style = (Style)FindResource("BroadcastTag"), Background = accent,
            Margin = new Thickness(6, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = message.Tag, Style = (Style)FindResource("BroadcastTagText"),
                HorizontalAlignment = HorizontalAlignment.Center } });                              // etiqueta
        Add(grid, 2, Cell(message.Who, FontWeights.SemiBold, (Brush)FindResource("BroadcastTextBrush"), HorizontalAlignment.Left));
        if (hasArrow) Add(grid, 3, Cell("›", FontWeights.Bold, RestBrush, HorizontalAlignment.Center)); // flecha del adelantamiento
        Add(grid, 4, Cell(message.Whom, FontWeights.Normal, hasArrow
            ? (Brush)FindResource("BroadcastTextBrush") : RestBrush, HorizontalAlignment.Left));        // a quién
        Add(grid, 5, Cell(message.Detail, FontWeights.Bold, outcome, HorizontalAlignment.Right));       // resultado

        return new Border
        {
            Style = (Style)FindResource("BroadcastPlate"),
            Padding = new Thickness(0, 6, 12, 6), Margin = new Thickness(0, 0, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = grid
        };
    }

    /// <summary>
    /// Long text is cut with an ellipsis instead of widening its column.
    /// </summary>
    private TextBlock Cell(string text, FontWeight weight, Brush brush,
        HorizontalAlignment align = HorizontalAlignment.Left) =>
        new()
        {
            Text = text, Style = (Style)FindResource("BroadcastText"),
            FontWeight = weight, Foreground = brush, HorizontalAlignment = align,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 6, 0)
        };

    private static void Add(Grid grid, int column, UIElement element)
    {
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    // ── Vista previa de colocación (quieto y permanente, sin tickers/iRacing) ──

    public void BeginPlacementPreview()
    {
        _preview = true;
        // Live plates are cleared first so the preview shows only the samples.
        Items.Children.Clear();
        foreach (FeedMessage sample in Samples()) Add(sample, null);
    }

    public void EndPlacementPreview()
    {
        // Ending without a preview having begun leaves live plates untouched.
        if (!_preview) return;
        _preview = false;
        Items.Children.Clear();   // arranca vacío; lo poblará la carrera real
    }

    /// <summary>Mensajes de ejemplo (con nombre y adelantamientos) para previsualizar el tamaño y el aspecto.</summary>
    public static IEnumerable<FeedMessage> Samples() => new[]
    {
        new FeedMessage(FeedKind.Overtake,
            new FeedPart[] { new("Alex Mora", true), new(L.T(" adelanta a "), false), new("Nina Vidal", true),
                new(L.F(" y se coloca {0}", "P3"), false) },
            new[] { 1, 2 }, false, 0) { Who = "Alex Mora", Whom = "Nina Vidal", Detail = "P3" },
        new FeedMessage(FeedKind.OffTrack,
            new FeedPart[] { new("Tomas Ruiz", true), new(L.T(" se sale de pista") + L.F(" y pierde {0} posiciones", 10), false) },
            new[] { 3 }, false, 0) { Who = "Tomas Ruiz", Detail = L.F("−{0} pos.", 10) },
        new FeedMessage(FeedKind.Overtake,
            new FeedPart[] { new("Jaime Lago", true), new(L.T(" adelanta a "), false), new("Ivan Costa", true),
                new(L.F(" y se coloca {0}", "P5"), false) },
            new[] { 0, 4 }, true, 0) { Who = "Jaime Lago", Whom = "Ivan Costa", Detail = "P5" },
    };
}
