using System.Text.Json.Serialization;

namespace EvsaZo.Models
{
    /// <summary>
    /// Fila de las clasificaciones de piloto: la métrica viene ya formateada desde el servidor.
    /// </summary>
    public class RankingRow
    {
        /// <summary>
        /// Drives the crown flags, the trophy glyph and the font size below.
        /// </summary>
        [JsonPropertyName("rankInWeek")]
        public int RankInWeek { get; set; }

        [JsonPropertyName("custId")]
        public int CustId { get; set; }

        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; } = string.Empty;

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

        public bool IsCurrentUser { get; set; }

        public bool IsGold => RankInWeek == 1;
        public bool IsSilver => RankInWeek == 2;
        public bool IsBronze => RankInWeek == 3;

        /// <summary>
        /// Example: rank 2 shows the trophy, rank 7 shows "7."; rank 0 would show "0.".
        /// </summary>
        public string PositionFmt => RankInWeek is >= 1 and <= 3 ? "🏆" : $"{RankInWeek}.";

        /// <summary>
        /// Top rank gets 14, second and third 13, everyone else 12.
        /// </summary>
        public int RowFontSize => RankInWeek switch { 1 => 14, 2 => 13, 3 => 13, _ => 12 };
    }
}
