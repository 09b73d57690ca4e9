/*
 * Holds a community's name and its Discord, Twitch and YouTube entries from lowercase JSON keys;
 * each starts as an empty string.
 */
using System.Text.Json.Serialization;

namespace EvsaZo.Models;

public class Community
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("discord")]
    public string Discord { get; set; } = string.Empty;

    [JsonPropertyName("twitch")]
    public string Twitch { get; set; } = string.Empty;

    [JsonPropertyName("youtube")]
    public string Youtube { get; set; } = string.Empty;
}
