/*
 * Picks one nearby car as a rival and reports the gap to it on each call to Update, which must be
 * called repeatedly with a rising time. A car becomes the rival once it stays the closest car
 * within StartGap seconds for StartAfter seconds. The duel ends when the gap stays above EndGap
 * for EndAfter seconds, or when either car pits or has no valid lap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvsaZo.Views.Widgets;

public readonly record struct DuelCar(int CarIdx, int CustId, string Name, int Lap, float Pct, bool OnPitRoad)
{
    /// <summary>
    /// A negative lap yields -1 to mark no valid progress; for example, lap 3 at 0.25 of the lap
    /// gives 3.25.
    /// </summary>
    public double Progress => Lap < 0 ? -1 : Lap + Pct;
}

public sealed record DuelView(int RivalCarIdx, int RivalCustId, string RivalName,
                              bool RivalAhead, double GapSeconds, double? TrendPerLap,
                              int MyPosition, int RivalPosition);

public sealed class DuelTracker
{
    // втягване: 1 с възел, задържане 15 с; скъсване: 2 с, задържане 6 с
    public const double StartGap = 1.0, StartAfter = 15, EndGap = 2.0, EndAfter = 6;
    const double TrendWindowMin = 8;

    double _candidateSince;
    int _candidate = -1;
    int _rival = -1;
    double _farSince = double.NaN;
    readonly Queue<(double t, double gap)> _history = new();

    public bool IsActive => _rival >= 0;

    public void Reset()
    {
        _candidate = _rival = -1;
        _farSince = double.NaN;
        _history.Clear();
    }

    public DuelView Update(double t, int me, double lapTime, IReadOnlyList<DuelCar> cars)
    {
        var mine = cars.FirstOrDefault(c => c.CarIdx == me);
        // Any invalid state for our own car clears both the candidate and the rival, so the hold
        // timer starts over.
        if (lapTime <= 0 || mine.CarIdx != me || mine.Lap < 0 || mine.OnPitRoad) { Reset(); return null; }
        if (_rival >= 0) return Continue(t, mine, lapTime, cars);

        var near = cars.Where(c => c.CarIdx != me && c.Lap >= 0 && !c.OnPitRoad)
                       .Select(c => (c, gap: Math.Abs(c.Progress - mine.Progress) * lapTime))
                       .OrderBy(x => x.gap).FirstOrDefault();
        // A null name, as in the default value when no other car qualifies, counts as no
        // candidate.
        if (near.c.Name == null || near.gap > StartGap)
        {
            _candidate = -1;
            return null;
        }
        // A new closest car restarts the StartAfter timer.
        if (near.c.CarIdx != _candidate)
        {
            _candidate = near.c.CarIdx;
            _candidateSince = t;
            return null;
        }
        if (t - _candidateSince < StartAfter) return null;

        _rival = _candidate;
        _history.Clear();
        return Continue(t, mine, lapTime, cars);
    }

    DuelView Continue(double t, DuelCar mine, double lapTime, IReadOnlyList<DuelCar> cars)
    {
        var r = cars.FirstOrDefault(c => c.CarIdx == _rival);
        if (r.CarIdx != _rival || r.Lap < 0 || r.OnPitRoad) { Reset(); return null; }

        var progress = r.Progress - mine.Progress;
        var gap = Math.Abs(progress) * lapTime;
        if (gap > EndGap)
        {
            if (double.IsNaN(_farSince)) _farSince = t;
            if (t - _farSince >= EndAfter) { Reset(); return null; }
        }
        else _farSince = double.NaN;

        _history.Enqueue((t, gap));
        while (_history.Count > 2 && t - _history.Peek().t > lapTime) _history.Dequeue();
        double? trend = null;
        var span = _history.Peek();
        if (t - span.t >= TrendWindowMin)
            trend = (gap - span.gap) / (t - span.t) * lapTime;

        // The count includes cars on pit road whenever their lap is valid.
        int pos(DuelCar car) => 1 + cars.Count(c => c.Lap >= 0 && c.Progress > car.Progress);
        return new DuelView(r.CarIdx, r.CustId, r.Name, progress > 0, gap, trend, pos(mine), pos(r));
    }
}
