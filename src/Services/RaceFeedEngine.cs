using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using EvsaZo.Clips;
using EvsaZo.Localization;

namespace EvsaZo.Services;

public record FeedMessage(
    FeedKind Kind,
    IReadOnlyList<FeedPart> Parts,
    IReadOnlyList<int> Cars,
    bool InvolvesMe,
    double Time)
{
    public string Text => string.Concat(Parts.Select(p => p.Text));
    public string Who { get; init; } = "";
    public string Whom { get; init; } = "";
    public string Detail { get; init; } = "";
    /// <summary>
    /// Any kind not listed, currently only Pit, gets the pit tag.
    /// </summary>
    public string Tag => Kind switch
    {
        FeedKind.Overtake => L.T("ADELANTA"),
        FeedKind.Leader => L.T("LÍDER"),
        FeedKind.OffTrack => L.T("FUERA"),
        FeedKind.FastestLap => L.T("V. RÁPIDA"),
        _ => L.T("BOXES"),
    };
}

/// <summary>A piece of a feed line's text, optionally emphasised.</summary>
public record FeedPart(string Text, bool Strong = false);

public record FeedCar(int CarIdx, string Name, int ClassId, string ClassName);

/// <summary>
/// Turns detected telemetry events and lap/position transitions into short driver
/// headlines.
/// </summary>
public sealed class RaceFeedEngine
{
    /// <summary>Seconds after an off-track before its position loss is evaluated.</summary>
    public const double OffTrackSettleSeconds = 8.0;

    /// <summary>Positions around the player that always count as nearby battles.</summary>
    public const int NearbyPositions = 2;

    /// <summary>At least this many positions lost while off track.</summary>
    public const int BigLoss = 3;

    /// <summary>Lap 1 while the field is forming: no real pass reads.</summary>
    public const int FirstCountedLap = 2;

    private readonly IReadOnlyDictionary<int, FeedCar> _cars;
    private readonly int _me;
    private readonly string _mode;
    private readonly bool _multiClass;
    private readonly bool _myClassOnly;
    private readonly TelemetryEventDetector _detector;

    private int _consumed;
    private Dictionary<int, int> _rank = new();
    private readonly Dictionary<int, double> _bestLap = new();
    private readonly Dictionary<int, bool> _onPit = new();

    // (car, rank when it left the track, settle-at, feed-time)
    private readonly List<(int Car, int Rank, double SettleAt, double FeedAt)> _offTracks = new();

    public RaceFeedEngine(IReadOnlyDictionary<int, FeedCar> cars, int myCarIdx, string mode,
        bool myClassOnly = false)
    {
        _cars = cars;
        _me = myCarIdx;
        _mode = mode;
        // A single class, or no cars, keeps class names out of all texts.
        _multiClass = cars.Values.Select(c => c.ClassId).Distinct().Count() > 1;
        // The class filter is ignored unless there are several classes and the player's car is
        // known.
        _myClassOnly = myClassOnly && _multiClass && cars.ContainsKey(myCarIdx);
        _detector = new TelemetryEventDetector(
            cars.ToDictionary(c => c.Key, c => c.Value.Name),
            true, true,
            0.03, 2.0,
            2.0);
    }

    /// <summary>Current class rank of a car, or null before the first sample.</summary>
    public int? RankOf(int car) => _rank.TryGetValue(car, out int r) ? r : null;

    public List<FeedMessage> Feed(
        double t,
        IReadOnlyList<int> laps,
        IReadOnlyList<float> pcts,
        IReadOnlyList<int> surfaces,
        IReadOnlyList<bool> onPitRoad,
        IReadOnlyList<float>? bestLaps = null)
    {
        // Ranks are rebuilt before the detector runs, so an off-track found in this sample stores
        // the car's class rank from this same sample.
        _rank = Ranks(laps, pcts);
        _detector.Feed(t, laps, pcts, surfaces, onPitRoad);

        var messages = new List<FeedMessage>();
        // Once any car reaches lap 2, ordinary overtakes are reported for the whole field.
        bool firstLapDone = laps.Any(l => l >= FirstCountedLap);

        // The detector's event list only grows; _consumed is the index of the first unhandled
        // event, so each event becomes a headline at most once across calls.
        for (; _consumed < _detector.Events.Count; _consumed++)
        {
            var e = _detector.Events[_consumed];
            if (e.Type == "overtake" && e.Cars.Count == 2)
                AddOvertake(messages, t, e.Cars[0], e.Cars[1], firstLapDone);
            else if (e.Type == "off_track" && e.Cars.Count == 1 && RankOf(e.Cars[0]) is int r)
                _offTracks.Add((e.Cars[0], r, t + OffTrackSettleSeconds, t));
        }

        FlushOffTracks(messages, t);
        if (bestLaps != null) FeedBestLaps(messages, t, laps, bestLaps);
        FeedPits(messages, t, laps, onPitRoad);
        return messages.Where(Show).ToList();
    }

    private void AddOvertake(List<FeedMessage> messages, double t, int passer, int passed,
        bool firstLapDone = true)
    {
        if (!_cars.TryGetValue(passer, out var p) || !_cars.TryGetValue(passed, out var b)) return;
        // Passes between classes are never reported.
        if (p.ClassId != b.ClassId) return;
        int? rank = RankOf(passer);
        bool mine = passer == _me || passed == _me;
        var cars = new[] { passer, passed };

        // A new leader is reported even on lap 1, before firstLapDone.
        if (rank == 1)
        {
            messages.Add(new FeedMessage(FeedKind.Leader,
                new[]
                {
                    new FeedPart(_multiClass ? L.F("Nuevo líder en {0}: ", p.ClassName) : L.T("Nuevo líder: ")),
                    new FeedPart(p.Name, true),
                    new FeedPart(L.T(" adelanta a ")),
                    new FeedPart(b.Name, true),
                }, cars, mine, t)
            { Who = p.Name, Whom = b.Name, Detail = Position(1, p) });
            return;
        }
        if (!firstLapDone) return;
        var parts = new List<FeedPart>
        {
            new FeedPart(p.Name, true), new FeedPart(L.T(" adelanta a "), false), new FeedPart(b.Name, true),
        };
        if (rank is int r) parts.Add(new FeedPart(L.F(" y se coloca {0}", Position(r, p)), false));
        messages.Add(new FeedMessage(FeedKind.Overtake, parts, cars, mine, t)
        { Who = p.Name, Whom = b.Name, Detail = rank is int r2 ? Position(r2, p) : "" });
    }

    private void FlushOffTracks(List<FeedMessage> messages, double t)
    {
        foreach (var offTrack in _offTracks.Where(o => t >= o.SettleAt).ToList())
        {
            _offTracks.Remove(offTrack);
            if (!_cars.TryGetValue(offTrack.Car, out var c)) continue;
            // A car with no rank now counts as 0, which makes lost negative, so no loss is
            // reported. Example: rank 4 when it left and 7 at settle gives lost = 3.
            int lost = (RankOf(offTrack.Car) is int r ? r : 0) - offTrack.Rank;
            var parts = new List<FeedPart> { new FeedPart(c.Name, true), new FeedPart(L.T(" se sale de pista")) };
            if (lost == 1) parts.Add(new FeedPart(L.T(" y pierde 1 posición")));
            else if (lost > 1) parts.Add(new FeedPart(L.F(" y pierde {0} posiciones", lost)));

            var message = new FeedMessage(FeedKind.OffTrack, parts, new[] { offTrack.Car }, offTrack.Car == _me, offTrack.FeedAt)
            { Who = c.Name, Detail = lost > 0 ? L.F("−{0} pos.", lost) : "" };

            // && binds tighter than ||, so the last term means "lost at least one position in all
            // mode". BigLoss, the player's car and nearby cars pass regardless of loss.
            if (lost >= BigLoss || offTrack.Car == _me || IsNearby(offTrack.Car) || lost > 0 && _mode == "all")
                messages.Add(message with { Time = t });
        }
    }

    private void FeedBestLaps(List<FeedMessage> messages, double t, IReadOnlyList<int> laps,
        IReadOnlyList<float> bestLaps)
    {
        foreach (var (car, c) in _cars)
        {
            if (car >= bestLaps.Count || bestLaps[car] <= 0f) continue;
            float lap = bestLaps[car];
            // The first positive best seen for a class only seeds the record with no headline, so
            // joining mid-session does not announce every existing best.
            if (!_bestLap.TryGetValue(c.ClassId, out double best)) { _bestLap[c.ClassId] = lap; continue; }
            // The 0.0005 s margin keeps float noise from counting as a record. Example: best
            // 92.3451, new 92.3454 is skipped.
            if (lap >= best - 0.0005) continue;           // not a new record
            _bestLap[c.ClassId] = lap;
            messages.Add(new FeedMessage(FeedKind.FastestLap,
                new[]
                {
                    new FeedPart(_multiClass ? L.F("Vuelta rápida en {0}: ", c.ClassName) : L.T("Vuelta rápida: ")),
                    new FeedPart(c.Name, true),
                    new FeedPart("  " + LapTime(lap)),
                }, new[] { car }, car == _me, t)
            { Who = c.Name, Whom = _multiClass ? c.ClassName : "", Detail = LapTime(lap) });
        }
    }

    private void FeedPits(List<FeedMessage> messages, double t, IReadOnlyList<int> laps,
        IReadOnlyList<bool> onPitRoad)
    {
        foreach (var (car, c) in _cars)
        {
            bool on = car < onPitRoad.Count && onPitRoad[car];
            bool seen = _onPit.TryGetValue(car, out bool was);
            _onPit[car] = on;
            // Only the change from off to on pit road is reported.
            if (!on || was) continue;
            // A car's first sample only records its pit state. This stops cars already in the pits
            // when the feed starts, or on lap 1, from being announced.
            if (!seen || car >= laps.Count || laps[car] < FirstCountedLap) continue; // first sample / formation lap
            var parts = new List<FeedPart> { new FeedPart(c.Name, true), new FeedPart(L.T(" entra en boxes")) };
            if (RankOf(car) is int r) parts.Add(new FeedPart(" (" + Position(r, c) + ")"));
            messages.Add(new FeedMessage(FeedKind.Pit, parts, new[] { car }, car == _me, t)
            { Who = c.Name, Detail = RankOf(car) is int r2 ? Position(r2, c) : "" });
        }
    }

    private bool Show(FeedMessage m)
    {
        // _myClassOnly is only true when _me is a key of _cars, so _cars[_me] cannot throw here.
        // Messages naming an unknown car are dropped as well.
        if (_myClassOnly && m.Cars.Any(c => !_cars.TryGetValue(c, out var fc) || fc.ClassId != _cars[_me].ClassId))
            return false;
        // The order matters: in every mode the player's own messages show, and "mine" shows
        // nothing else.
        if (_mode == "all" || m.InvolvesMe) return true;
        if (_mode == "mine") return false;
        // Any other mode, including values Load never writes, behaves as "important".
        return m.Kind is FeedKind.Leader or FeedKind.FastestLap or FeedKind.OffTrack
            || InvolvesNearbyOrPodium(m);
    }

    private bool InvolvesNearbyOrPodium(FeedMessage m) => m.Cars.Any(c =>
        IsNearby(c) || RankOf(c) is int r && r <= 3);

    private bool IsNearby(int car)
    {
        if (car == _me || !_cars.TryGetValue(car, out var c) || !_cars.TryGetValue(_me, out var me)
            || c.ClassId != me.ClassId) return false;
        return RankOf(car) is int r1 && RankOf(_me) is int r2 && Math.Abs(r1 - r2) <= NearbyPositions;
    }

    private Dictionary<int, int> Ranks(IReadOnlyList<int> laps, IReadOnlyList<float> pcts)
    {
        var result = new Dictionary<int, int>();
        foreach (var group in _cars.Values.GroupBy(c => c.ClassId))
        {
            // Cars with a negative lap or lap fraction, or indexes past the arrays, get no rank,
            // and RankOf returns null for them.
            var ordered = group.Where(c => c.CarIdx < laps.Count && c.CarIdx < pcts.Count
                                           && laps[c.CarIdx] >= 0 && pcts[c.CarIdx] >= 0f)
                .OrderByDescending(c => (double)laps[c.CarIdx] + pcts[c.CarIdx]).ToList();
            // Ranks start at 1 and restart in each class.
            for (int i = 0; i < ordered.Count; i++) result[ordered[i].CarIdx] = i + 1;
        }
        return result;
    }

    private string Position(int rank, FeedCar car) => _multiClass ? $"P{rank} {car.ClassName}" : $"P{rank}";

    public static string LapTime(double seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        // 92.345 gives "1:32.345"; 45.2 gives "45.200".
        return ts.TotalMinutes >= 1 ? ts.ToString(@"m\:ss\.fff", CultureInfo.InvariantCulture)
            : ts.ToString(@"ss\.fff", CultureInfo.InvariantCulture);
    }
}

/// <summary>Everything the race-feed panel and Settings need, persisted in the .ini.</summary>
public class RaceFeedSettings
{
    private const string Section = "RaceFeed";

    public bool Enabled { get; set; } = true;
    public string Mode { get; set; } = "important";  // important | all | mine
    public bool MyClassOnly { get; set; } = true;
    public bool Sound { get; set; } = true;
    public int Volume { get; set; } = 60;
    public int Seconds { get; set; } = 8;
    public int MaxMessages { get; set; } = 3;

    public static RaceFeedSettings Load(string? iniPath = null)
    {
        var ini = new IniFile(iniPath ?? SettingsService.IniPath);
        // Unparsable values fall back to the default; out-of-range values are clamped. Example:
        // volume 150 loads as 100.
        static int Int(IniFile ini, string key, int def, int min, int max) =>
            int.TryParse(ini.Read(Section, key, ""), out int v) ? Math.Clamp(v, min, max) : def;
        static bool Bool(IniFile ini, string key, bool def) =>
            bool.TryParse(ini.Read(Section, key, ""), out bool v) ? v : def;
        var defaults = new RaceFeedSettings();
        string mode = ini.Read(Section, "mode", "");
        return new RaceFeedSettings
        {
            Enabled = Bool(ini, "enabled", defaults.Enabled),
            Mode = mode is "all" or "mine" or "important" ? mode : defaults.Mode,
            MyClassOnly = Bool(ini, "my_class_only", defaults.MyClassOnly),
            Sound = Bool(ini, "sound", defaults.Sound),
            Volume = Int(ini, "volume", defaults.Volume, 0, 100),
            Seconds = Int(ini, "seconds", defaults.Seconds, 3, 30),
            MaxMessages = Int(ini, "max_messages", defaults.MaxMessages, 1, 6),
        };
    }

    public void Save(string? iniPath = null)
    {
        var ini = new IniFile(iniPath ?? SettingsService.IniPath);
        // bool.ToString writes "True" or "False", which bool.TryParse reads back regardless of
        // case.
        ini.Write(Section, "enabled", Enabled.ToString());
        ini.Write(Section, "mode", Mode);
        ini.Write(Section, "my_class_only", MyClassOnly.ToString());
        ini.Write(Section, "sound", Sound.ToString());
        // Numbers are written with the invariant culture so int.TryParse in Load can read them
        // back.
        ini.Write(Section, "volume", Volume.ToString(CultureInfo.InvariantCulture));
        ini.Write(Section, "seconds", Seconds.ToString(CultureInfo.InvariantCulture));
        ini.Write(Section, "max_messages", MaxMessages.ToString(CultureInfo.InvariantCulture));
    }
}
