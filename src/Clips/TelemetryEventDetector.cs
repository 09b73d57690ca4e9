namespace EvsaZo.Clips;

using EvsaZo.Localization;

/// <summary>
/// Detector en vivo de adelantamientos y luchas.
///
/// Cada sample trae por cada coche: vuelta + fracción de pista. Con eso se ve el orden de la carrera
/// y cuándo cambia, y también qué tan juntos van.
///
/// Antirrebote: el cambio de orden tiene que mantenerse unos segundos sin borrarse, para no contar
/// un parpadeo del orden. Dos coches invertidos y vueltos a invertir no cuentan.
///
/// Dos coches seguidos de cerca de forma continua son una lucha. Duran lo que dura el pegado; si
/// después se separan y vuelven a encontrarse, arranca una nueva.
/// </summary>
public class TelemetryEventDetector
{
    public const int SurfaceOffTrack = 0;
    public const int SurfaceOnTrack = 3;

    readonly IReadOnlyDictionary<int, string> _carNames;
    readonly bool _detectOvertakes;
    readonly bool _detectOffTracks;
    readonly double _closeGap;
    readonly double _confirmSeconds;
    readonly double _minOnTrackSeconds;
    bool _detectBattles;
    double? _lapTime;
    double? _firstTime;

    const double BattleTolerance = 1.0;

    // Una lucha ya anotada aguanta separaciones más largas antes de darse por acabada.
    const double BattleRejoin = 10.0;

    // Durante los primeros segundos todos los coches van juntos tras la salida.
    const double BattleWarmup = 20.0;

    // El duelo previo a un adelantamiento no se remonta más de este tiempo.
    const double DuelWindow = 10.0;

    // Ir encimados (en fracción de vuelta) antes de decidir también cuenta para el inicio del duelo.
    const double TightGap = 0.004;

    const double MinDuelSeconds = 1.5;

    // Segundos tras salir del pit road durante los que el coche sigue sin contar.
    public const double PitExitGrace = 15.0;

    // Contactos: apagados hasta que se configuran. Dos coches a menos de este gap (fracción de
    // vuelta) se consideran tocándose.
    bool _detectContacts;
    double _contactGap = 0.001;

    // Velocidad y volante de referencia por tramo de pista, aprendidos de las pasadas normales.
    const int Bins = 500;
    readonly double[] _refSpeed = new double[Bins];
    readonly double[] _refSteer = new double[Bins];
    readonly int[] _refCount = new int[Bins];
    const int MinReference = 5;
    const double SlowRatio = 0.7;
    const double VerySlowRatio = 0.35;
    const double SteerExcess = 1.5;

    const double UpsetGap = 1.0;

    // Conducta anómala de un coche: muestras seguidas sin pausas de más de UpsetGap.
    class Upset
    {
        public double Start, Last;
        public int Samples;
        public bool Severe;
    }
    readonly Dictionary<int, Upset> _upsets = [];

    class BattleState
    {
        public double Start, Last;
        public ClipEvent? Event;
    }

    const double ContactSync = 2.0;

    // Cuánto antes de la conducta anómala puede haber sido el acercamiento entre los coches.
    const double ContactLookBack = 2.5;

    // Un solo contacto por par dentro de este tiempo.
    const double ContactCooldown = 15.0;
    readonly Dictionary<(int, int), double> _touch = [];
    readonly Dictionary<(int, int), double> _contactAt = [];

    public TelemetryEventDetector(IReadOnlyDictionary<int, string> carNames,
        bool detectOvertakes = true,
        bool detectOffTracks = true,
        double closeGap = 0.03, double confirmSeconds = 3.0, double minOnTrackSeconds = 2.0)
    {
        _carNames = carNames;
        _detectOvertakes = detectOvertakes;
        _detectOffTracks = detectOffTracks;
        _closeGap = closeGap;
        _confirmSeconds = confirmSeconds;
        _minOnTrackSeconds = minOnTrackSeconds;
    }

    // Las luchas están apagadas y solo se activan al configurarlas.
    public void ConfigureBattles(double? lapTime, double gap = 0.2, double seconds = 5.0)
    {
        _detectBattles = true;
        // Lap times under BattleWarmup seconds are treated as unknown, and GapSeconds then falls
        // back to speed or gives no value.
        _lapTime = lapTime is >= BattleWarmup ? lapTime : null;
        _battleGap = gap;
        _battleSeconds = seconds;
    }

    public void ConfigureContacts(double? trackMeters)
    {
        _detectContacts = true;
        // Sets the contact gap to 5 m as a fraction of a lap. Example: 5000 m gives 0.001. Tracks
        // of 500 m or less, or of unknown length, keep the default.
        if (trackMeters is { } m && m > 500) _contactGap = 5.0 / m;
    }

    // Tiempo de vuelta, si se conoce: la batalla se mide en tiempo y depende de él.
    public double? LapTime => _lapTime;

    string Name(int car) => _carNames.TryGetValue(car, out var name) ? name : L.F("coche {0}", car);

    public void Feed(double t,
        IReadOnlyList<int> laps, IReadOnlyList<float> pcts, IReadOnlyList<int> surfaces, IReadOnlyList<bool> onPitRoad,
        IReadOnlyList<float>? estTimes = null, IReadOnlyList<int>? positions = null,
        IReadOnlyList<float>? steer = null)
    {
        _firstTime ??= t;
        _laps = laps;
        _positions = positions;

        // Cars with a negative lap or fraction, or with no telemetry slot, are left out. Ids are
        // sorted so that each pair is always ordered (lower, higher).
        var cars = _carNames.Keys.Where(c => c < pcts.Count && c < laps.Count
                                             && pcts[c] >= 0 && laps[c] >= 0).OrderBy(c => c).ToList();

        if (_detectOffTracks)
            FeedOffTracks(t, cars.Where(c => !Finished(c, laps[c])).ToList(), surfaces);

        // Off-tracks are handled before this early return, so they work even when every pair
        // detector is off.
        if (!_detectOvertakes && !_detectBattles && !_detectContacts) return;

        // Los coches en pit road no intervienen en eventos. Y tampoco los que ya han acabado:
        // el orden de cruzar la bandera no es un adelantamiento.
        var ranked = cars.Where(c => !InPits(t, c, onPitRoad) && !Finished(c, laps[c])).ToList();
        var progress = ranked.ToDictionary(c => c, c => laps[c] + (double)pcts[c]);
        if (_detectBattles || _detectContacts) UpdateSpeeds(t, progress);
        FeedPairs(t, ranked, progress, estTimes);
        if (_detectContacts) FeedContacts(t, ranked, progress, pcts, surfaces, steer);
    }

    // Un coche en pit road, y durante un rato tras salir, no cuenta; al entrar se olvidan sus pares.
    bool InPits(double t, int car, IReadOnlyList<bool> onPitRoad)
    {
        // On entering pit road the pair state of this car is cleared, so a car that rejoins
        // elsewhere is not read as an overtake. Battles are kept.
        if (car < onPitRoad.Count && onPitRoad[car])
        {
            if (!_lastOnPitRoad.ContainsKey(car)) ForgetPairs(car);
            _lastOnPitRoad[car] = t;
            return true;
        }
        if (!_lastOnPitRoad.TryGetValue(car, out var since)) return false;
        // After leaving pit road the car stays excluded for PitExitGrace seconds.
        if (t - since < PitExitGrace) return true;
        _lastOnPitRoad.Remove(car);
        return false;
    }

    void ForgetPairs(int car)
    {
        foreach (var k in _order.Keys.Where(p => Involves(p, car)).ToList()) _order.Remove(k);
        foreach (var k in _pending.Keys.Where(p => Involves(p, car)).ToList()) _pending.Remove(k);
        foreach (var k in _duelStart.Keys.Where(p => Involves(p, car)).ToList()) _duelStart.Remove(k);
        foreach (var k in _tightSince.Keys.Where(p => Involves(p, car)).ToList()) _tightSince.Remove(k);
        foreach (var k in _tightLast.Keys.Where(p => Involves(p, car)).ToList()) _tightLast.Remove(k);
        // Las batallas no.
    }

    // Inicio del duelo: lo más temprano entre el primer intento y el inicio del pegado, sin pasarse
    // de DuelWindow antes del adelantamiento. Si dura menos de MinDuelSeconds no hay duelo.
    double? DuelStart((int, int) pair, double pass)
    {
        var times = new List<double>();
        if (_duelStart.Remove(pair, out var t)) times.Add(t);
        if (_tightSince.Remove(pair, out var tight)) times.Add(tight);
        _tightLast.Remove(pair);
        // Example: pass at 100, first attempt at 85 and tight since 97 gives max(85, 90) = 90, so
        // the duel starts at 90. With neither time recorded the start equals the pass, which is
        // shorter than MinDuelSeconds and yields null.
        var start = Math.Max(times.DefaultIfEmpty(pass).Min(), pass - DuelWindow);
        return pass - start < MinDuelSeconds ? null : start;
    }

    /// <summary>
    /// Lap 0 or below is reported as unknown.
    /// </summary>
    int? LapOf(int car) => car < _laps.Count && _laps[car] > 0 ? _laps[car] : null;

    int? PositionOf(int car) => _positions is not null && car < _positions.Count && _positions[car] > 0
        ? _positions[car] : null;

    double _battleGap = 0.2;
    double _battleSeconds = 5.0;

    readonly Dictionary<(int, int), int> _order = []; // par → orden vigente (1 o -1), cacheado entre frames
    readonly Dictionary<(int, int), (int order, double since)> _pending = [];
    readonly Dictionary<(int, int), double> _duelStart = [];
    readonly Dictionary<(int, int), double> _tightSince = [];
    readonly Dictionary<(int, int), double> _tightLast = [];

    readonly Dictionary<(int, int), BattleState> _battles = [];
    readonly Dictionary<int, double> _speed = []; // por coche, vuelta-fracción por segundo
    readonly Dictionary<int, (double t, double progress)> _lastProgress = [];
    readonly Dictionary<int, double> _onTrackSince = [];
    readonly Dictionary<int, bool> _off = [];
    readonly Dictionary<int, double> _lastOnPitRoad = [];
    IReadOnlyList<int> _laps = [];
    IReadOnlyList<int>? _positions;
    public List<ClipEvent> Events { get; } = [];

    // Con bandera a cuadros: vuelta de cada coche al verla; al pasar de ella, ha terminado.
    Dictionary<int, int>? _checkeredLaps;

    public bool Checkered
    {
        get => _checkeredLaps is not null;
        set
        {
            if (value && _checkeredLaps is null) _checkeredLaps = [];
            else if (!value) _checkeredLaps = null;
        }
    }

    /// <summary>
    /// The first call after the checkered flag records the lap each car is on. A car counts as
    /// finished once its lap number goes past that value.
    /// </summary>
    bool Finished(int car, int lap)
    {
        if (_checkeredLaps is null) return false;
        if (!_checkeredLaps.TryGetValue(car, out var atFlag))
        {
            _checkeredLaps[car] = lap;
            return false;
        }
        return lap > atFlag;
    }

    void FeedContacts(double t, List<int> cars, Dictionary<int, double> progress,
        IReadOnlyList<float> pcts, IReadOnlyList<int> surfaces, IReadOnlyList<float>? steer)
    {
        foreach (var car in cars)
        {
            // The clamp keeps a fraction of exactly 1.0 (or a value slightly out of range) inside
            // the array: 1.0 * 500 would index 500.
            var bin = Math.Clamp((int)(pcts[car] * Bins), 0, Bins - 1);
            bool known = _refCount[bin] >= MinReference;
            double? speed = _speed.TryGetValue(car, out var sv) ? sv : null;
            double? turn = steer is not null && car < steer.Count ? Math.Abs(steer[car]) : null;
            bool offTrack = car < surfaces.Count && surfaces[car] == SurfaceOffTrack;
            // Before a bin has MinReference samples, slow and excess stay null. Lifted comparisons
            // with null are false, so only the off-track surface can mark the car as anomalous.
            double? slow = known && speed is not null && _refSpeed[bin] > 0 ? speed / _refSpeed[bin] : null;
            double? excess = known && turn is not null ? turn - _refSteer[bin] : null;

            // Fuera de pista, muy lento o con volante de más es grave; solo lento ya es anómalo.
            bool severe = offTrack || slow < VerySlowRatio || excess > SteerExcess;
            bool anomalous = severe || slow < SlowRatio;

            // Only normal samples train the per-bin reference, so crashes and slowdowns never
            // lower it. The rate is 1/n up to 30 samples, a running mean that then turns into a
            // moving average with weight 1/30.
            if (!anomalous)
            {
                if (speed is not null)
                {
                    _refCount[bin]++;
                    double rate = 1.0 / Math.Min(_refCount[bin], 30);
                    _refSpeed[bin] += (speed.Value - _refSpeed[bin]) * rate;
                    if (turn is not null) _refSteer[bin] += (turn.Value - _refSteer[bin]) * rate;
                }
                continue;
            }

            if (!_upsets.TryGetValue(car, out var up) || t - up.Last > UpsetGap)
            {
                up = new Upset { Start = t };
                _upsets[car] = up;
            }
            up.Last = t;
            up.Samples++;
            up.Severe |= severe;

            if (up.Samples >= 2) CheckContact(t, car, up, progress);
        }
    }

    void CheckContact(double t, int car, Upset upset, Dictionary<int, double> progress)
    {
        foreach (var (other, up) in _upsets)
        {
            // The other car also needs two or more samples, and its upset must still be current,
            // so a single-sample glitch on either side is ignored.
            if (other == car || up.Samples < 2) continue;
            if (t - up.Last > UpsetGap) continue;
            // Both upsets must have started within ContactSync seconds of each other, and at least
            // one must be severe.
            if (Math.Abs(up.Start - upset.Start) > ContactSync) continue;
            if (!upset.Severe && !up.Severe) continue;

            var pair = (Math.Min(car, other), Math.Max(car, other));
            var start = Math.Min(upset.Start, up.Start);
            // A contact needs a near-zero gap recorded no earlier than ContactLookBack seconds
            // before the earlier of the two upsets. Two cars going wrong at once with no proximity
            // do not count.
            if (!_touch.TryGetValue(pair, out var touchedAt) || touchedAt < start - ContactLookBack) continue;
            if (_contactAt.TryGetValue(pair, out var lastAt) && start - lastAt < ContactCooldown) continue;
            _contactAt[pair] = start;

            // Quien iba detrás fue el que pegó; si no se puede decidir, el coche que disparó la comprobación.
            int from, to;
            if (progress.TryGetValue(other, out var op) && progress[car] > op) { from = other; to = car; }
            else { from = car; to = other; }
            var lap = LapOf(from);

            Events.Add(new ClipEvent
            {
                Time = Math.Min(start, touchedAt),
                Type = "contact",
                Cars = [from, to],
                FocusCar = from,
                Lap = lap,
                Position = PositionOf(to),
                Description = L.F("Toque entre {0} y {1}", Name(from), Name(to)),
                Caption = Captions.Contact(Name(from), Name(to), lap),
            });
        }
    }

    void FeedOffTracks(double t, List<int> cars, IReadOnlyList<int> surfaces)
    {
        foreach (var car in cars)
        {
            var surface = car < surfaces.Count ? surfaces[car] : SurfaceOnTrack;
            bool offTrack = surface == SurfaceOffTrack;
            bool wasOff = _off.TryGetValue(car, out var wo) && wo;

            // An excursion is reported only after at least _minOnTrackSeconds of continuous
            // on-track running, so flicker at the track edge, or a car just appearing, is not
            // counted again.
            if (offTrack && !wasOff
                && _onTrackSince.TryGetValue(car, out var onSince) && t - onSince >= _minOnTrackSeconds)
            {
                var lap = LapOf(car);
                Events.Add(new ClipEvent
                {
                    Time = t,
                    Type = "off_track",
                    Cars = [car],
                    FocusCar = car,
                    Lap = lap,
                    Description = L.F("Salida de pista de {0}", Name(car)),
                    Caption = Captions.OffTrack(Name(car), lap),
                });
            }

            // The on-track timer restarts on the first sample, after being off, or after its entry
            // was removed. Any other surface removes it.
            if (surface == SurfaceOnTrack)
            {
                if (!_off.ContainsKey(car) || wasOff || !_onTrackSince.ContainsKey(car))
                    _onTrackSince[car] = t;
            }
            else
                _onTrackSince.Remove(car);

            _off[car] = offTrack;
        }
    }

    void UpdateSpeeds(double t, Dictionary<int, double> progress)
    {
        foreach (var (car, p) in progress)
        {
            bool hasPrev = _lastProgress.TryGetValue(car, out var prev);
            _lastProgress[car] = (t, p);
            if (!hasPrev || t <= prev.t) continue;

            var delta = p - prev.progress;
            // A negative delta, or one of 0.05 laps or more, is taken as a jump in the data (for
            // example a reset or a teleport) and is left out of the speed. The speed is smoothed
            // 50/50 with the previous value.
            if (delta <= 0 || delta >= 0.05) continue;
            var sample = delta / (t - prev.t);
            _speed[car] = _speed.TryGetValue(car, out var s) ? (0.5 * s + 0.5 * sample) : sample;
        }
    }

    public double? GapSeconds(int ahead, int behind, IReadOnlyDictionary<int, double> progress,
        IReadOnlyList<float>? estTimes = null)
    {
        var distance = progress[ahead] - progress[behind];

        // Tiempo de simulador: la diferencia entre lo que el propio juego calcula que tarda cada
        // coche en llegar a su posición en la vuelta. Solo se usa dentro de la misma vuelta: entre
        // coches en vueltas distintas esa cuenta no compara llegadas a un mismo punto.
        if (estTimes is not null && ahead < estTimes.Count && behind < estTimes.Count
            && Math.Floor(progress[ahead]) == Math.Floor(progress[behind])
            && estTimes[ahead] != 0 && estTimes[behind] != 0)
        {
            var gap = (double)estTimes[ahead] - estTimes[behind];
            // An estimated gap that is negative, or half a lap or more, is rejected in favour of
            // the speed-based estimate.
            if (gap >= 0 && (_lapTime is not { } lt || gap < lt / 2))
                return gap;
        }

        // The fallback converts lap-fraction distance into seconds. Example: a distance of 0.01 at
        // a speed of 0.0125 laps/s gives 0.8 s. Without a speed the lap time is used instead: 0.01
        // × 80 s gives 0.8 s.
        if (_speed.TryGetValue(behind, out var speed) && speed > 0)
            return distance / speed;
        return _lapTime is { } lapTime ? distance * lapTime : null;
    }

    // Por cada par de coches se mira cuál va por delante por progreso y si la pareja va
    // suficientemente junta.
    void FeedPairs(double t, List<int> cars, Dictionary<int, double> progress, IReadOnlyList<float>? estTimes)
    {
        for (int i = 0; i < cars.Count; i++)
            for (int j = i + 1; j < cars.Count; j++)
            {
                int a = cars[i], b = cars[j];
                double raw = progress[a] - progress[b];

                // El pegado que precede a un toque dura fracciones de segundo: se anota aparte de la lucha.
                if (_detectContacts && Math.Abs(raw) <= _contactGap)
                    _touch[(a, b)] = t;

                if (raw == 0) continue;

                if (_detectBattles && Math.Abs(raw) <= _closeGap)
                {
                    var (ahead, behind) = raw > 0 ? (a, b) : (b, a);
                    FeedBattle(t, ahead, behind, GapSeconds(ahead, behind, progress, estTimes));
                }

                if (_detectOvertakes) FeedOvertake(t, a, b, raw);
            }
    }

    // Solo cuenta un gap en tiempo conocido y no mayor que el de la lucha, y nunca en los primeros
    // segundos, con los coches aún agrupados tras la salida.
    void FeedBattle(double t, int ahead, int behind, double? seconds)
    {
        if (seconds is null || seconds > _battleGap) return;
        if (t - _firstTime < BattleWarmup) return;

        var pair = (Math.Min(ahead, behind), Math.Max(ahead, behind));
        // The gap allowed before a battle is closed depends on its state. A battle already
        // reported survives gaps of up to BattleRejoin seconds and keeps extending its EndTime. An
        // unreported one restarts after BattleTolerance seconds.
        if (!_battles.TryGetValue(pair, out var state)
            || t - state.Last > (state.Event is not null ? BattleRejoin : BattleTolerance))
        {
            state = new BattleState { Start = t, Last = t };
            _battles[pair] = state;
        }
        state.Last = t;

        if (state.Event is not null)
        {
            state.Event.EndTime = t;
            return;
        }
        // Nothing is reported until the pair has stayed close for _battleSeconds. Time then runs
        // from the start of the close running, not from the moment the battle is confirmed.
        if (t - state.Start < _battleSeconds) return;

        var lap = LapOf(behind);
        var pos = PositionOf(ahead);
        state.Event = new ClipEvent
        {
            Time = state.Start,
            EndTime = t,
            Type = "battle",
            Cars = [behind, ahead],
            FocusCar = behind,
            Lap = lap,
            Position = pos,
            Description = L.F("Lucha: {0} pegado a {1}", Name(behind), Name(ahead)),
            Caption = Captions.Battle(Name(behind), Name(ahead), lap, pos),
        };
        Events.Add(state.Event);
    }

    void FeedOvertake(double t, int a, int b, double gap)
    {
        var pair = (a, b);
        int order = gap > 0 ? 1 : -1;
        bool inRange = Math.Abs(gap) <= _closeGap;

        // Mientras los coches siguen encimados se lleva la cuenta de cuándo empezó el pegado.
        if (Math.Abs(gap) <= TightGap)
        {
            if (!_tightLast.TryGetValue(pair, out var last) || t - last > BattleTolerance)
                _tightSince[pair] = t;
            _tightLast[pair] = t;
        }

        // A pending reversal exists: it is confirmed only if the new order holds for
        // _confirmSeconds without flipping back. A flip back inside the close range cancels it and
        // keeps the first attempt as the start of the duel. A flip back while far apart leaves it
        // pending.
        if (_pending.TryGetValue(pair, out var pend))
        {
            if (order != pend.order)
            {
                if (inRange)
                {
                    _pending.Remove(pair);
                    // Keep the earliest attempt unless it lies more than DuelWindow before this
                    // one; an older attempt belongs to a different duel.
                    if (!_duelStart.TryGetValue(pair, out var start) || pend.since - start > DuelWindow)
                        _duelStart[pair] = pend.since;
                }
                return;
            }
            // The event is timed at the moment the order changed (pend.since), not at
            // confirmation, so the clip starts at the pass itself.
            if (t - pend.since < _confirmSeconds) return;
            _order[pair] = order;
            _pending.Remove(pair);
            var (attacker, defender) = order > 0 ? (a, b) : (b, a);
            var lap = LapOf(attacker);
            var pos = PositionOf(attacker);
            var duelStart = DuelStart(pair, pend.since);
            Events.Add(new ClipEvent
            {
                Time = duelStart ?? pend.since,
                EndTime = duelStart is not null ? pend.since : null,
                Type = "overtake",
                Cars = [attacker, defender],
                FocusCar = attacker,
                Lap = lap,
                Position = pos,
                Description = L.F("{0} adelanta a {1}", Name(attacker), Name(defender)),
                Caption = Captions.Overtake(Name(attacker), Name(defender), lap, pos),
            });
            return;
        }

        // The first close sample of a pair only stores its order. An overtake needs a stored order
        // that later changes, so cars that were never close, or were only seen once, never produce
        // one.
        if (!inRange) return; // el orden solo se anota y compara entre coches cercanos
        if (!_order.TryGetValue(pair, out var cached)) { _order[pair] = order; return; }
        if (order != cached) _pending[pair] = (order, t);
    }

    internal static bool Involves((int, int) p, int c) => p.Item1 == c || p.Item2 == c;
}
