/*
 * Models for pre-race scouting. Per-driver track stats arrive as JSON with separate official and
 * league sections. SessionDriverCard combines one session entrant with a league standing and that
 * track data, then exposes formatted strings with fallbacks for whatever is missing. Live stream
 * records carry channel data, and a static helper formats how long a stream has been running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using EvsaZo.Localization;

namespace EvsaZo.Models
{
    // ---------------- Fichas de pista ----------------

    /// <summary>Vuelta rapida de un piloto en esta pista.</summary>
    public class TrackDriverLap
    {
        [JsonPropertyName("carId")] public int CarId { get; set; }
        [JsonPropertyName("carName")] public string CarName { get; set; } = "";
        [JsonPropertyName("lapTimeFmt")] public string? LapTimeFmt { get; set; }
    }

    public class TrackDriverOfficial
    {
        [JsonPropertyName("races")] public int Races { get; set; }
        /// <summary>
        /// Kept as a double, unlike the integer race count beside it.
        /// </summary>
        [JsonPropertyName("racesCompleted")] public double? RacesCompleted { get; set; }
        [JsonPropertyName("avgFinish")] public double? AvgFinish { get; set; }
        [JsonPropertyName("avgStart")] public double? AvgStart { get; set; }
        [JsonPropertyName("avgIncidents")] public double? AvgIncidents { get; set; }
        [JsonPropertyName("lastRacedAt")] public string? LastRacedAt { get; set; }
    }

    public class TrackDriverLeague
    {
        [JsonPropertyName("races")] public int Races { get; set; }
        [JsonPropertyName("wins")] public int Wins { get; set; }
        [JsonPropertyName("podiums")] public int Podiums { get; set; }
        [JsonPropertyName("bestFinish")] public int? BestFinish { get; set; }
        [JsonPropertyName("avgFinish")] public double? AvgFinish { get; set; }
        [JsonPropertyName("avgIncidents")] public double? AvgIncidents { get; set; }
        /// <summary>Mejor vuelta del corredor en esta pista de esta liga.</summary>
        [JsonPropertyName("bestLapFmt")] public string? BestLapFmt { get; set; }
    }

    /// <summary>
    /// Every section is nullable: a driver may have no official history, no laps, or no league
    /// record at this track.
    /// </summary>
    public class TrackDriver
    {
        [JsonPropertyName("custId")] public int CustId { get; set; }
        [JsonPropertyName("displayName")] public string? DisplayName { get; set; }
        [JsonPropertyName("countryCode")] public string? CountryCode { get; set; }
        [JsonPropertyName("teamName")] public string? TeamName { get; set; }
        [JsonPropertyName("official")] public TrackDriverOfficial? Official { get; set; }
        [JsonPropertyName("officialBestLap")] public TrackDriverLap? OfficialBestLap { get; set; }
        [JsonPropertyName("officialBestLapSameCar")] public TrackDriverLap? OfficialBestLapSameCar { get; set; }
        [JsonPropertyName("league")] public TrackDriverLeague? League { get; set; }
    }

    // ---------------- Sesion ----------------

    /// <summary>Un piloto de la sesion, ya cruzado con liga y ficha.</summary>
    public class SessionDriverCard
    {
        public int CustId { get; set; }
        public string Name { get; set; } = "";
        public string CarNumber { get; set; } = "";
        public string CarName { get; set; } = "";
        public int IRating { get; set; }
        public string License { get; set; } = "";
        public string? TeamName { get; set; }
        public string? CountryCode { get; set; }
        public bool IsCurrentUser { get; set; }
        public bool InLeague { get; set; }

        public LeagueStanding? Standing { get; set; }
        public TrackDriver? Track { get; set; }
        public string? NoteIcon { get; set; }
        public string? NoteText { get; set; }

        /// <summary>
        /// Drivers without a standing show a dash, not a position.
        /// </summary>
        public string ChampDisplay => Standing?.PositionDisplay ?? "—";
        /// <summary>
        /// Drivers outside the league get an empty string. League members without a standing get a
        /// fixed message. The rest get a points summary, or wins, podiums and races when the league
        /// has no points.
        /// </summary>
        public string ChampDetail => InLeague
            ? Standing is null
                ? L.T("Sin carreras en la temporada")
                : Standing.ShowPoints
                    ? L.F("{0} pts · {1}V · {2}P", Standing.Points, Standing.Wins, Standing.Podiums)
                    : L.F("{0}V · {1}P · {2}C", Standing.Wins, Standing.Podiums, Standing.Races)
            : "";

        public string LicenseDisplay => string.IsNullOrEmpty(License)
            ? $"{IRating}"
            : $"{IRating} · {License}";

        /// <summary>
        /// Empty and null parts are dropped before joining. A car number "7", a car name and no
        /// team give "#7 · " plus the car name.
        /// </summary>
        public string SubtitleDisplay => string.Join(" · ",
            new[] { CarNumber.Length > 0 ? "#" + CarNumber : null, CarName, TeamName }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

        // Historial en esta liga en la pista en curso.
        public bool HasLeagueHistory => Track?.League is not null;
        public string LeagueHistoryDisplay
        {
            get
            {
                // League history for this track comes only from Track.League. Having no record
                // there means the driver's first visit with the league.
                var l = Track?.League;
                return l is null
                    ? L.T("Primera vez aquí en la liga")
                    : L.F("{0}C · {1}V · {2}P · mejor P{3} · media P{4}",
                        l.Races, l.Wins, l.Podiums, l.BestFinish,
                        l.AvgFinish?.ToString("0.0", Inv));
            }
        }
        /// <summary>
        /// A missing league record or a missing lap both give a dash.
        /// </summary>
        public string LeagueBestLapDisplay => Track?.League?.BestLapFmt ?? "—";

        // Trayectoria oficial en esta pista.
        public bool HasOfficialHistory => Track?.Official is not null;
        public string OfficialHistoryDisplay
        {
            get
            {
                // Averages use invariant formatting, matching the other one-decimal stats.
                var o = Track?.Official;
                return o is null
                    ? L.T("Sin oficiales aquí")
                    : L.F("{0} carreras · media P{1} · {2} inc",
                        o.Races, o.AvgFinish?.ToString("0.0", Inv), o.AvgIncidents?.ToString("0.0", Inv));
            }
        }

        /// <summary>La vuelta oficial de referencia es con el coche de esta
        /// sesion; si no la hizo nunca, se muestra la mejor en cualquier coche
        /// y se marca con *.</summary>
        public string OfficialBestLapDisplay
        {
            get
            {
                // A same-car lap is used only when it has a formatted time. A record without one
                // falls through to the any-car lap.
                var r = Track?.OfficialBestLapSameCar;
                if (r?.LapTimeFmt is not null) return r.LapTimeFmt;
                var any = Track?.OfficialBestLap;
                return any?.LapTimeFmt is not null ? any.LapTimeFmt + "*" : "—";
            }
        }

        /// <summary>
        /// Follows the same fallback order as OfficialBestLapDisplay. It returns null, not text,
        /// when no lap exists at all.
        /// </summary>
        public string? OfficialBestLapTooltip
        {
            get
            {
                var r = Track?.OfficialBestLapSameCar;
                if (r?.LapTimeFmt is not null)
                    return L.F("Mejor vuelta en oficiales con {0}", r.CarName);
                var any = Track?.OfficialBestLap;
                return any?.LapTimeFmt is not null
                    ? L.F("* Con {0}: no tiene vuelta en oficiales con el coche de esta sesión", any.CarName)
                    : null;
            }
        }

        /// <summary>
        /// A note counts if either the icon or the text has non-blank content.
        /// </summary>
        public bool HasNote => !string.IsNullOrWhiteSpace(NoteIcon) || !string.IsNullOrWhiteSpace(NoteText);

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }

    // ---------------- Streams ----------------

    public class LiveStream
    {
        [JsonPropertyName("login")] public string Login { get; set; } = "";
        [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        /// <summary>"driver" por defecto; "community" para canales de la comunidad.</summary>
        [JsonPropertyName("kind")] public string Kind { get; set; } = "driver";
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("game")] public string Game { get; set; } = "";
        [JsonPropertyName("viewers")] public int Viewers { get; set; }
        [JsonPropertyName("startedAt")] public DateTime? StartedAt { get; set; }
        [JsonPropertyName("iracing")] public bool IRacing { get; set; }
        [JsonPropertyName("thumbnail")] public string Thumbnail { get; set; } = "";
        [JsonPropertyName("url")] public string Url { get; set; } = "";

        public bool IsCommunity => Kind == "community";

        /// <summary>Tiempo en directo: lo que lleva el canal emitiendo.</summary>
        public static string Uptime(DateTime? startedAt, DateTime now)
        {
            // No start time gives an empty string, not "0 min".
            if (startedAt is not DateTime t) return "";
            // Both times are converted to UTC so values of different DateTime kinds compare
            // correctly.
            var d = now.ToUniversalTime() - t.ToUniversalTime();
            // Anything under a minute, including a negative span from a start time after "now",
            // shows "0 min".
            if (d.TotalMinutes < 1) return "0 min";
            if (d.TotalHours < 1) return $"{(int)d.TotalMinutes} min";
            // Hours and minutes are truncated, not rounded: a 2 h 5 min 50 s stream shows "2 h 05
            // min".
            return $"{(int)d.TotalHours} h {d.Minutes:00} min";
        }
    }

    /// <summary>
    /// The Configured flag travels with the list, so an empty Streams list alone doesn't tell
    /// whether streams were configured.
    /// </summary>
    public class LiveStreams
    {
        [JsonPropertyName("configured")] public bool Configured { get; set; }
        [JsonPropertyName("streams")] public List<LiveStream> Streams { get; set; } = new();
    }
}
