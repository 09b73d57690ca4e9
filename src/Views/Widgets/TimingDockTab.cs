using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvsaZo.Localization;

namespace EvsaZo.Views.Widgets
{
    /// <summary>
    /// Lengüeta estrecha junto a la tabla de tiempos: se ve mientras la tabla se puede mostrar
    /// (en boxes) y al pulsarla la abre o la cierra.
    /// </summary>
    public class TimingDockTab : UserControl
    {
        private readonly TextBlock _arrow = new()
        {
            FontSize = 14,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        private DriversTiming? _timing;

        public TimingDockTab()
        {
            Width = 22;
            Height = 90;
            Cursor = Cursors.Hand;
            Visibility = Visibility.Collapsed;
            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x15, 0x18, 0x1E)),
                CornerRadius = new CornerRadius(0, 6, 6, 0),
                Child = _arrow
            };
            ToolTip = L.T("Tabla de tiempos");
            MouseLeftButtonUp += (_, _) => _timing?.SetExpanded(!_timing.IsExpanded);
        }

        /// <summary>Enlaza la lengüeta con la tabla y sigue sus cambios de abierta o cerrada.</summary>
        public void Initialize(DriversTiming timing)
        {
            _timing = timing;
            timing.ExpandedChanged += () => Dispatcher.Invoke(UpdateArrow);
            UpdateArrow();
        }

        /// <summary>Se muestra solo cuando la tabla puede verse y se coloca al borde derecho de su área.</summary>
        public void Refresh(MainWindow window)
        {
            if (_timing == null) return;
            Visibility = _timing.CanBeShown ? Visibility.Visible : Visibility.Collapsed;
            if (Visibility != Visibility.Visible) return;

            var size = OverlayLayout.NaturalSize(_timing);
            var at = OverlayLayout.Fit(OverlayLayout.Timing,
                window.ViewModel.Settings.GetPosition(OverlayLayout.Timing), size, window.ScreenSize);
            double left = Math.Min(at.X + Math.Max(size.Width, OverlayLayout.MinVisible.Width), window.ScreenSize.Width - Width);
            Margin = new Thickness(left, at.Y, 0, 0);
        }

        private void UpdateArrow() => _arrow.Text = _timing?.IsExpanded == true ? "◀" : "▶";
    }
}
