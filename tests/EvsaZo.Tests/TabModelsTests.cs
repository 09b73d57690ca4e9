/*
 * Checks that backend replies deserialise into the models that the tabs bind. The first test puts
 * canned replies on the shared Backend.Server and fetches them through IxterelApiService, which
 * reaches that server through the IXTEREL_API_URL variable that Backend sets as the assembly
 * loads. It then reads them with case-insensitive options. The second test reads JSON literals
 * with default options, so the keys reach the properties only through each model's own name
 * mapping.
 */
using System.Text.Json;
using EvsaZo.Models;
using EvsaZo.Services;
using EvsaZo.Tests.Support;

namespace EvsaZo.Tests;

/// <summary>The replies each tab reads, deserialised into the models the tab binds.</summary>
public class TabModelsTests
{
    [Fact]
    public async Task EventsTabRepliesAreReadCaseInsensitively()
    {
        // The first key is capitalised and the rest are camel case, so only case-insensitive
        // reading fills all of them.
        Backend.Server.Put("iracing/leagues", """[{"LeagueName":"Liga Norte","seasonName":"T3","rosterCount":31,"recruiting":true,"leagueUrl":"https://ir.example/l/1"}]""");
        // rosterCount is null in the JSON, and carNames stays the literal string as served.
        Backend.Server.Put("iracing/upcoming-events", """[{"eventName":"GP","status":"hoy","launchAt":"2026-12-14T20:00:00Z","carNames":"['A', 'B']","rosterCount":null,"allMembers":"a,b","passwordProtected":true}]""");
        Backend.Server.Put("iracing/leagues/user/6001", """[{"leagueName":"Liga Norte","seasonActive":false,"championshipPosition":1,"totalPoints":120,"races":6,"podiums":4,"avgFinish":2.5,"avgIncidents":1.2,"lastIrating":2450,"iratingDelta":-12}]""");
        // A new instance is created after Backend has set the address.
        var api = new IxterelApiService();
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        // Assert.Single also fails unless the list has exactly one element.
        var league = Assert.Single(JsonSerializer.Deserialize<List<LeagueSummary>>(await api.GetAsync("iracing/leagues"), options)!);
        var ev = Assert.Single(JsonSerializer.Deserialize<List<UpcomingEvent>>(await api.GetAsync("iracing/upcoming-events"), options)!);
        var mine = Assert.Single(JsonSerializer.Deserialize<List<UserLeagueParticipation>>(await api.GetAsync("iracing/leagues/user/6001"), options)!);

        Assert.Equal(("Liga Norte", 31, true, "https://ir.example/l/1"), (league.LeagueName, league.RosterCount, league.Recruiting, league.LeagueUrl));
        Assert.Equal(("hoy", "['A', 'B']", null, "a,b", true), (ev.Status, ev.CarNames, ev.RosterCount, ev.AllMembers, ev.PasswordProtected));
        // Each asserted field must arrive with its JSON value, which also covers a false boolean
        // and a negative delta.
        Assert.Equal((false, 1, 120, 4, 2.5, 2450, -12),
            (mine.SeasonActive, mine.ChampionshipPosition, mine.TotalPoints, mine.Podiums, mine.AvgFinish, mine.LastIrating, mine.IratingDelta));
    }

    [Fact]
    public void RankingAndTimesRowsReadTheirKeys()
    {
        // Default options match names exactly, so snake_case keys such as cust_id depend on the
        // model's mapping.
        var ranking = JsonSerializer.Deserialize<Ranking>("""{"position":2,"cust_id":7,"display_name":"Ana","trophy_gold":1}""")!;
        var team = JsonSerializer.Deserialize<TeamRanking>("""{"position":1,"team_id":9,"team_name":"Lobos","member_count":4}""")!;
        var times = JsonSerializer.Deserialize<Times>("""{"position":5,"driverId":7,"driverName":"Ana","time":"1:32.456"}""")!;
        var teamTimes = JsonSerializer.Deserialize<TeamTimes>("""{"position":3,"teamId":9,"time":"1:33.000"}""")!;
        var row = JsonSerializer.Deserialize<RankingRow>("""{"rankInWeek":4,"custId":7,"metricFmt":"+12"}""")!;
        var rival = JsonSerializer.Deserialize<TopRival>("""{"rivalDisplayName":"Luis","rivalRank":12,"wins":5,"losses":3,"winRate":62.5}""")!;

        // One gold trophy shows as "1", and the absent silver count shows as "-".
        Assert.Equal((7, "Ana", "1", "-"), (ranking.IracingId, ranking.DriverName, ranking.GoldCupDisplay, ranking.SilverCupDisplay));
        Assert.Equal((9, "Lobos", 4), (team.TeamId, team.TeamName, team.MemberCount));
        // Position 5 is shown as "5º".
        Assert.Equal(("1:32.456", "5º"), (times.BestTime, times.PositionDisplay));
        Assert.Equal((9, "1:33.000"), (teamTimes.TeamId, teamTimes.BestTime));
        Assert.Equal((7, "+12"), (row.CustId, row.MetricFmt));
        // Rank 12 becomes "#12", and 5 wins with 3 losses become "5V · 3D".
        Assert.Equal(("#12", "5V · 3D", true), (rival.RankFmt, rival.RecordFmt, rival.IsWinning));
    }
}
