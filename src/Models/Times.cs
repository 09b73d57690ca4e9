/*
 * Holds one driver best-time row read from leaderboard JSON, with driver, car class and car
 * identifiers and the time string as received. Unlike the team row, every display value here
 * derives from the deserialized Position. Tier and IsCurrentUser have no mapped JSON name.
 */
using System.Text.Json.Serialization;
using EvsaZo.Localization;

namespace EvsaZo.Models
{
    /// <summary>
    /// Clase para deserializar la respuesta de la API de leaderboard
    /// </summary>
    public class Times
    {
        [JsonPropertyName("position")]
        public int Position { get; set; }

        [JsonPropertyName("driverId")]
        public int DriverId { get; set; }

        [JsonPropertyName("driverName")]
        public string DriverName { get; set; } = string.Empty;
        public string Tier { get; set; } = string.Empty;
        [JsonPropertyName("carClassId")]
        public int CarClassId { get; set; }

        [JsonPropertyName("carClassName")]
        public string CarClassName { get; set; } = string.Empty;

        [JsonPropertyName("carId")]
        public int CarId { get; set; }

        [JsonPropertyName("carName")]
        public string CarName { get; set; } = string.Empty;

        [JsonPropertyName("time")]
        public string BestTime { get; set; } = string.Empty;
        public string PositionDisplay => Position > 0 ? (Position <= 3 ? "🏆" : L.F("{0}º", Position)) : "";
        public bool IsGold => Position == 1;
        public bool IsSilver => Position == 2;
        public bool IsBronze => Position == 3;
        /// <summary>
        /// Podium rows get a larger font: position 1 gives 14, positions 2 and 3 give 13, and every
        /// other value, including 0, gives 12.
        /// </summary>
        public int RowFontSize => Position switch
        {
            1 => 14, // Gold
             2 => 13, // Silver
             3 => 13, // Bronze
             _ => 12
        };
        public bool IsCurrentUser { get; set; }
    }
}
