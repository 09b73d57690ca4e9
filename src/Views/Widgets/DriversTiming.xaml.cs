/*
 * Shows a live timing table for the drivers in the current iRacing session, with positions, gaps,
 * lap times and per-sector times, plus a table of the best sector time in each car class and for
 * the user's own car. Session updates build one DriverTiming row per named driver and fill in its
 * static data and lap times. Telemetry samples, accepted at most once per _telemetryInterval,
 * update each row's status and positions and time each car's sectors from its lap-distance
 * fraction. Changes worked out in the telemetry callback are queued as actions for the UI thread
 * through Dispatcher. Sorting and the records table are refreshed only while the control is
 * visible, and a change of session clears all per-driver state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EvsaZo.Providers;
using EvsaZo.Services;
using EvsaZo.Views;
using HerboldRacing;

namespace EvsaZo.Views.Widgets
{

    public partial class DriversTiming : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Sector index each car was last placed in, keyed by carIdx; a new sample that maps to a
        /// different index counts as crossing a sector line.
        /// </summary>
        private Dictionary<int, int> _driverCurrentSector = new Dictionary<int, int>();
        /// <summary>
        /// Seconds since the car's lap start (_driverLapStartTime) at which it entered its current
        /// sector; 0 at the start of each lap.
        /// </summary>
        private Dictionary<int, float> _driverSectorStartTime = new Dictionary<int, float>();
        /// <summary>
        /// Per-car array of length _sectorCount holding the last measured time of each sector;
        /// replaced by a fresh array each time the car starts a new lap.
        /// </summary>
        private Dictionary<int, float[]> _driverSectorCompletedTimes = new Dictionary<int, float[]>();
        /// <summary>
        /// Rows keyed by iRacing user ID. UpdateDriverTimings fills it on the UI thread and the
        /// telemetry callback reads it; a driver with no entry here only gets sector tracking.
        /// </summary>
        private readonly ConcurrentDictionary<int, DriverTiming> _driverByUserId = new ConcurrentDictionary<int, DriverTiming>();
        /// <summary>
        /// The same rows keyed by carIdx. UpdateDriverSectorTimes needs an entry here to show times
        /// or store records.
        /// </summary>
        private readonly ConcurrentDictionary<int, DriverTiming> _driverByCarIdx = new ConcurrentDictionary<int, DriverTiming>();

        /// <summary>
        /// Provides the settings checked before updates, the target for saving the widget position,
        /// and the reference element for drag coordinates.
        /// </summary>
        private MainWindow _mainWindow;
        /// <summary>
        /// Source of telemetry, session and context events; its connection and on-track flags
        /// decide whether the widget may be shown.
        /// </summary>
        private IRacingSession _iracingSession;
        /// <summary>
        /// Only passed on to DriverCountries.Request when country codes are looked up.
        /// </summary>
        private IxterelApiService _ixterelApiService;
        /// <summary>
        /// Collection the grid is bound to; SortDrivers reorders it in place by clearing and
        /// re-adding the same rows.
        /// </summary>
        private ObservableCollection<DriverTiming> _driverTimings = new ObservableCollection<DriverTiming>();
        /// <summary>
        /// True when the current session type is RACE. It switches sorting, filtering, gap and
        /// laps-down logic, and the fallback to qualifying positions. It is set on the UI thread in
        /// OnSessionUpdated.
        /// </summary>
        private bool _isRace;
        /// <summary>
        /// ResultsPositions of the current session keyed by carIdx, reloaded on every session
        /// update. It supplies laps completed, laps led, incidents, the gap value and lap times.
        /// </summary>
        private Dictionary<int, HerboldRacing.IRacingSdkSessionInfo.SessionInfoModel.SessionModel.PositionModel> _positionData;
        private Dictionary<int, DriverSectorTiming> _driverSectorTimings;
        /// <summary>
        /// Number of sectors in the track's split info, 0 until a session update brings sectors.
        /// While it is 0, sector timing and the records table do nothing.
        /// </summary>
        private int _sectorCount = 0;
        /// <summary>
        /// Sector boundaries sorted by SectorStartPct ascending; GetCurrentSector depends on this
        /// order.
        /// </summary>
        private List<HerboldRacing.IRacingSdkSessionInfo.SplitTimeInfoModel.SectorModel> _sectors = new List<HerboldRacing.IRacingSdkSessionInfo.SplitTimeInfoModel.SectorModel>();
        /// <summary>
        /// Index into SessionInfo.Sessions taken from the SessionNum telemetry value, -1 until the
        /// first accepted sample. OnSessionUpdated reads it, so its per-session work waits for
        /// telemetry.
        /// </summary>
        private int _currentSession = -1;
        /// <summary>
        /// Backing field for the header text shown above the grid.
        /// </summary>
        private string _infoVueltas = string.Empty;
        /// <summary>
        /// Latest accepted telemetry sample.
        /// </summary>
        private HerboldRacing.IRacingSdkData _irData;
        /// <summary>
        /// Time the last telemetry sample was accepted; with _telemetryInterval it throttles
        /// updates to one every 250 ms.
        /// </summary>
        private DateTime _lastTelemetryUpdate = DateTime.Now;
        private TimeSpan _telemetryInterval = TimeSpan.FromMilliseconds(250);
        // Record por sector: mejor tiempo de la sesión por (carIdx, índice de sector)
        private Dictionary<int, Dictionary<int, float>> _bestSectorTimesByDriver = new Dictionary<int, Dictionary<int, float>>();
        // Guards the sector state and records: the telemetry thread writes them, the UI thread
        // reads them and a session update clears them.
        private readonly object _recordsLock = new object();
        // Pilotos con el sector actual invalidado (recién vistos o fuera de pista)
        private HashSet<int> _driverSectorInvalidated = new HashSet<int>();

        // Tabla de records de sectores por clase
        public ObservableCollection<SectorRecordRow> SessionSectorRecordRows { get; } = new ObservableCollection<SectorRecordRow>();
        // Fila de récords personales del piloto del usuario (se actualiza al detectar Status == "fastest")
        public SectorRecordRow PersonalRecordRow { get; } = new SectorRecordRow { IsPersonal = true, ClassName = EvsaZo.Localization.L.T("TÚ") };
        /// <summary>
        /// carIdx of the user's own car from DriverInfo.DriverCarIdx, or -1 when unknown; it
        /// selects which per-car bests fill PersonalRecordRow.
        /// </summary>
        private int _myCarIdx = -1;
        // Mejor tiempo por sector de la sesión, agrupado por clase de coche
        private Dictionary<string, Dictionary<int, (float Time, string DriverName)>> _sessionBestSectorTimesByClass = new Dictionary<string, Dictionary<int, (float, string)>>();
        /// <summary>
        /// Session type seen at the last reset; a different non-empty type causes OnSessionUpdated
        /// to clear all state.
        /// </summary>
        private string _lastSessionType = "";
        // Inicio de la vuelta actual por piloto (SessionTime al volver a un sector anterior).
        // Se usa para calcular el tiempo transcurrido del sector.
        private Dictionary<int, float> _driverLapStartTime = new Dictionary<int, float>();
        // Último estado conocido por piloto.
        private Dictionary<int, string> _lastDriverStatus = new Dictionary<int, string>();

        /// <summary>
        /// Header text such as the session name plus lap or remaining time, rebuilt by
        /// BuildSessionInfo on every accepted telemetry sample.
        /// </summary>
        public string InfoVueltas
        {
            get => _infoVueltas;
            // Raises PropertyChanged on every set, even when the text is unchanged.
            set { _infoVueltas = value; OnPropertyChanged(nameof(InfoVueltas)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Exposed for binding; the setter notifies only when a different collection instance is
        /// assigned.
        /// </summary>
        public ObservableCollection<DriverTiming> DriverTimings
        {
            get => _driverTimings;
            set { if (_driverTimings != value) { _driverTimings = value; OnPropertyChanged(nameof(DriverTimings)); } }
        }


        /// <summary>
        /// Rebuilds the sector columns of DriversGrid for the current _sectorCount. It runs on the
        /// UI thread after each session update that carries sectors. Existing columns headed S
        /// followed by digits are removed, then one column per sector is inserted directly after
        /// the INTERVAL column, or at the end if that column is missing. Finally it refreshes the
        /// records table.
        /// </summary>
        private void GenerateSectorColumns()
        {
            // Index of the INTERVAL column, or -1 when no column has that header.
            int intervalColIndex = DriversGrid.Columns
                .Select((col, index) => new { col, index })
                .FirstOrDefault(x => x.col.Header?.ToString() == "INTERVAL")?.index ?? -1;

            // Quitar columnas de sector existentes
            foreach (var col in DriversGrid.Columns.Where(c => c.Header is string s && System.Text.RegularExpressions.Regex.IsMatch(s, @"^S\d+$")).ToList())
            {
                DriversGrid.Columns.Remove(col);
            }
            
            // Crear nuevas columnas basadas en el número de sectores
            for (int i = 0; i < _sectorCount; i++)
            {
                // Each cell binds by index into the row's Sectors list, which UpdateDriverTimings
                // fills with _sectorCount entries when it creates the row.
                var sectorColumn = new DataGridTextColumn
                {
                    Header = $"S{i + 1}",
                    Binding = new Binding($"Sectors[{i}].Time")
                    {
                        Converter = (IValueConverter)this.Resources["TimeSpanToString"]
                    },
                    Width = 60
                };
                
                // Aplicar el mismo estilo que las demás columnas
                var elementStyle = new Style(typeof(TextBlock));
                elementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
                elementStyle.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
                // Color base para todos los tiempos
                elementStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
                
                // Color gris para sector incorrecto (inválido)
                var invalidTrigger = new DataTrigger
                {
                    Binding = new Binding($"Sectors[{i}].SectorStatus"),
                    Value = "invalid"
                };
                // Triggers match the SectorStatus strings that UpdateDriverSectorTimes assigns
                // ("invalid", "slower", "fastest"); any other value, such as "none" after a lap
                // reset, keeps the white base colour.
                invalidTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, 
                    new SolidColorBrush(Color.FromRgb(100, 100, 100))));
                elementStyle.Triggers.Add(invalidTrigger);
                
                // Color amarillo para sector más lento
                var slowerTrigger = new DataTrigger
                {
                    Binding = new Binding($"Sectors[{i}].SectorStatus"),
                    Value = "slower"
                };
                slowerTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, 
                    new SolidColorBrush(Color.FromRgb(255, 200, 0))));
                elementStyle.Triggers.Add(slowerTrigger);
                
                // Color verde + negrita para sector más rápido
                var fastestTrigger = new DataTrigger
                {
                    Binding = new Binding($"Sectors[{i}].SectorStatus"),
                    Value = "fastest"
                };
                fastestTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, 
                    new SolidColorBrush(Color.FromRgb(0, 200, 100))));
                fastestTrigger.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
                elementStyle.Triggers.Add(fastestTrigger);
                
                // Color morado + negrita si este es un sector más rápido de la clase
                var classFastestTrigger = new DataTrigger
                {
                    Binding = new Binding($"Sectors[{i}].IsFastestSector"),
                    Value = true
                };
                // Added last so it takes precedence over the earlier triggers: in WPF, when
                // several active triggers set the same property, the last one wins. A class-best
                // cell whose status is "fastest" therefore shows purple rather than green.
                classFastestTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, 
                    new SolidColorBrush(Color.FromRgb(199, 125, 255))));
                classFastestTrigger.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
                elementStyle.Triggers.Add(classFastestTrigger);
                
                sectorColumn.ElementStyle = elementStyle;
                // Example: with INTERVAL at index 5 and three sectors, S1 goes to index 6, S2 to 7
                // and S3 to 8, so the sector columns stay in order after it.
                int insertIndex = intervalColIndex >= 0 ? intervalColIndex + 1 + i : DriversGrid.Columns.Count;
                DriversGrid.Columns.Insert(insertIndex, sectorColumn);
            }
            
            // Takes the lock because the records table reads the best-time dictionaries that the
            // telemetry callback writes.
            lock (_recordsLock) RefreshSessionSectorRecords();
        }

        /// <summary>
        /// Fills SessionSectorRecordRows with one row per distinct car class present in
        /// DriverTimings, in order of first appearance, and fills PersonalRecordRow from the own
        /// car's bests. Each row gets _sectorCount sector cells plus a final theoretical cell.
        /// Callers hold _recordsLock, and it must run on the UI thread because it changes bound
        /// collections.
        /// </summary>
        private void RefreshSessionSectorRecords()
        {
            if (_sectorCount == 0) return;

            var classNames = DriverTimings
                .Where(d => !string.IsNullOrEmpty(d.CarClassName))
                .Select(d => d.CarClassName)
                .Distinct()
                .ToList();

            // With no class names at all, a single row keyed by "" is shown; drivers with a null
            // class have their bests stored under the same "" key.
            if (classNames.Count == 0)
                classNames.Add("");

            // One cell per sector plus the theoretical-lap cell; for example 3 sectors give 4
            // cells, indices 0 to 2 for S1 to S3 and index 3 for TT.
            int totalSlots = _sectorCount + 1;

            // Ajusta el número de filas al número de clases, reutilizando instancias.
            while (SessionSectorRecordRows.Count < classNames.Count)
                SessionSectorRecordRows.Add(new SectorRecordRow());
            while (SessionSectorRecordRows.Count > classNames.Count)
                SessionSectorRecordRows.RemoveAt(SessionSectorRecordRows.Count - 1);

            // Rows are reused by position, so after a class appears or leaves, a row object can
            // switch to showing another class.
            for (int r = 0; r < classNames.Count; r++)
            {
                string className = classNames[r];
                var row = SessionSectorRecordRows[r];
                row.ClassName = className;

                // Ajusta las celdas al número de sectores + 1 (Theorical), reutilizando instancias.
                while (row.Records.Count < totalSlots)
                    row.Records.Add(new SessionSectorRecord());
                while (row.Records.Count > totalSlots)
                    row.Records.RemoveAt(row.Records.Count - 1);

                _sessionBestSectorTimesByClass.TryGetValue(className, out var times);
                // The theoretical time is the sum of the class bests and is shown only when every
                // sector has one. For example 30.1 + 42.5 + 28.0 = 100.6 s gives "1:40.600"; one
                // missing sector gives "--".
                float theoreticalTotal = 0f;
                bool theoreticalComplete = true;
                for (int j = 0; j < _sectorCount; j++)
                {
                    var rec = row.Records[j];
                    rec.Label = $"S{j + 1}";
                    rec.IsTheoretical = false;
                    if (times != null && times.TryGetValue(j, out var bestForSector))
                    {
                        rec.TimeText = FormatSectorTime(bestForSector.Time);
                        rec.DriverName = bestForSector.DriverName;
                        theoreticalTotal += bestForSector.Time;
                    }
                    else
                    {
                        rec.TimeText = "--";
                        rec.DriverName = "";
                        theoreticalComplete = false;
                    }
                }

                var theoreticalRec = row.Records[_sectorCount];
                theoreticalRec.Label = "TT";
                theoreticalRec.IsTheoretical = true;
                theoreticalRec.DriverName = "";
                theoreticalRec.TimeText = theoreticalComplete ? FormatLapTime(theoreticalTotal) : "--";
            }

            // Fila de récords personales
            while (PersonalRecordRow.Records.Count < totalSlots)
                PersonalRecordRow.Records.Add(new SessionSectorRecord());
            while (PersonalRecordRow.Records.Count > totalSlots)
                PersonalRecordRow.Records.RemoveAt(PersonalRecordRow.Records.Count - 1);

            // When _myCarIdx is -1 or the car has no bests yet, myBest is null and every personal
            // cell shows "--".
            _bestSectorTimesByDriver.TryGetValue(_myCarIdx, out var myBest);
            float personalTheoretical = 0f;
            bool personalComplete = true;
            for (int j = 0; j < _sectorCount; j++)
            {
                var rec = PersonalRecordRow.Records[j];
                rec.Label = $"S{j + 1}";
                rec.IsTheoretical = false;
                rec.DriverName = "";
                if (myBest != null && myBest.TryGetValue(j, out var t))
                {
                    rec.TimeText = FormatSectorTime(t);
                    personalTheoretical += t;
                }
                else
                {
                    rec.TimeText = "--";
                    personalComplete = false;
                }
            }

            var personalTT = PersonalRecordRow.Records[_sectorCount];
            personalTT.Label = "TT";
            personalTT.IsTheoretical = true;
            personalTT.DriverName = "";
            personalTT.TimeText = personalComplete ? FormatLapTime(personalTheoretical) : "--";
        }

        /// <summary>
        /// Seconds are shown as "ss.fff" under a minute and as "m:ss.fff" from one minute up; for
        /// example 28.5 gives "28.500" and 75.25 gives "1:15.250".
        /// </summary>
        private static string FormatSectorTime(float seconds)
        {
            var ts = TimeSpan.FromSeconds(seconds);
            return ts.TotalMinutes >= 1 ? ts.ToString(@"m\:ss\.fff") : ts.ToString(@"ss\.fff");
        }

        /// <summary>
        /// Same as FormatSectorTime plus an hours form; for example 3725.5 s gives "1:02:05.500".
        /// </summary>
        private static string FormatLapTime(float seconds)
        {
            var ts = TimeSpan.FromSeconds(seconds);
            if (ts.TotalHours >= 1) return ts.ToString(@"h\:mm\:ss\.fff");
            if (ts.TotalMinutes >= 1) return ts.ToString(@"m\:ss\.fff");
            return ts.ToString(@"ss\.fff");
        }

        // Sector exacto por posición en pista — evita desincronización por sectores conjuntos en la misma posición
        private int GetCurrentSector(float lapDistPct)
        {
            // Scans the sectors from the last one down and returns the first whose start fraction
            // is at or below lapDistPct. With starts 0, 0.33 and 0.71, a fraction of 0.5 gives
            // index 1 and 0.8 gives index 2. A fraction below every start returns 0.
            for (int i = _sectorCount - 1; i >= 0; i--)
                if (lapDistPct >= _sectors[i].SectorStartPct) return i;
            return 0;
        }

        /// <summary>
        /// Times one car's sectors from successive lap-distance samples; the caller holds
        /// _recordsLock. On a sector change, the previous sector's time is the elapsed lap time
        /// minus the time the car entered that sector. Valid times update the car's personal best
        /// and its class best, and the cell text, status and records refresh are queued to the UI
        /// thread. Trace with lap start 1000: 0→1 at 1030 gives 30 s, 1→2 at 1072.5 gives 42.5 s,
        /// and 2→0 at 1100 gives 27.5 s and restarts the lap at 1100.
        /// </summary>
        private void UpdateDriverSectorTimes(int carIdx, float lapDistPct, float sessionTime, string status)
        {
            // Without sectors there is nothing to time.
            if (_sectors == null || _sectorCount == 0) return;

            // The first sample for a car starts its lap clock at the current session time. The
            // sector it is in is marked invalid because the car was first seen partway through it.
            if (!_driverLapStartTime.ContainsKey(carIdx))
            {
                _driverLapStartTime[carIdx] = sessionTime;
                _driverSectorInvalidated.Add(carIdx);
            }

            if (!_driverSectorStartTime.ContainsKey(carIdx))
            {
                _driverSectorStartTime[carIdx] = 0f;
            }

            // Invalidar sectores si el piloto no está en pista (entró/salió de box)
            if (status != "En pista")
                _driverSectorInvalidated.Add(carIdx);

            if (!_driverCurrentSector.ContainsKey(carIdx))
            {
                // The first known sector comes from the car's current position, so its first
                // crossing is measured against where it actually is.
                _driverCurrentSector[carIdx] = GetCurrentSector(lapDistPct);
            }

            if (!_driverSectorCompletedTimes.ContainsKey(carIdx))
            {
                // Sized to the sector count at the time it is created.
                _driverSectorCompletedTimes[carIdx] = new float[_sectorCount];
            }

            if (!_bestSectorTimesByDriver.ContainsKey(carIdx))
            {
                _bestSectorTimesByDriver[carIdx] = new Dictionary<int, float>();
            }

            int prevSector = _driverCurrentSector[carIdx];
            // Seconds since the car's lap start, using the same clock as _driverSectorStartTime.
            float elapsed = sessionTime - _driverLapStartTime[carIdx];
            int currentSector = GetCurrentSector(lapDistPct);

            var driverTiming = _driverByCarIdx.TryGetValue(carIdx, out var dt) ? dt : null;
            // Cars with no row stop here, so no crossing is processed for them and their stored
            // sector and start time stay unchanged.
            if (driverTiming == null) return;

            if (currentSector != prevSector)
            {
                // Tiempo real en el sector anterior = tiempo transcurrido hasta el cruce de esta línea
                float sectorTime = elapsed - _driverSectorStartTime[carIdx];

                // Comprobar si el sector fue invalidado (piloto recién visto o fuera de pista)
                bool isValid = !_driverSectorInvalidated.Contains(carIdx);
                // The invalid flag is consumed at every crossing, so only the sector during which
                // the car was invalidated is greyed out. Sector times of 0 or less, or of 300 s or
                // more, are neither shown nor recorded, but the code after that block still moves
                // the car to its new sector.
                _driverSectorInvalidated.Remove(carIdx);

                // Filtrar tiempos absurdos (< 0 o > 300s por sector)
                if (sectorTime > 0 && sectorTime < 300.0f)
                {
                    // Nueva vuelta: resetear todos los tiempos de sector a cero
                    if (currentSector == 1)
                    {
                        // Reaching sector index 1 means sector 0 has just been completed, so all
                        // of the row's cells are cleared for the new lap. This action is queued
                        // before the one that writes the S1 time, so at the same dispatcher
                        // priority it runs first and the new value is not wiped.
                        var sectorsToReset = driverTiming.Sectors;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            foreach (var s in sectorsToReset)
                            {
                                s.Time = TimeSpan.Zero;
                                s.SectorStatus = "none";
                            }
                        }));
                    }

                    // Actualizar tiempo y estado del sector
                    if (driverTiming.Sectors.Count > prevSector)
                    {
                        // Computed outside the queued action so the lambda captures the values of
                        // this crossing.
                        var sectorTimeSpan = TimeSpan.FromSeconds(sectorTime);

                        if (!isValid)
                        {
                            // Sector inválido: mostrar tiempo real pero no actualizar records
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                driverTiming.Sectors[prevSector].Time = sectorTimeSpan;
                                driverTiming.Sectors[prevSector].SectorStatus = "invalid";
                            }));
                        }
                        else
                        {
                            string sectorStatus;
                            // The first valid time a car sets in a sector is its best so far and
                            // is shown as "fastest"; later times count as "fastest" only when
                            // strictly lower.
                            if (!_bestSectorTimesByDriver[carIdx].ContainsKey(prevSector))
                            {
                                sectorStatus = "fastest";
                                _bestSectorTimesByDriver[carIdx][prevSector] = sectorTime;
                            }
                            else
                            {
                                float bestTime = _bestSectorTimesByDriver[carIdx][prevSector];
                                if (sectorTime < bestTime)
                                {
                                    sectorStatus = "fastest";
                                    _bestSectorTimesByDriver[carIdx][prevSector] = sectorTime;
                                }
                                else
                                {
                                    sectorStatus = "slower";
                                }
                            }

                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                driverTiming.Sectors[prevSector].Time = sectorTimeSpan;
                                driverTiming.Sectors[prevSector].SectorStatus = sectorStatus;
                            }));

                            // Actualizar el mejor tiempo absoluto de la sesión por clase
                            string driverClass = driverTiming.CarClassName ?? "";
                            // Class bests are keyed by class name, with null stored as "", and
                            // hold the time together with the name of the driver who set it.
                            if (!_sessionBestSectorTimesByClass.TryGetValue(driverClass, out var classTimes))
                            {
                                classTimes = new Dictionary<int, (float, string)>();
                                _sessionBestSectorTimesByClass[driverClass] = classTimes;
                            }

                            // Only a strictly faster time replaces the class record, so on an
                            // equal time the earlier holder keeps it.
                            bool newRecord = !classTimes.ContainsKey(prevSector) || sectorTime < classTimes[prevSector].Time;
                            if (newRecord)
                                classTimes[prevSector] = (sectorTime, driverTiming.DriverName);

                            // Refrescar la tabla de records ante un nuevo récord de clase
                            // o un nuevo récord personal del piloto del usuario.
                            bool needsForcedRefresh = newRecord || (carIdx == _myCarIdx && sectorStatus == "fastest");
                            // A new class record, or a new personal best of the user's car, asks
                            // for the records table to be rebuilt; other times change only the
                            // grid cells.
                            if (needsForcedRefresh)
                                Dispatcher.BeginInvoke(new Action(() => RefreshTableWhenVisible(records: true)));
                        }
                    }
                }

                // Preparar siguiente sector
                if (currentSector < prevSector)
                {
                    // Nueva vuelta: resetear tiempos de sector y acumulados
                    _driverLapStartTime[carIdx] = sessionTime;
                    // A lower sector index than before is treated as a new lap: the lap clock
                    // restarts at the current session time and the next sector starts at 0.
                    _driverSectorStartTime[carIdx] = 0f;
                    _driverSectorCompletedTimes[carIdx] = new float[_sectorCount];
                }
                else
                {
                    // Inside the same lap, the next sector starts at the elapsed time of this
                    // crossing.
                    _driverSectorStartTime[carIdx] = elapsed;
                }

                _driverCurrentSector[carIdx] = currentSector;
                // Written after the array may have been replaced, so on a new lap the fresh array
                // already holds the time of the sector just completed.
                _driverSectorCompletedTimes[carIdx][prevSector] = sectorTime;
            }
        }

        /// <summary>
        /// Filter handler for the grid's collection view. In a race only rows with a positive
        /// position are shown. In other sessions a row is also shown while its status is "En pista"
        /// or "Moviendose en box". New rows start at Position -1, so they stay hidden until one of
        /// these holds.
        /// </summary>
        private void FilterDrivers(object sender, FilterEventArgs e)
        {
            if (e.Item is DriverTiming driver)
            {
                if (_isRace)
                {
                    e.Accepted = driver.Position > 0;
                }
                else
                {
                    e.Accepted = driver.Position > 0 || 
                                driver.Status == "En pista" || 
                                driver.Status == "Moviendose en box";
                }
            }
            else
            {
                e.Accepted = false;
            }
        }

        /// <summary>
        /// Reorders DriverTimings, then recomputes the derived fields that depend on that order:
        /// the fastest-lap flag, intervals, laps down, gaps and class-fastest sector flags. The
        /// caller holds _recordsLock because per-car bests are read at the end. The blocks must
        /// keep this order, since intervals follow the sorted order and use GapLeader before
        /// laps-down handling zeroes it.
        /// </summary>
        private void SortDrivers()
        {
            // Paso 1: Clasificar pilotos
            List<DriverTiming> sortedList;
            if (_isRace)
            {
                // Position -1 (never placed) sorts last through int.MaxValue. Rows with
                // LapsCompleted -1 come after others at the same position, and CarIdx breaks any
                // remaining ties.
                sortedList = DriverTimings
                    .OrderBy(d => d.Position == -1 ? int.MaxValue : d.Position)
                    .ThenBy(d => d.LapsCompleted == -1)
                    .ThenBy(d => d.CarIdx)
                    .ToList();
            }
            else
            {
                // En entrenamiento: primero los que tienen BestLapTime > 0, ordenados por mejor tiempo
                // Los que tienen BestLapTime == 0 van al final, ordenados por CarIdx
                var withLapTime = DriverTimings
                    .Where(d => d.BestLapTime > TimeSpan.Zero)
                    .OrderBy(d => d.BestLapTime)
                    .ToList();

                var withoutLapTime = DriverTimings
                    .Where(d => d.BestLapTime == TimeSpan.Zero)
                    .OrderBy(d => d.CarIdx)
                    .ToList();

                // Outside races, drivers with a best lap come first, fastest first, followed by
                // drivers without a lap ordered by CarIdx.
                sortedList = withLapTime;
                sortedList.AddRange(withoutLapTime);
            }
            
            // Clearing and re-adding keeps the same collection instance the grid is bound to.
            DriverTimings.Clear();
            foreach (var driver in sortedList)
            {
                DriverTimings.Add(driver);
            }
            
            // Marcar el coche con la vuelta rápida de su clase
            // Se marca después de ordenar, sin depender de la columna Gap
            foreach (var d in DriverTimings) d.IsFastestLap = false;

            // Flags are cleared first so only the current fastest per class is marked. OrderBy is
            // stable, so with equal best laps the driver earlier in the sorted list gets the flag.
            foreach (var classGroup in DriverTimings
                .Where(d => d.BestLapTime > TimeSpan.Zero)
                .GroupBy(d => d.CarClassName))
            {
                var fastest = classGroup.OrderBy(d => d.BestLapTime).FirstOrDefault();
                if (fastest != null) fastest.IsFastestLap = true;
            }

            // Calcular el intervalo con el piloto anterior de la misma clase
            foreach (var classGroup in DriverTimings
                .Where(d => !string.IsNullOrEmpty(d.CarClassName))
                .GroupBy(d => d.CarClassName))
            {
                // Within each class, in sorted order, the first driver and any driver with
                // ClassPosition of 1 or less get a zero interval and become the reference. Each
                // other driver gets its GapLeader minus that of the driver before it. GapLeader
                // values 0, 1.2 and 3.5 give intervals 0, 1.2 and 2.3. A driver with no completed
                // laps keeps its previous interval, and negative results are clamped to zero.
                DriverTiming leader = null;
                foreach (var d in classGroup)
                {
                    if (leader == null || d.ClassPosition <= 1)
                    {
                        d.Interval = TimeSpan.Zero;
                        leader = d;
                    }
                    else
                    {
                        if (d.LapsCompleted > 0)
                        {
                            d.Interval = d.GapLeader - leader.GapLeader;
                        }
                        if (d.Interval < TimeSpan.Zero)
                        {
                            d.Interval = TimeSpan.Zero;
                        }
                        leader = d;
                    }
                }
            }

            // Vueltas perdidas (carrera) y gap al líder de la clase por mejor vuelta (entrenamiento)
            foreach (var classGroup in DriverTimings
                .Where(d => !string.IsNullOrEmpty(d.CarClassName))
                .GroupBy(d => d.CarClassName))
            {
                if (_isRace)
                {
                    // The class reference is the highest lap count in the class; a car two laps
                    // behind gets LapsDown 2, and its GapLeader is set to zero because a time gap
                    // no longer applies.
                    int referenceLap = classGroup.Max(d => d.LapsCompleted);
                    foreach (var d in classGroup)
                    {
                        int lapsDown = referenceLap - d.LapsCompleted;
                        d.LapsDown = lapsDown;
                        if (lapsDown > 0)
                        {
                            d.GapLeader = TimeSpan.Zero;
                        }
                    }
                }
                else
                {
                    // Outside races the gap is the difference in best laps to the class's fastest
                    // driver; for example 1:31.250 against 1:30.000 gives 1.250. Drivers without a
                    // lap get zero.
                    var leader = classGroup
                        .Where(d => d.BestLapTime > TimeSpan.Zero)
                        .OrderBy(d => d.BestLapTime)
                        .FirstOrDefault();
                    foreach (var d in classGroup)
                    {
                        d.LapsDown = 0;
                        d.GapLeader = (leader != null && d.BestLapTime > TimeSpan.Zero)
                            ? d.BestLapTime - leader.BestLapTime
                            : TimeSpan.Zero;
                    }
                }
            }

            // Limpiar la marca anterior y recalcular los sectores más rápidos de cada clase
            foreach (var driver in DriverTimings)
                foreach (var sector in driver.Sectors)
                    sector.IsFastestSector = false;

            // For each class and sector, picks the driver with the lowest personal best in
            // _bestSectorTimesByDriver; drivers with no best for the sector are skipped, and on
            // ties the earlier driver in sorted order wins.
            var bestSectorsPerClass = DriverTimings
                .Where(d => !string.IsNullOrEmpty(d.CarClassName))
                .GroupBy(d => d.CarClassName)
                .ToDictionary(
                    carClass => carClass.Key,
                    carClass => Enumerable.Range(0, _sectorCount)
                        .ToDictionary(
                            sectorIdx => sectorIdx,
                            sectorIdx => carClass
                                .Where(d => d.CarIdx >= 0 && _bestSectorTimesByDriver.ContainsKey(d.CarIdx) && _bestSectorTimesByDriver[d.CarIdx].ContainsKey(sectorIdx))
                                .OrderBy(d => _bestSectorTimesByDriver[d.CarIdx][sectorIdx])
                                .FirstOrDefault()
                        )
                );

            // Marcar en los sectores de cada driver el que es la referencia de su clase
            foreach (var carClass in bestSectorsPerClass.Keys)
            {
                var bestPerSector = bestSectorsPerClass[carClass];
                foreach (var sectorIdx in bestPerSector.Keys)
                {
                    var bestDriver = bestPerSector[sectorIdx];
                    // The class-best mark is set only while that driver's cell shows "fastest",
                    // that is, while the time shown is the personal best that is also the class
                    // best; after a slower lap the cell loses the mark.
                    if (bestDriver != null && bestDriver.Sectors.Count > sectorIdx && bestDriver.Sectors[sectorIdx].SectorStatus == "fastest")
                    {
                        bestDriver.Sectors[sectorIdx].IsFastestSector = true;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the header text from the current session and the telemetry sample. It returns ""
        /// until a valid session index and session info exist. In a race, with 4 laps completed, 20
        /// total and 754 s left, it gives the localized words for "Race · Lap 5/20 · 12:34". In
        /// other sessions it shows the remaining time followed by "rest.", or only the name when
        /// there is no usable time.
        /// </summary>
        private string BuildSessionInfo(HerboldRacing.IRacingSdkData data)
        {
            int currentSession = _currentSession;
            if (currentSession < 0 || _lastSessionInfo?.SessionInfo?.Sessions == null
                || currentSession >= _lastSessionInfo.SessionInfo.Sessions.Count)
                return "";

            var session = _lastSessionInfo.SessionInfo.Sessions[currentSession];
            string sessionType = session.SessionType?.ToUpper() ?? "";

            string sessionName = sessionType switch
            {
                "RACE" => EvsaZo.Localization.L.T("Carrera"),
                "QUALIFY" or "LONE QUALIFY" => "Qualy",
                "PRACTICE" => EvsaZo.Localization.L.T("Práctica"),
                _ => session.SessionType ?? ""
            };

            // Negative lap counts are clamped to 0, so the lap shown is at least 1.
            int lapsComplete = Math.Max(0, session.ResultsLapsComplete);
            int totalLaps = data.GetInt("SessionLapsTotal", 0);
            float timeRemain = 0f;
            // If the value is missing or does not parse, timeRemain stays 0 and no time is shown.
            try { timeRemain = float.Parse(data.GetValue("SessionTimeRemain", 0)?.ToString() ?? "0"); } catch { }

            // Lap totals outside 1 to 32766 and remaining times outside 0 to 36000 s are treated
            // as absent.
            bool hasLaps = totalLaps > 0 && totalLaps < 32767;
            bool hasTime = timeRemain > 0 && timeRemain < 36000;

            string progress;
            if (_isRace)
            {
                progress = hasLaps
                    ? EvsaZo.Localization.L.F("Vuelta {0}/{1}", lapsComplete + 1, totalLaps)
                    : EvsaZo.Localization.L.F("Vuelta {0}", lapsComplete + 1);
                if (hasTime)
                {
                    var ts = TimeSpan.FromSeconds(timeRemain);
                    // The hour form is used from one hour up, otherwise minutes and seconds.
                    progress += ts.TotalHours >= 1 ? $"  ·  {ts:h\\:mm\\:ss}" : $"  ·  {ts:mm\\:ss}";
                }
            }
            else if (hasTime)
            {
                var ts = TimeSpan.FromSeconds(timeRemain);
                progress = ts.TotalHours >= 1 ? EvsaZo.Localization.L.F("{0:h\\:mm\\:ss} rest.", ts) : EvsaZo.Localization.L.F("{0:mm\\:ss} rest.", ts);
            }
            else
            {
                progress = "";
            }

            return string.IsNullOrEmpty(progress) ? sessionName : $"{sessionName}  ·  {progress}";
        }

        /// <summary>
        /// Handles each telemetry sample: throttles it, refreshes the session index and header,
        /// then walks every named driver. For each driver with a row it reads status, overall and
        /// class position from the telemetry arrays, and queues a UI update only when a value
        /// changed. It then times the driver's sectors under the lock. All queued updates go to the
        /// UI thread in one batch, with a sort when positions or status changed. Any exception is
        /// logged and the rest of that sample is dropped.
        /// </summary>
        private void OnTelemetryUpdated(HerboldRacing.IRacingSdkData data)
        {
            if (!this._mainWindow.ViewModel.Settings.ShowTimingWidget) return;
            // Samples arriving within 250 ms of the last accepted one are ignored. The timestamp
            // is taken before the null check, so an empty sample still uses up the slot.
            if (DateTime.Now - _lastTelemetryUpdate < _telemetryInterval) return;
            _lastTelemetryUpdate = DateTime.Now;
            if (data?.SessionInfo == null) return;

            // Just below, _currentSession is refreshed from SessionNum so that BuildSessionInfo,
            // and later OnSessionUpdated, index the session that is running now.
            _irData = data;

            // Mantener la sesión al día para que BuildSessionInfo use la actual
            _currentSession = data.GetInt("SessionNum", 0);
            InfoVueltas = BuildSessionInfo(data);

            try
            {
                var sessionInfo = data.SessionInfo;
                float sessionTime = GetSessionTime(data);

                // GetSessionTime returns 0 when the value is unavailable, so a 0 here means no
                // usable clock and the sample is skipped.
                if (sessionTime == 0 || sessionInfo.DriverInfo == null) return;

                var uiActions = new System.Collections.Generic.List<Action>();
                bool needsSort = false;

                var allDrivers = sessionInfo.DriverInfo.Drivers;
                foreach (var driver in allDrivers)
                {
                    // Entries without a user name are skipped, as in UpdateDriverTimings, which
                    // creates no row for them.
                    if (string.IsNullOrEmpty(driver.UserName)) continue;

                    int carIdx = driver.CarIdx;

                    _driverByUserId.TryGetValue(driver.UserID, out var dt);
                    string status = GetDriverStatus(data, carIdx);

                    // With no row yet, only sector state is set up; UpdateDriverSectorTimes stops
                    // at its row lookup, so nothing is shown or recorded.
                    if (dt == null)
                    {
                        float pct = GetDriverLapDistancePct(data, carIdx);
                        if (pct > 0) lock (_recordsLock) UpdateDriverSectorTimes(carIdx, pct, sessionTime, status);
                        continue;
                    }
   
                    int position = data.GetInt("CarIdxPosition", carIdx);

                    // In a race, a reported position of 0 falls back to the qualifying result. The
                    // code adds 1 to its Position, so a qualifying Position of 0 is shown as 1.
                    if (_isRace && position == 0 && data.SessionInfo.QualifyResultsInfo != null)
                    {
                        var qualifyResult = data.SessionInfo.QualifyResultsInfo.Results
                            .FirstOrDefault(w => w.CarIdx == carIdx);
                        int qualifyPosition = 0;
                        if (qualifyResult != null)
                        {
                            qualifyPosition = qualifyResult.Position + 1;
                        }
                        if (qualifyPosition > 0)
                        {
                            position = data.SessionInfo.QualifyResultsInfo.Results
                            .First(w => w.CarIdx == carIdx).Position + 1;
                        }
                    }

                    int classPosition = data.GetInt("CarIdxClassPosition", carIdx);

                    // Same fallback for the class position, using the qualifying ClassPosition
                    // plus 1.
                    if (_isRace && classPosition == 0 && data.SessionInfo.QualifyResultsInfo != null)
                    {
                        var qualifyResult = data.SessionInfo.QualifyResultsInfo.Results
                            .FirstOrDefault(w => w.CarIdx == carIdx);
                        int qualifyClassPosition = 0;
                        if (qualifyResult != null)
                        {
                            qualifyClassPosition = qualifyResult.ClassPosition + 1;
                        }
                        if (qualifyClassPosition > 0)
                        {
                            classPosition = data.SessionInfo.QualifyResultsInfo.Results
                            .First(w => w.CarIdx == carIdx).ClassPosition + 1;
                        }
                    }

                    // Ignorar la posición transitoria de iRacing cuando el piloto está fuera de pista
                    if (status == "Fuera de pista" && (position == 0 || classPosition == 0))
                    {
                        // When the car is off track and a position is 0, the row keeps its last
                        // values for this sample, but sector tracking still runs so the current
                        // sector is marked invalid.
                        float offTrackPct = GetDriverLapDistancePct(data, carIdx);
                        if (offTrackPct > 0) lock (_recordsLock) UpdateDriverSectorTimes(carIdx, offTrackPct, sessionTime, status);
                        continue;
                    }

                    string stringPosition = $"{position}";
                    // With more than one car class the class position is appended, for example
                    // "12(3)".
                    if (data.SessionInfo.WeekendInfo.NumCarClasses > 1)
                    {
                        stringPosition = $"{stringPosition}({classPosition})";
                    }

                    // The qualifying class position plus 1, or 0 when there is no qualifying
                    // result; it is only applied to the row in races.
                    int qualyPosition = 0;
                    if (_isRace && data.SessionInfo.QualifyResultsInfo != null)
                    {
                        var qualifyResult = data.SessionInfo.QualifyResultsInfo.Results
                            .FirstOrDefault(w => w.CarIdx == carIdx);
                        if (qualifyResult != null)
                        {
                            qualyPosition = qualifyResult.ClassPosition + 1;
                        }
                        else
                        {
                            qualyPosition = 0;
                        }
                    }
                    int currentLap = data.GetInt("CarIdxLap", carIdx);
 
                    // With results data for this car, each shown field is compared with the row,
                    // so unchanged drivers queue nothing. Only a change of overall or class
                    // position requests a re-sort.
                    if (_positionData.TryGetValue(driver.CarIdx, out var posData))
                    {
                        bool statusChanged = dt.Status != status;
                        bool posChanged = dt.Position != position || dt.ClassPosition != classPosition;
                        bool strPosChanged = dt.StringPosition != stringPosition;
                        bool qualyChanged = dt.QualyPosition != qualyPosition;
                        bool lapsChanged = dt.LapsCompleted != posData.LapsComplete;
                        bool lapsLedChanged = dt.LapsLed != posData.LapsLed;
                        bool incidentsChanged = dt.Incidents != posData.Incidents;
                        bool gapChanged = dt.GapLeader != TimeSpan.FromSeconds(posData.Time);
                        bool currentLapChanged = dt.CurrentLap != currentLap;

                        if (statusChanged || posChanged || strPosChanged || qualyChanged ||
                            lapsChanged || lapsLedChanged || incidentsChanged || gapChanged || currentLapChanged)
                        {
                            if (dt.Position != position || dt.ClassPosition != classPosition)
                                needsSort = true;

                            // Locals freeze this sample's values for the queued action. The
                            // _isRace copy shadows the field, so the action uses the mode at
                            // sampling time even if a session update changes it before the action
                            // runs.
                            var _dt = dt; var _st = status; var _pos = position; var _cp = classPosition;
                            var _sp = stringPosition; var _qp = qualyPosition;
                            var _laps = posData.LapsComplete; var _lled = posData.LapsLed;
                            var _inc = posData.Incidents; var _cl = currentLap; var _gap = posData.Time;
                            var _isRace = this._isRace;
                            uiActions.Add(() => {
                                _dt.Status = _st;
                                _dt.Position = _pos;
                                _dt.ClassPosition = _cp;
                                _dt.StringPosition = _sp;
                                if (_isRace) _dt.QualyPosition = _qp;
                                _dt.LapsCompleted = _laps;
                                _dt.LapsLed = _lled;
                                _dt.Incidents = _inc;
                                _dt.CurrentLap = _cl;
                                // GapLeader is updated from telemetry only in races with completed
                                // laps; outside races SortDrivers derives it from best laps.
                                if (_isRace && _laps > 0) _dt.GapLeader = TimeSpan.FromSeconds(_gap);
                            });
                        }
                    }
                    else
                    {
                        // Without results data only status and current lap are updated. A status
                        // change requests a sort because FilterDrivers depends on status outside
                        // races.
                        if (dt.Status != status || dt.CurrentLap != currentLap)
                        {
                            if (dt.Status != status) needsSort = true;

                            var _dt = dt; var _st = status; var _cl = currentLap;
                            uiActions.Add(() => {
                                _dt.Status = _st;
                                _dt.CurrentLap = _cl;
                            });
                        }
                    }

                    // Tiempos de sector en tiempo real
                    {
                        // Sector timing runs for every driver with a row on every accepted sample,
                        // whether or not row values changed.
                        float lapDistPct = GetDriverLapDistancePct(data, carIdx);
                        if (lapDistPct > 0)
                            lock (_recordsLock) UpdateDriverSectorTimes(carIdx, lapDistPct, sessionTime, status);
                    }
                }

                // One dispatcher call applies all row updates in order, then requests a sort, so
                // the sort sees the new positions.
                if (uiActions.Count > 0)
                {
                    var _needsSort = needsSort;
                    Dispatcher.BeginInvoke(new Action(() => {
                        foreach (var action in uiActions) action();
                        if (_needsSort) RefreshTableWhenVisible(sort: true);
                    }));
                }
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[DriversTiming] Error en la muestra de telemetría: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns SessionTime parsed from its string form, or 0 when it is missing, does not parse
        /// or the read throws.
        /// </summary>
        private float GetSessionTime(IRacingSdkData irData)
        {
            try
            {
                var val = irData.GetValue("SessionTime", 0);
                if (val != null && float.TryParse(val.ToString(), out var result)) return result;
            }
            catch { }
            return 0f;
        }

        /// <summary>
        /// Returns -1 when the value is missing, does not parse or the read throws. Callers only
        /// use values above 0, so a car reported at exactly 0 is also skipped for that sample.
        /// </summary>
        private float GetDriverLapDistancePct(IRacingSdkData irData, int carIdx)
        {
            try
            {
                var val = irData.GetValue("CarIdxLapDistPct", carIdx);
                if (val != null && float.TryParse(val.ToString(), out var result))
                {
                    // Cruce de meta: iRacing puede reportar ~1.003 al pasar por encima de 1.
                    // Lo normalizamos a 1.0 (fin de sector) para no invalidarlo.
                    return Math.Min(result, 1.0f);
                }
            }
            catch { }
            return -1f;
        }

        /// <summary>
        /// Reads LapCurrentLapTime at index carIdx, returning 0 when it is missing, does not parse
        /// or the read throws.
        /// </summary>
        private float GetDriverLapTime(IRacingSdkData irData, int carIdx)
        {
            try
            {
                var val = irData.GetValue("LapCurrentLapTime", carIdx);
                if (val != null && float.TryParse(val.ToString(), out var result)) return result;
            }
            catch { }
            return 0f;
        }

        // Devuelve el último estado conocido por piloto.
        private string GetSafeDriverStatus(IRacingSdkData irData, int carIdx)
        {
            // The first status seen for a car is stored in _lastDriverStatus and returned. After
            // that, a new status is returned only when it matches the stored one; otherwise the
            // stored one is returned.
            string newStatus = GetDriverStatus(irData, carIdx);

            if (_lastDriverStatus.TryGetValue(carIdx, out var current))
            {
                if (newStatus == current)
                    return newStatus; // Sin cambio — respuesta normal

                if (current == "Fuera de pista" && newStatus == "Fuera de pista")
                {
                    _lastDriverStatus[carIdx] = newStatus;
                    return newStatus;
                }

                return current; // Rechazado — mantener estado conocido
            }

            // Primera vez que vemos este piloto — aceptar lo que diga iRacing
            _lastDriverStatus[carIdx] = newStatus;
            return newStatus;
        }

        /// <summary>
        /// The integer values match those of the CarIdxTrackSurface telemetry array, which
        /// GetDriverStatus casts directly to this enum.
        /// </summary>
        public enum TrackSurfaces
        {
            NotInWorld = -1,
            OffTrack = 0,
            InPitStall = 1,
            AproachingPits = 2,
            OnTrack = 3
        }

        /// <summary>
        /// Maps the track-surface value to the status strings compared in FilterDrivers,
        /// UpdateDriverSectorTimes and OnTelemetryUpdated, so changing a string here changes those
        /// checks too. Values outside the enum are reported as "En pista".
        /// </summary>
        private string GetDriverStatus(IRacingSdkData irData, int carIdx)
        {
            var trackSurface = (TrackSurfaces)irData.GetInt("CarIdxTrackSurface", carIdx);
            switch (trackSurface)
            {
                case TrackSurfaces.NotInWorld:     return "Retirado";
                case TrackSurfaces.OffTrack:       return "Fuera de pista";
                case TrackSurfaces.InPitStall:     return "En box";
                case TrackSurfaces.AproachingPits: return "Moviendose en box";
                case TrackSurfaces.OnTrack:        return "En pista";
                default:                           return "En pista";
            }
        }
        /// <summary>
        /// Mouse position relative to the main window when a header drag started.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// Widget margin when the drag started; new margins are offsets from it.
        /// </summary>
        private Thickness _dragStartMargin;
        private bool _dragging = false;
        /// <summary>
        /// Timer that hides the widget again after PreviewPosition; null when no preview is
        /// running.
        /// </summary>
        private DispatcherTimer _previewTimer;

        /// <summary>
        /// Identity of the session last seen; any difference from the incoming weekend info clears
        /// all state. They start at 0, so the first session with non-zero ids causes a reset.
        /// </summary>
        private int SeriesId;
        private int SeasonId;
        private int RaceWeek;
        private int SessionId;

        /// <summary>
        /// Work deferred while the control is hidden is applied as soon as it becomes visible.
        /// </summary>
        public DriversTiming()
        {
            InitializeComponent();
            DriverTimings = new ObservableCollection<DriverTiming>();
            _positionData = new Dictionary<int, HerboldRacing.IRacingSdkSessionInfo.SessionInfoModel.SessionModel.PositionModel>();
            _driverSectorTimings = new Dictionary<int, DriverSectorTiming>();
            this.IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) RefreshTableWhenVisible(); };
        }

        /// <summary>
        /// Set while a re-sort was requested but not yet run because the control was hidden.
        /// </summary>
        private bool _sortPending = false;
        /// <summary>
        /// Set while a records-table rebuild was requested but not yet run because the control was
        /// hidden.
        /// </summary>
        private bool _recordsPending = false;

        /// <summary>
        /// Records the requested work, then runs it only while the control is visible, otherwise
        /// leaving it pending for the visibility handler. Flags are OR-ed, so an earlier request is
        /// kept when a later call asks for something else. It runs on the UI thread, and refreshing
        /// the default view re-applies FilterDrivers after sorting.
        /// </summary>
        private void RefreshTableWhenVisible(bool sort = false, bool records = false)
        {
            _sortPending |= sort;
            _recordsPending |= records;
            if (!IsVisible) return;

            if (_sortPending)
            {
                _sortPending = false;
                lock (_recordsLock) SortDrivers();
                System.Windows.Data.CollectionViewSource.GetDefaultView(DriverTimings)?.Refresh();
            }
            if (_recordsPending)
            {
                _recordsPending = false;
                lock (_recordsLock) RefreshSessionSectorRecords();
            }
        }

        /// <summary>
        /// Stores the collaborators and subscribes to their events; telemetry and session
        /// processing only start after this call.
        /// </summary>
        public void Initialize(MainWindow mainWindow, IRacingSession iracingSession, IxterelApiService ixterelApiService)
        {
            _mainWindow = mainWindow;
            _iracingSession = iracingSession;
            _ixterelApiService = ixterelApiService;

            _iracingSession.OnTelemetryUpdated += OnTelemetryUpdated;
            _iracingSession.OnSessionUpdated += OnSessionUpdated;
            // When the country lookup finishes, every existing row's country code is refreshed on
            // the UI thread.
            DriverCountries.Updated += () => Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var d in DriverTimings)
                    d.CountryCode = DriverCountries.CodeOf(d.DriverUserId);
            }));

            // Entering or leaving the track or garage re-evaluates visibility, unless the widget
            // is disabled in settings.
            _iracingSession.OnContextChanged += (isOnTrack, isGarage) =>
            {
                if (!_mainWindow.ViewModel.Settings.ShowTimingWidget)
                    return;
                ApplyVisibility();
            };
        }

        /// <summary>
        /// Whether the user has opened the widget; it is actually visible only when CanBeShown also
        /// holds.
        /// </summary>
        private bool _expanded;

        public bool IsExpanded => _expanded;
        public event Action ExpandedChanged;

        // Shown only while iRacing is connected with a session, not driving on track
        // and with the garage screen closed.
        public bool CanBeShown
        {
            get
            {
                // A disabled widget can never be shown, whatever the session state.
                if (_mainWindow?.ViewModel.Settings.ShowTimingWidget != true)
                    return false;
                var session = _iracingSession;
                return session != null && session.IsConnected && session.HasSession
                    && !session.IsOnTrack && !session.IsGarageVisible;
            }
        }

        /// <summary>
        /// Expanding activates the session first, then visibility is re-applied and ExpandedChanged
        /// listeners are notified.
        /// </summary>
        public void SetExpanded(bool expanded)
        {
            if (expanded)
                _iracingSession.Activate();
            _expanded = expanded;
            ApplyVisibility();
            ExpandedChanged?.Invoke();
        }

        private void ApplyVisibility()
        {
            // Dispatcher.Invoke blocks the calling thread until the UI thread has applied the new
            // visibility.
            Dispatcher.Invoke(() =>
                Visibility = _expanded && CanBeShown ? Visibility.Visible : Visibility.Collapsed);
        }

        public void CloseWidget(object sender = null, RoutedEventArgs e = null)
        {
            SetExpanded(false);
        }

        /// <summary>
        /// Leaves _expanded unchanged, so the widget appears only if it is already expanded and may
        /// be shown.
        /// </summary>
        public void ShowWidget(object sender = null, RoutedEventArgs e = null)
        {
            _iracingSession.Activate();
            ApplyVisibility();
        }

        public void ToggleVisibility()
        {
            // Expands when collapsed, and also when expanded but hidden; it collapses only when
            // the widget is expanded and currently visible.
            SetExpanded(!_expanded || Visibility != Visibility.Visible);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Positions are taken relative to the main window, and mouse capture keeps move and
            // release events arriving when the pointer leaves the header.
            _dragStart = e.GetPosition(_mainWindow);
            _dragStartMargin = Margin;
            _dragging = true;
            ((UIElement)sender).CaptureMouse();
            e.Handled = true;
        }

        private void Header_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            var pos = e.GetPosition(_mainWindow);
            // The new margin is the starting margin plus the mouse offset, clamped at 0 so the
            // widget cannot be dragged past the left or top edge.
            Margin = new Thickness(
                Math.Max(0, _dragStartMargin.Left + pos.X - _dragStart.X),
                Math.Max(0, _dragStartMargin.Top + pos.Y - _dragStart.Y),
                0, 0);
        }

        private void Header_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            ((UIElement)sender).ReleaseMouseCapture();
            // The final position is rounded to whole pixels and saved to the settings.
            _mainWindow.ViewModel.Settings.SaveTimingWidgetPosition(
                Math.Round(Margin.Left), Math.Round(Margin.Top));
        }

        public void TimerTick() { }

        /// <summary>
        /// Shows a hidden widget for one second, then hides it again. A widget that is already
        /// visible is left alone, and any earlier preview timer is stopped first.
        /// </summary>
        public void PreviewPosition()
        {
            if (Visibility == Visibility.Visible) return;
            Visibility = System.Windows.Visibility.Visible;
            _previewTimer?.Stop();
            _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _previewTimer.Tick += (_, _) =>
            {
                _previewTimer?.Stop();
                _previewTimer = null;
                Visibility = System.Windows.Visibility.Collapsed;
            };
            _previewTimer.Start();
        }

        /// <summary>
        /// Latest session info; BuildSessionInfo reads the session list from it.
        /// </summary>
        private HerboldRacing.IRacingSdkSessionInfo _lastSessionInfo;

        /// <summary>
        /// Handles a session-info update. It stores the info and the user's car index, and clears
        /// all per-driver state when the session type or any weekend id changed. It then reloads
        /// _positionData for the current session. Unless the widget is disabled, it finishes on the
        /// UI thread by setting _isRace, rebuilding sectors and columns, and updating driver rows.
        /// </summary>
        private void OnSessionUpdated(HerboldRacing.IRacingSdkSessionInfo sessionInfo)
        {
            _lastSessionInfo = sessionInfo;
            _myCarIdx = sessionInfo.DriverInfo?.DriverCarIdx ?? -1;

            int currentSession = _currentSession;
            // Uses the session index from the last telemetry sample, so before any sample the type
            // is "" and only an id change can trigger a reset.
            string sessionType = (currentSession >= 0 && sessionInfo.SessionInfo?.Sessions?.Count > currentSession)
                ? sessionInfo.SessionInfo.Sessions[currentSession].SessionType ?? ""
                : "";

            // && binds tighter than ||, so a new session type counts only when it is non-empty,
            // while any difference in session, series, season or race week triggers a reset on its
            // own.
            if (sessionType != _lastSessionType && sessionType != "" || SessionId != sessionInfo.WeekendInfo.SessionID || SeriesId != sessionInfo.WeekendInfo.SeriesID || SeasonId != sessionInfo.WeekendInfo.SeasonID || RaceWeek != sessionInfo.WeekendInfo.RaceWeek)
            {
                AppLogger.Log($"[DriversTiming] Sesión cambiada: {_lastSessionType} → {sessionType}");

                SeasonId = sessionInfo.WeekendInfo.SeasonID;
                SeriesId = sessionInfo.WeekendInfo.SeriesID;
                RaceWeek = sessionInfo.WeekendInfo.RaceWeek;
                SessionId = sessionInfo.WeekendInfo.SessionID;
                _lastSessionType = sessionType;

                _driverByUserId.Clear();
                _driverByCarIdx.Clear();
                // Best times and sector clocks are cleared under the lock because the telemetry
                // callback may be updating them at the same moment.
                lock (_recordsLock)
                {
                    _bestSectorTimesByDriver.Clear();
                    _sessionBestSectorTimesByClass.Clear();
                    _driverLapStartTime.Clear();
                    _driverSectorStartTime.Clear();
                    _driverSectorCompletedTimes.Clear();
                    _driverCurrentSector.Clear();
                }
                _lastDriverStatus.Clear();
                _positionData.Clear();

                // Runs synchronously, so the bound collections are empty before the rows are
                // rebuilt.
                Dispatcher.Invoke(() =>
                {
                    DriverTimings.Clear();
                    SessionSectorRecordRows.Clear();
                });

                ApplyVisibility();
            }

            // Recargar _positionData siempre para que ResultsPositions
            // refleje la sesión actual (sobre todo en RACE tras QUALIFY).
            {
                int cs = _currentSession;
                // Skipped while _currentSession is -1 or out of range, leaving whatever
                // _positionData held before.
                if (sessionInfo.SessionInfo?.Sessions != null && cs > -1 && cs < sessionInfo.SessionInfo.Sessions.Count)
                {
                    var session = sessionInfo.SessionInfo.Sessions[cs];
                    _positionData.Clear();
                    if (session.ResultsPositions != null)
                    {
                        foreach (var pos in session.ResultsPositions)
                            _positionData[pos.CarIdx] = pos;
                    }
                }
            }

            // Si el widget está deshabilitado, no actualizar los componentes UI
            if (!_mainWindow.ViewModel.Settings.ShowTimingWidget)
                return;

            // Actualizar UI en el hilo correcto
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs later on the UI thread and re-checks the session index, since
                // _currentSession may have changed since the update arrived.
                if (sessionInfo.SessionInfo?.Sessions == null || 
                    _currentSession < 0 || 
                    _currentSession >= sessionInfo.SessionInfo.Sessions.Count)
                    return;
                    
                var session = sessionInfo.SessionInfo.Sessions[_currentSession];
                // _isRace is only changed here on the UI thread, before the rows are updated and
                // sorted.
                _isRace = (session.SessionType ?? "").ToUpper() == "RACE";

                // Inicializar información de sectores (solo si hay sectores válidos)
                if (sessionInfo.SplitTimeInfo?.Sectors != null && sessionInfo.SplitTimeInfo.Sectors.Count > 0)
                {
                    // Sorted ascending because GetCurrentSector scans the boundaries from the end;
                    // the columns are regenerated on every update that carries sectors.
                    _sectors = sessionInfo.SplitTimeInfo.Sectors.OrderBy(s => s.SectorStartPct).ToList();
                    _sectorCount = _sectors.Count;
                    GenerateSectorColumns();
                    // Outside races the LEAD column is hidden.
                    if (!_isRace) CollapseRaceColumns();
                }

                UpdateDriverTimings(sessionInfo);

            }));
        }


        private void CollapseRaceColumns()
        {
            var column = DriversGrid.Columns.FirstOrDefault(c => c.Header?.ToString() == "LEAD");
            if (column != null)
                column.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Creates a row for each named driver not yet in DriverTimings, matched by user ID, and
        /// registers it in both lookup maps and the per-car best-times table. It then refreshes
        /// each row's car, rating, licence, club and country data and its lap times, requests
        /// country codes for all named drivers, and asks for a sort.
        /// </summary>
        private void UpdateDriverTimings(HerboldRacing.IRacingSdkSessionInfo sessionInfo)
        {
            var drivers = sessionInfo.DriverInfo.Drivers;
            
            // Actualizar información de pilotos
            foreach (var driver in drivers)
            {
                if (string.IsNullOrEmpty(driver.UserName)) continue;

                // Rows are matched by user ID; CarIdx, name, car and team are set only when the
                // row is created.
                var driverTiming = DriverTimings.FirstOrDefault(d => d.DriverUserId == driver.UserID);
                if (driverTiming == null)
                {
                    driverTiming = new DriverTiming
                    {
                        Position = -1,
                        CarIdx = driver.CarIdx,
                        DriverUserId = driver.UserID,
                        DriverName = driver.UserName,
                        CarName = driver.CarScreenNameShort,
                        TeamName = driver.TeamName,
                        Status = string.Empty
                    };

                    // Sector cells are created only here, with the sector count known when the row
                    // is made.
                    driverTiming.Sectors.Clear();
                    for (int i = 0; i < _sectorCount; i++)
                    {
                        driverTiming.Sectors.Add(new SectorTiming { Index = i + 1, Time = TimeSpan.Zero });
                    }

                    DriverTimings.Add(driverTiming);
                    _driverByUserId[driver.UserID] = driverTiming;
                    _driverByCarIdx[driver.CarIdx] = driverTiming;

                    // An empty best-times entry is created under the lock so the SortDrivers
                    // lookups find the car even before its first valid sector.
                    lock (_recordsLock)
                    {
                        if (!_bestSectorTimesByDriver.ContainsKey(driver.CarIdx))
                        {
                            _bestSectorTimesByDriver[driver.CarIdx] = new Dictionary<int, float>();
                        }
                    }
                }

                driverTiming.CarClassName = driver.CarClassShortName;
                driverTiming.CarNumber = driver.CarNumber;
                driverTiming.IRating = driver.IRating;
                driverTiming.LicString = driver.LicString;
                driverTiming.LicColor = driver.LicColor;
                driverTiming.ClubName = driver.ClubName;
                driverTiming.CountryCode = DriverCountries.CodeOf(driver.UserID);

                // Actualizar tiempos de vuelta
                UpdateLapTimes(driverTiming, driver);
            }

            DriverCountries.Request(_ixterelApiService, drivers.Where(d => !string.IsNullOrEmpty(d.UserName)).Select(d => d.UserID));

            RefreshTableWhenVisible(sort: true);
        }

        /// <summary>
        /// Copies lap data from the current session's results into the row. Each field is updated
        /// only when the reported value is positive, so a zero or negative value leaves the
        /// previous time in place. Drivers with no results entry are left unchanged.
        /// </summary>
        private void UpdateLapTimes(DriverTiming driverTiming, HerboldRacing.IRacingSdkSessionInfo.DriverInfoModel.DriverModel driverData)
        {
            // Obtener datos de posición y tiempos si están disponibles
            if (_positionData.TryGetValue(driverData.CarIdx, out var posData))
            {
                if (posData.FastestLap > 0 && posData.FastestTime > 0)
                {
                    driverTiming.BestLapTime = TimeSpan.FromSeconds(posData.FastestTime);
                    driverTiming.BestLapNumber = posData.FastestLap;
                }

                if (posData.LastTime > 0)
                {
                    driverTiming.LastLapTime = TimeSpan.FromSeconds(posData.LastTime);
                }

                if (posData.Time > 0)
                {
                    // Uses posData.Time, the same field OnTelemetryUpdated shows as GapLeader in
                    // races.
                    driverTiming.CurrentLapTime = TimeSpan.FromSeconds(posData.Time);
                }
            }
        }
    }
}
