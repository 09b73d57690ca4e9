/*
 * Holds one row of a person leaderboard as read from JSON: position, id, display name and six
 * nullable trophy and medal counts. Each count has a matching Display property that turns a
 * missing value into "-", so a null count shows as "-" while a zero shows as "0". Positions 1 to 3
 * set the podium flags, while IsCurrentUser and RowFontSize have no mapped JSON name and keep
 * false and 12 unless assigned.
 */
using System.Text.Json.Serialization;

namespace EvsaZo.Models
{
    public class Ranking
    {
        [JsonPropertyName("position")]
        public int Position { get; set; }

        /// <summary>
        /// Nullable, so a missing or null "cust_id" stays null rather than becoming 0.
        /// </summary>
        [JsonPropertyName("cust_id")]
        public int? IracingId { get; set; }

        [JsonPropertyName("display_name")]
        public string DriverName { get; set; } = string.Empty;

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
        /// True only for positions 1, 2 and 3, so 0 or a negative position never counts as podium.
        /// </summary>
        public bool IsPodium => Position is 1 or 2 or 3;
        /// <summary>Corona de oro para el primero</summary>
        public bool IsGold => Position == 1;
        /// <summary>Corona de plata para el segundo</summary>
        public bool IsSilver => Position == 2;
        /// <summary>Corona de bronce para el tercero</summary>
        public bool IsBronze => Position == 3;
        public bool IsCurrentUser { get; set; }
          public int RowFontSize { get; set; } = 12;
    }
}
