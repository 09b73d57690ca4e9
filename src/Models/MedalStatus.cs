/*
 * JSON-bound medal progress for four categories of a driver's results. Each category gives the
 * driver's rank out of a total, the measured value, the current medal, the next target and the
 * full tier list. The shown Medals helpers read these objects and the medal strings stored in
 * them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EvsaZo.Models
{
    /// <summary>
    /// Medallas del piloto: adelantamientos, limpieza, iRating y velocidad.
    /// </summary>
    public class MedalStatus
    {
        [JsonPropertyName("overtakes")] public MedalProgress? Overtakes { get; set; }
        [JsonPropertyName("clean")] public MedalProgress? Clean { get; set; }
        [JsonPropertyName("irating")] public MedalProgress? Irating { get; set; }
        [JsonPropertyName("speed")] public MedalProgress? Speed { get; set; }
    }

    /// <summary>
    /// Any category can be null in MedalStatus, and Rank and Value can be null when the driver has
    /// no standing in that category.
    /// </summary>
    public class MedalProgress
    {
        [JsonPropertyName("rank")] public int? Rank { get; set; }
        [JsonPropertyName("total")] public int Total { get; set; }
        [JsonPropertyName("value")] public double? Value { get; set; }
        [JsonPropertyName("medal")] public string? Medal { get; set; }
        [JsonPropertyName("next")] public MedalTarget? Next { get; set; }
        [JsonPropertyName("races")] public int? Races { get; set; }
        /// <summary>
        /// Medals.Improves treats an earlier index in this list as a better medal. Medals.MedalFor
        /// returns the first tier whose Value the given value meets.
        /// </summary>
        [JsonPropertyName("tiers")] public List<MedalTarget> Tiers { get; set; } = new();
    }

    /// <summary>Posición en la que se gana una medalla y el valor exigido.</summary>
    public class MedalTarget
    {
        /// <summary>
        /// Ranking position that earns this medal, paired with the value needed to reach it.
        /// </summary>
        [JsonPropertyName("rank")] public int Rank { get; set; }
        [JsonPropertyName("medal")] public string Medal { get; set; } = "";
        [JsonPropertyName("value")] public double? Value { get; set; }
    }
}
