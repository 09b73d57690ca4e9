using System.Collections.Generic;
using System.Linq;

namespace EvsaZo.Views.Widgets;

/// <summary>One car of the undercut's field in a telemetry frame. Progress is lap plus fraction, as
/// in <see cref="DuelCar"/>; -1 while the car has no lap.</summary>
public readonly record struct UndercutCar(int CarIdx, string Name, int Lap, float Pct, bool OnPitRoad)
{
    public double Progress => Lap < 0 ? -1 : Lap + Pct;
}

/// <summary>One neighbour in the virtual order: its virtual position, the gap to the car in
/// seconds, and whether it still owes a pit stop.</summary>
public readonly record struct UndercutRow(
    int Position, string Name, double GapSeconds, bool HasToStop);

/// <summary>What the car is showing after its own pit stop: the measured stop loss, its virtual and
/// real positions, and the neighbours directly ahead and behind in the virtual order. Ahead and
/// Behind are null at the edges of the field.</summary>
public sealed record UndercutView(
    double PitLossSeconds,
    int EntryPosition,
    int MyVirtualPosition,
    int MyRealPosition,
    string MyName,
    UndercutRow? Ahead,
    UndercutRow? Behind,
    int RivalsToStop,
    int LapsSinceStop,
    int LapsShown);

/// <summary>Keeps the after-stop context across telemetry frames: when pit stops happened, what the
/// car's own stop cost, and which drivers ahead still owe a stop.</summary>
public sealed class UndercutTracker
{
    /// <summary>Number of laps after the car's stop during which the view is shown.</summary>
    public const int LapsShown = 5;

    /// <summary>A stop measured at more than this is a red flag or a suspension/repair parked on
    /// pit road — never a pit stop worth remembering.</summary>
    private const double MaxStopSeconds = 120;

    /// <summary>Extra distance, in laps, beyond the stop loss within which drivers ahead at pit exit
    /// are still counted as rivals.</summary>
    private const double RelevantMarginLaps = 0.25;

    private readonly Dictionary<int, (double Time, double Progress)> _pitEntry = new();
    private readonly Dictionary<int, int> _stops = new();
    private readonly HashSet<int> _relevantAhead = new();

    private string _sessionKey = "";
    private int _myStops;
    private double _pitLoss;
    private int _pitExitLap = -1;
    private bool _active;
    private double _exitProgress;
    private bool _captureAhead;
    private int _entryPosition;

    /// <summary>Whether the window is currently being shown (for the top-bar dot and shrinking).</summary>
    public bool IsActive => _active;
    /// <summary>The measured cost of the active stop, in seconds (0 while inactive).</summary>
    public double PitLossSeconds => _pitLoss;

    public UndercutView? Update(string sessionKey, double sessionTime, int myCarIdx,
        double lapTime, IReadOnlyList<UndercutCar> cars)
    {
        // Only a change of key wipes the state, so every lap count and stop count belongs to one
        // session.
        if (sessionKey != _sessionKey) Reset(sessionKey);
        // A zero or negative lap time would break every conversion between laps and seconds, so
        // the frame is skipped.
        if (lapTime <= 0) return null;

        // Read before the frame's pit tracking, so a change from outside to inside the pits can be
        // seen below.
        bool wasInPit = _pitEntry.ContainsKey(myCarIdx);
        UndercutCar? me = null;
        foreach (var car in cars)
        {
            TrackPitRoad(car, sessionTime, lapTime, isMe: car.CarIdx == myCarIdx);
            if (car.CarIdx == myCarIdx) me = car;
        }
        if (me is not UndercutCar myCar) return null;

        // Remember the race position the car held when it entered pit road.
        if (!wasInPit && _pitEntry.ContainsKey(myCarIdx)) _entryPosition = Position(myCar, cars);

        // Nothing is shown until the car is back on track, with a lap, after a stop that passed the
        // checks in TrackPitRoad.
        if (!_active || myCar.OnPitRoad || myCar.Lap < 0) return null;

        // Runs once, on the first frame after the car leaves the pits. If no rival ahead
        // qualifies, the window closes without ever being shown.
        if (_captureAhead && !CaptureAhead(myCar, lapTime, cars))
        {
            _active = false;
            return null;
        }

        int lapsAfter = myCar.Lap - _pitExitLap;
        // A rival no longer counts as pending once its stop count reaches the car's own.
        int pending = _relevantAhead.Count(c => _stops.GetValueOrDefault(c) < _myStops);
        // The window closes after LapsShown laps, or earlier once every captured rival has made
        // its stop.
        if (lapsAfter >= LapsShown || pending == 0)
        {
            _active = false;
            return null;
        }
        return BuildView(myCar, lapTime, cars, pending, lapsAfter);
    }

    private void Reset(string sessionKey)
    {
        _sessionKey = sessionKey;
        _pitEntry.Clear();
        _stops.Clear();
        _relevantAhead.Clear();
        _myStops = 0;
        _pitLoss = 0;
        _pitExitLap = -1;
        _active = false;
        _entryPosition = 0;
    }

    private void TrackPitRoad(UndercutCar car, double time, double lapTime, bool isMe)
    {
        if (car.Lap < 0) return;   // pre-race warm-up: no stint, no stop
        bool had = _pitEntry.TryGetValue(car.CarIdx, out var entry);

        if (car.OnPitRoad && !had)
        {
            _pitEntry[car.CarIdx] = (time, car.Progress);
            return;
        }
        // Past this point the car has just left pit road: it is off pit road now and had an open
        // entry.
        if (car.OnPitRoad || !had) return;

        _pitEntry.Remove(car.CarIdx);
        // The entry is cleared before this check, so a pit-lane start still closes its open record
        // but never counts as a stop.
        if (car.Lap < 2) return;   // the grid's pit-lane start, not a stop

        double stopSeconds = time - entry.Time;
        // Every car's stops are counted, so rivals can later be compared against the car's own
        // stop count.
        _stops[car.CarIdx] = _stops.GetValueOrDefault(car.CarIdx) + 1;
        if (!isMe) return;

        _myStops++;
        // Net loss = clock time at the pits minus the track distance driven there.
        double loss = stopSeconds - (car.Progress - entry.Progress) * lapTime;
        if (stopSeconds > MaxStopSeconds || loss <= 0)
        {
            _active = false;     // red-flag hold, long repair, or a bogus lap-delta
            return;
        }
        _pitLoss = loss;
        _pitExitLap = car.Lap;
        _active = true;
        _exitProgress = car.Progress;
        _captureAhead = true;
    }

    /// <summary>The car's race position by track progress among the cars on track.</summary>
    private static int Position(UndercutCar me, IReadOnlyList<UndercutCar> cars) =>
        1 + cars.Count(c => c.CarIdx != me.CarIdx && c.Lap >= 0 && c.Progress > me.Progress);

    /// <summary>Records the drivers ahead at pit exit, within the stop loss plus a margin, who have
    /// not yet made as many stops as the car.</summary>
    private bool CaptureAhead(UndercutCar me, double lapTime, IReadOnlyList<UndercutCar> cars)
    {
        _captureAhead = false;
        _relevantAhead.Clear();
        // Converts the stop loss to laps. Example: 12 s over a 90 s lap is about 0.133 lap, so
        // rivals up to 0.383 lap ahead are captured.
        double credit = _pitLoss / lapTime;
        foreach (var c in cars)
        {
            // Measured from the car's progress at the moment it left pit road, not from its
            // progress now.
            double ourGap = c.Progress - _exitProgress;
            if (c.CarIdx != me.CarIdx && c.Lap >= 0 && !c.OnPitRoad
                && ourGap > 0 && ourGap <= credit + RelevantMarginLaps
                && _stops.GetValueOrDefault(c.CarIdx) < _myStops)
                _relevantAhead.Add(c.CarIdx);
        }
        return _relevantAhead.Count > 0;
    }

    /// <summary>Virtual order: on-track drivers who still owe a stop are moved back by the measured
    /// stop loss. Gaps to the neighbours are taken from the virtual progress.</summary>
    private UndercutView BuildView(UndercutCar me, double lapTime, IReadOnlyList<UndercutCar> cars,
        int pending, int lapsSince)
    {
        double credit = _pitLoss / lapTime;
        var ranking = cars.Where(c => c.Lap >= 0)
            .Select(c =>
            {
                // Cars on pit road are treated as already stopping, so they are not charged the
                // loss twice.
                bool stopPending = c.CarIdx != me.CarIdx && !c.OnPitRoad
                    && _stops.GetValueOrDefault(c.CarIdx) < _myStops;
                return (Car: c, HasToStop: stopPending, VirtualProgress: c.Progress - (stopPending ? credit : 0));
            })
            .OrderByDescending(x => x.VirtualProgress)
            .ToList();
        // Always found, because Update passes only a car taken from this list with Lap ≥ 0.
        int i = ranking.FindIndex(x => x.Car.CarIdx == me.CarIdx);
        int realPosition = Position(me, cars);

        UndercutRow? Row(int index)
        {
            if (index < 0 || index >= ranking.Count) return null;
            int position = index + 1;
            var car = ranking[index].Car;
            // Gaps come from the virtual progress converted to seconds. Example: 0.05 lap × 90 s
            // is 4.5 s.
            return new UndercutRow(position, car.Name,
                System.Math.Abs(ranking[index].VirtualProgress - ranking[i].VirtualProgress) * lapTime,
                ranking[index].HasToStop);
        }

        return new UndercutView(_pitLoss, _entryPosition,
            i + 1, realPosition, me.Name,
            Row(i - 1), Row(i + 1),
            pending, lapsSince, LapsShown);
    }
}
