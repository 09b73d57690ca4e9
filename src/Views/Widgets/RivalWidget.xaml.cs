/*
 * Shows a race-only overlay comparing the player's last valid lap, sector by sector, against one
 * rival car. Session updates resolve both car indices and the track's sector list. Each telemetry
 * tick then feeds both cars through a per-car sector state machine kept in dictionaries keyed by
 * car index. A finished lap is posted to the UI thread; once both cars have a lap, the
 * worse-placed driver's lap triggers a rebuilt grid of positions, sector times, totals and deltas.
 * A timer hides the widget ten seconds after each comparison, and leaving the track or turning the
 * setting off hides it at once.
 */
using System.Windows;
using System.Windows.Controls;
using EvsaZo.ViewModels;
using EvsaZo.Providers;
using EvsaZo.Services;
using HerboldRacing;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows.Media;
using System.Windows.Threading;

namespace EvsaZo.Views.Widgets
{
    public partial class RivalWidget : UserControl
    {
        /// <summary>
        /// Set by Initialize; OnTelemetryUpdated reads its settings on every tick, so Initialize
        /// must run before telemetry arrives.
        /// </summary>
        private MainWindow? _mainWindow;
        private IRacingSession? _session;
        private DispatcherTimer? _hideTimer;
        private IxterelApiService? _api;
        /// <summary>
        /// Passed to RivalTarget to decide whether the rival is a fixed user or is picked each
        /// tick. SetRival and OnSessionUpdated look up positive ids among the drivers.
        /// </summary>
        private int _rivalUserId = 0;
        /// <summary>
        /// Stays -1 until a session update finds the driver whose UserID matches
        /// DriverInfo.DriverUserID. Telemetry is ignored until then.
        /// </summary>
        private int _myCarIdx = -1;
        /// <summary>
        /// Replaced by the player's user name when OnSessionUpdated finds the player's entry.
        /// </summary>
        private string _myName = Localization.L.T("Yo");
        private int _rivalCarIdx = -1;
        private string _rivalName = "Rival";
        /// <summary>
        /// Sorted by SectorStartPct so CurrentSector can scan from the end. Its count also sizes
        /// every per-car sector array.
        /// </summary>
        private List<IRacingSdkSessionInfo.SplitTimeInfoModel.SectorModel>? _sectors;
        private int _sectorCount = 0;
        /// <summary>
        /// Last positive CarIdxPosition seen for each car. Zero or negative readings never
        /// overwrite these, so a stale value can remain.
        /// </summary>
        private int _myLastPosition = -1;
        private int _rivalLastPosition = -1;
        /// <summary>
        /// Cached per session number. Tracking runs only while this is true.
        /// </summary>
        private bool _isRace = false;
        private int _currentSessionNum = -1;
        /// <summary>
        /// Per-car tracking state keyed by car index: lap start in session seconds, sector start as
        /// seconds since lap start, current sector index, sector times of the running lap, laps
        /// counted, and the off-track flag for the running lap.
        /// </summary>
        private Dictionary<int, float> _lapStart = new();
        private Dictionary<int, float> _sectorStart = new();
        private Dictionary<int, int> _sectorIdx = new();
        private Dictionary<int, float[]> _curSectors = new();
        private Dictionary<int, int> _lapsCompleted = new();
        private Dictionary<int, bool> _lapDirty = new();
        /// <summary>
        /// Last laps that passed every check, one per side. A comparison needs both to be non-null.
        /// </summary>
        private float[]? _myLastSectors, _rivalLastSectors;
        private TimeSpan _myLastTotal, _rivalLastTotal;
        /// <summary>
        /// With a value of 1, each car's first counted lap is dropped. Tracking usually starts
        /// mid-lap, so that first lap is partial.
        /// </summary>
        private const int MinLapsBeforeShow = 1;
        private IRacingSdkSessionInfo? _lastSessionInfo;

        public RivalWidget()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Wires session events, the hide timer, context changes and the settings toggle. Call it
        /// once per widget, because each call adds a further set of handlers.
        /// </summary>
        public void Initialize(MainWindow mainWindow, IRacingSession session, IxterelApiService? api = null)
        {
            _mainWindow = mainWindow;
            _session = session;
            _api = api;
            _session.OnSessionUpdated += OnSessionUpdated;
            _session.OnTelemetryUpdated += OnTelemetryUpdated;

            // Restarted by each ShowComparison, so the widget stays up ten seconds after the
            // latest comparison.
            _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _hideTimer.Tick += (_, _) =>
            {
                _hideTimer.Stop();
                Visibility = Visibility.Hidden;
            };

            _session.OnContextChanged += (isOnTrack, isGarage) =>
            {
                // Leaving the track hides the widget through the Dispatcher, since the event may
                // not arrive on the UI thread. Returning to the track clears tracking so no lap
                // begun before the break is counted.
                if (!isOnTrack)
                {
                    Dispatcher.Invoke(() =>
                    {
                        _hideTimer.Stop();
                        Visibility = Visibility.Hidden;
                    });
                }
                else
                {
                    ClearTracking();
                }
            };

            _mainWindow.ViewModel.Settings.PropertyChanged += (_, e) =>
            {
                // Only switching the setting off hides the widget here. Switching it on shows
                // nothing until the next comparison.
                if (e.PropertyName == nameof(_mainWindow.ViewModel.Settings.ShowRivalWidget) && !_mainWindow.ViewModel.Settings.ShowRivalWidget)
                {
                    Dispatcher.Invoke(() =>
                    {
                        _hideTimer.Stop();
                        Visibility = Visibility.Hidden;
                    });
                }
            };
        }

        private DispatcherTimer? _previewTimer;

        /// <summary>
        /// Shows the widget for one second so its placement can be seen, and does nothing if it is
        /// already visible. A second call inside that second returns early because the widget is
        /// then visible.
        /// </summary>
        public void PreviewPosition()
        {
            if (Visibility == Visibility.Visible) return;
            Visibility = Visibility.Visible;
            _previewTimer?.Stop();
            _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _previewTimer.Tick += (_, _) =>
            {
                _previewTimer?.Stop();
                _previewTimer = null;
                Visibility = Visibility.Hidden;
            };
            _previewTimer.Start();
        }

        /// <summary>
        /// Resets all tracking and the rival's last lap, then tries to resolve the car from the
        /// latest session info. If no session info has arrived yet, OnSessionUpdated resolves it
        /// later for positive ids.
        /// </summary>
        public void SetRival(int rivalUserId)
        {
            _rivalUserId = rivalUserId;
            _rivalCarIdx = -1;
            _rivalLastSectors = null;
            ClearTracking();

            var drivers = _lastSessionInfo?.DriverInfo?.Drivers;
            if (drivers != null)
            {
                var rival = drivers.FirstOrDefault(x => x.UserID == rivalUserId);
                if (rival != null)
                {
                    _rivalCarIdx = rival.CarIdx;
                    _rivalName = rival.UserName ?? "Rival";
                }
            }
        }

        /// <summary>
        /// Runs on every session-info update and caches the info for lookups done during telemetry.
        /// </summary>
        private void OnSessionUpdated(IRacingSdkSessionInfo info)
        {
            _lastSessionInfo = info;

            var drivers = info?.DriverInfo?.Drivers;
            if (drivers == null) return;

            var me = drivers.FirstOrDefault(d => d.UserID == info.DriverInfo.DriverUserID);
            if (me != null)
            {
                _myCarIdx = me.CarIdx;
                _myName = me.UserName ?? Localization.L.T("Yo");
            }

            // Re-resolving each time keeps _rivalCarIdx current if the rival's car index changes
            // between updates.
            if (_rivalUserId > 0)
            {
                var rival = drivers.FirstOrDefault(d => d.UserID == _rivalUserId);
                if (rival != null)
                {
                    _rivalCarIdx = rival.CarIdx;
                    _rivalName = rival.UserName ?? "Rival";
                }
            }

            if (info.SplitTimeInfo?.Sectors?.Count > 0)
            {
                var newSectors = info.SplitTimeInfo.Sectors
                    .OrderBy(s => s.SectorStartPct)
                    .ToList();

                // A change in sector count drops all tracking, because the per-car arrays were
                // sized for the old count. With an unchanged count the list is still replaced, so
                // new start percentages apply on the next tick.
                if (newSectors.Count != _sectorCount)
                {
                    ClearTracking();
                }

                _sectors = newSectors;
                _sectorCount = _sectors.Count;
            }
        }

        private void OnTelemetryUpdated(IRacingSdkData data)
        {
            if (!_mainWindow!.ViewModel.Settings.ShowRivalWidget) return;
            if (!_session!.IsOnTrack) return;
            // Both the player's car and at least one sector are needed before any timing can be
            // done.
            if (_myCarIdx < 0 || _sectorCount == 0) return;

            try
            {
                int sessionNum = data.GetInt("SessionNum", 0);
                // The session type is re-read when the session number changes, and on every tick
                // while the session is not yet known to be a race. Once a race is found, the
                // cached flag stands until the number changes. The ToUpper comparison matches
                // "Race" in any letter case.
                if (sessionNum != _currentSessionNum || !_isRace)
                {
                    _currentSessionNum = sessionNum;
                    var sessions = _lastSessionInfo?.SessionInfo?.Sessions;
                    if (sessions != null && sessionNum >= 0 && sessionNum < sessions.Count)
                    {
                        _isRace = sessions[sessionNum].SessionType?.ToUpper() == "RACE";
                    }
                }
            }
            catch { }

            if (!_isRace) return;

            // For dynamic targets the rival car is chosen again on each tick, before the check
            // that a rival exists.
            if (RivalTarget.IsDynamic(_rivalUserId))
                UpdateDynamicRival(data);

            if (_rivalCarIdx < 0) return;

            float sessionTime;
            try
            {
                object? stVal = data.GetValue("SessionTime", 0);
                // Missing, unparsable or non-positive session times skip the tick, so no lap is
                // timed from time zero.
                if (stVal == null || !float.TryParse(stVal.ToString(), out sessionTime) || sessionTime <= 0f) return;
            }
            catch { return; }

            // Both cars are timed against the same sessionTime sample so their laps are measured
            // on one clock.
            TrackDriver(data, _myCarIdx, sessionTime);
            TrackDriver(data, _rivalCarIdx, sessionTime);
        }

        private void UpdateDynamicRival(IRacingSdkData data)
        {
            // The candidates are class positions of cars in the player's class. A negative result
            // means no target.
            var targetIdx = RivalTarget.Pick(_rivalUserId, _myCarIdx, MyClassPositions(data));
            // An unchanged target leaves all lap state alone. Only an actual switch discards work.
            if (targetIdx == _rivalCarIdx) return;

            if (targetIdx < 0)
            {
                if (_rivalUserId != 0 && _rivalCarIdx >= 0)
                {
                    ForgetRival();
                    _rivalCarIdx = -1;
                }
                return;
            }

            ForgetRival();

            _rivalCarIdx = targetIdx;
            // Both last laps are dropped so the next comparison pairs laps driven against the new
            // rival. The player's running lap keeps its tracking state.
            _rivalLastSectors = null;
            _myLastSectors = null;

            // Uses the driver's user name when the car is in the session list. Otherwise it falls
            // back to a localized label chosen by the target kind.
            _rivalName = _lastSessionInfo?.DriverInfo?.Drivers?.FirstOrDefault(x => x.CarIdx == targetIdx)?.UserName
                ?? (_rivalUserId == RivalTarget.CarAhead ? Localization.L.T("Rival delante") : _rivalUserId == RivalTarget.CarBehind ? Localization.L.T("Rival detrás") : Localization.L.T("Líder"));
        }

        // El rival anterior puede llevarse a medio registrar una vuelta (_lapStart/_sectorStart
        // por auto); si se deja ahí, ese trabajo queda colgado de forma permanente porque la
        // vuelta de verdad solo se completa cuando ese coche vuelve a la meta. Se limpia siempre
        // que cambia el rival dinámico, también cuando deja de haber uno.
        private void ForgetRival()
        {
            if (_rivalCarIdx >= 0)
            {
                _lapStart.Remove(_rivalCarIdx);
                _sectorStart.Remove(_rivalCarIdx);
                _sectorIdx.Remove(_rivalCarIdx);
                _curSectors.Remove(_rivalCarIdx);
                _lapsCompleted.Remove(_rivalCarIdx);
                _lapDirty.Remove(_rivalCarIdx);
            }
            _rivalLastSectors = null;
        }

        /// <summary>
        /// Maps car index to class position for each driver whose CarClassShortName equals the
        /// player's. A player with a null class name matches only drivers whose class name is also
        /// null. Zero positions are left out, and a failed read skips only that car.
        /// </summary>
        private Dictionary<int, int> MyClassPositions(IRacingSdkData data)
        {
            var result = new Dictionary<int, int>();
            if (_myCarIdx < 0) return result;
            var drivers = _lastSessionInfo?.DriverInfo?.Drivers;
            if (drivers == null) return result;

            var me = drivers.FirstOrDefault(d => d.CarIdx == _myCarIdx);
            if (me == null) return result;

            var classShort = me.CarClassShortName ?? "";
            foreach (var drv in drivers)
            {
                if (drv.CarClassShortName != classShort) continue;
                try
                {
                    int pos = data.GetInt("CarIdxClassPosition", drv.CarIdx);
                    if (pos > 0) result[drv.CarIdx] = pos;
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Advances one car's sector state machine by one tick. A sector time is recorded when the
        /// car enters a new sector, and the lap is closed when it wraps from the last sector to
        /// sector 0.
        /// </summary>
        private void TrackDriver(IRacingSdkData data, int carIdx, float sessionTime)
        {
            float lapDistPct;
            try
            {
                object? pctVal = data.GetValue("CarIdxLapDistPct", carIdx);
                // Negative lap percentages, which also cover cars not currently on track, stop
                // processing for this tick.
                if (pctVal == null || !float.TryParse(pctVal.ToString(), out lapDistPct) || lapDistPct < 0f) return;
            }
            catch { return; }

            try
            {
                int position = data.GetInt("CarIdxPosition", carIdx);
                if (position > 0)
                {
                    // Any car index other than the player's updates the rival's position, so this
                    // method must be called only with those two indices.
                    if (carIdx == _myCarIdx) _myLastPosition = position;
                    else _rivalLastPosition = position;
                }
            }
            catch { }

            // The first tick for a car starts its lap at the current time and in sector 0,
            // wherever the car actually is on track. The warm-up rule drops that partial lap.
            if (!_lapStart.ContainsKey(carIdx)) _lapStart[carIdx] = sessionTime;
            if (!_sectorStart.ContainsKey(carIdx)) _sectorStart[carIdx] = 0f;
            if (!_sectorIdx.ContainsKey(carIdx)) _sectorIdx[carIdx] = 0;
            if (!_curSectors.ContainsKey(carIdx)) _curSectors[carIdx] = new float[_sectorCount];

            // Una vuelta hecha fuera del limite de pista (pisada al coger un atajo, cortar una
            // chicane o un off) no vale como record y tampoco como comparativa. Mientras el coche
            // esta fuera no se procesa el tick; la bandera no se limpia hasta el cambio de vuelta.
            try
            {
                int surface = data.GetInt("CarIdxTrackSurface", carIdx);
                if (surface == -1 || surface == 0)
                {
                    _lapDirty[carIdx] = true;
                    return;
                }
            }
            catch { }

            int prevIdx = _sectorIdx[carIdx];
            float elapsed = sessionTime - _lapStart[carIdx];
            // Example with starts 0, 0.33 and 0.66: at pct 0.5 the current sector is 1, and at 0.1
            // it is 0.
            int curIdx = CurrentSector(lapDistPct);
            // Within the same sector nothing changes, so elapsed time only matters on boundary
            // ticks.
            if (curIdx == prevIdx) return;
            // A lower sector index is accepted only from the last sector to 0, the wrap at the
            // line. Any other backward step, such as a jitter or reversing across a boundary, is
            // ignored and keeps the current sector running.
            if (curIdx < prevIdx && (curIdx != 0 || prevIdx < _sectorCount - 1)) return;

            // Sector time equals seconds since lap start minus the sector's start offset. For
            // example, 62.4 - 40.1 gives 22.3 s stored for the sector just left. Values of 0 or
            // below, or 300 s and above, are not stored and the slot keeps 0, which is displayed
            // as a dash.
            float sectorTime = elapsed - _sectorStart[carIdx];
            if (sectorTime > 0f && sectorTime < 300f && prevIdx < _sectorCount)
                _curSectors[carIdx][prevIdx] = sectorTime;

            if (curIdx < prevIdx) // cruzó la salida/meta
            {
                // A lap under five seconds counts neither as a completed lap nor as a warm-up lap.
                // It still resets the lap below.
                if (elapsed < 5f)
                {
                    AppLogger.Log($"[RivalWidget] carIdx={carIdx} vuelta descartada: duración implausible ({elapsed:F1}s)");
                }
                else
                {
                    // The lap is counted before the checks. With MinLapsBeforeShow 1 the first
                    // completion (lc 0) is dropped and the second is the first that can be shown.
                    _lapsCompleted.TryGetValue(carIdx, out int lc);
                    _lapsCompleted[carIdx] = lc + 1;
                    bool dirty = _lapDirty.TryGetValue(carIdx, out bool d) && d;
                    if (lc < MinLapsBeforeShow)
                    {
                        AppLogger.Log($"[RivalWidget] carIdx={carIdx} vuelta {lc+1} descartada (calentamiento)");
                    }
                    else if (dirty)
                    {
                        AppLogger.Log($"[RivalWidget] carIdx={carIdx} vuelta {lc+1} descartada (fuera de pista)");
                    }
                    else
                    {
                        // The copy handed to the UI thread stays independent of the array that
                        // this method replaces on the next line.
                        var completed = _curSectors[carIdx].ToArray();
                        float total   = elapsed;
                        Dispatcher.BeginInvoke(() => OnLapCompleted(carIdx, completed, total));
                    }
                }
                // The lap resets whether or not it was kept, so the new lap starts at the crossing
                // tick with a fresh array and a cleared off-track flag.
                _lapStart[carIdx]     = sessionTime;
                _sectorStart[carIdx]  = 0f;
                _curSectors[carIdx]   = new float[_sectorCount];
                _lapDirty[carIdx]     = false;
            }
            else
            {
                // The new sector begins at the current lap-relative time, so the next sector time
                // is measured from this boundary.
                _sectorStart[carIdx] = elapsed;
            }

            // Stored after both branches, so a wrap leaves the car in sector 0 for the new lap.
            _sectorIdx[carIdx] = curIdx;
        }

        /// <summary>
        /// Returns the highest sector whose start is at or below pct. It returns 0 when pct is
        /// below every start or the list is null.
        /// </summary>
        private int CurrentSector(float pct)
        {
            for (int i = _sectorCount - 1; i >= 0; i--)
                if (_sectors != null && pct >= _sectors[i].SectorStartPct) return i;
            return 0;
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke. It stores the lap for the car's side and
        /// compares only when both sides hold a lap.
        /// </summary>
        private void OnLapCompleted(int carIdx, float[] sectors, float totalSeconds)
        {
            if (carIdx == _myCarIdx)
            {
                _myLastSectors = sectors;
                _myLastTotal   = TimeSpan.FromSeconds(totalSeconds);
            }
            else
            {
                _rivalLastSectors = sectors;
                _rivalLastTotal   = TimeSpan.FromSeconds(totalSeconds);
            }

            if (_myLastSectors != null && _rivalLastSectors != null)
            {
                if (IsWorsePositionedDriver(carIdx))
                {
                    ShowComparison();
                }
            }
        }

        // El widget avisa cuando el piloto PEOR clasificado acaba de cerrar vuelta (su comparativa
        // con el otro ya esta lista): asi siempre se anuncia el avance al del delante y, al
        // completarse el siguiente tramo, el de atras el que lo dispara. Si no hay posiciones
        // disponibles avisa al terminar cualquiera de los dos.
        private bool IsWorsePositionedDriver(int carIdx)
        {
            // With either position unknown, any finished lap triggers the comparison.
            if (_myLastPosition <= 0 || _rivalLastPosition <= 0)
                return true;

            // Example: player 5th and rival 3rd gives myWorse true, so only the player's lap
            // triggers. Equal positions give myWorse false, so the rival's lap triggers.
            bool myWorse = _myLastPosition > _rivalLastPosition;
            return (carIdx == _myCarIdx && myWorse)
                || (carIdx == _rivalCarIdx && !myWorse);
        }

        private void ShowComparison()
        {
            // A lap posted just before leaving the track does not bring the widget back.
            if (!_session!.IsOnTrack) return;

            // User id 0 is sent for a car that is not in the session list. Flags fetched by this
            // request can appear on a later rebuild.
            DriverCountries.Request(_api, new[]
            {
                DriverAt(_myCarIdx)?.UserID ?? 0,
                DriverAt(_rivalCarIdx)?.UserID ?? 0,
            });

            BuildHeaders();
            BuildData();
            Visibility = Visibility.Visible;

            // Stop then Start restarts the ten-second countdown from now.
            _hideTimer!.Stop();
            _hideTimer.Start();
        }

        // ── grid setup ────────────────────────────────────────────────────────

        private void SetupGridColumns(Grid grid, int rows)
        {
            // Column layout is chip (44), name (175), one 82-wide column per sector and total
            // (94), so the total sits at index sectorCount + 2. With three sectors that is column
            // 5 of 6.
            grid.Children.Clear();
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) }); // position chip
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(175) }); // name
            for (int i = 0; i < _sectorCount; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) }); // sector
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(94) }); // total

            for (int r = 0; r < rows; r++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        /// <summary>
        /// Rebuilds the header row on every comparison, so a changed sector count is reflected.
        /// </summary>
        private void BuildHeaders()
        {
            SetupGridColumns(HeaderGrid, 1);
            var col = (Brush)FindResource("BroadcastMutedBrush");
            AddTextCell(HeaderGrid, 0, 0, "POS", col, FontWeights.Bold, 12, TextAlignment.Center);
            AddTextCell(HeaderGrid, 0, 1, "", col, FontWeights.Bold, 12, TextAlignment.Left);
            for (int i = 0; i < _sectorCount; i++)
                AddTextCell(HeaderGrid, 0, i + 2, $"S{i + 1}", col, FontWeights.Bold, 12, TextAlignment.Center);
            AddTextCell(HeaderGrid, 0, _sectorCount + 2, "TOTAL", col, FontWeights.Bold, 12, TextAlignment.Center);
        }

        private void BuildData()
        {
            SetupGridColumns(ComparisonGrid, 3);
            // The better-placed driver goes on the top row. With either position unknown, the
            // player is placed on top.
            bool myFirst = _myLastPosition > 0 && _rivalLastPosition > 0
                ? _myLastPosition < _rivalLastPosition : true;

            string topChip    = (myFirst ? _myLastPosition : _rivalLastPosition) > 0 ? Localization.L.F("{0}º", myFirst ? _myLastPosition : _rivalLastPosition) : "—";
            string bottomChip = (myFirst ? _rivalLastPosition : _myLastPosition) > 0 ? Localization.L.F("{0}º", myFirst ? _rivalLastPosition : _myLastPosition) : "—";
            string topName    = myFirst ? _myName : _rivalName;
            string bottomName = myFirst ? _rivalName : _myName;
            float[] top       = myFirst ? _myLastSectors! : _rivalLastSectors!;
            float[] bot       = myFirst ? _rivalLastSectors! : _myLastSectors!;
            TimeSpan topTotal = myFirst ? _myLastTotal : _rivalLastTotal;
            TimeSpan botTotal = myFirst ? _rivalLastTotal : _myLastTotal;

            // Row band shading
            AddRowBackground(ComparisonGrid, 0, myFirst
                ? Color.FromArgb(48, 45, 137, 239) : Color.FromArgb(20, 255, 255, 255));
            AddRowBackground(ComparisonGrid, 1, myFirst
                ? Color.FromArgb(20, 255, 255, 255) : Color.FromArgb(48, 45, 137, 239));

            // Sector colors
            var topBrushes = new Brush[_sectorCount];
            var botBrushes = new Brush[_sectorCount];
            Brush totalTopBrush = Brushes.White, totalBotBrush = Brushes.White;

            // A sector or total that is 0.001 s or more lower than the other row's shows the good
            // brush, and the other row gets the bad one. Smaller gaps stay white.
            if (top != null && bot != null)
            {
                for (int i = 0; i < _sectorCount; i++)
                {
                    float diff = top[i] - bot[i];
                    if (diff < -0.001f) { topBrushes[i] = (Brush)FindResource("BroadcastGoodBrush"); botBrushes[i] = (Brush)FindResource("BroadcastBadBrush"); }
                    else if (diff > 0.001f) { topBrushes[i] = (Brush)FindResource("BroadcastBadBrush"); botBrushes[i] = (Brush)FindResource("BroadcastGoodBrush"); }
                    else { topBrushes[i] = Brushes.White; botBrushes[i] = Brushes.White; }
                }
                // A zero TimeSpan marks no lap and is displayed as a dash by FmtTs. This branch
                // still compares it like any other total.
                double td = topTotal.TotalSeconds - botTotal.TotalSeconds;
                if (td < -0.001) { totalTopBrush = (Brush)FindResource("BroadcastGoodBrush"); totalBotBrush = (Brush)FindResource("BroadcastBadBrush"); }
                else if (td > 0.001) { totalTopBrush = (Brush)FindResource("BroadcastBadBrush"); totalBotBrush = (Brush)FindResource("BroadcastGoodBrush"); }
            }
            else
            {
                for (int i = 0; i < _sectorCount; i++) { topBrushes[i] = Brushes.White; botBrushes[i] = Brushes.White; }
            }

            // ── Row 0: top driver ──────────────────────────────────────────
            AddChipCell(ComparisonGrid, 0, topChip);
            AddNameCell(ComparisonGrid, 0, topName, myFirst ? _myCarIdx : _rivalCarIdx);
            for (int i = 0; i < _sectorCount; i++)
                AddTextCell(ComparisonGrid, 0, i + 2, FmtSec(top != null ? top[i] : 0f),
                    topBrushes[i], FontWeights.Bold, 14, TextAlignment.Center);
            AddTextCell(ComparisonGrid, 0, _sectorCount + 2, FmtTs(topTotal),
                totalTopBrush, FontWeights.Bold, 15, TextAlignment.Center);

            // ── Row 1: bottom driver ───────────────────────────────────────
            AddChipCell(ComparisonGrid, 1, bottomChip);
            AddNameCell(ComparisonGrid, 1, bottomName, myFirst ? _rivalCarIdx : _myCarIdx);
            for (int i = 0; i < _sectorCount; i++)
                AddTextCell(ComparisonGrid, 1, i + 2, FmtSec(bot != null ? bot[i] : 0f),
                    botBrushes[i], FontWeights.Bold, 14, TextAlignment.Center);
            AddTextCell(ComparisonGrid, 1, _sectorCount + 2, FmtTs(botTotal),
                totalBotBrush, FontWeights.Bold, 15, TextAlignment.Center);

            // ── Row 2: delta ───────────────────────────────────────────────
            int posDiff = _myLastPosition > 0 && _rivalLastPosition > 0
                ? _rivalLastPosition - _myLastPosition : 0;
            string posDiffStr = posDiff == 0 ? "—" : posDiff > 0 ? $"+{posDiff}" : $"{posDiff}";
            Brush posDiffBrush = posDiff > 0 ? Good
                                 : posDiff < 0 ? Bad
                                 : Brushes.Gray;
            AddTextCell(ComparisonGrid, 2, 0, posDiffStr, posDiffBrush, FontWeights.Bold, 12, TextAlignment.Center);
            AddTextCell(ComparisonGrid, 2, 1, "", Brushes.Transparent, FontWeights.Normal, 12, TextAlignment.Left);

            // Delta cells are always player minus rival, whatever the row order. A negative value,
            // where the player is faster, is green. The laps read once above are used, since the
            // telemetry thread can clear the fields meanwhile.
            if (top != null && bot != null)
            {
                for (int i = 0; i < _sectorCount; i++)
                    AddDeltaCell(ComparisonGrid, 2, i + 2, myFirst ? top[i] - bot[i] : bot[i] - top[i]);
                AddDeltaCell(ComparisonGrid, 2, _sectorCount + 2, (float)(_myLastTotal.TotalSeconds - _rivalLastTotal.TotalSeconds));
            }
        }

        /// <summary>
        /// Spans every column of the grid. Text cells added after it are drawn on top, because
        /// later Grid children render above earlier ones.
        /// </summary>
        private void AddRowBackground(Grid grid, int row, Color color)
        {
            var bg = new Border
            {
                Background = new SolidColorBrush(color),
                Margin = new Thickness(0, 2, 0, 2)
            };
            Grid.SetRow(bg, row);
            Grid.SetColumn(bg, 0);
            Grid.SetColumnSpan(bg, grid.ColumnDefinitions.Count);
            grid.Children.Add(bg);
        }

        private void AddTextCell(Grid grid, int row, int col, string text, Brush fg,
            FontWeight weight, int size, TextAlignment align)
        {
            var tb = new TextBlock
            {
                Text = text,
                Foreground = fg,
                FontWeight = weight,
                FontSize = size,
                FontFamily = (FontFamily)FindResource("BroadcastFont"),
                FontStretch = FontStretches.SemiCondensed,
                TextAlignment = align,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(5, 5, 5, 5),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Tabular digits keep times in the two rows aligned column by column.
            System.Windows.Documents.Typography.SetNumeralAlignment(tb, FontNumeralAlignment.Tabular);
            Grid.SetRow(tb, row);
            Grid.SetColumn(tb, col);
            grid.Children.Add(tb);
        }

        /// <summary>
        /// Returns null for a negative index, for a car missing from the list, or before any
        /// session info has arrived.
        /// </summary>
        private IRacingSdkSessionInfo.DriverInfoModel.DriverModel? DriverAt(int carIdx)
            => carIdx >= 0 ? _lastSessionInfo?.DriverInfo?.Drivers?.FirstOrDefault(d => d.CarIdx == carIdx) : null;

        private void AddNameCell(Grid grid, int row, string name, int carIdx)
        {
            var panel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0)
            };
            var driver = DriverAt(carIdx);
            if (driver != null)
            {
                // The flag is looked up from the cached country code. When no image comes back,
                // only the name is shown.
                var flag = DriverInfoView.FlagImage(DriverCountries.CodeOf(driver.UserID), 18);
                if (flag != null) panel.Children.Add(flag);
            }
            var txt = new TextBlock
            {
                Text = name,
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                FontFamily = (FontFamily)FindResource("BroadcastFont"),
                FontStretch = FontStretches.SemiCondensed,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            panel.Children.Add(txt);
            Grid.SetRow(panel, row);
            Grid.SetColumn(panel, 1);
            grid.Children.Add(panel);
        }

        private void AddChipCell(Grid grid, int row, string text)
        {
            var chip = new Border
            {
                Style = (Style)FindResource("BroadcastChip"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = text,
                    Style = (Style)FindResource("BroadcastChipText")
                }
            };
            Grid.SetRow(chip, row);
            Grid.SetColumn(chip, 0);
            grid.Children.Add(chip);
        }

        /// <summary>
        /// Resolved again from resources on each access.
        /// </summary>
        private Brush Good => (Brush)FindResource("BroadcastGoodBrush");
        private Brush Bad => (Brush)FindResource("BroadcastBadBrush");

        /// <summary>
        /// Example: -0.0234 is good and shows "-0.023", while 0.0004 shows "±0.000" in gray.
        /// Positive values get an explicit plus sign, and the invariant culture keeps a dot as the
        /// separator.
        /// </summary>
        private void AddDeltaCell(Grid grid, int row, int col, float delta)
        {
            bool isGood = delta < -0.0005f;
            bool isBad = delta > 0.0005f;
            Brush fg = isGood ? Good : isBad ? Bad : Brushes.Gray;
            string text = Math.Abs(delta) < 0.0005f ? "±0.000"
                : (delta > 0 ? "+" : "") + delta.ToString("0.000", CultureInfo.InvariantCulture);
            AddTextCell(grid, row, col, text, fg, FontWeights.Bold, 13, TextAlignment.Center);
        }

        private Brush GetBrush() => (Brush)FindResource("IxterelPrimaryBrush");

        /// <summary>
        /// Clears every car's lap tracking and both last laps, so no comparison appears until both
        /// cars complete fresh laps. Car indices, names, positions and totals are kept.
        /// </summary>
        private void ClearTracking()
        {
            _lapStart.Clear();
            _sectorStart.Clear();
            _sectorIdx.Clear();
            _curSectors.Clear();
            _lapsCompleted.Clear();
            _lapDirty.Clear();
            _myLastSectors = null;
            _rivalLastSectors = null;
        }

        /// <summary>
        /// Zero or negative means no time and shows a dash. Example: 83.456 s gives "1:23.456", and
        /// 23.456 s gives "23.456".
        /// </summary>
        private static string FmtSec(float s)
        {
            if (s <= 0f) return "—";
            var ts = TimeSpan.FromSeconds(s);
            return ts.TotalMinutes >= 1 ? ts.ToString(@"m\:ss\.fff") : ts.ToString(@"ss\.fff");
        }

        private static string FmtTs(TimeSpan ts)
        {
            if (ts == TimeSpan.Zero) return "—";
            return ts.TotalMinutes >= 1 ? ts.ToString(@"m\:ss\.fff") : ts.ToString(@"ss\.fff");
        }
    }
}
