using System;
using System.Collections.Generic;
using System.Linq;

namespace EvsaZo.Clips
{
    /// <summary>
    /// Salida de cada clase tras la bandera verde. Para cada coche en pista se interpola el
    /// instante en que cruza la línea, y RaceLogic.PackStart decide, por clase, cuándo ha
    /// cruzado junto el grupo de cabeza.
    /// </summary>
    public sealed class ClassStartTracker
    {
        private readonly IReadOnlyDictionary<int, int> _classes;
        private readonly Dictionary<int, (double Time, double Pct)> _last = new();
        private readonly Dictionary<int, List<(double Time, int Car)>> _crossings = new();
        /// <summary>
        /// Worked out on the first Feed after green from the cars then on track, and never changed
        /// afterwards. A class with no car on track gets no entry, so it is never tracked and does
        /// not count towards Done.
        /// </summary>
        private Dictionary<int, int>? _need;        // coches por salida, según cuántos de cada clase hay
        public List<ClassStart> Starts { get; } = new();
        public bool Done => _need != null && Starts.Count == _need.Count;

        public ClassStartTracker(IReadOnlyDictionary<int, int> classes) => _classes = classes;

        private static bool OnTrack(int car, IReadOnlyList<float> pcts, IReadOnlyList<bool>? onPitRoad)
            => car < pcts.Count && pcts[car] >= 0 && (onPitRoad == null || car >= onPitRoad.Count || !onPitRoad[car]);

        public void Feed(double t, IReadOnlyList<float> pcts, IReadOnlyList<bool>? onPitRoad)
        {
            if (_need == null)
            {
                // Each class needs at most StartPackCars crossings. A class with only two cars on
                // track needs just those two.
                _need = _classes.Where(c => OnTrack(c.Key, pcts, onPitRoad))
                    .GroupBy(c => c.Value).ToDictionary(g => g.Key, g => Math.Min(RaceLogic.StartPackCars, g.Count()));
            }
            foreach (var (car, cls) in _classes)
            {
                // Once a class has its start, its cars are skipped. A car index outside the pcts
                // array is skipped without resetting its last reading.
                if (!_need.ContainsKey(cls) || Starts.Any(s => s.Class == cls) || car >= pcts.Count) continue;
                var pct = pcts[car];
                // A car in the pits or off the track loses its last reading. This stops a reading
                // taken before it left from pairing with one taken after it returns and being seen
                // as a crossing.
                if (!OnTrack(car, pcts, onPitRoad)) { _last.Remove(car); continue; }
                if (_last.TryGetValue(car, out var prev) && RaceLogic.Wrapped(prev.Pct, pct))
                {
                    if (!_crossings.TryGetValue(cls, out var list)) _crossings[cls] = list = new();
                    // Only a car's first crossing counts. A second lap by the same car cannot fill
                    // the pack.
                    if (list.All(x => x.Car != car))
                        list.Add((RaceLogic.CrossingTime(prev.Time, prev.Pct, t, pct), car));
                    if (RaceLogic.PackStart(list, _need[cls]) is { } start)
                        Starts.Add(new ClassStart { Class = cls, Time = start.Time, Car = start.Car });
                }
                // The reading is stored even after a crossing, so the next wrap is compared from
                // this new point.
                _last[car] = (t, pct);
            }
        }
    }
}
