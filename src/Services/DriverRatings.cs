/*
 * Holds the rating labels a note can carry, the icon shown for each, and the note record whose
 * snake_case JSON keys are used both in the local notes file and when reading the server's list.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using EvsaZo.Localization;

namespace EvsaZo.Services;

/// <summary>
/// Valoraciones de pilotos.
/// </summary>
public static class DriverRatings
{
    public const string None = "";
    public const string Clean = "clean";
    public const string Careful = "careful";

    /// <summary>
    /// Any rating besides Clean and Careful, including None or an unknown string, gets the bullet.
    /// </summary>
    public static string Icon(string rating) => rating switch
    {
        Clean => "✔",
        Careful => "⚠",
        _ => "•",
    };
}

/// <summary>Valoración y nota sobre un piloto.</summary>
public class DriverNote
{
    [JsonPropertyName("driver_id")]
    public int DriverId { get; set; }

    /// <summary>
    /// Merging keeps the later UpdatedAt; on a tie the server copy wins.
    /// </summary>
    [JsonPropertyName("updated_at")]
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// When a note is marked synced but is absent from the server, the merge treats it as deleted
    /// elsewhere and drops it.
    /// </summary>
    [JsonPropertyName("synced")]
    public bool Synced { get; set; }

    [JsonPropertyName("driver_name")]
    public string DriverName { get; set; } = "";

    [JsonPropertyName("rating")]
    public string Rating { get; set; } = "";

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";
}
