/*
 * Builds the overlay window and connects the shared session, API and user services to the tab bar
 * and every widget. The window is shown only while the session is connected, the sim or one of
 * this process's windows is in the foreground, and no clip capture is running. A 500 ms dispatcher
 * timer does all the polling: each tick rechecks the foreground window, measures the monitor area
 * under the sim window, re-places the tabs and widgets through OverlayLayout.Fit, and forwards the
 * tick to the tab bar and timing widget. Settings changes re-place single widgets at once, and the
 * welcome tour only starts while manual placement is not active.
 */
using System;
using System.Collections.Generic;
using EvsaZo.Localization;
using EvsaZo.Clips;
using EvsaZo.Providers;
using EvsaZo.Services;
using EvsaZo.Views;
using EvsaZo.Views.Widgets;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using EvsaZo.ViewModels;

namespace EvsaZo
{
    /// <summary>
    /// Ventana principal del overlay.
    /// Solo aparece cuando iRacing está en primer plano.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Polled by IsIRacingForeground to find which top-level window currently has focus.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// The thread id result is ignored; only the out process id is used, to compare with this
        /// process and look up the process name.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        private DispatcherTimer _timer;
        private WidgetPlacement _placement;
        private WelcomeTour _tour;

        private IRacingSession _iracingSession;
        private IxterelApiService _ixterelApiService;
        private UserService _userService;

        /// <summary>
        /// Cached foreground state, so UpdateMainWindowVisibility runs only on transitions rather
        /// than every tick.
        /// </summary>
        private bool _iRacingInForeground;
        /// <summary>
        /// Sim window handle last seen in the foreground; it stays IntPtr.Zero until first detected
        /// and is passed to ScreenInfo.AreaOf to find the monitor area.
        /// </summary>
        private IntPtr _iracingWindow;
        /// <summary>
        /// Empty until the first accepted area; ScreenSize falls back to the window size while
        /// empty, and UpdateScreen compares against it to skip unchanged areas.
        /// </summary>
        private Rect _screen = Rect.Empty;

        public MainWindowViewModel ViewModel { get; }

        public MainWindow()
        {
            ViewModel = new MainWindowViewModel();
            InitializeComponent();
            DataContext = ViewModel;

            _iracingSession = new IRacingSession();
            _ixterelApiService = new IxterelApiService();
            // UserService takes both other services, so it has to be constructed after them.
            _userService = new UserService(_ixterelApiService, _iracingSession);

            // Escuchar cambios de posición y visibilidad en la configuración
            ViewModel.Settings.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(SettingsViewModel.OverlayLeft) || e.PropertyName == nameof(SettingsViewModel.OverlayTop))
                {
                    PlaceTabs();
                }
                else if (e.PropertyName == nameof(SettingsViewModel.ShowTimingWidget))
                {
                    if (ViewModel.Settings.ShowTimingWidget)
                    {
                        DriversTimingWidget.ShowWidget(null, null);
                    }
                    else
                    {
                        // Hiding the timing widget also deactivates the session object that every
                        // widget here shares.
                        _iracingSession.Deactivate();
                        DriversTimingWidget.Dispatcher.Invoke(() =>
                            DriversTimingWidget.Visibility = Visibility.Collapsed);
                    }
                }
                else if (e.PropertyName == nameof(SettingsViewModel.TimingWidgetLeft) ||
                         e.PropertyName == nameof(SettingsViewModel.TimingWidgetTop))
                {
                    Place(DriversTimingWidget, OverlayLayout.Timing);
                    DriversTimingWidget.PreviewPosition();
                }
                else if (e.PropertyName == nameof(SettingsViewModel.RivalWidgetLeft) ||
                         e.PropertyName == nameof(SettingsViewModel.RivalWidgetTop))
                {
                    Place(RivalWidgetControl, OverlayLayout.Rival);
                    RivalWidgetControl.PreviewPosition();
                }
                else if (e.PropertyName == nameof(SettingsViewModel.UndercutWidgetLeft) ||
                         e.PropertyName == nameof(SettingsViewModel.UndercutWidgetTop))
                {
                    Place(UndercutWidgetControl, OverlayLayout.Undercut);
                    UndercutWidgetControl.PreviewPosition();
                }
            };

            // Starts hidden; only UpdateMainWindowVisibility reveals it, once it is connected and
            // in the foreground.
            Visibility = Visibility.Hidden;

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _timer.Tick += Timer_Tick;
            _timer.Start();

            TabBarControl.Initialize(this, ViewModel, _iracingSession, _ixterelApiService, _userService);

            DriversTimingWidget.Initialize(this, _iracingSession, _ixterelApiService);
            TimingDock.Initialize(DriversTimingWidget);
            RivalWidgetControl.Initialize(this, _iracingSession, _ixterelApiService);
            UndercutWidgetControl.Initialize(this, _iracingSession);

            DuelWidgetControl.Initialize(this, _iracingSession, _ixterelApiService);
            MedalWidgetControl.Initialize(this, _iracingSession, _ixterelApiService);
            RebufoWidgetControl.Initialize(this, _iracingSession, _ixterelApiService);
            RaceFeedService.Instance.Initialize(_iracingSession);
            StreamDataService.Instance.Initialize(_iracingSession, _userService);

            // Clips: el grabador de eventos escucha la sesión
            LiveEventRecorder.Instance.Initialize(_iracingSession);

            // Sizes the window and places everything once before the first tick; it returns early
            // if no area of at least 100x100 is found.
            UpdateScreen();

            // Si cambia el tamaño de un widget se vuelve a colocar dentro del área,
            // salvo mientras se están colocando a mano.
            foreach (var (widget, key) in PlacedWidgets())
            {
                // A widget that grows is clamped back inside the area by Fit; this is skipped in
                // placement mode so a widget being dragged is not moved under the user.
                widget.SizeChanged += (_, _) => { if (!_placement.IsActive) Place(widget, key); };
            }

            ViewModel.Settings.ToggleTimingWidgetVisibilityRequested +=
                () => DriversTimingWidget.ToggleVisibility();

            // Targets are the tabs plus the same seven widgets that PlacedWidgets yields.
            _placement = new WidgetPlacement(this, PlacementLayer, ViewModel,
                new WidgetPlacement.Target(OverlayLayout.Tabs, L.T("Pestañas"), TabBarControl),
                new WidgetPlacement.Target(OverlayLayout.Timing, L.T("Tabla de tiempos"), DriversTimingWidget),
                new WidgetPlacement.Target(OverlayLayout.Rival, "Rival", RivalWidgetControl),
                new WidgetPlacement.Target(OverlayLayout.Undercut, "Undercut", UndercutWidgetControl),
                new WidgetPlacement.Target(OverlayLayout.RaceFeed, L.T("Comentarios en directo"), RaceFeedWidgetControl),
                new WidgetPlacement.Target(OverlayLayout.Duel, L.T("Duelo"), DuelWidgetControl),
                new WidgetPlacement.Target(OverlayLayout.Medal, L.T("Desafíos en juego"), MedalWidgetControl),
                new WidgetPlacement.Target(OverlayLayout.Rebufo, L.T("Rebufo, el narrador"), RebufoWidgetControl));
            ViewModel.Settings.PlaceWidgetsRequested += _placement.Enter;

            // Tour de bienvenida la primera vez.
            _tour = new WelcomeTour(this, TourLayer, ViewModel, TabBarControl, TimingDock);
            // Finishing the tour marks it complete in settings and, when requested, goes straight
            // into placement mode.
            _tour.Finished += placeNow =>
            {
                ViewModel.Settings.CompleteTour();
                if (placeNow) _placement.Enter();
            };
            ViewModel.Settings.TourRequested += () =>
            {
                // Si las pestañas aún no están visibles, queda pendiente y arranca
                // en cuanto aparezcan.
                if (!_placement.IsActive && TabBarControl.IsVisible) _tour.Start();
            };
            // Showing the tabs starts a pending tour, and hiding them closes any running tour.
            TabBarControl.IsVisibleChanged += (_, _) =>
            {
                if (TabBarControl.IsVisible) StartTourIfPending();
                else _tour.Close();
            };

            // Seeded from the current state because IsVisibleChanged reports only later changes.
            ViewModel.Settings.IsTimingWidgetVisible =
                DriversTimingWidget.Visibility == Visibility.Visible;
            DriversTimingWidget.IsVisibleChanged += (s, e) =>
            {
                ViewModel.Settings.IsTimingWidgetVisible = (bool)e.NewValue;
            };

            // Actualizar visibilidad de ventana cuando iRacing se conecta/desconecta
            _iracingSession.OnConnectionStateChanged += (bool connected) =>
            {
                // Runs the update on the window's dispatcher, which WPF requires for setting
                // Visibility, whichever thread raises the event.
                Dispatcher.Invoke(UpdateMainWindowVisibility);
            };

            // Y cuando empieza o para la captura de clips: mientras se captura,
            // el overlay se oculta.
            ClipsService.Instance.StateChanged += () =>
                Dispatcher.Invoke(UpdateMainWindowVisibility);

            // Activated only after all handlers above are attached, so the first connection change
            // reaches them.
            _iracingSession.Activate();

            if (ViewModel.Settings.ShowTimingWidget)
            {
                DriversTimingWidget.ShowWidget(null, null);
            }
        }

        /// <summary>
        /// La ventana solo se ve con iRacing conectado y en primer plano, y mientras
        /// no se esté capturando un clip.
        /// </summary>
        private void UpdateMainWindowVisibility()
        {
            // All three must hold: for example, connected and in the foreground but capturing a
            // clip gives Hidden.
            Visibility = (_iracingSession.IsConnected && _iRacingInForeground && !ClipsService.Instance.IsCapturing)
                ? Visibility.Visible
                : Visibility.Hidden;
        }

        /// <summary>
        /// Arranca el tour pendiente cuando las pestañas se hacen visibles, diferido
        /// hasta que la ventana termine su layout.
        /// </summary>
        private void StartTourIfPending()
        {
            // Nothing to do if the tour is disabled in settings, already running, or placement
            // mode is open.
            if (!ViewModel.Settings.ShowTour || _tour.IsActive || _placement.IsActive) return;
            // ContextIdle runs after the pending layout and render work, so the tab bar has its
            // final size when the tour starts.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Checked again because the tabs may have been hidden or the tour started while
                // this call was queued.
                if (TabBarControl.IsVisible && !_tour.IsActive) _tour.Start();
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// The single list of widget and key pairs used both for SizeChanged wiring and for
        /// re-placement in UpdateScreen; the tabs are left out because PlaceTabs handles them.
        /// </summary>
        private IEnumerable<(FrameworkElement widget, string key)> PlacedWidgets()
        {
            yield return (DriversTimingWidget, OverlayLayout.Timing);
            yield return (RivalWidgetControl, OverlayLayout.Rival);
            yield return (UndercutWidgetControl, OverlayLayout.Undercut);
            yield return (RaceFeedWidgetControl, OverlayLayout.RaceFeed);
            yield return (DuelWidgetControl, OverlayLayout.Duel);
            yield return (MedalWidgetControl, OverlayLayout.Medal);
            yield return (RebufoWidgetControl, OverlayLayout.Rebufo);
        }

        /// <summary>
        /// El overlay se pone sobre la ventana de iRacing: el mismo monitor, en ventana o en
        /// pantalla completa indistintamente.
        /// </summary>
        private void UpdateScreen()
        {
            // Creates the native handle even while the window is still hidden, since AreaOf needs
            // it.
            new WindowInteropHelper(this).EnsureHandle(); // HwndSource necesario
            var area = ScreenInfo.AreaOf(_iracingWindow, this);
            // Bails out when there is no area, it matches the current one, or either side is under
            // 100 px, so most 500 ms ticks do no layout work.
            if (area is not var (screenArea, sharedArea)
                || screenArea == _screen
                || screenArea.Width < 100 || screenArea.Height < 100) return;

            // El área anterior (o, la primera vez, la compartida) se guarda como
            // referencia cuando cambia el área del overlay.
            var previous = ViewModel.Settings.LayoutArea ?? sharedArea;
            if (previous != screenArea)
                ViewModel.Settings.SetLayoutArea(screenArea, previous);

            _screen = screenArea;
            Left = screenArea.Left;
            Top = screenArea.Top;
            Width = screenArea.Width;
            Height = screenArea.Height;

            // Called before any placement, with the new area's size.
            ViewModel.Settings.EnsureLayout(screenArea.Size);

            PlaceTabs();

            // Every widget is re-fitted to the new area size, not only the tabs.
            foreach (var (widget, key) in PlacedWidgets())
            {
                Place(widget, key);
            }
        }

        /// <summary>
        /// Tamaño del área donde va el overlay; mientras no se conozca, el de la ventana.
        /// </summary>
        internal Size ScreenSize =>
            _screen.IsEmpty ? new Size(Width, Height) : _screen.Size;

        /// <summary>
        /// Coloca las pestañas y, 32px por debajo (su cabecera), el cuerpo del contenido.
        /// </summary>
        private void PlaceTabs()
        {
            var pos = ViewModel.Settings.GetPosition(OverlayLayout.Tabs);
            // Fit uses the default position when the saved one has a NaN coordinate, then clamps.
            // Example: screen 1920x1080, tabs 840x592, saved (1500, 100) gives (1080, 100).
            var at = OverlayLayout.Fit(OverlayLayout.Tabs, pos, OverlayLayout.TabsSize, ScreenSize);
            TabBarControl.Margin = new Thickness(at.X, at.Y, 0, 0);
            // The content body follows the tabs, offset down by their 32 px header.
            Body.Margin = new Thickness(at.X, at.Y + 32, 0, 0);
        }

        /// <summary>
        /// Aplica la escala del widget y lo coloca dentro del área a partir de su
        /// tamaño natural.
        /// </summary>
        private void Place(FrameworkElement widget, string key)
        {
            // Scale is applied first because NaturalSize measures the element with its
            // LayoutTransform, or multiplies the actual size by the scale when it is collapsed.
            OverlayLayout.ApplyScale(widget, ViewModel.Settings.GetWidgetScale(key));
            var pos = ViewModel.Settings.GetPosition(key);
            var natural = OverlayLayout.NaturalSize(widget);
            // Example: a 300x120 widget saved at (-50, 1000) on 1920x1080 lands at (0, 960); sizes
            // below 200x60 are treated as 200x60 for clamping.
            var at = OverlayLayout.Fit(key, pos, natural, ScreenSize);
            widget.Margin = new Thickness(at.X, at.Y, 0, 0);
        }

        internal void SetTabContent(System.Windows.Controls.UserControl content)
        {
            TabContentHost.Content = content;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Any exception in a tick is discarded, and the timer keeps firing on the next
            // interval.
            try
            {
                // The foreground test runs first so visibility changes before the layout work.
                bool inForeground = IsIRacingForeground();
                if (inForeground != _iRacingInForeground)
                {
                    _iRacingInForeground = inForeground;
                    UpdateMainWindowVisibility();
                }

                // Run every tick to follow the sim window to another monitor; it is cheap when
                // nothing changed.
                UpdateScreen();

                TabBarControl.TimerTick(_iRacingInForeground);

                DriversTimingWidget.TimerTick();
                TimingDock.Refresh(this);
            }
            catch (Exception) { }
        }

        private bool IsIRacingForeground()
        {
            try
            {
                IntPtr foregroundWindow = GetForegroundWindow();
                // No focused window, as can happen while switching, counts as not in the
                // foreground.
                if (foregroundWindow == IntPtr.Zero) return false;

                IntPtr ourHwnd = new WindowInteropHelper(this).Handle;
                if (foregroundWindow == ourHwnd) return true;

                // Cualquier ventana de nuestro propio proceso cuenta como primer plano.
                GetWindowThreadProcessId(foregroundWindow, out uint foregroundPid);
                // Any other window of this process also counts, so opening one of them does not
                // hide the overlay.
                if ((int)foregroundPid == Environment.ProcessId)
                {
                    return true;
                }
                // The Process object is disposed at the end of the method.
                using var process = Process.GetProcessById((int)foregroundPid);
                // Matched by process name ignoring case; the handle is kept so UpdateScreen can
                // follow that window's monitor.
                if (string.Equals(process.ProcessName, "iRacingSim64DX11", StringComparison.OrdinalIgnoreCase))
                {
                    _iracingWindow = foregroundWindow;
                    return true;
                }

                // Mientras el servicio de clips está en marcha, las ventanas de la
                // grabadora también cuentan.
                return ClipsService.Instance.IsRunning
                    && RecorderFactory.IsRecorderProcess(process.ProcessName);
            }
            catch
            {
                // Failures such as the process exiting between the two calls, which makes
                // GetProcessById throw, count as not in the foreground.
                return false;
            }
        }
    }
}
