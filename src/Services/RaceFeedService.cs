using System.Windows;
using EvsaZo.Models;
using EvsaZo.Providers;
using HerboldRacing;

namespace EvsaZo.Services;

/// <summary>
/// Conecta el <see cref="RaceFeedEngine"/> con la telemetría de iRacing. Los
/// adelantamientos propios se avisan además al chat de las comunidades.
/// </summary>
public sealed class RaceFeedService
{
    /// <summary>
    /// A single shared instance, because the settings, the roster and the engine state must be the
    /// same for every caller.
    /// </summary>
    public static RaceFeedService Instance { get; } = new();

    /// <summary>Cada cuánto se muestrea la telemetría. La carrera no necesita más: una vuelta son segundos.</summary>
    private static readonly TimeSpan SampleInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// The per-car telemetry arrays are read with this fixed length, so car indices at or above it
    /// are never sampled.
    /// </summary>
    private const int MaxCars = 64;
    /// <summary>
    /// The SessionState value that counts as racing; the feed only runs while the session is in
    /// this state.
    /// </summary>
    private const int SessionStateRacing = 4;

    private IRacingSession _session = null!;
    private RaceFeedEngine? _engine;
    private RaceFeedSettings _settings;

    private Dictionary<int, FeedCar> _cars = new();
    private HashSet<int> _raceSessions = new();
    private int _myCarIdx = -1;
    private int _myCustId;
    private string _myName = "";
    private int _subsession;
    private DateTime _lastSample;

    private RaceFeedService()
    {
        _settings = RaceFeedSettings.Load();
    }

    public RaceFeedSettings Settings => _settings;

    /// <summary>Cada mensaje nuevo, listo para pintar.</summary>
    public event Action<FeedMessage>? MessagePosted;

    public void Initialize(IRacingSession session)
    {
        // Only the first session gets wired up; later calls return early, so the handlers are
        // never subscribed twice.
        if (_session is not null)
            return;

        _session = session;
        session.OnSessionUpdated += OnSessionUpdated;
        session.OnTelemetryUpdated += OnTelemetryUpdated;
    }

    /// <summary>Aplica y guarda los ajustes nuevos; el seguimiento se rehace ya con ellos.</summary>
    public void Apply(RaceFeedSettings settings)
    {
        _settings = settings;
        settings.Save();
        // Dropping the engine makes the next race sample build a new one with the new mode and
        // class filter.
        _engine = null;
    }

    private void OnSessionUpdated(IRacingSdkSessionInfo info)
    {
        // Partial session info is ignored, so the last known roster and car index stay as they
        // were.
        if (info?.DriverInfo?.Drivers is null || info.WeekendInfo is null)
            return;

        // One car per CarIdx, with pace cars, spectators and unnamed entries left out; the first
        // entry wins when indices repeat.
        var cars = info.DriverInfo.Drivers
            .Where(d => d.CarIsPaceCar == 0 && d.IsSpectator == 0
                && !string.IsNullOrWhiteSpace(d.UserName) && d.CarIdx >= 0)
            .GroupBy(d => d.CarIdx)
            .Select(g => g.First())
            .ToDictionary(d => d.CarIdx, d => new FeedCar(
                d.CarIdx, d.UserName!, d.CarClassID, d.CarClassShortName ?? ""));

        var raceSessions = (info.SessionInfo?.Sessions ?? [])
            .Where(s => string.Equals(s.SessionType, "Race", StringComparison.OrdinalIgnoreCase))
            .Select(s => s.SessionNum)
            .ToHashSet();

        // Computed before the fields are overwritten, because it compares the new roster against
        // the old one.
        bool rosterChanged = info.WeekendInfo.SubSessionID != _subsession
            || !cars.Keys.ToHashSet().SetEquals(_cars.Keys)
            || info.DriverInfo.DriverCarIdx != _myCarIdx;

        _subsession = info.WeekendInfo.SubSessionID;
        _raceSessions = raceSessions;
        _myCarIdx = info.DriverInfo.DriverCarIdx;

        var me = info.DriverInfo.Drivers.FirstOrDefault(d => d.CarIdx == _myCarIdx);
        _myCustId = me?.UserID ?? 0;
        _myName = me?.UserName ?? "";
        _cars = cars;

        if (rosterChanged)
            _engine = null; // el participante ha cambiado: seguimiento nuevo
    }

    /// <summary>
    /// Runs on the telemetry thread. Everything it does is throttled and guarded so a bad sample
    /// only gets logged.
    /// </summary>
    private void OnTelemetryUpdated(IRacingSdkData data)
    {
        if (!_settings.Enabled || _session is null || _cars.Count == 0)
            return;

        var now = DateTime.Now;
        // With a 250 ms interval, at most about four samples per second reach the engine.
        if (now - _lastSample < SampleInterval)
            return;
        _lastSample = now;

        try
        {
            if (_session.IsReplayPlaying)
            {
                _engine = null;
                return;
            }

            // The feed only runs during race sessions that are actively racing. Leaving that state
            // drops the engine, so the feed restarts fresh when racing resumes.
            if (!_raceSessions.Contains(Convert.ToInt32(data.GetValue("SessionNum", 0)))
                || Convert.ToInt32(data.GetValue("SessionState", 0)) != SessionStateRacing)
            {
                _engine = null; // ensayos, clasificación, calentamiento o final de sesión
                return;
            }

            // The engine is created lazily and kept between samples so it can compare positions
            // over time; it is rebuilt after any reset. The local keeps this sample's engine when
            // settings applied on the UI thread clear the field.
            var engine = _engine ??= new RaceFeedEngine(_cars, _myCarIdx, _settings.Mode, _settings.MyClassOnly);

            // Fresh arrays on every sample, so the message list passed to the UI thread never
            // shares buffers with a later read.
            var lap = new int[MaxCars];
            var dist = new float[MaxCars];
            var surface = new int[MaxCars];
            var pit = new bool[MaxCars];
            var best = new float[MaxCars];
            data.GetIntArray("CarIdxLap", lap, 0, MaxCars);
            data.GetFloatArray("CarIdxLapDistPct", dist, 0, MaxCars);
            data.GetIntArray("CarIdxTrackSurface", surface, 0, MaxCars);
            data.GetBoolArray("CarIdxOnPitRoad", pit, 0, MaxCars);
            data.GetFloatArray("CarIdxBestLapTime", best, 0, MaxCars);

            var sessionTime = Convert.ToDouble(data.GetValue("SessionTime", 0));
            var messages = engine.Feed(sessionTime, lap, dist, surface, pit, best);

            // Los adelantamientos del propio coche se avisan al chat de las
            // comunidades, con la posición y la vuelta actuales.
            var overtakes = messages.Where(m =>
                (m.Kind == FeedKind.Overtake || m.Kind == FeedKind.Leader)
                && m.Cars.Count == 2 && m.Cars[0] == _myCarIdx);

            foreach (var overtake in overtakes)
            {
                // The position comes from the engine rank, and the lap is read only when the car
                // index is inside the array bounds.
                if (engine.RankOf(_myCarIdx) is { } position
                    && _myCarIdx >= 0 && _myCarIdx < lap.Length)
                {
                    StreamChat.ReportOvertake(_myCustId, _myName, overtake.Whom, position, lap[_myCarIdx]);
                }
            }

            if (messages.Count > 0)
            {
                // Messages are raised on the WPF dispatcher because the subscribers update the UI.
                // With no application running, nothing is posted.
                Application.Current?.Dispatcher.BeginInvoke(() => Post(messages));
            }
        }
        catch (Exception ex)
        {
            AppLogger.Log($"[Feed] Error leyendo la telemetría: {ex.Message}");
        }
    }

    /// <summary>Publica cada mensaje nuevo y hace sonar la tanda.</summary>
    private void Post(List<FeedMessage> messages)
    {
        foreach (var message in messages)
            MessagePosted?.Invoke(message);

        // Un único sonido por tanda, sea cual sea el número de mensajes:
        // el propio si alguno implica al usuario.
        if (_settings.Sound && _settings.Volume > 0)
        {
            // When several messages arrive at once, a single beep plays. Its tone depends only on
            // whether any message involves the user.
            FeedSound.Play(messages.Any(m => m.InvolvesMe), _settings.Volume);
        }
    }
}
