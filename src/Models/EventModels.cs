namespace EvsaZo.Models;

/// <summary>
/// A league from GET iracing/leagues. EventsTab reads the replies case-insensitively, so the
/// property names are the JSON keys.
/// </summary>
public class LeagueSummary
{
    public int LeagueId { get; set; }
    public string LeagueName { get; set; } = "";
    public string? SeasonName { get; set; }
    public string? SmallLogo { get; set; }
    public int RosterCount { get; set; }
    /// <summary>Whether the league takes new members (the ABIERTA / CERRADA badge).</summary>
    public bool Recruiting { get; set; }
    /// <summary>The league page on iRacing.</summary>
    public string? LeagueUrl { get; set; }
    /// <summary>The league's own web site.</summary>
    public string? Url { get; set; }
}

/// <summary>An event from GET iracing/upcoming-events.</summary>
public class UpcomingEvent
{
    public string EventName { get; set; } = "";
    public string? SeasonName { get; set; }
    public string? LeagueLogo { get; set; }
    /// <summary>"hoy" for today's events, "próximo" or another word otherwise.</summary>
    public string? Status { get; set; }
    /// <summary>Launch time as ISO 8601 text, parsed by the tab.</summary>
    public string? LaunchAt { get; set; }
    /// <summary>Relative time already written by the server, e.g. "en 2 h".</summary>
    public string? TimeUntilLabel { get; set; }
    public string? TrackName { get; set; }
    public string? TrackConfig { get; set; }
    /// <summary>List-like text such as "['Car A', 'Car B']".</summary>
    public string? CarNames { get; set; }
    public int? RosterCount { get; set; }
    /// <summary>Comma-separated member names, counted when RosterCount is missing.</summary>
    public string? AllMembers { get; set; }
    public bool PasswordProtected { get; set; }
}

/// <summary>One league season of the driver, from GET iracing/leagues/user/{custId}.</summary>
public class UserLeagueParticipation
{
    public string LeagueName { get; set; } = "";
    public string SeasonName { get; set; } = "";
    public bool SeasonActive { get; set; }
    public int? ChampionshipPosition { get; set; }
    public int TotalPoints { get; set; }
    public int Races { get; set; }
    public int? Podiums { get; set; }
    public double? AvgFinish { get; set; }
    public double? AvgIncidents { get; set; }
    public int? LastIrating { get; set; }
    public int? IratingDelta { get; set; }
}
