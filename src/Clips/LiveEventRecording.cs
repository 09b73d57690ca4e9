using System;
using System.Collections.Generic;
using System.Linq;

namespace EvsaZo.Clips
{
    /// <summary>
    /// Graba en directo, por sesión, los eventos de la carrera en un LiveEventLog: el verde, el
    /// líder en el verde, la salida de cada clase y los eventos del TelemetryEventDetector.
    /// </summary>
    public class LiveEventRecording
    {
        private readonly Dictionary<int, TelemetryEventDetector> _detectors = new();
        private readonly Dictionary<int, int> _lastState = new();
        private readonly Dictionary<int, int> _knownEvents = new();          // eventos ya publicados por sesión
        private readonly Dictionary<int, List<ClipEvent>> _earlier = new();  // de una conexión anterior
        private readonly IReadOnlyDictionary<int, string> _names;
        private readonly double _battleGap, _battleSeconds;
        private readonly bool _contacts;
        private readonly double? _trackMeters;
        private readonly IReadOnlyDictionary<int, int>? _classes;
        private readonly Dictionary<int, ClassStartTracker> _classStarts = new();
        public LiveEventLog Log { get; }
        public bool Dirty { get; set; }

        public LiveEventRecording(LiveEventLog log, IReadOnlyDictionary<int, string> names, double battleGap = 0.2,
            double battleSeconds = 5, bool contacts = true, double? trackMeters = null, IReadOnlyDictionary<int, int>? classes = null)
        {
            Log = log; _names = names; _battleGap = battleGap; _battleSeconds = battleSeconds; _contacts = contacts; _trackMeters = trackMeters;
            _classes = classes != null && classes.Values.Distinct().Count() >= 2 ? classes : null;
        }

        private const double ClassStartSeconds = 300;       // plazo tras el verde para encontrar la salida de cada clase

        public void Sample(int sessionNum, bool isRace, double t, int state,
            IReadOnlyList<int> laps, IReadOnlyList<float> pcts, IReadOnlyList<int> surfaces, IReadOnlyList<bool> onPitRoad,
            IReadOnlyList<float> estTimes, IReadOnlyList<int> positions, IReadOnlyList<float>? steer = null)
        {
            var session = Log.GetOrAddSession(sessionNum, isRace);
            // The first sample of a session has no earlier state. Nothing before it is known, so
            // it cannot mark the green.
            var firstSample = !_lastState.TryGetValue(sessionNum, out var before);
            _lastState[sessionNum] = state;

            // En carrera, el verde es el paso de un estado previo (1 a 3) a corriendo. Si la primera
            // lectura ya llega en corriendo no se sabe cuándo se dio, y no se sella.
            if (isRace && session.Green == null && !firstSample && before >= 1 && before < RaceLogic.StateRacing && state == RaceLogic.StateRacing)
            {
                session.Green = t;
                session.GreenLeader = Leader(laps, pcts, positions);
                // A new tracker is started for each green, and only when there are at least two
                // classes.
                if (_classes != null) _classStarts[sessionNum] = new ClassStartTracker(_classes);
                Dirty = true;
            }
            if (_classStarts.TryGetValue(sessionNum, out var starts) && session.Green is { } green)
            {
                var startsBefore = starts.Starts.Count;
                starts.Feed(t, pcts, onPitRoad);
                if (starts.Starts.Count != startsBefore) { session.ClassStarts = starts.Starts.ToList(); Dirty = true; }
                // Tracking stops once every class has its start, or 300 s after the green. A class
                // whose pack never forms gets no start.
                if (starts.Done || t > green + ClassStartSeconds) _classStarts.Remove(sessionNum);
            }

            // Detection runs only in the running and checkered states (4 and 5). Before the green
            // and during the cool-down lap the detector gets no samples.
            if (state is < RaceLogic.StateRacing or >= RaceLogic.StateCoolDown) return;
            if (!_detectors.TryGetValue(sessionNum, out var detector))
            {
                detector = new TelemetryEventDetector(_names, isRace, true, 0.03, 3, 2);
                if (isRace) detector.ConfigureBattles(null, _battleGap, _battleSeconds);
                if (isRace && _contacts) detector.ConfigureContacts(_trackMeters);
                _detectors[sessionNum] = detector;
                // Events already in the log, for example from an earlier connection to the same
                // subsession, are saved once here. Later updates then add the new detector's
                // events after them instead of replacing them.
                _earlier[sessionNum] = session.Events.ToList();
            }
            detector.Checkered = state == RaceLogic.StateCheckered;
            detector.Feed(t, laps, pcts, surfaces, onPitRoad, estTimes, positions, steer);
            session.From ??= t;
            session.To = t;

            var count = detector.Events.Count;
            // Events are rebuilt only when the count changes. The return skips the battle check,
            // which this sample has already marked dirty anyway.
            if (!_knownEvents.TryGetValue(sessionNum, out var known) || known != count)
            {
                _knownEvents[sessionNum] = count;
                session.Events = _earlier[sessionNum].Concat(detector.Events).ToList();
                Dirty = true;
                return;
            }
            // Una batalla abierta se sigue alargando aunque no haya eventos nuevos.
            if (detector.Events.Any(e => e.Type == "battle" && e.EndTime >= t - 1)) Dirty = true;
        }

        private int? Leader(IReadOnlyList<int> laps, IReadOnlyList<float> pcts, IReadOnlyList<int> positions)
        {
            // The official position 1 is used when there is one. Otherwise the leader is the car
            // with the most laps plus lap fraction, for example 5 + 0.9 against 6 + 0.1, which
            // picks the second car.
            if (positions != null)
                foreach (var car in _names.Keys)
                    if (car < positions.Count && positions[car] == 1) return car;
            return _names.Keys.Where(c => c < laps.Count && c < pcts.Count && laps[c] >= 0 && pcts[c] >= 0)
                .OrderByDescending(c => laps[c] + pcts[c]).Select(c => (int?)c).FirstOrDefault();
        }
    }
}
