/*
 * JSON-bound league models: standings rows, per-race form chips and calendar rounds, each pairing
 * raw deserialized fields with read-only display properties that a view can bind to. The raw
 * values are set by deserialization or by the caller, and every display property is recomputed
 * from them on each read. Two flags shape the output: ShowPoints switches standings between points
 * and no-points text, and State drives how a round's result and label are shown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using EvsaZo.Localization;

namespace EvsaZo.Models
{
    /// <summary>
    /// One driver's row in the championship table. GapToLeader and GapToNext arrive already
    /// computed and are only formatted here.
    /// </summary>
    public class LeagueStanding
    {
        [JsonPropertyName("position")] public int Position { get; set; }
        [JsonPropertyName("custId")] public int CustId { get; set; }
        [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("nickname")] public string? Nickname { get; set; }
        [JsonPropertyName("carNumber")] public string CarNumber { get; set; } = "";
        [JsonPropertyName("points")] public int Points { get; set; }
        [JsonPropertyName("wins")] public int Wins { get; set; }
        [JsonPropertyName("podiums")] public int Podiums { get; set; }
        [JsonPropertyName("top5")] public int Top5 { get; set; }
        [JsonPropertyName("races")] public int Races { get; set; }
        [JsonPropertyName("avgStart")] public double? AvgStart { get; set; }
        [JsonPropertyName("avgFinish")] public double? AvgFinish { get; set; }
        [JsonPropertyName("bestFinish")] public int? BestFinish { get; set; }
        [JsonPropertyName("avgIncidents")] public double? AvgIncidents { get; set; }
        [JsonPropertyName("lapsLed")] public int LapsLed { get; set; }
        /// <summary>
        /// Positions from recent races, each turned into a FormChip by FormChips.
        /// </summary>
        [JsonPropertyName("form")] public List<int> Form { get; set; } = new();
        [JsonPropertyName("gapToLeader")] public int GapToLeader { get; set; }
        [JsonPropertyName("gapToNext")] public int GapToNext { get; set; }

        // Calculado en cliente
        public bool IsCurrentUser { get; set; }
        public bool IsInSession { get; set; }

        /// <summary>false en ligas sin puntos: no se muestran los puntos
        /// ni el gap.</summary>
        public bool ShowPoints { get; set; } = true;

        /// <summary>
        /// Positions 1–3 become medal emoji. Every other value, including 0, goes through L.F with
        /// the position.
        /// </summary>
        public string PositionDisplay => Position switch
        {
            1 => "🥇",
            2 => "🥈",
            3 => "🥉",
            _ => L.F("{0}º", Position)
        };

        public string CarNumberDisplay => string.IsNullOrEmpty(CarNumber) ? "" : $"#{CarNumber}";

        /// <summary>
        /// With ShowPoints off, the number is replaced by a dash so a no-points league shows no
        /// total.
        /// </summary>
        public string PointsDisplay => ShowPoints ? Points.ToString() : "—";

        /// <summary>
        /// The leader and no-points leagues get an empty string. Otherwise a gap of 0 (tied on
        /// points with the leader) shows "=", and a gap of 12 shows "-12".
        /// </summary>
        public string GapDisplay =>
            ShowPoints && Position != 1
                ? (GapToLeader == 0 ? "=" : "-" + GapToLeader)
                : "";

        /// <summary>
        /// Invariant culture keeps the decimal point whatever the user's culture, so 7.36 shows as
        /// "7.4". A missing value shows a dash.
        /// </summary>
        public string AvgFinishDisplay =>
            AvgFinish.HasValue ? AvgFinish.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "—";

        public string AvgIncidentsDisplay =>
            AvgIncidents.HasValue ? AvgIncidents.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "—";

        public string NicknameDisplay => string.IsNullOrWhiteSpace(Nickname) ? "" : "«" + Nickname + "»";

        /// <summary>
        /// A new list and new chips are built on every read, so the chips are not the same
        /// instances between reads.
        /// </summary>
        public List<FormChip> FormChips => Form.Select(p => new FormChip(p)).ToList();

        /// <summary>
        /// Four lines are always present. The fifth line, with both gaps, is added only for
        /// non-leaders in points leagues, the same rule GapDisplay uses.
        /// </summary>
        public string Tooltip => DisplayName + "\n" +
            L.F("{0} carreras · {1} victorias · {2} podios · {3} top 5", Races, Wins, Podiums, Top5) + "\n" +
            L.F("Mejor resultado: {0} · Salida media: {1}", BestFinish is int bf ? $"P{bf}" : "—", AvgStart is double bs ? bs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "—") + "\n" +
            L.F("Vueltas lideradas: {0}", LapsLed) +
            (ShowPoints && Position > 1 ? "\n" + L.F("A {0} pts del líder · a {1} del anterior", GapToLeader, GapToNext) : "");
    }

    /// <summary>Circulo con la posición de una carrera reciente (trayectoria).</summary>
    public class FormChip
    {
        public int Position { get; }
        /// <summary>
        /// The position is fixed at construction, and the colours below derive from it alone.
        /// </summary>
        public FormChip(int position) => Position = position;
        public string Text => Position.ToString();

        /// <summary>
        /// Static brushes shared by every chip. They are frozen, as WPF requires for a brush used
        /// from more than one thread, and freezing also stops any chip from changing a shared
        /// colour.
        /// </summary>
        private static readonly System.Windows.Media.Brush Gold = Frozen(255, 200, 60);
        private static readonly System.Windows.Media.Brush Silver = Frozen(192, 200, 216);
        private static readonly System.Windows.Media.Brush Bronze = Frozen(208, 138, 74);
        private static readonly System.Windows.Media.Brush Green = Frozen(46, 168, 106);
        private static readonly System.Windows.Media.Brush Grey = Frozen(58, 68, 88);

        private static System.Windows.Media.Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The cases are tested in order, so the "&lt;= 5" arm only catches positions 4 and 5 plus
        /// any value of 0 or below. Everything from 6 up is grey.
        /// </summary>
        public System.Windows.Media.Brush Background => Position switch
        {
            1 => Gold,
            2 => Silver,
            3 => Bronze,
            <= 5 => Green,
            _ => Grey,
        };

        /// <summary>
        /// Dark text goes on the top-three colours and light text on the rest. The "&lt;= 3" test
        /// also sends 0 or negative positions to black.
        /// </summary>
        public System.Windows.Media.Brush Foreground =>
            Position <= 3 ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
    }

    public class LeagueRoundDriver
    {
        [JsonPropertyName("custId")] public int CustId { get; set; }
        [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("lapTimeFmt")] public string? LapTimeFmt { get; set; }
    }

    /// <summary>
    /// One calendar entry. Type separates races from other sessions, and State ("live", "next",
    /// "upcoming", "done") selects which display properties produce text.
    /// </summary>
    public class LeagueRound
    {
        [JsonPropertyName("round")] public int? Round { get; set; }
        /// <summary>
        /// Defaults to "race" when the JSON omits it, so such rounds count as races in IsRace.
        /// </summary>
        [JsonPropertyName("type")] public string Type { get; set; } = "race";
        [JsonPropertyName("isCurrent")] public bool IsCurrent { get; set; }
        [JsonPropertyName("state")] public string State { get; set; } = "";
        [JsonPropertyName("sessionId")] public long SessionId { get; set; }
        [JsonPropertyName("subsessionId")] public long SubsessionId { get; set; }
        [JsonPropertyName("launchAt")] public System.DateTime LaunchAt { get; set; }
        [JsonPropertyName("trackId")] public int? TrackId { get; set; }
        [JsonPropertyName("trackName")] public string TrackName { get; set; } = "";
        [JsonPropertyName("configName")] public string? ConfigName { get; set; }
        [JsonPropertyName("practiceMin")] public int? PracticeMin { get; set; }
        [JsonPropertyName("qualifyMin")] public int? QualifyMin { get; set; }
        [JsonPropertyName("qualifyLaps")] public int? QualifyLaps { get; set; }
        [JsonPropertyName("raceMin")] public int? RaceMin { get; set; }
        [JsonPropertyName("raceLaps")] public int? RaceLaps { get; set; }
        [JsonPropertyName("precipChance")] public double? PrecipChance { get; set; }
        [JsonPropertyName("tempC")] public int? TempC { get; set; }
        [JsonPropertyName("winnerId")] public int? WinnerId { get; set; }
        [JsonPropertyName("winnerName")] public string? WinnerName { get; set; }
        [JsonPropertyName("fastestLap")] public LeagueRoundDriver? FastestLap { get; set; }
        [JsonPropertyName("cars")] public List<string> Cars { get; set; } = new();
        /// <summary>Tres primeros de la clasificación (solo carreras terminadas).</summary>
        [JsonPropertyName("podium")] public List<LeagueRoundDriver> Podium { get; set; } = new();
        [JsonPropertyName("entries")] public int? Entries { get; set; }

        public bool IsRace => Type == "race";
        public bool IsNext => State == "next";
        public bool IsLive => State == "live";
        public bool IsDone => State == "done";

        /// <summary>
        /// Non-race sessions show a fixed label instead of a number. A race with no Round shows
        /// just "R".
        /// </summary>
        public string RoundDisplay => IsRace ? $"R{Round}" : L.T("Libre");
        /// <summary>
        /// LaunchAt is converted to local time before formatting with L.Culture. The day label is
        /// upper-cased with invariant rules.
        /// </summary>
        public string DayDisplay => LaunchAt.ToLocalTime().ToString("dd MMM", L.Culture).ToUpperInvariant();
        public string TimeDisplay => LaunchAt.ToLocalTime().ToString("ddd HH:mm", L.Culture);

        public string TrackDisplay => string.IsNullOrEmpty(ConfigName) ? TrackName : TrackName + " · " + ConfigName;

        /// <summary>
        /// Builds a compact format line, joining only the parts that have values with " · ". For
        /// qualifying and the race, a lap count wins over minutes when both are set.
        /// </summary>
        public string FormatDisplay
        {
            get
            {
                var parts = new List<string>();
                if (PracticeMin is int p) parts.Add($"P {p}'");
                if (QualifyLaps is int ql) parts.Add(L.F("Q {0}v", ql));
                else if (QualifyMin is int q) parts.Add($"Q {q}'");
                if (RaceLaps is int rl) parts.Add(L.F("C {0}v", rl));
                else if (RaceMin is int r) parts.Add(L.F("C {0}'", r));
                if (TempC is int t) parts.Add($"{t}ºC");
                // Math.Round uses banker's rounding, so 0.5 rounds to 0 and is dropped like any
                // chance below that. 12.6 shows as "🌧 13%".
                if (PrecipChance is double pr && System.Math.Round(pr) > 0) parts.Add($"🌧 {System.Math.Round(pr)}%");
                return string.Join(" · ", parts);
            }
        }

        /// <summary>
        /// No cars gives an empty string and one to three cars are listed by name. Four or more
        /// collapse to a count, and the full list stays in CarsTooltip.
        /// </summary>
        public string CarsDisplay => Cars.Count switch
        {
            0 => "",
            <= 3 => string.Join(", ", Cars),
            _ => L.F("{0} coches", Cars.Count)
        };

        public string CarsTooltip => Cars.Count == 0 ? "" : string.Join("\n", Cars);

        /// <summary>
        /// Empty until the round is done. The podium list wins over the winner fields, and "Sin
        /// resultados" is the fallback when neither has data.
        /// </summary>
        public string ResultDisplay
        {
            get
            {
                if (!IsDone) return "";
                if (Podium.Count > 0)
                    return string.Join("   ", Podium.Take(3).Select((d, i) => Medals[i] + " " + ShortName(d.DisplayName)));
                if (!string.IsNullOrEmpty(WinnerName))
                    return IsRace ? "🥇 " + WinnerName : "⚡ " + WinnerName;
                return L.T("Sin resultados");
            }
        }

        /// <summary>
        /// The pattern match ensures FastestLap is non-null before the null-forgiving access.
        /// </summary>
        public string FastestLapDisplay =>
            FastestLap?.LapTimeFmt is string t ? "⏱ " + t + " · " + ShortName(FastestLap!.DisplayName) : "";

        /// <summary>
        /// Unlike ResultDisplay, this lists the whole podium list with full names and no cap at
        /// three. With an empty podium it repeats ResultDisplay.
        /// </summary>
        public string ResultTooltip => Podium.Count == 0
            ? ResultDisplay
            : string.Join("\n", Podium.Select((d, i) => $"P{i + 1}  {d.DisplayName}"));

        private static readonly string[] Medals = { "🥇", "🥈", "🥉" };

        /// <summary>Dos palabras: nombre e inicial del apellido. Más de dos:
        /// nombre y penúltima palabra (el primer apellido).</summary>
        private static string ShortName(string name)
        {
            // RemoveEmptyEntries makes repeated spaces harmless. An empty or blank name yields no
            // parts and is returned unchanged.
            var parts = name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length <= 1) return name;
            // "Ana Ruiz" becomes "Ana R.".
            if (parts.Length == 2) return $"{parts[0]} {parts[1][0]}.";
            // "Ana Ruiz Gil" becomes "Ana Ruiz": the first word plus the second-to-last.
            return parts[0] + " " + parts[parts.Length - 2];
        }

        /// <summary>
        /// Any state not listed, including "done" and an empty string, shows as finished.
        /// </summary>
        public string StateDisplay => State switch
        {
            "live" => L.T("EN CURSO"),
            "next" => L.T("PRÓXIMA"),
            "upcoming" => L.T("PENDIENTE"),
            _ => L.T("HECHA"),
        };
    }
}
