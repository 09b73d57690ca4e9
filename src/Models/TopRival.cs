using System.Text.Json.Serialization;
using EvsaZo.Localization;

namespace EvsaZo.Models
{
    /// <summary>
    /// Un rival al que has ganado o perdido en carreras, con el enfrentamiento entre los dos.
    /// </summary>
    public class TopRival
    {
        /// <summary>
        /// Head-to-head record against one rival in a series.
        /// </summary>
        [JsonPropertyName("rivalDisplayName")]
        public string RivalDisplayName { get; set; } = string.Empty;

        [JsonPropertyName("rivalRank")]
        public int RivalRank { get; set; }

        [JsonPropertyName("racesTogether")]
        public int RacesTogether { get; set; }

        [JsonPropertyName("wins")]
        public int Wins { get; set; }

        [JsonPropertyName("losses")]
        public int Losses { get; set; }

        [JsonPropertyName("winRate")]
        public decimal WinRate { get; set; }

        [JsonPropertyName("seriesName")]
        public string SeriesName { get; set; } = string.Empty;

        /// <summary>
        /// Example: rank 12 shows "#12".
        /// </summary>
        public string RankFmt => $"#{RivalRank}";
        /// <summary>
        /// Wins and losses through the localized format, e.g. 5 and 3 give "5V · 3D" in Spanish.
        /// </summary>
        public string RecordFmt => L.F("{0}V · {1}D", Wins, Losses);
        /// <summary>
        /// WinRate is taken as already a percentage; 62.5 rounds to "62%" under banker's rounding
        /// by Math.Round.
        /// </summary>
        public string WinRateFmt => $"{Math.Round(WinRate):0}%";

        /// <summary>Verde si vas por delante de él, rojo si va por delante de ti.</summary>
        public bool IsWinning => Wins > Losses;
        /// <summary>
        /// Equal wins and losses make both flags false, a neutral draw.
        /// </summary>
        public bool IsLosing => Wins < Losses;
    }
}
