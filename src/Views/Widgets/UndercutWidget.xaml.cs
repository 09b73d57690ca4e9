using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvsaZo.Localization;
using HerboldRacing;

namespace EvsaZo.Views.Widgets
{
    /// <summary>
    /// Comparador en tiempo real para el undercut: con el pit stop real tal como va a salir y la misma
    /// parada simulada virtualmente, junto con los rivales de tu entorno y, a cada lado, los que ya han
    /// parado (el undercut ajeno) o se quedarían en la pista si tú pararas ya.
    /// </summary>
    /// <remarks>
    /// No calcula nada por su cuenta: la decisión vive en <see cref="UndercutTracker"/>. Este UserControl
    /// se limita a juntar los inputs de cada telemetría y pintar la <see cref="UndercutView"/>.
    /// </remarks>
    public partial class UndercutWidget : UserControl, IPlacementPreview
    {
        /// <summary>
        /// These brushes are looked up once, when the type is first used, so the resources must
        /// already be in Application.Resources by then.
        /// </summary>
        private static readonly Brush Good = (Brush)Application.Current.Resources["BroadcastGoodBrush"];
        private static readonly Brush Bad = (Brush)Application.Current.Resources["BroadcastBadBrush"];
        private static readonly Brush Muted = (Brush)Application.Current.Resources["BroadcastMutedBrush"];
        private static readonly Brush Hot = (Brush)Application.Current.Resources["BroadcastHotBrush"];
        private static readonly Brush Text = (Brush)Application.Current.Resources["BroadcastTextBrush"];
        private static readonly TimeSpan UpdateInterval = TimeSpan.FromMilliseconds(500);

        private MainWindow _mainWindow;
        private EvsaZo.Providers.IRacingSession _session;
        private readonly UndercutTracker _tracker = new UndercutTracker();

        private int _myCarIdx = -1;
        private string _myClass = "";
        private bool _isRace;
        private double _lapTime;
        private string _sessionKey = "";
        private DateTime _lastUpdate = DateTime.MinValue;
        private bool _dismissed;
        private bool _previewing;
        private IRacingSdkSessionInfo _lastSessionInfo;
        private System.Windows.Threading.DispatcherTimer _previewTimer;

        public UndercutWidget()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hace visible la tarjeta durante un segundo para ver dónde queda colocada.
        /// </summary>
        public void PreviewPosition()
        {
            // The preview does nothing while the card is already showing, so it never hides a live
            // card after one second.
            if (Visibility == Visibility.Visible) return;
            Visibility = Visibility.Visible;
            _previewTimer?.Stop();
            _previewTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // The timer clears itself so that a later preview creates a fresh one.
            _previewTimer.Tick += (_, _) => { _previewTimer?.Stop(); _previewTimer = null; Visibility = Visibility.Hidden; };
            _previewTimer.Start();
        }

        public void Initialize(MainWindow mainWindow, EvsaZo.Providers.IRacingSession session)
        {
            _mainWindow = mainWindow;
            _session = session;
            _session.OnSessionUpdated += OnSessionUpdated;
            _session.OnTelemetryUpdated += OnTelemetryUpdated;
            _session.OnContextChanged += (isOnTrack, _) =>
            {
                // Al salir de pista se oculta.
                if (!isOnTrack && !_previewing)
                    Dispatcher.Invoke(() => Visibility = Visibility.Hidden);
            };
        }

        private void OnSessionUpdated(IRacingSdkSessionInfo info)
        {
            _lastSessionInfo = info;
            var drivers = info?.DriverInfo?.Drivers;
            if (drivers == null) return;

            // The player's car is found by user ID. If it is absent from this update, the previous
            // car index and class are kept.
            var me = drivers.FirstOrDefault(d => d.UserID == info.DriverInfo.DriverUserID);
            if (me != null)
            {
                _myCarIdx = me.CarIdx;
                _myClass = me.CarClassShortName ?? "";
            }
        }

        private void OnTelemetryUpdated(IRacingSdkData data)
        {
            // Nothing is computed while the widget is turned off in settings.
            if (!_mainWindow.ViewModel.Settings.ShowUndercutWidget) return;
            if (!_session.IsOnTrack || _myCarIdx < 0) return;
            var drivers = _lastSessionInfo?.DriverInfo?.Drivers;
            if (drivers == null) return;

            try
            {
                int sessionNum = data.GetInt("SessionNum");
                var sessions = _lastSessionInfo.SessionInfo?.Sessions;
                // SessionNum is bounds-checked before indexing, so an out-of-range value reads as
                // "not a race" instead of throwing.
                _isRace = sessions != null && sessionNum >= 0 && sessionNum < sessions.Count
                          && string.Equals(sessions[sessionNum].SessionType, "Race", StringComparison.OrdinalIgnoreCase);
                // The key changes with the subsession or session number, which lets the tracker
                // tell one race apart from another.
                _sessionKey = $"{_lastSessionInfo.WeekendInfo?.SubSessionID}/{sessionNum}";
            }
            catch { return; }

            if (!_isRace) return;
            UpdateLapTime(data);

            var cars = new List<UndercutCar>();
            foreach (var d in drivers)
            {
                // The pace car and entries with no user name are skipped.
                if (d.CarIdx < 0 || string.IsNullOrEmpty(d.UserName) || d.CarIsPaceCar == 1) continue;
                // Otras clases van su propia carrera: la posición absoluta de overall no tiene sentido aquí.
                if (d.CarIdx != _myCarIdx && d.CarClassShortName != _myClass) continue;

                cars.Add(new UndercutCar(
                    d.CarIdx,
                    d.UserName,
                    data.GetInt("CarIdxLap", d.CarIdx),
                    Math.Clamp(data.GetFloat("CarIdxLapDistPct", d.CarIdx), 0f, 1f),
                    data.GetBool("CarIdxOnPitRoad", d.CarIdx)
                ));
            }

            // This is read before Update so the inactive-to-active change is caught on the same
            // tick that starts a stop.
            bool wasActive = _tracker.IsActive;
            // SessionTime is passed so the tracker can time the stop.
            var view = _tracker.Update(_sessionKey, data.GetDouble("SessionTime"), _myCarIdx, _lapTime, cars);

            // Un nuevo stop rinde el aviso: reaparece aunque lo hubieras cerrado con la X.
            if (_tracker.IsActive && !wasActive) _dismissed = false;

            if (view == null)
            {
                // The card is hidden only on the tick the tracker stops producing a view after
                // being active. The placement preview stays up.
                if (wasActive && !_previewing)
                    Dispatcher.BeginInvoke(new Action(() => Visibility = Visibility.Hidden));
                return;
            }

            // Repaints are throttled to one every 500 ms. _lastUpdate moves only when a paint is
            // queued, so dismissed or preview ticks do not delay the next real one.
            if (_dismissed || _previewing || DateTime.Now - _lastUpdate < UpdateInterval) return;
            _lastUpdate = DateTime.Now;

            Dispatcher.BeginInvoke(new Action(() => Show(view)));
        }

        private void UpdateLapTime(IRacingSdkData data)
        {
            float best = data.GetFloat("CarIdxBestLapTime", _myCarIdx);
            float last = data.GetFloat("CarIdxLastLapTime", _myCarIdx);
            // The best lap is used only between 20 and 600 s, which keeps out zero or placeholder
            // values. The last lap is a fallback only while no lap time is known yet, so it never
            // replaces a valid earlier value.
            if (best > 20f && best < 600f)
                _lapTime = best;
            else if (_lapTime <= 0 && last > 20f && last < 600f)
                _lapTime = last;
        }

        private void Show(UndercutView v)
        {
            // The pit loss is always shown with a minus sign, as time given away.
            TxtPitLoss.Text = "−" + Seconds(v.PitLossSeconds);
            TxtEntryPos.Text = v.EntryPosition > 0 ? $"P{v.EntryPosition}" : "—";
            TxtRealPos.Text = $"P{v.MyRealPosition}";
            TxtVirtPos.Text = $"P{v.MyVirtualPosition}";
            TxtMyPos.Text = $"P{v.MyVirtualPosition}";
            TxtMyName.Text = v.MyName;

            // Ganancia respecto al momento de parar (no respecto a tu posición real).
            int gain = (v.EntryPosition > 0 ? v.EntryPosition : v.MyRealPosition) - v.MyVirtualPosition;
            // Positive means places gained (shown green), negative means places lost (red), and
            // zero uses the plain text colour.
            TxtVirtPos.Foreground = gain > 0 ? Good : gain < 0 ? Bad : Text;
            GainBadge.Background = gain > 0 ? Good : gain < 0 ? Bad : Muted;
            TxtGain.Text = gain > 0 ? $"▲ {gain}" : gain < 0 ? $"▼ {-gain}" : "=";
            GainBadge.ToolTip = gain > 0 ? L.F("Ganas {0} posiciones respecto a cuando paraste", gain)
                               : gain < 0 ? L.F("Pierdes {0} posiciones respecto a cuando paraste", -gain)
                               : L.T("Misma posición que cuando paraste");

            ShowRival(v.Ahead, RowAhead, TxtAheadPos, TxtAheadName, TxtAheadGap, AheadBadge, TxtAheadBadge, "+");
            ShowRival(v.Behind, RowBehind, TxtBehindPos, TxtBehindName, TxtBehindGap, BehindBadge, TxtBehindBadge, "−");

            TxtPending.Text = v.RivalsToStop == 0 ? L.T("Nadie a tiro por parar")
                            : v.RivalsToStop == 1 ? L.T("1 rival a tiro por parar")
                            : L.F("{0} rivales a tiro por parar", v.RivalsToStop);

            // Un punto por vuelta mostrada; los de las vueltas desde el stop quedan apagados.
            LapDots.Children.Clear();
            for (int i = 0; i < v.LapsShown; i++)
            {
                // A dot is lit unless it belongs to a lap since the stop, and it is dimmed
                // otherwise. With LapsShown 5 and LapsSinceStop 2, dots 0–2 are lit and 3–4 are
                // dimmed. A negative LapsSinceStop is clamped to 0, so every dot stays lit.
                bool lit = i < v.LapsShown - Math.Max(0, v.LapsSinceStop);
                LapDots.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 6, Height = 6,
                    Margin = new Thickness(3, 0, 0, 0),
                    Fill = lit ? (Brush)Application.Current.Resources["BroadcastAccentBrush"] : Muted,
                    Opacity = lit ? 1 : 0.35
                });
            }

            Visibility = Visibility.Visible;
        }

        private static void ShowRival(UndercutRow? row, Border container, TextBlock pos, TextBlock name,
                                      TextBlock gap, Border badge, TextBlock badgeText, string sign)
        {
            // With no rival on that side, the row collapses and takes no space.
            if (row is not UndercutRow r)
            {
                container.Visibility = Visibility.Collapsed;
                return;
            }

            container.Visibility = Visibility.Visible;
            pos.Text = $"P{r.Position}";
            name.Text = r.Name;
            // The sign is passed in: "+" for the car ahead and "−" for the car behind.
            gap.Text = sign + Seconds(r.GapSeconds);

            // Con el stop compensando, lo relevante de cada rival es si ya paró o se quedará fuera.
            badgeText.Text = r.HasToStop ? L.T("POR PARAR") : L.T("YA PARÓ");
            badgeText.Foreground = r.HasToStop ? Brushes.White : Muted;
            // A new translucent brush is built on each call, with alpha 51 of 255, about 20 %.
            badge.Background = r.HasToStop ? Hot : new SolidColorBrush(System.Windows.Media.Color.FromArgb(51, 168, 179, 199));
        }

        /// <summary>Segundos con un decimal, p. ej. «21.3 s».</summary>
        private static string Seconds(double s) => s.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s";

        /// <summary>Datos falsos para colocar el widget en el modo de posicionamiento.</summary>
        public void BeginPlacementPreview()
        {
            _previewing = true;
            // _previewing is set first so incoming telemetry neither repaints nor hides these
            // sample values.
            Show(new UndercutView(
                24.6,
                8, 6, 10,
                L.T("Tú"),
                new UndercutRow(5, L.T("Rival delante"), 1.8, true),
                new UndercutRow(7, L.T("Rival detrás"), 3.4, false),
                2, 1, UndercutTracker.LapsShown));
        }

        public void EndPlacementPreview()
        {
            _previewing = false;
            Visibility = Visibility.Hidden;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // El aviso ya no es útil; vuelve cuando haya un nuevo stop que contar.
            _dismissed = true;
            // The next stop clears _dismissed in OnTelemetryUpdated.
            Visibility = Visibility.Hidden;
        }
    }
}
