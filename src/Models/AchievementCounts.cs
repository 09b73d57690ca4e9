/*
 * Carries one driver's achievement tallies mapped from snake_case JSON keys, split into trophy and
 * plain gold, silver and bronze counts.
 */
using System.Text.Json.Serialization;

namespace EvsaZo.Models;

public class AchievementCounts
{
    [JsonPropertyName("cust_id")]
    public int CustId { get; set; }

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("trophy_gold")]
    public int TrophyGold { get; set; }

    [JsonPropertyName("trophy_silver")]
    public int TrophySilver { get; set; }

    [JsonPropertyName("trophy_bronze")]
    public int TrophyBronze { get; set; }

    [JsonPropertyName("gold")]
    public int Gold { get; set; }

    [JsonPropertyName("silver")]
    public int Silver { get; set; }

    [JsonPropertyName("bronze")]
    public int Bronze { get; set; }

    /// <summary>
    /// Read as sent; nothing here sums the six medal counts into it.
    /// </summary>
    [JsonPropertyName("total_achievements")]
    public int TotalAchievements { get; set; }
}
