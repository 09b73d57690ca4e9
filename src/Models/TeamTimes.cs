/*
 * Holds one team best-time row read from JSON, and BestTime keeps the time string exactly as
 * received. Its display values all derive from Rank, which has no mapped JSON name and is kept
 * separate from the deserialized Position.
 */
using System.Text.Json.Serialization;
using EvsaZo.Localization;

namespace EvsaZo.Models
{
    /// <summary>
    /// Representa un row de TEAM_RACETIMES - tiempo de un equipo
    /// </summary>
    public class TeamTimes
    {
        [JsonPropertyName("position")]
        public int Position { get; set; }

        [JsonPropertyName("teamName")]
        public string TeamName { get; set; } = string.Empty;

        [JsonPropertyName("carClassName")]
        public string CarClassName { get; set; } = string.Empty;

        [JsonPropertyName("time")]
        public string BestTime { get; set; } = string.Empty;
        public string Tier { get; set; } = string.Empty;
        /// <summary>
        /// A rank of 0 or below gives an empty string and 1 to 3 give a trophy. Higher ranks go
        /// through L.F, so rank 7 in Spanish becomes "7º", and in English it uses the translated
        /// format if one exists.
        /// </summary>
        public string PositionDisplay => Rank > 0 ? (Rank <= 3 ? "🏆" : L.F("{0}º", Rank)) : "";
        public int Rank { get; set; }
        [JsonPropertyName("teamId")]
        public int TeamId { get; set; }
        [JsonPropertyName("carClassId")]
        public int CarClassId { get; set; }
        public bool IsGold => Rank == 1;
        public bool IsSilver => Rank == 2;
        public bool IsBronze => Rank == 3;
        public int RowFontSize => Rank switch
        {
             1 => 14, // Gold
             2 => 13, // Silver
             3 => 13, // Bronze
             _ => 12
        };

        /// <summary>
        /// Si esta fila es la del equipo actual (para resaltarla)
        /// </summary>
        public bool IsCurrentTeam { get; set; }
    }
}
