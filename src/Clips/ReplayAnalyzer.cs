using EvsaZo.Localization;

namespace EvsaZo.Clips;

/// <summary>
/// Video-less replay scan: walks the tape session by session and detects the
/// race moments. The emitted events carry the session's tape bounds.
/// </summary>
public class ReplayAnalyzer
{
    private readonly ReplaySdk _sdk;
    private readonly ClipSettings _settings;
    private readonly Action<ClipProgress> _report;
    private readonly CancellationToken _token;

    /// <summary> Our car, resolved by the analysis run. </summary>
    public int? PlayerCarIdx { get; private set; }

    /// <summary>
    /// The summary cover moment: our crossing of the start/finish line at the
    /// race start, as a tape session and time.
    /// </summary>
    public (int SessionNum, double Time)? CoverMoment { get; private set; }

    public ReplayAnalyzer(ReplaySdk sdk, ClipSettings settings, Action<ClipProgress> report, CancellationToken token)
    {
        _sdk = sdk;
        _settings = settings;
        _report = report;
        _token = token;
    }

    private void Report(string step, string message, int percent = -1)
    {
        if (percent < 0) ClipLog.Write(step, message);
        _report(new ClipProgress(step, message, 0, 0, percent));
    }

    public List<ClipEvent> Analyze()
    {
        var events = new List<ClipEvent>();
        try
        {
            PlayerCarIdx = _sdk.PlayerCarIdx;
            var names = _sdk.CarNames();
            var bounds = _sdk.ReadTapeBounds();
            if (bounds == null)
            {
                Report("warning", L.T("No se ha podido leer el inicio y el final de la repetición"));
                return events;
            }

            Report("tape", L.F(
                "Repetición: sesión {0} ({1:F1}s) → sesión {2} ({3:F1}s)",
                bounds.StartSession, bounds.StartTime, bounds.EndSession, bounds.EndTime));

            // An empty session choice means the main race only.
            var wanted = _settings.ClipSessions.Count > 0
                ? _settings.ClipSessions
                : new List<string> { "main_race" };
            var sessions = _sdk.Sessions()
                .Where(s => wanted.Contains(s.Kind)
                            && s.Num >= bounds.StartSession
                            && s.Num <= bounds.EndSession)
                .ToList();
            if (sessions.Count == 0)
            {
                Report("warning", L.T("La repetición no contiene ninguna de las sesiones elegidas en la configuración"));
                return events;
            }

            Report("session", L.F(
                "Sesiones a analizar: {0}", string.Join(", ", sessions.Select(s => s.Label))));

            foreach (var session in sessions)
            {
                _token.ThrowIfCancellationRequested();
                events.AddRange(AnalyzeSession(session, bounds, names));
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation passes through, while any other failure keeps the events found so far
            // and reports it.
            throw;
        }
        catch (Exception ex)
        {
            Report("warning", L.F("Análisis interrumpido: {0}", ex.Message));
        }
        finally
        {
            // The pause in finally runs after success, failure or cancellation; its own errors are
            // swallowed so they cannot mask the original exception.
            try
            {
                _sdk.Pause();
            }
            catch
            {
            }
        }

        // Sessions are scanned and supplemented separately, so the list is re-sorted by tape
        // session and time.
        return events.OrderBy(e => e.SessionNum).ThenBy(e => e.Time).ToList();
    }

    private const double StartSearchSeconds = 300;

    private List<ClipEvent> AnalyzeSession(ReplaySession session, TapeBounds bounds, Dictionary<int, string> names)
    {
        var (tapeStart, tapeEnd) = bounds.SessionLimits(session.Num);

        var first = FirstReachable(session.Num, tapeStart, tapeEnd);
        if (first == null)
        {
            Report("warning", L.F("No se puede situar la repetición en {0}", session.Label));
            return new List<ClipEvent>();
        }

        var events = new List<ClipEvent>();
        // If no car data is found, the live recording is the only source for this session; the
        // tape scan and the incident marks are skipped.
        if (!CarDataAvailable(session.Num, first.Value, tapeEnd, names.Keys))
            // No race data in the tape: fall back on the moments recorded live.
            return Finish(FromLiveRecording(session, tapeStart, tapeEnd), session, tapeStart, tapeEnd);

        var from = first.Value;
        var live = LiveSession(session.Num);
        bool stateTrusted = true;
        double? stateLimit = tapeEnd;

        if (session.IsRace)
        {
            // With no tape end, the search for the green is limited to 1800 s past the first
            // reachable moment.
            var green = RaceLogic.FindGreen(t => StateAt(session.Num, t), from, tapeEnd ?? first.Value + 1800);
            // No green in the replay's session state: the green recorded live is
            // used instead, and the session state is not trusted during the scan.
            if (green == null && live?.Green is { } liveGreen && liveGreen >= first.Value
                && (tapeEnd == null || liveGreen <= tapeEnd.Value))
            {
                green = liveGreen;
                stateTrusted = false;
                if (live.To is { } liveTo)
                    stateLimit = Math.Min(tapeEnd ?? double.MaxValue, liveTo + 30);
                Report("green", L.F(
                    "{0}: iRacing no da el estado de la repetición (la sesión sigue abierta en el " +
                    "servidor); uso la salida grabada en directo ({1:F1}s)",
                    session.Label, liveGreen));
            }

            if (green != null)
            {
                Report("green", L.F("Salida de {0} detectada en {1:F1}s", session.Label, green));
                // The scan starts at the green, so the grid and formation time are not searched
                // for events.
                from = green.Value;
                var (start, classStart) = ClassStart(session, green.Value, tapeEnd);
                FindCoverMoment(session, start, tapeEnd);
                if (_settings.IncludeRaceStart)
                {
                    // Seeks to the start so that StartLeader reads the positions at that moment.
                    _sdk.Seek(session.Num, start, 1, 10);
                    events.Add(new ClipEvent
                    {
                        Time = start,
                        Type = "race_start",
                        FocusCar = StartLeader(names.Keys, classStart),
                        Description = L.F("Salida de {0}", session.Label),
                        Caption = Captions.RaceStart(session.Label),
                    });
                }
            }
            else
            {
                Report("warning", L.F(
                    "La repetición no incluye la bandera verde de {0}: no habrá clip de salida", session.Label));
            }
        }

        var wantOvertakes = session.IsRace && _settings.IncludeOvertakes;
        var wantBattles = session.IsRace && _settings.IncludeBattles;
        var wantContacts = session.IsRace && _settings.IncludeContacts;
        if (wantOvertakes || wantBattles || wantContacts || _settings.IncludeOffTracks)
        {
            var detector = new TelemetryEventDetector(names, wantOvertakes, _settings.IncludeOffTracks);
            if (wantBattles)
                detector.ConfigureBattles(_sdk.DriverCarEstLapTime, _settings.BattleMaxGap, _settings.BattleMinSeconds);
            if (wantContacts)
                detector.ConfigureContacts(_sdk.TrackMeters);
            ScanSession(session, from, stateLimit, detector, stateTrusted);
            // The counts are taken per type from the detector alone, before the incident marks and
            // the live moments are added.
            int CountType(string type) => detector.Events.Count(e => e.Type == type);
            var overtakes = CountType("overtake");
            var battles = CountType("battle");
            var offTracks = CountType("off_track");
            var contacts = CountType("contact");
            Report("events", L.F(
                "{0}: {1} adelantamientos, {2} luchas, {3} toques y {4} salidas de pista",
                session.Label, overtakes, battles, contacts, offTracks));
            events.AddRange(detector.Events);
        }

        if (_settings.IncludeIRacingIncidents)
            events.AddRange(IRacingIncidents(session, first.Value));

        // Adds the live-recorded moments the tape's scan did not give.
        SupplementFromLive(session, events, tapeStart, tapeEnd);

        return Finish(events, session, tapeStart, tapeEnd);
    }

    /// <summary> The live recording's take of this session. </summary>
    private RecordedSession? LiveSession(int sessionNum) =>
        LiveEventLog.Load(_sdk.SessionInfo?.WeekendInfo?.SubSessionID ?? 0)?.Session(sessionNum);

    /// <summary>
    /// Adds the live take's moments that are missing from the events found in the tape.
    /// </summary>
    private void SupplementFromLive(ReplaySession session, List<ClipEvent> events, double tapeStart, double? tapeEnd)
    {
        var live = LiveSession(session.Num);
        if (live?.From == null)
            return; // no live recording of this session

        // MyClass() is null on a one-class grid, so on a one-class grid no event is dropped by
        // class.
        var added = ClipMerge.AddMissing(events, live.ToClipEvents(
            _settings, session.Label, tapeStart, tapeEnd, MyClass()));
        if (added.Count > 0)
            Report("events", L.F(
                "{0}: añadidos {1} momentos grabados en directo que la repetición no ha dado ({2})",
                session.Label, added.Count, Describe(added)));
    }

    /// <summary> Our class, when the grid is dual-class: the events that are not ours are dropped. </summary>
    private int? MyClass()
    {
        var classes = _sdk.CarClasses();
        return PlayerCarIdx is { } mine && classes.TryGetValue(mine, out var c)
            && classes.Values.Distinct().Count() >= 2
            ? c
            : null;
    }

    /// <summary>
    /// Stamps every event with the session and its tape bounds; it runs last, so the live-recorded
    /// moments get the same bounds.
    /// </summary>
    private static List<ClipEvent> Finish(List<ClipEvent> events, ReplaySession session, double tapeStart, double? tapeEnd)
    {
        foreach (var e in events)
        {
            e.SessionNum = session.Num;
            e.SessionLabel = session.Label;
            e.TapeStart = tapeStart;
            e.TapeEnd = tapeEnd;
        }

        return events;
    }


    /// <summary>
    /// The replay gave no car data for this session: the moments come from the
    /// live recording, clipped to the session's tape bounds.
    /// </summary>
    private List<ClipEvent> FromLiveRecording(ReplaySession session, double tapeStart, double? tapeEnd)
    {
        var live = LiveSession(session.Num);
        if (live?.From == null)
        {
            Report("warning", L.F(
                "iRacing todavía no da los datos de los coches de la repetición: la sesión sigue abierta en el " +
                "servidor tras la bandera a cuadros. Y el overlay no estaba abierto durante {0} para grabar los momentos en " +
                "directo. Vuelve a intentarlo cuando se cierre la sesión, o guarda la repetición y ábrela desde " +
                "Repeticiones.",
                session.Label));
            return new List<ClipEvent>();
        }

        var myClass = MyClass();
        var mine = live.ToClipEvents(_settings, session.Label, tapeStart, tapeEnd, myClass);

        // The live recording holds no start for our class.
        if (myClass != null && session.IsRace && _settings.IncludeRaceStart
            && live.Green is { } && live.ClassStarts.All(s => s.Class != myClass.Value))
        {
            Report("warning", L.T(
                "No he encontrado la salida de tu clase: el clip de salida empieza en la verde de la primera clase"));
        }

        Report("events", L.F(
            "{0}: la repetición no trae datos de los coches, uso los momentos grabados en directo ({1})",
            session.Label, Describe(mine)));
        if (session.IsRace && _settings.IncludeRaceStart && live.Green == null)
        {
            Report("warning", L.F(
                "El overlay se abrió con {0} ya empezada: no hay clip de salida", session.Label));
        }

        return mine;
    }

    private static string Describe(List<ClipEvent> events) =>
        string.Join(", ", new[]
        {
            events.Any(e => e.Type == "race_start") ? L.T("salida") : null,
            L.F("{0} adelantamientos", events.Count(e => e.Type == "overtake")),
            L.F("{0} luchas", events.Count(e => e.Type == "battle")),
            L.F("{0} toques", events.Count(e => e.Type == "contact")),
            L.F("{0} salidas de pista", events.Count(e => e.Type == "off_track")),
        }.OfType<string>());

    /// <summary>
    /// Plays the session forward and feeds the live telemetry to the detector.
    /// </summary>
    private void ScanSession(ReplaySession session, double start, double? end, TelemetryEventDetector detector,
        bool stateTrusted = true)
    {
        // A failed seek ends the scan with no events for this session.
        if (!_sdk.Seek(session.Num, start, 1, 10))
            return;

        if (!_sdk.Play(_settings.ScanSpeed))
        {
            Report("warning", L.F("iRacing no ha empezado a reproducir {0}: análisis cancelado", session.Label));
            return;
        }

        double lastT = double.NaN;
        var lastAdvance = DateTime.UtcNow;
        var range = end == null ? (double?)null : end.Value - start;
        var nextReport = start;

        try
        {
            while (true)
            {
                _token.ThrowIfCancellationRequested();

                var sessionNum = _sdk.ReplaySessionNum;
                var t = _sdk.ReplaySessionTime;
                var state = _sdk.SessionState;
                if (sessionNum != session.Num)
                    break; // we have left this session in the tape
                if (double.IsNaN(t))
                    break;

                // Samples are fed only when the tape time moves, so repeated reads of a paused or
                // slow frame are not counted twice.
                if (t != lastT)
                {
                    lastT = t;
                    lastAdvance = DateTime.UtcNow;
                    // The checkered flag is only passed on when the session state is trusted;
                    // otherwise a stale state could mark the finish.
                    detector.Checkered = stateTrusted && state == RaceLogic.StateCheckered;
                    detector.Feed(
                        t,
                        _sdk.CarIdxLap(),
                        _sdk.CarIdxLapDistPct(),
                        _sdk.CarIdxTrackSurface(),
                        _sdk.CarIdxOnPitRoad(),
                        _sdk.CarIdxEstTime(),
                        _sdk.CarIdxPosition(),
                        _sdk.CarIdxSteer());
                }

                if (end != null && t >= end.Value)
                    break;

                // The session is over, when its state can be trusted.
                if (stateTrusted && state >= RaceLogic.StateCoolDown)
                    break;
                // Playback that stops advancing for more than 3 s is taken as the end of the
                // replay, which also keeps the loop from spinning forever when the end is unknown.
                if ((DateTime.UtcNow - lastAdvance).TotalSeconds > 3)
                    break; // the scan has stopped advancing (end of replay)

                // range > 0 is false for a null or non-positive range, so progress is only
                // reported when the end is known. Reports come every tenth of the range: with
                // start 0 and range 1000, at 0, 100, 200 and so on.
                if (range > 0 && t >= nextReport)
                {
                    // Clamped to 100 because t can pass the end by one frame before the loop
                    // breaks.
                    var percent = (int)Math.Min(100, (t - start) * 100 / range.Value);
                    Report("scan", L.F("Analizando {0}: {1}%", session.Label, percent), percent);
                    nextReport = t + range.Value / 10;
                }

                Thread.Sleep(16);
            }
        }
        finally
        {
            // Playback is always paused on leaving the loop, including on cancellation.
            _sdk.Pause();
        }
    }

    private List<ClipEvent> IRacingIncidents(ReplaySession session, double start)
    {
        var result = new List<ClipEvent>();
        if (!_sdk.Seek(session.Num, start, 1, 10))
            return result;

        int? lastCar = null;
        for (int i = 0; i < _settings.MaxIncidents; i++)
        {
            _token.ThrowIfCancellationRequested();
            var mark = _sdk.NextIncident();
            // A mark for the same car as the previous one, or one in another session, is taken as
            // the end of the marks; this also stops NextIncident from cycling over a single mark.
            if (mark == null || mark.Value.CarIdx == lastCar
                || mark.Value.Session != session.Num)
                break;

            lastCar = mark.Value.CarIdx;
            var camCar = _sdk.CamCarIdx;
            result.Add(new ClipEvent
            {
                Time = mark.Value.Time,
                Type = "incident",
                Cars = new List<int> { camCar },
                FocusCar = camCar,
                Description = L.F("Incidente marcado por iRacing en {0}", session.Label),
            });

            // Marks at a fixed 5 s step are not real incidents.
            if (RaceLogic.IsFixedStepLadder(result.Select(e => e.Time).ToList()))
            {
                Report("warning", L.F(
                    "Las marcas de incidente de iRacing en {0} son saltos fijos de 5 s: se descartan",
                    session.Label));
                return new List<ClipEvent>();
            }
        }

        return result;
    }

    /// <summary>
    /// False when the replay exposes no car data at the first reachable moment
    /// nor at the quartiles of the session.
    /// </summary>
    private bool CarDataAvailable(int session, double first, double? end, IEnumerable<int> cars)
    {
        // With no known end, the probe spans a fixed 600 s from the first reachable moment; probes
        // sit at 0, 25, 50 and 75 % of the span, so with first = 100 and end = 500 they fall at
        // 100, 200, 300 and 400. The first probe that sees car data ends the check early.
        var span = (end ?? first + 600) - first;
        foreach (var f in new[] { first, first + span * 0.25, first + span * 0.5, first + span * 0.75 })
        {
            _token.ThrowIfCancellationRequested();
            if (_sdk.Seek(session, f, 1, 6) && RaceLogic.HasCarData(_sdk.CarIdxLap(), _sdk.CarIdxLapDistPct(), cars))
                return true;
        }

        return false;
    }

    private float[]? PctsAt(int session, double t) =>
        _sdk.Seek(session, t, 1, 6) ? _sdk.CarIdxLapDistPct() : null;

    /// <summary>
    /// Our class's start in a multiclass race: the first line crossing of our
    /// class's cars after the green. Outside a multiclass grid the green comes back as is.
    /// </summary>
    private (double Time, int? Class) ClassStart(ReplaySession session, double green, double? tapeEnd)
    {
        var classes = _sdk.CarClasses();
        if (PlayerCarIdx is { } mine && classes.TryGetValue(mine, out var myClass)
            && classes.Values.Distinct().Count() >= 2)
        {
            // Cars in the pits at the green are left out of the start.
            var pit = _sdk.Seek(session.Num, green, 1, 6) ? _sdk.CarIdxOnPitRoad() : Array.Empty<bool>();
            // Cars with an index beyond the pit array are kept, which also covers the case where
            // the seek failed and the array is empty.
            var cars = classes.Where(c => c.Value == myClass && (c.Key >= pit.Length || !pit[c.Key]))
                              .Select(c => c.Key).ToList();
            var start = RaceLogic.FindFirstCrossing(
                t => PctsAt(session.Num, t), cars, green,
                Math.Min(tapeEnd ?? double.MaxValue, green + StartSearchSeconds));
            if (start == null)
            {
                Report("warning", L.T("No he encontrado la salida de tu clase: el clip de salida empieza en la verde de la primera clase"));
                // When our class's crossing is not found, the green is used but the class is still
                // returned, so the start leader is picked from our class.
                return (green, myClass);
            }

            Report("green", L.F("Salida de tu clase en {0:F1}s (multiclase)", start));
            return (start.Value, myClass);
        }

        return (green, null);
    }

    /// <summary>
    /// The race's leading car: the position column in one-class sessions, our
    /// class's with a multiclass grid (CarIdxPosition is the overall place).
    /// </summary>
    private int? StartLeader(IEnumerable<int> cars, int? startClass)
    {
        if (startClass == null)
        {
            var positions = _sdk.CarIdxPosition();
            return cars.Where(c => c < positions.Length && positions[c] == 1)
                       .Select(c => (int?)c).FirstOrDefault();
        }

        var classes = _sdk.CarClasses();
        var classPositions = _sdk.CarIdxClassPosition();
        // A class position of 0 or less is left out, as such cars have no class place.
        return cars.Where(c => classes.GetValueOrDefault(c, -1) == startClass && c < classPositions.Length
                               && classPositions[c] > 0)
                   .OrderBy(c => classPositions[c])
                   .Select(c => (int?)c).FirstOrDefault();
    }

    /// <summary>
    /// Our car's first start/finish line crossing at the race start, as a tape
    /// session and time, searched up to the tape's end or the search window.
    /// </summary>
    private void FindCoverMoment(ReplaySession session, double from, double? tapeEnd)
    {
        // The cover moment is set once per run, from the first race session that reaches here;
        // later sessions keep it.
        if (CoverMoment != null || PlayerCarIdx == null || !(_settings.CreateSummary && _settings.CoverFromRace))
            return; // configured off: the tape is not opened

        var me = PlayerCarIdx.Value;
        var to = Math.Min(tapeEnd ?? double.MaxValue, from + StartSearchSeconds);
        // The search starts 10 s before the class start, never below 0, so a crossing right at the
        // start is not missed, and it stops after one lap.
        var moment = RaceLogic.FindFirstCrossing(t => PctsAt(session.Num, t), new[] { me }, Math.Max(0, from - 10), to, minCars: 1);
        if (moment == null)
        {
            Report("warning", L.T("No he encontrado tu paso por meta en la salida: la portada del resumen irá con fondo liso"));
            return;
        }

        CoverMoment = (session.Num, moment.Value);
        Report("green", L.F("Tu paso por meta en la salida: {0:F1}s (portada del resumen)", moment));
    }

    /// <summary> iRacing's SessionState in a replay session, null off the tape. </summary>
    private int? StateAt(int session, double t) =>
        _sdk.Seek(session, t, 1, 6) ? _sdk.SessionState : null;

    /// <summary>
    /// First moment of the session the replay can reach, searched in fixed steps.
    /// </summary>
    private double? FirstReachable(int session, double start, double? end, double step = 10)
    {
        // With no known end, the search covers 600 s in 10 s steps.
        var last = end ?? start + 600;
        for (var t = start; t <= last; t += step)
        {
            _token.ThrowIfCancellationRequested();
            if (_sdk.Seek(session, t, 1, 6))
                return t;
        }

        return null;
    }
}
