/*
 * Describes one league season read from camelCase JSON: ids and names, links, owner, roster size,
 * live and points-system flags, race progress, standings and calendar.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EvsaZo.Models;

public class LeagueSeason
{
    [JsonPropertyName("leagueId")]
    public int LeagueId { get; set; }

    [JsonPropertyName("leagueName")]
    public string? LeagueName { get; set; }

    [JsonPropertyName("seasonId")]
    public int SeasonId { get; set; }

    [JsonPropertyName("seasonName")]
    public string? SeasonName { get; set; }

    [JsonPropertyName("logoUrl")]
    public string? LogoUrl { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("leagueUrl")]
    public string? LeagueUrl { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("ownerName")]
    public string? OwnerName { get; set; }

    /// <summary>
    /// Nullable, so an absent roster size stays distinct from zero.
    /// </summary>
    [JsonPropertyName("rosterCount")]
    public int? RosterCount { get; set; }

    [JsonPropertyName("hasPointsSystem")]
    public bool HasPointsSystem { get; set; }

    [JsonPropertyName("isLive")]
    public bool IsLive { get; set; }

    [JsonPropertyName("racesTotal")]
    public int RacesTotal { get; set; }

    [JsonPropertyName("racesDone")]
    public int RacesDone { get; set; }

    /// <summary>
    /// Both lists start empty, so a payload without these keys still yields empty collections
    /// instead of null.
    /// </summary>
    [JsonPropertyName("standings")]
    public List<LeagueStanding> Standings { get; set; } = new();

    [JsonPropertyName("calendar")]
    public List<LeagueRound> Calendar { get; set; } = new();
}
