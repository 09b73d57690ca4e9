using System.Text.Json.Serialization;

namespace EvsaZo.Models
{
    /// <summary>
    /// Fila de las clasificaciones de equipo, con la misma
    /// estructura y los mismos campos formateados que las de piloto.
    /// </summary>
    public class TeamRankingRow
    {
        /// <summary>
        /// Rank drives the crown flags, the glyph and the font size.
        /// </summary>
        [JsonPropertyName("rankInWeek")]
        public int RankInWeek { get; set; }

        [JsonPropertyName("teamId")]
        public int TeamId { get; set; }

        [JsonPropertyName("teamName")]
        public string TeamName { get; set; } = string.Empty;

        [JsonPropertyName("totalInGroup")]
        public int TotalInGroup { get; set; }

        /// <summary>Tier de la fila.</summary>
        public string Tier { get; set; } = "Normal";

        /// <summary>Carreras en la semana en curso.</summary>
        [JsonPropertyName("racesInWeek")]
        public int RacesInWeek { get; set; }

        /// <summary>Métrica ya formateada. Null si no hay.</summary>
        [JsonPropertyName("metricFmt")]
        public string? MetricFmt { get; set; }

        public bool IsCurrentTeam { get; set; }

        public bool IsGold => RankInWeek == 1;
        public bool IsSilver => RankInWeek == 2;
        public bool IsBronze => RankInWeek == 3;

        /// <summary>
        /// Ranks 1 to 3 show the trophy; any other value, including 0, shows the number with a dot.
        /// </summary>
        public string PositionFmt => RankInWeek is >= 1 and <= 3 ? "🏆" : $"{RankInWeek}.";

        /// <summary>
        /// 14 for first, 13 for second and third, 12 otherwise.
        /// </summary>
        public int RowFontSize => RankInWeek switch { 1 => 14, 2 => 13, 3 => 13, _ => 12 };
    }
}
