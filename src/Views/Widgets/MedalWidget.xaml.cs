/*
 * Shows the driver's weekly medal standing in four challenges (overtakes, cleanliness, iRating,
 * fast lap) before a race, and queues toast messages when a better medal comes within reach during
 * or after it. Initialize subscribes to session, telemetry, context and race-feed events. Each
 * session update builds a key for the current race and class; a new key resets the per-race
 * counters and starts an asynchronous Load of the standing from the API. Telemetry is sampled
 * every 500 ms to show the overview table during pre-race states, and to check fast laps while
 * racing and cleanliness once after the checkered flag. Toasts are shown one at a time for six
 * seconds each, and placement preview fills the table with sample data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvsaZo.Localization;
using EvsaZo.Models;
using EvsaZo.Providers;
using EvsaZo.Services;
using HerboldRacing;

namespace EvsaZo.Views.Widgets
{
    public partial class MedalWidget : UserControl, IPlacementPreview
    {
        /// <summary>
        /// Pre-race is the inclusive range StateGetInCar..StateParadeLaps, so state 2 also counts;
        /// states at or above StateCheckered trigger the cleanliness check.
        /// </summary>
        private const int StateGetInCar = 1, StateParadeLaps = 3, StateRacing = 4, StateCheckered = 5;

        private MainWindow? _mainWindow;
        private IRacingSession? _session;
        private IxterelApiService? _api;

        private IRacingSdkSessionInfo? _info;
        private MedalStatus? _status;
        /// <summary>
        /// Empty while no season standing applies; Load compares against it to drop responses for
        /// an earlier race.
        /// </summary>
        private string _key = "";

        /// <summary>
        /// -1 while no car is known; the lap and cleanliness checks only run when this is zero or
        /// more.
        /// </summary>
        private int _myCarIdx = -1;
        private int _overtakesThisRace;
        /// <summary>
        /// Zero means no valid lap seen yet in this race.
        /// </summary>
        private float _bestLapThisRace;
        private bool _cleanAnnounced;
        /// <summary>
        /// Set by the close button and cleared only when a new race key arrives, so the overview
        /// stays hidden for the rest of that race while toasts still appear.
        /// </summary>
        private bool _dismissed;
        private bool _previewing;
        /// <summary>
        /// Time of the last processed telemetry sample, used to throttle work to SampleInterval.
        /// </summary>
        private DateTime _lastSample;

        private static readonly TimeSpan ToastTime = TimeSpan.FromSeconds(6);
        private static readonly TimeSpan SampleInterval = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Widths of the first four columns; a fifth star-sized column takes the rest, giving
        /// indexes 0 to 4 used by Header and Row.
        /// </summary>
        private static readonly double[] ColumnWidths = { 170, 116, 86, 116 };

        private readonly Queue<string> _toasts = new();
        private System.Windows.Threading.DispatcherTimer? _toastTimer;
        private System.Windows.Threading.DispatcherTimer? _previewTimer;

        public MedalWidget()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must run before any event fires, because the handlers dereference _mainWindow and _api
        /// with the null-forgiving operator.
        /// </summary>
        public void Initialize(MainWindow mainWindow, IRacingSession session, IxterelApiService api)
        {
            _mainWindow = mainWindow;
            _session = session;
            _api = api;
            session.OnSessionUpdated += OnSessionUpdated;
            session.OnTelemetryUpdated += OnTelemetryUpdated;

            // Si se va de la pista y este widget se añadió al cambiar, desaparece.
            session.OnContextChanged += (onTrack, _) =>
            {
                // Previewing keeps the widget visible even off track, so placement can still be
                // adjusted.
                if (!onTrack && !_previewing)
                    Dispatcher.Invoke(() => Visibility = Visibility.Hidden);
            };

            RaceFeedService.Instance.MessagePosted += OnFeedMessage;
        }

        // ------------------------------------------------------------ IPlacementPreview

        public void PreviewPosition()
        {
            // A visible widget already shows its position; otherwise the sample table is shown for
            // one second, replacing any preview timer still running.
            if (Visibility == Visibility.Visible)
                return;
            BeginPlacementPreview();
            _previewTimer?.Stop();
            _previewTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _previewTimer.Tick += (_, _) => { _previewTimer?.Stop(); EndPlacementPreview(); };
            _previewTimer.Start();
        }

        // ------------------------------------------------------------ Estado de la sesión

        private void OnSessionUpdated(IRacingSdkSessionInfo info)
        {
            _info = info;
            var weekend = info?.WeekendInfo;
            var driver = info?.DriverInfo?.Drivers?.FirstOrDefault(d => d.CarIdx == info.DriverInfo.DriverCarIdx);
            // Offline or non-season sessions carry no season or user id, and there is no standing
            // to look up for them; the previous race's status, key and car are dropped.
            if (weekend == null || driver == null || weekend.SeasonID <= 0 || driver.UserID <= 0)
            {
                _key = "";
                _status = null;
                _myCarIdx = -1;
                return;
            }

            // Set before the key check so the car index follows the current session info even when
            // the key is unchanged.
            _myCarIdx = driver.CarIdx;
            // For example subsession 1, season 2, week 3 and class 4 give "1/2/3/4"; repeated
            // updates with that key return early, so this race's counters survive ordinary session
            // info refreshes.
            var key = $"{weekend.SubSessionID}/{weekend.SeasonID}/{weekend.RaceWeek}/{driver.CarClassID}";
            if (key == _key)
                return;
            _key = key;
            _status = null;
            _overtakesThisRace = 0;
            _bestLapThisRace = 0;
            _cleanAnnounced = false;
            _dismissed = false;
            // Not awaited; _status stays null until the response arrives, so no overview or toast
            // shows before then.
            _ = Load(driver.UserID, weekend.SeasonID, weekend.RaceWeek, driver.CarClassID, key);
        }

        private async Task Load(int custId, int seasonId, int raceWeek, int carClassId, string key)
        {
            var json = await _api!.GetAsync($"iracing/medal-status/{custId}/{seasonId}/{raceWeek}/{carClassId}");
            // A response starting with "Error:" is treated as a failure, and a key that changed
            // during the await means the result belongs to an earlier race.
            if (string.IsNullOrEmpty(json) || json.StartsWith("Error:") || key != _key)
                return;
            try
            {
                _status = JsonSerializer.Deserialize<MedalStatus>(json);
            }
            catch (JsonException ex)
            {
                // On a parse failure _status stays null, which keeps the overview and toasts off
                // for this race.
                AppLogger.Log("[Medals] Respuesta no válida: " + ex.Message);
            }
        }

        // ------------------------------------------------------------ Vuelta rápida y limpieza

        private void OnTelemetryUpdated(IRacingSdkData data)
        {
            // While the setting is off or a preview is active, nothing is updated and the widget
            // keeps whatever it last showed.
            if (!_mainWindow!.ViewModel.Settings.ShowMedalWidget || _previewing || DateTime.Now - _lastSample < SampleInterval)
                return;
            _lastSample = DateTime.Now;

            int sessionState = data.GetInt("SessionState", 0);
            bool race = IsRace(data);
            bool preRace = race && _session!.IsOnTrack && sessionState >= StateGetInCar && sessionState <= StateParadeLaps;

            // Local copy, so a Load finishing mid-sample cannot swap the status between the checks
            // and the UI update.
            var status = _status;
            if (race && status != null && _myCarIdx >= 0)
            {
                // The cleanliness check runs once per race, since CheckClean sets _cleanAnnounced
                // before anything else.
                if (sessionState == StateRacing)
                    CheckBestLap(data, status);
                else if (sessionState >= StateCheckered && !_cleanAnnounced)
                    CheckClean(data, status);
            }

            // Outside pre-race the overview is hidden, but a toast that is on screen is left alone
            // and ends through its own timer.
            Dispatcher.BeginInvoke(() =>
            {
                if (preRace && status != null && !_dismissed)
                    ShowOverview(status);
                else if (Toast.Visibility != Visibility.Visible)
                    Visibility = Visibility.Hidden;
            });
        }

        private bool IsRace(IRacingSdkData data)
        {
            var sessions = _info?.SessionInfo?.Sessions;
            int num = data.GetInt("SessionNum", 0);
            // SessionNum is bounds-checked against the session list before its type is read; a
            // missing list or an out-of-range index counts as not a race.
            return sessions != null && num >= 0 && num < sessions.Count &&
                   string.Equals(sessions[num].SessionType, "Race", StringComparison.OrdinalIgnoreCase);
        }

        private void OnFeedMessage(FeedMessage message)
        {
            // Only leader or overtake messages whose first car is the player's count as an
            // overtake.
            if (message.Kind is not (FeedKind.Leader or FeedKind.Overtake) || message.Cars.Count == 0 ||
                message.Cars[0] != _myCarIdx || _previewing)
                return;

            // Counted even when the widget is disabled, so the total stays right if it is
            // re-enabled mid-race.
            _overtakesThisRace++;
            if (!_mainWindow!.ViewModel.Settings.ShowMedalWidget || _status?.Overtakes is not { } p)
                return;

            // Weekly value plus this race's count: a weekly value of 14 and two overtakes now give
            // a total of 16.
            int total = (int)Math.Round(p.Value ?? 0) + _overtakesThisRace;
            var medal = Medals.MedalFor(p, total, true);
            if (Medals.Improves(p, medal))
                ShowToast(L.F("⚔  {0} adelantamientos esta semana: {1}", total, Prize(medal)));
        }

        private void CheckBestLap(IRacingSdkData data, MedalStatus status)
        {
            float best = data.GetFloat("CarIdxBestLapTime", _myCarIdx);
            // Lap times of 20 s or less are ignored, and a lap must beat this race's best by more
            // than 0.0005 s to be handled again.
            if (best <= 20 || (_bestLapThisRace > 0 && best >= _bestLapThisRace - 0.0005f))
                return;
            _bestLapThisRace = best;

            var target = status.Speed;
            if (target == null)
                return;
            // The standing stores lap times in ten-thousandths of a second: 92.5 s becomes 925000,
            // and a lap not faster than the weekly value is ignored.
            double tenThousandths = best * 10000d;
            if (target.Value is { } current && tenThousandths >= current)
                return;
            var medal = Medals.MedalFor(target, tenThousandths, false);
            if (Medals.Improves(target, medal))
                Dispatcher.BeginInvoke(() =>
                    ShowToast(L.F("⏱  Vuelta de {0}: {1}", RaceFeedEngine.LapTime(best), Prize(medal))));
        }

        private void CheckClean(IRacingSdkData data, MedalStatus status)
        {
            // Set first so the early returns below also stop the check from repeating every
            // sample.
            _cleanAnnounced = true;

            // Both the weekly mean and the number of races are needed to fold this race into the
            // average.
            if (status.Clean is not { Value: { } meanNow, Races: { } races }
                || races < 0)
                return;
            int incidents = data.GetInt("PlayerCarMyIncidentCount", 0);
            // Mean 1.4 over 4 races with 0 incidents here gives (5.6 + 0) / 5 = 1.12.
            double newMean = (meanNow * races + incidents) / (races + 1);
            var medal = Medals.MedalFor(status.Clean, newMean, false);
            if (Medals.Improves(status.Clean, medal))
                Dispatcher.BeginInvoke(() =>
                    ShowToast(L.F("🧼  Limpieza: con {0} inc. en esta carrera, {1}", incidents, Prize(medal))));
        }

        // ------------------------------------------------------------ Pintado

        private static string Prize(string medal) => L.F("{0} {1} a tiro", Medals.Icon(medal), Medals.Name(medal));

        /// <summary>
        /// Rebuilds every row on each call, which happens every sampled tick during pre-race.
        /// </summary>
        private void ShowOverview(MedalStatus s)
        {
            Toast.Visibility = Visibility.Collapsed;
            Rows.Visibility = Visibility.Visible;
            Rows.Children.Clear();
            Rows.Children.Add(Header());
            // Each lambda gives the "still needed" text from the next target; a null result is
            // shown as a dash.
            Rows.Children.Add(Row("⚔", L.T("Adelantamientos"), s.Overtakes,
                p => Medals.OvertakesNeeded(p, 0) is { } v ? L.F("+{0} adelant.", v) : null));
            Rows.Children.Add(Row("🧼", L.T("Limpieza"), s.Clean,
                p => p.Next?.Value is { } v ? L.F("media ≤ {0} inc.", v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)) : null));
            Rows.Children.Add(Row("📈", L.T("iRating"), s.Irating,
                p => p.Next?.Value is { } v ? L.F("media ≥ {0}", (v >= 0 ? "+" : "") + v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)) : null));
            Rows.Children.Add(Row("⏱", L.T("Vuelta rápida"), s.Speed,
                p => p.Next?.Value is { } v ? L.F("vuelta de {0}", RaceFeedEngine.LapTime(v / 10000d)) : null));
            Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The header passes 0 so it sits flush at the top; data rows get a 4-pixel gap.
        /// </summary>
        private static Grid NewRow(double top = 4)
        {
            var grid = new Grid { Margin = new Thickness(0, top, 0, 4) };
            foreach (double w in ColumnWidths)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            return grid;
        }

        private TextBlock Text(Grid grid, string text, int col, Brush? brush = null, bool strong = false, double size = 15)
        {
            var tb = new TextBlock
            {
                Text = text,
                Style = (Style)FindResource(strong ? "BroadcastStrong" : "BroadcastText"),
                FontSize = size,
                Foreground = brush ?? Res("BroadcastTextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(tb, col);
            grid.Children.Add(tb);
            return tb;
        }

        /// <summary>
        /// Reads from application resources and casts, so each key used must exist and hold a
        /// Brush.
        /// </summary>
        private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

        private Grid Header()
        {
            var grid = NewRow(0);
            var b = Res("BroadcastMutedBrush");
            Text(grid, L.T("DESAFÍO"), 0, b, size: 11);
            Text(grid, L.T("AHORA"), 1, b, size: 11);
            Text(grid, L.T("PUESTO"), 2, b, size: 11);
            Text(grid, L.T("SIGUIENTE"), 3, b, size: 11);
            Text(grid, L.T("TE FALTA"), 4, b, size: 11);
            return grid;
        }

        private static Border Badge(string medal)
        {
            // Falls back to a neutral grey when the medal has no colour.
            var col = Medals.Color(medal) ?? (85, 94, 112);
            string text = (Medals.IsTrophy(medal) ? "🏆 " : "") + Medals.Short(medal);
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(col.Item1, col.Item2, col.Item3)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 1, 7, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            border.Child = new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.FromRgb(20, 22, 31)),
                FontSize = 12,
                FontWeight = FontWeights.Black
            };
            return border;
        }

        /// <summary>
        /// Columns hold the label, current medal badge, rank, next medal badge and the amount still
        /// needed; need is only called when a next medal exists.
        /// </summary>
        private Grid Row(string icon, string label, MedalProgress? p, Func<MedalProgress, string?> need)
        {
            var grid = NewRow();

            void Put(UIElement f, int col)
            {
                Grid.SetColumn(f, col);
                grid.Children.Add(f);
            }

            Text(grid, icon + "  " + label, 0, strong: true);

            if (p == null)
            {
                // Without progress data one muted note spans columns 1 to 4.
                Grid.SetColumnSpan(Text(grid, L.T("sin datos esta semana"), 1, Res("BroadcastMutedBrush"), size: 13), 4);
                return grid;
            }

            if (p.Medal is { } medal)
                Put(Badge(medal), 1);
            else
                Text(grid, "—", 1, Res("BroadcastMutedBrush"));

            // Rank 25 of 400 reads "P25 / 400"; a Total of zero shows only "P25".
            Text(grid, p.Rank is { } rank ? (p.Total > 0 ? $"P{rank} / {p.Total}" : $"P{rank}") : "—", 2, strong: true, size: 14);

            // No next medal means the top one is held, shown as the maximum.
            if (p.Next?.Medal is { } next)
            {
                Put(Badge(next), 3);
                Text(grid, need(p) ?? "—", 4, size: 14);
            }
            else
            {
                Text(grid, "—", 3, Res("BroadcastMutedBrush"));
                Text(grid, L.T("¡lo máximo!"), 4, Res("BroadcastGoodBrush"), true, 14);
            }
            return grid;
        }

        /// <summary>
        /// A toast starts immediately only when none is running; otherwise it waits in the queue
        /// for the current timer to expire.
        /// </summary>
        private void ShowToast(string text)
        {
            _toasts.Enqueue(text);
            if (_toastTimer?.IsEnabled != true)
                NextToast();
        }

        /// <summary>
        /// Shows the next queued message and arms a timer that calls back here, so the queue drains
        /// one toast per ToastTime; an empty queue hides the toast, and the widget too unless
        /// previewing.
        /// </summary>
        private void NextToast()
        {
            if (_toasts.Count == 0)
            {
                Toast.Visibility = Visibility.Collapsed;
                if (!_previewing)
                    Visibility = Visibility.Hidden;
                return;
            }
            Rows.Visibility = Visibility.Collapsed;
            TxtToast.Text = _toasts.Dequeue();
            Toast.Visibility = Visibility.Visible;
            Visibility = Visibility.Visible;

            // The old timer is stopped before being replaced so it cannot fire a second NextToast.
            _toastTimer?.Stop();
            _toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = ToastTime };
            _toastTimer.Tick += (_, _) => { _toastTimer?.Stop(); NextToast(); };
            _toastTimer.Start();
        }

        public void BeginPlacementPreview()
        {
            _previewing = true;
            // Sample values for placement preview only; no API data is involved.
            ShowOverview(new MedalStatus
            {
                Overtakes = new MedalProgress { Rank = 25, Total = 400, Value = 14, Medal = "silver", Next = new MedalTarget { Medal = "gold", Rank = 20, Value = 16 } },
                Clean = new MedalProgress { Rank = 50, Total = 400, Value = 1.4, Medal = "bronze", Next = new MedalTarget { Medal = "silver", Rank = 60, Value = 1.1 } },
                Irating = new MedalProgress { Rank = 3, Total = 400, Value = 61, Medal = "trophy_bronze", Next = new MedalTarget { Medal = "trophy_silver", Rank = 2, Value = 64.5 } },
                Speed = new MedalProgress { Rank = 210, Total = 400, Value = 925000, Next = new MedalTarget { Medal = "bronze", Rank = 120, Value = 921340 } }
            });
        }

        public void EndPlacementPreview()
        {
            _previewing = false;
            Visibility = Visibility.Hidden;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Hides the overview until the next race key; queued toasts can still make the widget
            // visible again.
            _dismissed = true;
            Visibility = Visibility.Hidden;
        }
    }
}
