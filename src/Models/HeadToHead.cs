/*
 * Compares a driver with a named rival, holding overall and per-series tallies of races shared,
 * wins and losses; either tally block may be missing.
 */
using System.Text.Json.Serialization;

namespace EvsaZo.Models;

public class HeadToHead
{
    [JsonPropertyName("rivalName")]
    public string? RivalName { get; set; }

    [JsonPropertyName("overall")]
    public HeadToHeadStats? Overall { get; set; }

    [JsonPropertyName("series")]
    public HeadToHeadStats? Series { get; set; }
}

public class HeadToHeadStats
{
    [JsonPropertyName("racesTogether")]
    public int RacesTogether { get; set; }

    [JsonPropertyName("wins")]
    public int Wins { get; set; }

    [JsonPropertyName("losses")]
    public int Losses { get; set; }
}
