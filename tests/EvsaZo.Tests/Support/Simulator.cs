using HerboldRacing;

namespace EvsaZo.Tests.Support;

/// <summary>Tests that drive the process-wide simulator stand-in run one at a time.</summary>
[CollectionDefinition("Simulator", DisableParallelization = true)]
public class SimulatorCollection { }

public static class Wait
{
    /// <summary>Polls until the condition holds or the time runs out; the SDK reports from its own thread.</summary>
    public static bool Until(Func<bool> condition, int milliseconds = 3000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < until)
        {
            if (condition()) return true;
            Thread.Sleep(10);
        }
        return condition();
    }

    /// <summary>A session YAML with the weekend keys the session kind is read from, and the given drivers.</summary>
    public static string SessionYaml(int official, int leagueId, string extra = "", string drivers = "") =>
        $"""
        WeekendInfo:
         TrackName: spa
         TrackLength: 6.93 km
         SeriesID: 123
         SeasonID: 456
         SubSessionID: 789
         LeagueID: {leagueId}
         Official: {official}
         RaceWeek: 2
         EventType: Race
        {extra}
        DriverInfo:
         DriverCarIdx: 0
         DriverUserID: 1001
         Drivers:
        {drivers}
        """;
}
