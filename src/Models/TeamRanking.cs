/*
 * Holds one row of the team leaderboard read from JSON, following the person ranking row but with
 * a team id and name plus a total and a member count. Each trophy and medal count is nullable and
 * has a Display companion that yields "-" when the value is absent and the number otherwise.
 * Positions 1 to 3 drive the podium flags, while IsCurrentTeam and RowFontSize have no mapped JSON
 * name and default to false and 12.
 */
using System.Text.Json.Serialization;

namespace EvsaZo.Models
{
    /// <summary>
    /// Representa una fila en el leaderboard de equipos
    /// </summary>
    public class TeamRanking
    {
        [JsonPropertyName("position")]
        public int Position { get; set; }

        [JsonPropertyName("team_id")]
        public int TeamId { get; set; }

        [JsonPropertyName("team_name")]
        public string TeamName { get; set; } = string.Empty;

        [JsonPropertyName("trophy_gold")]
        public int? GoldCup { get; set; }

        public string GoldCupDisplay => GoldCup?.ToString() ?? "-";

        [JsonPropertyName("trophy_silver")]
        public int? SilverCup { get; set; }

        public string SilverCupDisplay => SilverCup?.ToString() ?? "-";

        [JsonPropertyName("trophy_bronze")]
        public int? BronzeCup { get; set; }

        public string BronzeCupDisplay => BronzeCup?.ToString() ?? "-";

        [JsonPropertyName("gold")]
        public int? GoldMedal { get; set; }

        public string GoldMedalDisplay => GoldMedal?.ToString() ?? "-";

        [JsonPropertyName("silver")]
        public int? SilverMedal { get; set; }

        public string SilverMedalDisplay => SilverMedal?.ToString() ?? "-";

        [JsonPropertyName("bronze")]
        public int? BronzeMedal { get; set; }

        public string BronzeMedalDisplay => BronzeMedal?.ToString() ?? "-";

        /// <summary>
        /// Nullable like the counts above, but it has no Display companion, so turning a null into
        /// text is left to whoever reads it.
        /// </summary>
        [JsonPropertyName("total")]
        public int? Total { get; set; }

        [JsonPropertyName("member_count")]
        public int? MemberCount { get; set; }

        public bool IsPodium => Position is 1 or 2 or 3;
        public bool IsGold => Position == 1;
        public bool IsSilver => Position == 2;
        public bool IsBronze => Position == 3;
        public bool IsCurrentTeam { get; set; }

        public int RowFontSize { get; set; } = 12;
    }
}
