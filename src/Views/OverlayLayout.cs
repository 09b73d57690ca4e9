using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace EvsaZo.Views
{
    /// <summary>
    /// Geometría del overlay: claves, tamaños y posiciones por defecto de las
    /// pestañas y los widgets, y su escala.
    /// </summary>
    public static class OverlayLayout
    {
        // Claves usadas en la configuración guardada.
        public const string Tabs = "Overlay";
        /// <summary>
        /// These strings are keys in the saved settings, so renaming one orphans the positions
        /// already stored.
        /// </summary>
        public const string Timing = "TimingWidget";
        public const string Rival = "RivalWidget";
        public const string Undercut = "UndercutWidget";
        public const string RaceFeed = "RaceFeedWidget";
        public const string Duel = "DuelWidget";
        public const string Medal = "MedalWidget";
        public const string Rebufo = "RebufoWidget";

        /// <summary>
        /// Fixed size of the tab bar, used both for its default centring and for fitting it on
        /// screen.
        /// </summary>
        public static readonly Size TabsSize = new Size(840, 592);
        /// <summary>
        /// Fit keeps at least 200×60 on screen even when an element measures smaller or zero, so it
        /// can always be grabbed.
        /// </summary>
        public static readonly Size MinVisible = new Size(200, 60);

        /// <summary>
        /// Fractions of the centred 16:9 area (X) and of the full screen height (Y).
        /// </summary>
        private static readonly Dictionary<string, Point> DefaultFractions =
            new()
            {
                [Timing]    = new Point(0.214, 0.229),
                [Rival]     = new Point(0.352, 0.753),
                [Undercut]  = new Point(0.703, 0.583),
                [RaceFeed]  = new Point(0.789, 0.241),
                [Duel]      = new Point(0.415, 0.03),
                [Medal]     = new Point(0.41, 0.16),
                [Rebufo]    = new Point(0.83, 0.78)
            };

        /// <summary>
        /// Sitio inicial de cada widget: proporciones de un área 16:9 centrada en
        /// horizontal en la pantalla.
        /// </summary>
        public static Point Default(string key, Size screen)
        {
            // On a 3440×1440 screen the width is 2560 and offsetX is 440, so widgets keep their
            // 16:9 layout in the middle.
            double width = Math.Min(screen.Width, screen.Height * 16.0 / 9.0);
            double offsetX = (screen.Width - width) / 2.0;
            if (key == Tabs)
            {
                // Las pestañas van centradas en horizontal, a un 10,5% de la altura.
                return Round(new Point(offsetX + (width - TabsSize.Width) / 2.0, screen.Height * 0.105));
            }

            // Throws for any key other than Tabs that is missing from this table.
            Point fraction = DefaultFractions[key];
            return Round(new Point(offsetX + fraction.X * width, fraction.Y * screen.Height));
        }

        /// <summary>
        /// Posición guardada (o la de por defecto si no la hay) ajustada para que el
        /// elemento quede dentro de la pantalla.
        /// </summary>
        public static Point Fit(string key, Point saved, Size element, Size screen)
        {
            // A NaN coordinate means nothing was saved, so the default position is used.
            Point point = double.IsNaN(saved.X) || double.IsNaN(saved.Y) ? Default(key, screen) : saved;
            // Capped at the screen size so the upper bound of the clamp is never negative.
            double width = Math.Min(Math.Max(element.Width, MinVisible.Width), screen.Width);
            double height = Math.Min(Math.Max(element.Height, MinVisible.Height), screen.Height);
            return Round(new Point(
                Math.Clamp(point.X, 0, screen.Width - width),
                Math.Clamp(point.Y, 0, screen.Height - height)));
        }

        /// <summary>
        /// Instalaciones anteriores guardaban la posición del overlay y la de cada widget
        /// relativa a él: pasan a posiciones absolutas.
        /// </summary>
        public static Dictionary<string, Point> MigrateV1(double overlayLeft, double overlayTop,
            IReadOnlyDictionary<string, Point> widgets)
        {
            // Fixed offsets from the old layout: widgets were relative to the point (left−600,
            // top−10), and the tabs sat 250 px to the right of the overlay.
            var origin = new Point(overlayLeft - 600, overlayTop - 10);
            var positions = new Dictionary<string, Point>
            {
                [Tabs] = new Point(overlayLeft + 250, overlayTop)
            };
            foreach (var (key, offset) in widgets)
            {
                positions[key] = new Point(origin.X + offset.X, origin.Y + offset.Y);
            }
            return positions;
        }

        /// <summary>
        /// Unión de los monitores que la ventana cubre al menos en la proporción dada;
        /// null si no cubre ninguno.
        /// </summary>
        public static Rect? CoveredArea(IEnumerable<Rect> monitors, Rect window, double minShare)
        {
            Rect? covered = null;
            foreach (var monitor in monitors)
            {
                var inside = Rect.Intersect(monitor, window);
                // Monitors with no size are skipped to avoid a zero share. A monitor counts only
                // if the window covers at least minShare of its area.
                if (inside.IsEmpty || monitor.Width <= 0 || monitor.Height <= 0
                    || inside.Width * inside.Height < minShare * monitor.Width * monitor.Height)
                    continue;
                covered = covered is { } seen ? Rect.Union(seen, monitor) : monitor;
            }
            return covered;
        }

        /// <summary>
        /// Desplazamiento entre el área anterior y la actual si se solapan; cero si no.
        /// </summary>
        public static Vector RebaseOffset(Rect? previous, Rect now)
        {
            // A null or empty previous area, or no overlap, gives a zero offset.
            var inside = previous is { IsEmpty: false } area ? Rect.Intersect(area, now) : Rect.Empty;
            if (previous is not { } p || inside.IsEmpty || inside.Width <= 0 || inside.Height <= 0)
                return new Vector(0, 0);
            // A previous area at (1920,0) and a current one at (0,0) give (1920,0).
            return new Vector(p.Left - now.Left, p.Top - now.Top);
        }

        // ------------------------------------------------------------------
        // Escala de los widgets.
        // ------------------------------------------------------------------

        /// <summary>
        /// Limita la escala al rango permitido y la redondea a pasos de 0,05; 1 si no es
        /// un número válido.
        /// </summary>
        public static double ClampScale(double scale) =>
            double.IsNaN(scale) || double.IsInfinity(scale)
                ? 1.0
                : Math.Round(Math.Clamp(scale, MinScale, MaxScale) * 20.0) / 20.0;
        public const double MinScale = 0.60;
        public const double MaxScale = 1.60;
        public const double ScaleStep = 0.10;

        /// <summary>
        /// Escala actual de un widget; 1 si no tiene escala aplicada.
        /// </summary>
        public static double ScaleOf(FrameworkElement element) =>
            element.LayoutTransform is ScaleTransform stretch ? stretch.ScaleX : 1;

        /// <summary>
        /// Aplica la escala al widget como LayoutTransform; con escala 1 lo deja sin
        /// transformación.
        /// </summary>
        public static void ApplyScale(FrameworkElement element, double scale)
        {
            scale = ClampScale(scale);
            // Leaves the transform alone when the scale has not changed, so it does not trigger
            // another layout and SizeChanged.
            if (Math.Abs(ScaleOf(element) - scale) < 0.001) return;
            // With scale 1 it uses Identity, so ScaleOf then returns 1 as well.
            element.LayoutTransform = Math.Abs(scale - 1.0) < 0.001
                ? Transform.Identity
                : new ScaleTransform(scale, scale);
        }

        /// <summary>
        /// Tamaño medido del widget sin su margen. Si está oculto, se toma su último
        /// tamaño real por su escala.
        /// </summary>
        public static Size NaturalSize(FrameworkElement element)
        {
            // A collapsed element measures as zero, so its last ActualWidth/Height is used,
            // scaled, because ActualWidth excludes the LayoutTransform.
            if (element.Visibility == Visibility.Collapsed)
                return new Size(element.ActualWidth * ScaleOf(element), element.ActualHeight * ScaleOf(element));
            // DesiredSize includes the margin, which Place itself sets, so the margin is
            // subtracted.
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var margin = element.Margin;
            return new Size(
                Math.Max(0, element.DesiredSize.Width - margin.Left - margin.Right),
                Math.Max(0, element.DesiredSize.Height - margin.Top - margin.Bottom));
        }

        // Posiciones al píxel entero.
        private static Point Round(Point p) => new(Math.Round(p.X), Math.Round(p.Y));
    }
}
