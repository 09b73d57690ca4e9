using System.Text.Json.Serialization;

namespace EvsaZo.Models;

/// <summary>
/// Weekly achievement row; the icon and color properties are computed for display and are not part
/// of the JSON mapping.
/// </summary>
public class Achievement
{
    [JsonPropertyName("cust_id")]
    public int CustId { get; set; }

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("achievement_type")]
    public string AchievementType { get; set; } = string.Empty;

    [JsonPropertyName("medal")]
    public string Medal { get; set; } = string.Empty;

    /// <summary>
    /// Icono según el tipo de logro: speed → ⏱, win_low_sof / win_high_sof → 🏁, clean → 🧹, otro → ⭐.
    /// </summary>
    public string TypeIcon
        => AchievementType switch
        {
            "speed" => "⏱",
            "win_low_sof" or "win_high_sof" => "🏁",
            "clean" => "🧹",
            _ => "⭐"
        };

    /// <summary>
    /// Icono por medal: bronze/silver/gold → 🥉/🥈/🥇; trofeos y puestos 1st/2nd/3rd → 🏆; otro → ⭐.
    /// </summary>
    public string MedalIcon
        => Medal?.ToLower() switch
        {
            "bronze" => "🥉",
            "silver" => "🥈",
            "gold" => "🥇",
            var m when m != null && (m.StartsWith("trophy") || m.Contains("1st") || m.Contains("2nd") || m.Contains("3rd")) => "🏆",
            _ => "⭐"
        };

    /// <summary>Color hex por medal: bronze=#D2866A, silver=#C0C0C0, gold=#FFD700 (también sus trophy_*), otro trophy*=#FFD700, otro=#FFFFFF.</summary>
    public string MedalColor
        => Medal?.ToLower() switch
        {
            "bronze" or "trophy_bronze" => "#D2866A",
            "silver" or "trophy_silver" => "#C0C0C0",
            "gold" or "trophy_gold" => "#FFD700",
            var m when m != null && m.StartsWith("trophy") => "#FFD700",
            _ => "#FFFFFF"
        };

    /// <summary>Color hex por tipo: speed=#2D89EF, win_low_sof/win_high_sof=#4CAF50, clean=#00BCD4, otro=#AAAAAA.</summary>
    public string TypeColor
        => AchievementType switch
        {
            "speed" => "#2D89EF",
            "win_low_sof" or "win_high_sof" => "#4CAF50",
            "clean" => "#00BCD4",
            _ => "#AAAAAA"
        };

    [JsonPropertyName("series_id")]
    public int? SeriesId { get; set; }

    [JsonPropertyName("series_name")]
    public string SeriesName { get; set; } = string.Empty;

    [JsonPropertyName("track_name")]
    public string TrackName { get; set; } = string.Empty;

    [JsonPropertyName("track_config")]
    public string TrackConfig { get; set; } = string.Empty;

    [JsonPropertyName("car_name")]
    public string CarName { get; set; } = string.Empty;

    [JsonPropertyName("week_start")]
    public string? WeekStart { get; set; }

    /// <summary>
    /// Fecha de la semana formateada como dd/MM/yy; si no parsea, devuelve el valor
    /// crudo; si es null, devuelve "—".
    /// </summary>
    public string WeekDisplay
    {
        get
        {
            // Parsed and formatted with the invariant culture, so every system locale reads the
            // same date and shows it with slashes.
            if (System.DateTime.TryParse(WeekStart, System.Globalization.CultureInfo.InvariantCulture, out var d))
                return d.ToString("dd/MM/yy", System.Globalization.CultureInfo.InvariantCulture);
            return WeekStart ?? "—";
        }
    }

    [JsonPropertyName("rank_in_week")]
    public int? RankInWeek { get; set; }

    [JsonPropertyName("position_fmt")]
    public string PositionFmt { get; set; } = string.Empty;

    [JsonPropertyName("total_in_group")]
    public int? TotalInGroup { get; set; }

    [JsonPropertyName("percentile")]
    public double? Percentile { get; set; }

    [JsonPropertyName("metric_fmt")]
    public string? MetricFmt { get; set; }

    [JsonPropertyName("avg_incidents")]
    public double? AvgIncidents { get; set; }

    [JsonPropertyName("races_in_week")]
    public int? RacesInWeek { get; set; }

    [JsonPropertyName("wins_count")]
    public int? WinsCount { get; set; }
}
