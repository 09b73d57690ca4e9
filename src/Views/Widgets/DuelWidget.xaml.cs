/*
 * Shows an in-race duel card comparing the player with one rival of the same class, driven by the
 * session's session-info and telemetry events. Session updates cache the player's car index,
 * identity, class, estimated class lap time, series and the session info itself. Telemetry
 * updates, throttled to one sample per SampleInterval, filter the field into DuelCar records and
 * hand them to DuelTracker, which returns the rival, gap and trend. Each new rival starts one
 * head-to-head request and one weekly-stats request whose replies land in two dictionaries guarded
 * by locks, and the render is queued onto the UI thread. A placement preview draws the same card
 * from fixed sample values and blocks live updates while it is on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvsaZo.Models;
using EvsaZo.Services;
using HerboldRacing;
using System.Text.Json;
using EvsaZo.Providers;
using EvsaZo.Localization;

namespace EvsaZo.Views.Widgets
{
    public partial class DuelWidget : System.Windows.Controls.UserControl, IPlacementPreview
    {
        /// <summary>
        /// Looks up a brush in the application resources by key; the cast throws if the resource
        /// under that key is not a Brush.
        /// </summary>
        private static Brush Res(string key) =>
            (Brush)System.Windows.Application.Current.Resources[key];

        /// <summary>
        /// IsRacing compares SessionState against this value, so the card stays hidden in any other
        /// session state.
        /// </summary>
        private const int SessionStateRacing = 4; // irsdk_StateRacing: ya está rodando

        private readonly DuelTracker _tracker = new DuelTracker();
        /// <summary>
        /// Presence of the key, not its value, is what stops a second request, so a failed or
        /// unparsable reply leaves null and that rival is not asked for again.
        /// </summary>
        private readonly Dictionary<int, HeadToHead?> _h2h = new(); // null = pidiendo
        /// <summary>
        /// Keyed by the string built in WeekKey, for example "1234/4500/3/74".
        /// </summary>
        private readonly Dictionary<string, DriverWeekStats?> _week = new(); // ídem
        private static readonly TimeSpan SampleInterval = TimeSpan.FromMilliseconds(250);
        private MainWindow _mainWindow;
        private IRacingSession _session;
        private IxterelApiService _api;
        private IRacingSdkSessionInfo _info;
        private int _myCarIdx = -1;
        private int _myCustId;
        private string _myClass = "";
        private string _myName = "";
        private int _seriesId;
        /// <summary>
        /// Fallback reference lap used by LapTime when the player's own best lap is not plausible.
        /// </summary>
        private float _classLapTime;
        /// <summary>
        /// Last rival returned by the tracker, copied by the close button into _dismissedRival.
        /// </summary>
        private int _currentRival = -1;
        private int _dismissedRival = -1;
        private System.DateTime _lastSample;
        /// <summary>
        /// Example: a trend of -0.03 s per lap shows as stable, while -0.3 shows as closing.
        /// </summary>
        private const double Stable = 0.05; // s/vuelta que cuenta como estable

        /// <summary>
        /// While true, telemetry is ignored and neither Hide nor the off-track handler collapses
        /// the card.
        /// </summary>
        private bool _previewing;
        private System.Windows.Threading.DispatcherTimer _previewTimer;

        public DuelWidget()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must run before any event can reach the widget, because the handlers read the fields set
        /// here.
        /// </summary>
        public void Initialize(
            MainWindow mainWindow,
            IRacingSession session,
            IxterelApiService api)
        {
            _mainWindow = mainWindow;
            _session = session;
            _api = api;
            session.OnSessionUpdated += OnSessionUpdated;
            session.OnTelemetryUpdated += OnTelemetryUpdated;
            session.OnContextChanged += (onTrack, _) =>
            {
                if (!onTrack && !_previewing)
                {
                    // Invoke runs the collapse on the UI thread and waits until it is applied.
                    Dispatcher.Invoke(() => Visibility = Visibility.Collapsed);
                }
            };
        }

        public void PreviewPosition()
        {
            // A visible card already shows where it sits; during a preview Show has set it visible
            // too, so repeat calls return here until the preview ends.
            if (Visibility == Visibility.Visible)
            {
                return;
            }

            BeginPlacementPreview();
            // Any earlier timer is stopped so only one pending tick can end the preview.
            _previewTimer?.Stop();
            _previewTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = System.TimeSpan.FromSeconds(1),
            };

            _previewTimer.Tick += (_, _) =>
            {
                _previewTimer?.Stop();
                EndPlacementPreview();
            };

            _previewTimer.Start();
        }

        // SESIÓN

        private void OnSessionUpdated(IRacingSdkSessionInfo info)
        {
            // Stored even when the player is not found, because IsRacing, WeekKey and Show read
            // the session list from it.
            _info = info;

            // El driver dueño de la telemetría: DriverCarIdx lo dice. (Si no encuentro
            // mi CarIdx no hay rival que elegir; el widget se queda oculto.)
            var me = info?.DriverInfo?.Drivers?.FirstOrDefault(
                d => d.CarIdx == info.DriverInfo.DriverCarIdx);
            // On this path the cached identity keeps its earlier values; before the first match
            // _myCarIdx is still -1, which makes telemetry hide the card.
            if (me is null) return;

            _myCarIdx = me.CarIdx;
            _myCustId = me.UserID;
            _myName = me.UserName ?? "";
            _myClass = me.CarClassShortName ?? "";
            _classLapTime = me.CarClassEstLapTime;
            // Zero when absent, which makes LoadHeadToHead drop the series filter.
            _seriesId = info.WeekendInfo?.SeriesID ?? 0;
        }

        // TELEMETRÍA

        private void OnTelemetryUpdated(IRacingSdkData data)
        {
            // Returns without hiding, so switching the setting off leaves the card in whatever
            // state it was last in.
            if (!_mainWindow.ViewModel.Settings.ShowDuelWidget || _previewing) return;

            // Wall-clock throttle: with 250 ms, at most about four samples per second reach the
            // tracker.
            if (System.DateTime.Now - _lastSample < SampleInterval)
            {
                return;
            }

            _lastSample = System.DateTime.Now;

            try
            {
                var drivers = _info?.DriverInfo?.Drivers;
                // No session info, no own car, off track or not a running race: each hides the
                // card.
                if (drivers is null || _myCarIdx < 0 || !_session.IsOnTrack || !IsRacing(data))
                {
                    Hide();
                    return;
                }

                // El tracker se queda con los míos y mi clase: lo demás sobra.
                var cars = (from d in drivers
                            where d.CarIdx >= 0
                                  && d.CarIsPaceCar == 0
                                  && d.IsSpectator == 0
                                  && !string.IsNullOrEmpty(d.UserName)
                                  && (d.CarIdx == _myCarIdx
                                      || d.CarClassShortName == _myClass)
                            select new DuelCar(
                                d.CarIdx,
                                d.UserID,
                                d.UserName,
                                data.GetInt("CarIdxLap", d.CarIdx),
                                Clamp01(data.GetFloat("CarIdxLapDistPct", d.CarIdx)),
                                data.GetBool("CarIdxOnPitRoad", d.CarIdx)))
                            .ToList();

                // The list holds the player's car plus every named, non-spectator, non-pace car of
                // the player's class, with lap distance clamped to 0..1.
                var view = _tracker.Update(
                    data.GetDouble("SessionTime", 0),
                    _myCarIdx,
                    LapTime(data),
                    cars);

                // Set before the dismissal check so the close button always dismisses the rival
                // currently picked.
                _currentRival = view?.RivalCarIdx ?? -1;

                // A dismissed rival stays hidden while the tracker keeps returning it; once no
                // rival is returned the dismissal resets, so the same car can appear again later.
                if (view is null || view.RivalCarIdx == _dismissedRival)
                {
                    if (view is null) _dismissedRival = -1;
                    Hide();
                    return;
                }

                // Cada rival nuevo dispara sus dos peticiones (una vez cada una). El
                // null de diccionario es "pidiendo": no repito mientras llega la
                // respuesta, pero tampoco muestro "sin datos" todavía.
                // Both dictionaries are locked on themselves: replies write them on a pool thread
                // while this thread and the UI thread read them.
                lock (_h2h)
                {
                    // First sighting of this customer ID: mark it pending, start the head-to-head
                    // request without awaiting it, and ask for both drivers' countries.
                    if (!_h2h.ContainsKey(view.RivalCustId))
                    {
                        _h2h[view.RivalCustId] = null;
                        LoadHeadToHead(view.RivalCustId);
                        DriverCountries.Request(_api, new[] { _myCustId, view.RivalCustId });
                    }
                }

                // Null when season or user ID is unknown, in which case no weekly request is made.
                var rivalWeekKey = WeekKey(view.RivalCarIdx);
                lock (_week)
                {
                    if (rivalWeekKey != null && !_week.ContainsKey(rivalWeekKey))
                    {
                        _week[rivalWeekKey] = null;
                        LoadWeek(rivalWeekKey);
                    }
                }

                // La posición de cada uno la sé ya; la fila 2 dice vuelta de la carrera
                // (de la mía, es la misma para los dos).
                var lap = data.GetInt("CarIdxLap", _myCarIdx);
                HeadToHead? h2h;
                // A null snapshot renders like a pair with no shared races until a later sample
                // picks up the stored reply.
                lock (_h2h) h2h = _h2h.GetValueOrDefault(view.RivalCustId);

                // BeginInvoke queues the render so the telemetry handler does not wait for the UI
                // thread.
                Dispatcher.BeginInvoke(() => Show(
                    view,
                    lap,
                    h2h));
            }
            catch (System.Exception ex)
            {
                // Errors are only logged; the card keeps its last drawn state.
                AppLogger.Log($"[Duel] Error leyendo la telemetría: {ex.Message}");
            }
        }

        /// <summary>
        /// SessionNum indexes the session list; an out-of-range index or a type other than "Race"
        /// in any letter case returns false.
        /// </summary>
        private bool IsRacing(IRacingSdkData data)
        {
            var sessions = _info?.SessionInfo?.Sessions;
            var num = data.GetInt("SessionNum", 0);

            return sessions != null
                && num >= 0 && num < sessions.Count
                && string.Equals(sessions[num].SessionType, "Race",
                    System.StringComparison.OrdinalIgnoreCase)
                && data.GetInt("SessionState", 0) == SessionStateRacing;
        }

        private double LapTime(IRacingSdkData data)
        {
            var own = data.GetFloat("CarIdxBestLapTime", _myCarIdx);
            // Example: before a lap is completed the best lap is not in 20..600 s, so the class
            // estimate is returned.
            return own > 20f && own < 600f ? own : _classLapTime;
        }

        private void Hide()
        {
            // Skipped during a preview so live telemetry cannot collapse the sample card.
            if (!_previewing)
                Dispatcher.BeginInvoke(() => Visibility = Visibility.Collapsed);
        }

        // PETICIONES PERSONAS

        private async Task LoadHeadToHead(int rivalCustId)
        {
            // Unknown IDs skip the request, leaving the pending null in place.
            if (_myCustId <= 0 || rivalCustId <= 0) return;

            // Example: series 285 produces the query "?seriesId=285".
            var seriesQuery = _seriesId > 0 ? $"?seriesId={_seriesId}" : "";
            var json = await _api.GetAsync(
                $"iracing/head-to-head/{_myCustId}/{rivalCustId}{seriesQuery}");

            // Empty replies and replies starting with "Error:" leave the entry null.
            if (string.IsNullOrEmpty(json) || json.StartsWith("Error:")) return;

            try
            {
                // Written under the same lock the telemetry and UI threads read with.
                lock (_h2h) _h2h[rivalCustId] = JsonSerializer.Deserialize<HeadToHead>(json);
            }
            catch (JsonException ex)
            {
                AppLogger.Log($"[Duel] Cara a cara no válido: {ex.Message}");
            }
        }

        private string WeekKey(int carIdx)
        {
            var weekend = _info?.WeekendInfo;
            var driver = _info?.DriverInfo?.Drivers?.FirstOrDefault(x => x.CarIdx == carIdx);
            // Null when the car is not in the driver list or the season or user ID is not
            // positive.
            return weekend != null && driver != null
                && weekend.SeasonID > 0 && driver.UserID > 0
                ? $"{driver.UserID}/{weekend.SeasonID}/{weekend.RaceWeek}/{driver.CarClassID}"
                : null;
        }

        private async Task LoadWeek(string key)
        {
            var json = await _api.GetOrNullAsync("iracing/driver-week-stats/" + key);
            // Same rejection rules as the head-to-head reply.
            if (string.IsNullOrEmpty(json) || json.StartsWith("Error:")) return;

            try { lock (_week) _week[key] = JsonSerializer.Deserialize<DriverWeekStats>(json); }
            catch (JsonException ex)
            {
                AppLogger.Log($"[Duel] Semana del rival no válida: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs on the UI thread; the leading car goes on the left and the player's side gets the
        /// accent colours.
        /// </summary>
        private void Show(DuelView v, int lap, HeadToHead h2h)
        {
            // A la izquierda, quien va delante.
            var meAhead = !v.RivalAhead;
            string leftName, rightName;
            int leftPos, rightPos;

            if (meAhead)
            {
                leftName = _myName;
                leftPos = v.MyPosition;
                rightName = v.RivalName;
                rightPos = v.RivalPosition;
            }
            else
            {
                rightName = _myName;
                rightPos = v.MyPosition;
                leftName = v.RivalName;
                leftPos = v.RivalPosition;
            }

            TxtLeftName.Text = leftName;
            TxtRightName.Text = rightName;

            TxtLeftPos.Text = $"P{leftPos}";
            TxtRightPos.Text = $"P{rightPos}";
            // The player's chip gets the accent background, the other gets white.
            Paint(LeftChip, TxtLeftPos, meAhead);
            Paint(RightChip, TxtRightPos, !meAhead);

            // A lap of zero or less leaves the lap text blank.
            TxtLap.Text = lap > 0 ? L.F("Vuelta {0}", lap) : "";

            // Invariant culture keeps a dot as separator, so 0.6 renders "0.6 s".
            TxtGap.Text = $"{v.GapSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} s";

            ShowTrend(v);
            ShowHeadToHead(h2h, meAhead);

            // Flags follow the same left/right order as the names, looked up by customer ID.
            var leftCustId = meAhead ? _myCustId : v.RivalCustId;
            var leftCode = DriverCountries.CodeOf(leftCustId);
            var rightCustId = meAhead ? v.RivalCustId : _myCustId;
            var rightCode = DriverCountries.CodeOf(rightCustId);
            LeftFlag.Source = DriverInfoView.Flag(leftCode);
            RightFlag.Source = DriverInfoView.Flag(rightCode);
            // Collapsed: un marco con el hueco pero sin bandera pierde lo que hay detrás.
            LeftFlag.Visibility = LeftFlag.Source == null ? Visibility.Collapsed : Visibility.Visible;
            RightFlag.Visibility = RightFlag.Source == null ? Visibility.Collapsed : Visibility.Visible;

            var rival = _info?.DriverInfo?.Drivers?
                .FirstOrDefault(d => d.CarIdx == v.RivalCarIdx);

            // While previewing, a missing rival leaves the sample panel filled by
            // BeginPlacementPreview.
            if (rival is not null)
            {
                var wk = WeekKey(v.RivalCarIdx);
                DriverWeekStats? week = null;
                if (wk is not null) lock (_week) week = _week.GetValueOrDefault(wk);
                DriverInfoView.Fill(
                    RivalInfo,
                    rival,
                    week);
            }
            else if (!_previewing)
            {
                RivalInfo.Children.Clear();
            }

            // The info block and its divider show only when Fill produced children.
            RivalInfo.Visibility = RivalInfoLine.Visibility =
                RivalInfo.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            Visibility = Visibility.Visible;
        }

        private static void Paint(Border chip, TextBlock text, bool me)
        {
            // Player side: accent chip with white text; rival side: white chip with dark text.
            chip.Background = me ? Res("BroadcastAccentBrush") : System.Windows.Media.Brushes.White;
            text.Foreground =
                me ? System.Windows.Media.Brushes.White : new SolidColorBrush(Color.FromRgb(0x0B, 0x0F, 0x1A));
        }

        private void ShowTrend(DuelView v)
        {
            // No trend value yet clears the text.
            if (v.TrendPerLap is not { } trend)
            {
                TxtTrend.Text = "";
                return;
            }

            var speed = Math.Abs(trend);
            var speedText = speed.ToString("0.0",
                System.Globalization.CultureInfo.InvariantCulture);

            if (Math.Abs(trend) < Stable)
            {
                TxtTrend.Text = L.T("= estable");
                TxtTrend.Foreground = Res("BroadcastMutedBrush");
                return;
            }

            // Negative trend means the gap is shrinking; closing is good when the rival is ahead,
            // growing is good when the player is ahead.
            var closing = trend < 0; // menos gap = me acerco
            var good = v.RivalAhead == closing;

            // Example: rival ahead with trend -0.3 reads "te acercas 0.3 s/v" in the good brush;
            // player ahead with the same trend reads "se acerca" in the bad brush.
            TxtTrend.Text = v.RivalAhead
                ? closing ? L.F("▼ te acercas {0} s/v", speedText) : L.F("▲ se escapa {0} s/v", speedText)
                : closing ? L.F("▼ se acerca {0} s/v", speedText) : L.F("▲ te escapas {0} s/v", speedText);

            TxtTrend.Foreground = good ? Res("BroadcastGoodBrush") : Res("BroadcastBadBrush");
        }

        // CARA A CARA

        private void ShowHeadToHead(HeadToHead h2h, bool leftIsMe)
        {
            var overall = h2h?.Overall;

            // No data, a pending null, or zero shared races shows the first-duel title and hides
            // the bar.
            if (overall is null || overall.RacesTogether == 0)
            {
                TxtH2HTitle.Text = L.T("PRIMER DUELO ENTRE VOSOTROS");
                TxtH2HLeft.Text = TxtH2HRight.Text = "";
                H2HBar.Visibility = Visibility.Collapsed;
                return;
            }

            // Mis victorias son sus derrotas: la barra hay que girarla.
            var (leftWins, rightWins) = leftIsMe
                ? (overall.Wins, overall.Losses)
                : (overall.Losses, overall.Wins);

            // One shared race uses the singular text; any other count uses the plural format.
            TxtH2HTitle.Text = overall.RacesTogether == 1
                ? L.T("CARA A CARA · 1 CARRERA JUNTOS")
                : L.F("CARA A CARA · {0} CARRERAS JUNTOS", overall.RacesTogether);

            TxtH2HLeft.Text = leftWins.ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtH2HRight.Text = rightWins.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // El color va a la barra, no a un texto encima del color.
            H2HBar.Visibility = leftWins + rightWins > 0
                ? Visibility.Visible : Visibility.Collapsed;
            // Star widths split the bar in proportion: 4 wins to 3 gives about 57% and 43%; the
            // floor keeps a zero side a near-zero share instead of 0.
            BarLeft.Width = new GridLength(System.Math.Max(leftWins, 0.0001), System.Windows.GridUnitType.Star);
            BarRight.Width = new GridLength(System.Math.Max(rightWins, 0.0001), System.Windows.GridUnitType.Star);
            // The player's share is always the accent colour and the rival's the hot colour,
            // whichever side each is on.
            BarLeftFill.Background = leftIsMe ? Res("BroadcastAccentBrush") : Res("BroadcastHotBrush");
            BarRightFill.Background = leftIsMe ? Res("BroadcastHotBrush") : Res("BroadcastAccentBrush");
        }

        // ARRANQUE

        public void BeginPlacementPreview()
        {
            // Set first so Show keeps the rival panel and telemetry cannot overwrite the sample.
            _previewing = true;

            // Datos de muestra: el mismo widget, no un cuadrado con una etiqueta.
            var before = _myName;
            // Show reads _myName, so an empty name is swapped for a label and restored at the end.
            _myName = string.IsNullOrEmpty(_myName) ? L.T("Tú") : _myName;

            // Sample: rival ahead at P4, player P5, gap 0.6 s, trend -0.3, lap 12, 7 shared races
            // split 4 to 3.
            Show(new DuelView(1, 0, L.T("Rival"), RivalAhead: true, 0.6,
                    TrendPerLap: -0.3, MyPosition: 5, RivalPosition: 4),
                12,
                new HeadToHead
                {
                    Overall = new HeadToHeadStats { RacesTogether = 7, Wins = 4, Losses = 3 },
                });

            // Overwrites whatever Show put in the rival panel, whether from the live driver list
            // or left untouched.
            DriverInfoView.Fill(RivalInfo,
                new IRacingSdkSessionInfo.DriverInfoModel.DriverModel
                {
                    UserName = L.T("Rival"),
                    IRating = 2345,
                    LicString = "A 3.45",
                    LicColor = "0x0153db",
                },
                new DriverWeekStats
                {
                    Races = 5,
                    BestLap = "1:58.123",
                    SpeedRank = new WeekRank(12, 340),
                    AvgIncidents = 1.2,
                    CleanRank = new WeekRank(40, 900),
                    AvgIratingGain = 34,
                    Overtakes = 7,
                });

            RivalInfo.Visibility = RivalInfoLine.Visibility = Visibility.Visible;

            _myName = before;
        }

        public void EndPlacementPreview()
        {
            // After this the next telemetry sample can show the live card again.
            _previewing = false;
            Visibility = Visibility.Collapsed;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // The card stays hidden until the tracker picks a different rival or returns none.
            _dismissedRival = _currentRival;
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Example: -1 becomes 0 and 1.2 becomes 1.
        /// </summary>
        private static float Clamp01(float value) =>
            System.Math.Max(0f, System.Math.Min(1f, value));
    }
}
