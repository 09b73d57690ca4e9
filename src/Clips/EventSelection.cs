using System;
using System.Collections.Generic;
using System.Linq;
using EvsaZo.Localization;

namespace EvsaZo.Clips;

/// <summary>Selección de eventos para los clips. Sin dependencias de Windows ni ffmpeg, para que la regla quede fija.</summary>
public static class EventSelection
{
    /// <summary>Filtra por alcance. La salida no se filtra por clase ni por coche: solo depende de includeRaceStart.</summary>
    /// <param name="classes">car idx → clase sobre la que se comparan los eventos. Sin datos de grilla no se filtra por clase.</param>
    public static List<ClipEvent> FilterScope(IEnumerable<ClipEvent> events, string scope,
        int? playerCarIdx, bool includeRaceStart = true, string overtakeRole = "both",
        IReadOnlyDictionary<int, int>? classes = null)
    {
        // Class filtering applies only with scope "class", a known player car and a class entry
        // for that car; otherwise mine is null and no class filter runs.
        int? mine = scope == "class" && playerCarIdx is int myCar
                    && classes != null && classes.TryGetValue(myCar, out int c) ? c : null;
        var list = new List<ClipEvent>();
        foreach (var e in events)
        {
            if (e.Type == "race_start") { if (includeRaceStart) list.Add(e); continue; }
            // A car missing from classes counts as the player's class, so events with unknown cars
            // are kept.
            if (mine is int cls && e.Cars.Any(car => classes!.GetValueOrDefault(car, cls) != cls)) continue;
            // "Mis clips": solo eventos en los que está el coche del jugador; en adelantamientos, según el papel elegido.
            if (scope == "mine")
            {
                if (playerCarIdx == null || !e.Cars.Contains(playerCarIdx.Value)) continue;
                // The first car of an overtake is taken as the one who made it; an event with no
                // cars skips the role check.
                if (e.Type == "overtake" && overtakeRole != "both" && e.Cars.Count > 0)
                {
                    var role = e.Cars[0] == playerCarIdx ? "made" : "received";
                    if (role != overtakeRole) continue;
                }
            }
            list.Add(e);
        }
        return list;
    }

    /// <summary>Junta en uno solo los eventos cercanos de la misma sesión (coches y descripción actualizados). Las salidas no se juntan.</summary>
    public static List<ClipEvent> MergeClose(IEnumerable<ClipEvent> events, double window)
    {
        var result = new List<ClipEvent>();
        var merged = new Dictionary<ClipEvent, int>();
        foreach (var e in events.OrderBy(e => e.SessionNum).ThenBy(e => e.Time))
        {
            // Un evento se funde con el anterior si empieza dentro de la ventana o antes de que acabe el anterior (EndTime).
            var last = result.LastOrDefault();
            // With window 4 and a previous event at 100 ending at 110, a new event up to time 110
            // joins it; without EndTime the limit is 104.
            double end = Math.Max(last?.Time + window ?? double.MinValue, last?.EndTime ?? 0);
            if (last != null && e.Type != "race_start" && last.Type != "race_start" && last.SessionNum == e.SessionNum
                && e.Time <= end)
            {
                // The merged event is a clone, so adding cars here leaves the input events
                // unchanged.
                foreach (var car in e.Cars.Where(car => !last.Cars.Contains(car))) last.Cars.Add(car);
                merged[last] = merged.GetValueOrDefault(last) + 1;
            }
            else result.Add(e.Clone());
        }
        // n counts the events folded in, e.g. three merged events give "(+2 más)".
        foreach (var (e, n) in merged)
            e.Description = L.F("{0} (+{1} más)", e.Description, n);
        return result;
    }

    /// <summary>Reparte los clips en el tiempo: las salidas primero, y el resto espaciado.</summary>
    public static List<ClipEvent> Select(IReadOnlyList<ClipEvent> events, int maxClips)
    {
        // maxClips of zero or less gives no clips, race starts included.
        if (maxClips <= 0) return new List<ClipEvent>();
        var starts = events.Where(e => e.Type == "race_start").ToList();
        var others = events.Where(e => e.Type != "race_start").ToList();
        var selected = starts.Take(maxClips).ToList();
        int remaining = maxClips - selected.Count;
        if (remaining <= 0) return selected;
        if (others.Count <= remaining) return selected.Concat(others).ToList();

        // Picks are spread evenly over others, ends included: 10 events and 4 slots give indices
        // 0, 3, 6, 9.
        IEnumerable<int> picks = remaining <= 1
            ? new[] { 0 }
            : Enumerable.Range(0, remaining).Select(i =>
                (int)Math.Round((double)(i * (others.Count - 1)) / (remaining - 1), MidpointRounding.ToEven));
        return selected.Concat(picks.Select(i => others[i])).ToList();
    }

    /// <summary>Eventos candidatos: filtrados por alcance y con los cercanos juntados, sin límite de número. <see cref="Choose"/> aplica el límite de maxClips.</summary>
    public static List<ClipEvent> Candidates(IEnumerable<ClipEvent> events, ClipSettings s, int? playerCarIdx,
        IReadOnlyDictionary<int, int>? classes = null)
    {
        // The merge window is a third of the overtake duration, e.g. 4 s for a 12 s duration.
        var all = MergeClose(FilterScope(events, s.ClipScope, playerCarIdx, s.IncludeRaceStart, s.OvertakeRole, classes), s.DurationOvertake / 3.0);
        // En "mis clips" el encuadre va siempre al coche del jugador.
        if (s.ClipScope == "mine" && playerCarIdx is int myCar)
            foreach (var e in all) e.FocusCar = myCar;
        return all;
    }

    public static List<ClipEvent> Choose(IEnumerable<ClipEvent> events, ClipSettings s, int? playerCarIdx,
        IReadOnlyDictionary<int, int>? classes = null)
        => Select(Candidates(events, s, playerCarIdx, classes), s.MaxClips);
}
