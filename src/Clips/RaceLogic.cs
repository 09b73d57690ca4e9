using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EvsaZo.Clips
{
    /// <summary>
    /// Lógica pura sobre sesiones y salidas de carrera, sin UI: clasificación de sesiones,
    /// pasos por meta, bandera verde y ventanas de clips.
    /// </summary>
    public static class RaceLogic
    {
        /// <summary>Estados del bus SessionState: corriendo (4), con bandera (5) y vuelta de enfriamiento (6).</summary>
        public const int StateRacing = 4, StateCheckered = 5, StateCoolDown = 6;

        /// <summary>
        /// Clasifica las sesiones: la carrera principal es la de carrera con “feature” en el nombre
        /// o, si no hay, la de número más alto; el resto son otras carreras, clasificación o entrenamientos.
        /// </summary>
        public static List<ReplaySession> ClassifySessions(IEnumerable<(int Num, string? Type, string? Name)> sessions)
        {
            var all = sessions.Select(s => new ReplaySession { Num = s.Num, Type = s.Type ?? "", Name = s.Name ?? "" }).ToList();
            var races = all.Where(s => s.Type.Contains("race", StringComparison.OrdinalIgnoreCase)).ToList();
            // The main race is the first race whose name contains "feature", or else the race with
            // the highest number. Every other race is marked other_races.
            var main = races.FirstOrDefault(s => s.Name.Contains("feature", StringComparison.OrdinalIgnoreCase))
                ?? races.OrderBy(s => s.Num).LastOrDefault();
            foreach (var s in all)
            {
                if (ReferenceEquals(s, main)) s.Kind = "main_race";
                else if (races.Contains(s)) s.Kind = "other_races";
                else if (s.Type.Contains("qualify", StringComparison.OrdinalIgnoreCase)) s.Kind = "qualify";
                else s.Kind = "practice";
            }
            return all;
        }

        /// <summary>Coches de una clase que tienen que cruzar juntos la línea para dar por buena su salida.</summary>
        public const int StartPackCars = 3;

        /// <summary>Margen, en segundos, dentro del que esos coches cuentan como un mismo grupo.</summary>
        public const double StartPackSeconds = 10;

        /// <summary>El coche ha pasado por meta entre dos lecturas.</summary>
        public static bool Wrapped(double before, double after)
            => before >= 0 && after >= 0 && before - after > 0.5;

        /// <summary>Instante interpolado del paso por meta entre dos lecturas.</summary>
        public static double CrossingTime(double t0, double pct0, double t1, double pct1)
        {
            // This is the distance covered across the line. With pct0 = 0.9 at t0 = 10 and pct1 =
            // 0.1 at t1 = 12, the span is 0.2 and the crossing is at 10 + 2 × 0.1 / 0.2 = 11.
            var span = 1 - pct0 + pct1;
            if (span <= 0) return t1;
            return t0 + (t1 - t0) * (1 - pct0) / span;
        }

        /// <summary>
        /// El primer cruce que cae dentro de StartPackSeconds antes del cruce número <paramref name="need"/>;
        /// null mientras no haya tantos cruces.
        /// </summary>
        public static (double Time, int Car)? PackStart(IReadOnlyCollection<(double Time, int Car)> crossings, int need)
        {
            if (need < 1 || crossings.Count < need) return null;
            var ordered = crossings.OrderBy(c => c.Time).ToList();
            // The pack is closed off by the need-th crossing in time order. The start is the
            // earliest crossing at most 10 s before it, so a lone early car more than 10 s ahead
            // is left out.
            var last = ordered[need - 1].Time;
            return ordered.First(c => c.Time >= last - StartPackSeconds);
        }

        /// <summary>
        /// Instante de la salida en una repetición: se buscan los pasos por meta de los coches desde
        /// el verde, cada uno afinado por bisección, hasta que cruza un grupo de salida.
        /// </summary>
        public static double? FindFirstCrossing(Func<double, IReadOnlyList<float>?> pctsAt, IReadOnlyCollection<int> cars, double green, double end, int minCars = 1, double step = 5, double precision = 0.25)
        {
            var pcts0 = pctsAt(green);
            if (pcts0 == null) return null;
            // Only cars with a valid position at the green are followed. Duplicates are removed,
            // so each car is counted only once.
            var last = cars.Distinct().Where(c => c >= 0 && c < pcts0.Count && pcts0[c] >= 0)
                .ToDictionary(c => c, c => (at: green, pct: (double)pcts0[c]));
            if (last.Count == 0) return null;
            // minCars is limited to between 1 and the number of cars followed, so the pack can
            // always fill.
            var min = Math.Clamp(minCars, 1, last.Count);
            var crossings = new List<(double Time, int Car)>();
            for (var t = green + step; t <= end; t += step)
            {
                var pcts = pctsAt(t);
                if (pcts == null) continue;
                foreach (var car in last.Keys.ToList())
                {
                    if (car >= pcts.Count || pcts[car] < 0) continue;
                    var l = last[car];
                    // Without a crossing, the reading becomes the new reference. With a crossing,
                    // l keeps the old reading as the lower bound for the bisection.
                    if (!Wrapped(l.pct, pcts[car])) { last[car] = (t, pcts[car]); continue; }
                    var lo = l.at; var hi = t;
                    while (hi - lo > precision)
                    {
                        var mid = (lo + hi) / 2;
                        var pctsMid = pctsAt(mid);
                        // The bisection keeps hi at a point where the car has already wrapped from
                        // l.pct, so the result lies at or after the true crossing, within the
                        // precision. A missing sample moves lo.
                        if (pctsMid != null && car < pctsMid.Count && Wrapped(l.pct, pctsMid[car])) hi = mid;
                        else lo = mid;
                    }
                    crossings.Add((hi, car));
                    // After its first crossing a car is no longer followed, so it adds only one
                    // crossing.
                    last.Remove(car);
                }
                if (PackStart(crossings, min) is (double time, _)) return time;
            }
            return null;
        }

        /// <summary>
        /// Primer paso a corriendo desde una lectura anterior que no lo era, afinado por bisección;
        /// null si la primera lectura ya llega en corriendo.
        /// </summary>
        public static double? FindGreen(Func<double, int?> stateAt, double start, double end, double step = 10, double precision = 0.5)
        {
            double? yellow = null;
            for (var t = start; t <= end; t += step)
            {
                var state = stateAt(t);
                if (state == null) continue;
                // If the first usable reading is already in the running or checkered state, the
                // earlier state is unknown, so there is no green.
                if (state >= StateRacing && state < StateCoolDown)
                {
                    if (yellow == null) return null;
                    var lo = yellow.Value; var hi = t;
                    while (hi - lo > precision)
                    {
                        var mid = (lo + hi) / 2;
                        var midState = stateAt(mid);
                        // Here any state of 4 or more counts as running. In the main scan the
                        // cool-down state does not.
                        if (midState != null && midState >= StateRacing) hi = mid; else lo = mid;
                    }
                    return hi;
                }
                // This is the last reading seen before running. It becomes the lower bound when
                // the green is narrowed down.
                yellow = t;
            }
            return null;
        }

        /// <summary>¿Hay datos de vuelta de alguno de los coches?</summary>
        public static bool HasCarData(IReadOnlyList<int> laps, IReadOnlyList<float> pcts, IEnumerable<int> cars)
            => cars.Any(c => c < laps.Count && c < pcts.Count && laps[c] >= 0 && pcts[c] >= 0);

        /// <summary>
        /// Ventana de un clip alrededor de un evento (por defecto un tercio antes), acotada al tramo
        /// grabado; null si queda más corta que <paramref name="minDuration"/>.
        /// </summary>
        public static (double Start, double End)? ClipWindow(double eventTime, double duration, double? tapeStart = null, double? tapeEnd = null,
            double minDuration = 3, double? lead = null)
        {
            var start = eventTime - (lead ?? duration / 3);
            var end = start + duration;
            var floor = Math.Max(0, tapeStart ?? 0);
            // A window that starts before the tape is moved later and keeps its length. For
            // example, an event at 2 s with a 30 s window becomes 0 to 30.
            if (start < floor) { end += floor - start; start = floor; }
            // A window that ends after the tape is moved earlier, but not before the floor, so it
            // can end up shorter than the duration.
            if (tapeEnd is { } lastFrame && end > lastFrame) { start = Math.Max(floor, start - (end - tapeEnd.Value)); end = tapeEnd.Value; }
            return end - start < minDuration ? null : (start, end);
        }

        /// <summary>Longitud de pista en metros a partir de “x mi” o “x km”.</summary>
        public static double? TrackMeters(string? trackLength)
        {
            // Only the first number is read, in invariant culture. Units are looked for anywhere
            // in the text: "mi" means miles, and anything else is taken as kilometres.
            if (!double.TryParse((trackLength ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value <= 0) return null;
            return trackLength!.Contains("mi", StringComparison.OrdinalIgnoreCase) ? value * 1609.344
                : value * 1000;
        }

        /// <summary>¿Hay <paramref name="run"/> diferencias seguidas de <paramref name="step"/> segundos, con margen <paramref name="tolerance"/>?</summary>
        public static bool IsFixedStepLadder(IReadOnlyList<double> times, double step = 5, double tolerance = 0.2, int run = 3)
        {
            var seen = 0;
            for (int i = 1; i < times.Count; i++)
            {
                // Any gap off the step breaks the run. With run = 3, four times in a row such as
                // 0, 5, 10, 15 are needed.
                seen = Math.Abs(times[i] - times[i - 1] - step) <= tolerance ? seen + 1 : 0;
                if (seen >= run) return true;
            }
            return false;
        }

        /// <summary>Recorte centrado con la proporción pedida y la mayor área posible.</summary>
        public static (int X, int Y, int Width, int Height) CropBox(int width, int height, int targetWidth, int targetHeight)
        {
            var aspect = (double)targetWidth / targetHeight;
            // If the source is wider than the target, the width is cut and the full height kept.
            // Otherwise the height is cut. For example, 1920×1080 cut to 9:16 gives 608×1080 at x
            // = 656.
            if ((double)width / height > aspect)
            {
                var w = (int)Math.Round(height * aspect);
                return ((width - w) / 2, 0, w, height);
            }
            var h = (int)Math.Round(width / aspect);
            return (0, (height - h) / 2, width, h);
        }
    }
}
