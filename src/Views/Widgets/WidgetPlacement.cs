/*
 * Runs an on-screen placement mode over a canvas layer. Enter switches the view model to tab 0,
 * forces every widget visible, puts one dashed frame per target and a toolbar on the layer, and
 * starts a 200 ms timer. On each tick, Sync lays every frame over its widget's margin and scaled
 * size. Drags, the wheel, arrows and +/− all go through MoveTo or ChangeScale, which fit the
 * position via OverlayLayout and store position and scale through the view model's settings. Exit
 * undoes Enter: it restores each widget's recorded visibility and the previous tab, then empties
 * and hides the layer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using EvsaZo.ViewModels;

namespace EvsaZo.Views.Widgets
{
    /// <summary>
    /// Modo de colocación de los widgets. Un marco tratejado sombrea el sitio de cada uno
    /// (con su etiqueta) y se arrastra directamente sobre el juego, para poder ver lo que
    /// se está tapando. Se sale con Esc, Intro o con el botón "Listo".
    /// </summary>
    public sealed class WidgetPlacement
    {
        /// <summary>
        /// Sync never lets a frame go below this size, so a tiny or unmeasured widget still gets a
        /// frame that can be grabbed: a widget 100 wide at scale 1 gets a frame 220 wide.
        /// </summary>
        private const double MinFrameWidth = 220;
        private const double MinFrameHeight = 60;

        /// <summary>
        /// All three brushes share one orange. The fills differ only in alpha (34 versus 68), so
        /// the selected frame looks darker.
        /// </summary>
        private static readonly Brush FrameBrush = new SolidColorBrush(Color.FromRgb(255, 106, 0));
        private static readonly Brush FrameFill = new SolidColorBrush(Color.FromArgb(34, 255, 106, 0));
        private static readonly Brush SelectedFill = new SolidColorBrush(Color.FromArgb(68, 255, 106, 0));

        /// <param name="Key">Clave del ajuste de posición (<see cref="OverlayLayout"/>).</param>
        /// <param name="Label">Nombre mostrado en el marco.</param>
        /// <param name="Widget">Elemento cuya posición y tamaño se fijan.</param>
        public record Target(string Key, string Label, FrameworkElement Widget);

        private readonly Window _window;
        private readonly Canvas _layer;
        private readonly MainWindowViewModel _viewModel;
        private readonly IReadOnlyList<Target> _targets;
        private readonly DispatcherTimer _syncTimer;
        /// <summary>
        /// This holds each widget's visibility as recorded at Enter, together with its frame. Exit
        /// restores those visibilities, and Sync walks the same entries.
        /// </summary>
        private readonly Dictionary<Target, (Visibility Visibility, Grid Frame)> _state = [];
        private readonly Dictionary<Target, TextBlock> _labels = [];

        /// <summary>
        /// _selected receives keyboard moves and scaling. _dragging is non-null only between a
        /// press and the release or loss of mouse capture.
        /// </summary>
        private Target? _selected;
        private Target? _dragging;
        /// <summary>
        /// Drag positions are computed from the window point and widget margin recorded at the
        /// press, not built up step by step.
        /// </summary>
        private Point _dragStart;
        private Thickness _dragStartMargin;
        private int _previousTab;

        public WidgetPlacement(
            Window window,
            Canvas layer,
            MainWindowViewModel viewModel,
            params IReadOnlyList<Target> targets)
        {
            _window = window;
            _layer = layer;
            _viewModel = viewModel;
            _targets = targets;
            // Each tick re-lays the frames, so they follow widget size changes that happen without
            // a drag.
            _syncTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _syncTimer.Tick += (_, _) => Sync();
        }

        public bool IsActive { get; private set; }

        public void Enter()
        {
            // Without this guard, a second call would record the already forced visibilities and
            // overwrite the originals.
            if (IsActive)
                return;

            IsActive = true;
            _previousTab = _viewModel.CurrentTab;
            _viewModel.CurrentTab = 0;

            _layer.Children.Clear();
            foreach (var target in _targets)
            {
                (target.Widget as IPlacementPreview)?.BeginPlacementPreview();
                var frame = CreateInteractiveFrame(target);
                // The visibility is recorded before Sync forces every widget Visible, so Exit can
                // put back widgets that were hidden.
                _state[target] = (target.Widget.Visibility, frame);
                _layer.Children.Add(frame);
            }

            _layer.Children.Add(CreateToolbar());
            _layer.Visibility = Visibility.Visible;

            // The first target starts selected. With no targets, _selected stays null.
            _selected = _targets.FirstOrDefault();
            Sync();
            _syncTimer.Start();
            // PreviewKeyDown on the window catches keys before focused children see them.
            // Activating and focusing the window lets the keys reach it.
            _window.PreviewKeyDown += OnKeyDown;
            _window.Activate();
            _window.Focus();
        }

        public void Exit()
        {
            if (!IsActive)
                return;

            IsActive = false;
            _syncTimer.Stop();
            _window.PreviewKeyDown -= OnKeyDown;

            foreach (var (target, (visibility, _)) in _state)
            {
                target.Widget.Visibility = visibility;
                (target.Widget as IPlacementPreview)?.EndPlacementPreview();
            }

            _state.Clear();
            _labels.Clear();
            _layer.Children.Clear();
            _layer.Visibility = Visibility.Hidden;
            _viewModel.CurrentTab = _previousTab;
        }

        private Grid CreateInteractiveFrame(Target target)
        {
            // Only the Grid itself takes mouse input. The dashed Rectangle and the label badge are
            // not hit-test visible, so clicks on them reach the frame.
            var frame = new Grid { Cursor = Cursors.SizeAll, Background = FrameFill };

            frame.Children.Add(new Rectangle
            {
                Stroke = FrameBrush,
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                IsHitTestVisible = false
            });

            var label = new TextBlock
            {
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 12
            };
            // The label is kept per target so Sync can rewrite its text.
            _labels[target] = label;
            frame.Children.Add(new Border
            {
                Background = FrameBrush,
                CornerRadius = new CornerRadius(0, 0, 6, 0),
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false,
                Child = label
            });

            frame.MouseWheel += (_, e) =>
            {
                // The Tabs target cannot be scaled, so the wheel is left unhandled for it.
                if (!Scalable(target))
                    return;

                _selected = target;
                ChangeScale(target, e.Delta > 0 ? OverlayLayout.ScaleStep : -OverlayLayout.ScaleStep);
                e.Handled = true;
            };

            frame.MouseLeftButtonDown += (_, e) =>
            {
                _selected = target;
                _dragging = target;
                _dragStart = e.GetPosition(_window);
                _dragStartMargin = target.Widget.Margin;
                // Capturing the mouse keeps move and release events coming even when the pointer
                // leaves the frame.
                frame.CaptureMouse();
                Sync();
                e.Handled = true;
            };
            frame.MouseMove += (_, e) =>
            {
                if (_dragging != target)
                    return;

                // The new margin is the start margin plus the pointer offset. A start margin of
                // (100, 50) with the pointer moved +30, −10 asks for (130, 40) before fitting.
                // Saving waits for the release.
                var position = e.GetPosition(_window);
                MoveTo(
                    target,
                    _dragStartMargin.Left + (position.X - _dragStart.X),
                    _dragStartMargin.Top + (position.Y - _dragStart.Y),
                    save: false);
            };
            frame.MouseLeftButtonUp += (_, e) =>
            {
                if (_dragging != target)
                    return;

                _dragging = null;
                frame.ReleaseMouseCapture();
                Save(target);
                e.Handled = true;
            };
            // Esc or any other loss of the capture mid-drag ends the drag too, saving where the
            // widget was left; a release has already cleared _dragging and returns here.
            frame.LostMouseCapture += (_, _) =>
            {
                if (_dragging != target)
                    return;

                _dragging = null;
                Save(target);
            };

            return frame;
        }

        private void Sync()
        {
            foreach (var (target, (_, frame)) in _state)
            {
                // Hidden widgets are forced visible so they can be seen and placed. The timer
                // re-applies this on every tick.
                if (target.Widget.Visibility != Visibility.Visible)
                    target.Widget.Visibility = Visibility.Visible;

                Canvas.SetLeft(frame, target.Widget.Margin.Left);
                Canvas.SetTop(frame, target.Widget.Margin.Top);

                var scale = OverlayLayout.ScaleOf(target.Widget);
                // A widget with ActualWidth 300 at scale 1.2 gets a frame 360 wide, and never one
                // below the minimum.
                frame.Width = Math.Max(target.Widget.ActualWidth * scale, MinFrameWidth);
                frame.Height = Math.Max(target.Widget.ActualHeight * scale, MinFrameHeight);
                frame.Background = target == _selected ? SelectedFill : FrameFill;

                if (_labels.TryGetValue(target, out var label))
                {
                    // A scale of 1.1 shows "110 %". The Tabs frame shows only its name.
                    label.Text = Scalable(target)
                        ? $"✥  {target.Label}  ·  {Math.Round(scale * 100)} %"
                        : "✥  " + target.Label;
                }
            }
        }

        private static bool Scalable(Target target) =>
            target.Key != OverlayLayout.Tabs;

        private void ChangeScale(Target target, double? delta)
        {
            var current = _viewModel.Settings.GetWidgetScale(target.Key);
            // A null delta resets the scale to 1. The value SetWidgetScale returns, not the
            // requested one, is what gets applied.
            var applied = _viewModel.Settings.SetWidgetScale(target.Key, delta.HasValue ? current + delta.Value : 1);
            OverlayLayout.ApplyScale(target.Widget, applied);
            // UpdateLayout measures the new size before MoveTo re-fits the current margin, so the
            // resized widget is placed according to its new size.
            target.Widget.UpdateLayout();

            var margin = target.Widget.Margin;
            MoveTo(target, margin.Left, margin.Top, save: true);
        }

        private void MoveTo(Target target, double left, double top, bool save)
        {
            // The Tabs target is fitted with a fixed size instead of the widget's natural size.
            var size = target.Key == OverlayLayout.Tabs
                ? OverlayLayout.TabsSize
                : OverlayLayout.NaturalSize(target.Widget);

            var fitted = OverlayLayout.Fit(
                target.Key,
                new Point(left, top),
                size,
                new Size(_window.ActualWidth, _window.ActualHeight));

            // The fitted point becomes the left and top margin. Right and bottom stay 0.
            target.Widget.Margin = new Thickness(fitted.X, fitted.Y, 0, 0);
            Sync();

            if (save)
                Save(target);
        }

        private void Save(Target target)
        {
            var margin = target.Widget.Margin;
            _viewModel.Settings.SaveWidgetPosition(target.Key, margin.Left, margin.Top);
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Enter or Key.Escape)
            {
                Exit();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Tab && _targets.Count > 0)
            {
                // With nothing selected the index is −1, so the first target is chosen. With three
                // targets, index 2 wraps to 0.
                var index = _selected is null ? -1 : _targets.ToList().IndexOf(_selected);
                _selected = _targets[(index + 1) % _targets.Count];
                Sync();
                e.Handled = true;
                return;
            }

            if (_selected is null)
                return;

            // 0 on either keyboard row resets to normal size. Plus keys grow the widget by one
            // ScaleStep and minus keys shrink it by one.
            if (Scalable(_selected) && e.Key is Key.Add or Key.OemPlus or Key.Subtract or Key.OemMinus or Key.D0 or Key.NumPad0)
            {
                ChangeScale(
                    _selected,
                    e.Key is Key.D0 or Key.NumPad0
                        ? null
                        : e.Key is Key.Add or Key.OemPlus ? OverlayLayout.ScaleStep : -OverlayLayout.ScaleStep);
                e.Handled = true;
                return;
            }

            // Shift makes each arrow press move 10 px instead of 1.
            var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
            var (dx, dy) = e.Key switch
            {
                Key.Left => (-step, 0),
                Key.Right => (step, 0),
                Key.Up => (0, -step),
                Key.Down => (0, step),
                _ => (0, 0)
            };

            // Keys other than the arrows are left unhandled, so they pass on to the window.
            if (dx == 0 && dy == 0)
                return;

            var margin = _selected.Widget.Margin;
            MoveTo(_selected, margin.Left + dx, margin.Top + dy, save: true);
            e.Handled = true;
        }

        private Border CreateToolbar()
        {
            var doneButton = new Button
            {
                Content = Localization.L.T("✔  Listo"),
                Style = (Style)Application.Current.Resources["QuickButtonStyle"],
                Height = 32,
                Padding = new Thickness(16, 0, 16, 0),
                Margin = new Thickness(16, 0, 0, 0)
            };
            doneButton.Click += (_, _) => Exit();

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock
            {
                Text = Localization.L.T("Arrastra cada widget a su sitio  ·  Rueda o + / −: tamaño (0: normal)  ·  Flechas: 1 px (Mayús: 10 px)  ·  Tab: siguiente  ·  Esc: terminar"),
                Foreground = Brushes.White,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(doneButton);

            var bar = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(238, 16, 20, 34)),
                BorderBrush = FrameBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 8, 10, 8),
                Child = row
            };

            // Centrado arriba.
            bar.Loaded += (_, _) =>
            {
                // The bar is centred horizontally and clamped to 0 when it is wider than the
                // window. It sits 4 % of the height from the top: in a 1920×1080 window a 900-wide
                // bar gets left 510 and top 43.
                Canvas.SetLeft(bar, Math.Max(0, (_window.ActualWidth - bar.ActualWidth) / 2));
                Canvas.SetTop(bar, Math.Round(_window.ActualHeight * 0.04));
            };

            return bar;
        }
    }
}
