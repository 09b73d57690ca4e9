/*
 * Turns a race description into an ordered list of voice-bank keys. The Parse helpers convert the
 * simulator's text fields into RebufoRace values. Keys then builds the list in order: intro,
 * series, track, format, length, drivers and conditions. Keys with no clip in bank.Piezas are
 * dropped at the end, so the order of the remaining keys is kept.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace EvsaZo.Services.Rebufo;

/// <summary>La sesión tal como la describe el simulador.</summary>
public sealed record RebufoRace(
    int SeriesId,
    int LeagueId,
    int TrackId,
    string TrackName,
    int? Laps,
    int? Minutes,
    double? EstimatedMinutes,
    int Drivers,
    bool Wet,
    double? AirTemp);

/// <summary>
/// Decide qué clips del banco locutar y en qué orden, a partir de la carrera.
/// </summary>
public static class RebufoPlan
{
    /// <summary>A partir de esto se habla de formato «resistencia».</summary>
    public const int EnduranceMinutes = 60;
    /// <summary>
    /// The lap threshold is only used when neither real nor estimated minutes are positive.
    /// </summary>
    public const int EnduranceLaps = 40;

    public static List<string> Keys(RebufoBank bank, RebufoRace race)
    {
        var keys = new List<string> { "intro" };
        // A league session always says "serie-liga". Otherwise the series id is looked up as an
        // invariant string, falling back to "serie-generica".
        keys.Add(race.LeagueId > 0
            ? "serie-liga"
            : bank.Series.GetValueOrDefault(race.SeriesId.ToString(CultureInfo.InvariantCulture)) ?? "serie-generica");

        // The track id lookup comes first, then the cleaned track name. If neither matches, no
        // track clip is added.
        if ((bank.Circuitos.GetValueOrDefault(race.TrackId.ToString(CultureInfo.InvariantCulture))
             ?? bank.CircuitosPorNombre.GetValueOrDefault(BaseTrackName(race.TrackName))) is { } track)
        {
            keys.Add(track);
        }

        if (race.Laps is > 0 || race.Minutes is > 0)
        {
            // Real minutes win over the estimate. Example: 30 laps with an estimate of 65 minutes
            // counts as endurance. With 45 laps and no minutes at all, it is also endurance,
            // because 45 > 40.
            var minutes = race.Minutes ?? race.EstimatedMinutes;
            var endurance = minutes is > 0
                ? minutes >= EnduranceMinutes
                : race.Laps > EnduranceLaps;
            keys.Add(endurance ? "formato-resistencia" : "formato-sprint");

            // Laps win over minutes. The ! on Minutes holds because the outer condition guarantees
            // Minutes > 0 whenever Laps is not positive.
            keys.Add(race.Laps is > 0
                ? $"vueltas-{Closest(bank.Vueltas, race.Laps.Value)}"
                : $"minutos-{Closest(bank.Minutos, race.Minutes!.Value)}");
        }

        if (race.Drivers >= 2)
        {
            // Example: 70 drivers gives "pilotos-64"; a single driver adds no key.
            keys.Add($"pilotos-{Math.Clamp(race.Drivers, 2, 64)}");
        }

        if (race.AirTemp is { } temp)
        {
            keys.Add(race.Wet ? "pista-mojada" : "pista-seca");
            // Example: 22.6 °C rounds to 23 and gives "temp-23". -8 is clamped to -5 and gives
            // "temp--5".
            keys.Add($"temp-{Math.Clamp((int)Math.Round(temp), -5, 45)}");
        }

        // Filtering here keeps callers such as EnsureAsync from indexing Piezas with a missing
        // key.
        return keys.Where(bank.Piezas.ContainsKey).ToList();
    }

    /// <summary>El número del banco más próximo al valor.</summary>
    public static int Closest(IReadOnlyList<int> list, int value) =>
        list.Count == 0 ? value : list.OrderBy(x => Math.Abs(x - value)).ThenBy(x => x).First();

    /// <summary>Quita lo que el simulador añade al nombre del circuito.</summary>
    public static string BaseTrackName(string? name) =>
        Regex.Replace(
            Regex.Replace(name ?? "", @"^\[(Legacy|Retired)\]\s*", ""),
            @"\s*-\s*(Oval\s*-\s*)?\d{4}$",
            "").Trim();

    /// <summary>
    /// Only positive integers are accepted; "0" or any non-numeric text gives null.
    /// </summary>
    public static int? ParseLaps(string laps) =>
        int.TryParse(laps, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : null;

    public static int? ParseMinutes(string time)
    {
        // Expects a leading seconds value followed by "sec". Example: "2700.0000 sec" gives 45.
        // "20 sec" rounds to 0 and returns 0 rather than null.
        var match = Regex.Match(time ?? "", @"^\s*([\d.]+)\s*sec");
        return match.Success
               && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
               && seconds > 0
            ? (int)Math.Round(seconds / 60)
            : null;
    }

    public static double? ParseTemp(string temp)
    {
        // Takes the first number found anywhere, with an optional sign. Example: "12.5 C" gives
        // 12.5. A lone "." matches but fails to parse, giving null.
        var match = Regex.Match(temp ?? "", @"-?[\d.]+");
        return match.Success && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    public static bool IsWet(string? precipitation, int trackWetness) =>
        trackWetness >= 3 || ParseTemp(precipitation!) is > 0;
}
