/*
 * Tests the MVP voting rules and the press conference service. The race session is the last
 * session of type Race. The vote opens at session state 5 in that session, or in any session after
 * it. Candidates drop the pace car, spectators, the voter and repeated user ids, and put finishers
 * first. The press test drives IRacingSession through SimulatorStandIn and changes DriverUserID to
 * publish as two drivers.
 */
using EvsaZo.Providers;
using EvsaZo.Services;
using EvsaZo.Tests.Support;
using HerboldRacing;

namespace EvsaZo.Tests;

public class MvpVotingTests
{
    [Fact]
    public void TheVoteOpensAtTheRacesCheckeredFlagOrOnceTheSessionMovesPastIt()
    {
        // Two sessions are of type Race, and the later one, 2, is chosen.
        var race = MvpVotingRules.RaceSessionNum(new[] { (0, "Practice"), (1, "Race"), (2, "Race"), (3, "Open Practice") });
        Assert.Equal(2, race);

        // The arguments are the race session, the current session number and the session state.
        // Session 1 comes before the race, so the vote stays closed.
        Assert.False(MvpVotingRules.IsOpen(race, 1, 5));
        Assert.False(MvpVotingRules.IsOpen(race, 2, 4));
        Assert.True(MvpVotingRules.IsOpen(race, 2, 5));
        // Session 3 is past the race, so the vote is open at any state.
        Assert.True(MvpVotingRules.IsOpen(race, 3, 1));
    }

    [Fact]
    public void WithoutARaceSessionTheVoteNeverOpens()
    {
        // Lone Qualify is not a race, so there is no race session and the vote never opens.
        var race = MvpVotingRules.RaceSessionNum(new[] { (0, "Practice"), (1, "Lone Qualify") });
        Assert.Null(race);
        Assert.False(MvpVotingRules.IsOpen(race, 5, 6));
    }

    [Fact]
    public void CandidatesLeaveOutTheVoterPaceCarSpectatorsAndRepeatsAndFollowTheResult()
    {
        // The first flag marks the pace car and the second the spectator; car 5 repeats user 12,
        // and user 13 is the voter.
        var drivers = new[]
        {
            new MvpDriver(0, 10, "Pace Car", "0", true, false),
            new MvpDriver(1, 11, "Ana", "7", false, false),
            new MvpDriver(2, 12, "Bea", "12", false, false),
            new MvpDriver(3, 13, "Yo", "3", false, false),
            new MvpDriver(4, 14, "Mirón", "", false, true),
            new MvpDriver(5, 12, "Bea", "12", false, false),
            new MvpDriver(6, 15, "Carla", "21", false, false),
        };
        // The keys are car indexes and the values finish positions; 0 counts as no position, so
        // Carla shows without a P.
        var positions = new Dictionary<int, int> { [1] = 2, [2] = 1, [6] = 0 };

        var candidates = MvpVotingRules.Candidates(drivers, positions, selfUserId: 13);

        // Placed cars come first, by position, each shown with "P<n>", the car number and the
        // name.
        Assert.Equal(new[] { "P1  ·  #12  Bea", "P2  ·  #7  Ana", "#21  Carla" }, candidates.Select(c => c.Display));
    }

    [Fact]
    public void ResultsParseAndServerErrorsReadAsNoData()
    {
        var results = MvpVotingRules.ParseResults(
            """{"subsession_id": 5, "total_votes": 3, "votes": [{"driver_id": 12, "display_name": "Bea", "votes": 3}], "my_vote": {"driver_id": 12, "display_name": "Bea"}}""");
        Assert.Equal((3, "Bea", 12), (results.TotalVotes, results.Votes[0].DriverName, results.MyVote!.DriverId));

        // Text that is not JSON, whether a server error or broken JSON, gives null.
        Assert.Null(MvpVotingRules.ParseResults("Error: 500"));
        Assert.Null(MvpVotingRules.ParseResults("{no es json"));
    }
}

/// <summary>
/// xUnit runs the tests of one collection one after another, which matters because SimulatorStandIn
/// and PressConferenceService.Instance are shared.
/// </summary>
[Collection("Simulator")]
public class PressConferenceTests
{
    /// <summary>Race 505660 at its checkered flag (Ana P1, Bea P2), seen by the given driver.</summary>
    private static string Race(int self) => $"""
        WeekendInfo:
         SeriesID: 123
         SubSessionID: 505660
        SessionInfo:
         Sessions:
         - SessionNum: 0
           SessionType: Race
           ResultsPositions:
           - Position: 1
             CarIdx: 0
           - Position: 2
             CarIdx: 1
        DriverInfo:
         DriverUserID: {self}
         Drivers:
         - CarIdx: 0
           UserID: 6601
           UserName: Ana
         - CarIdx: 1
           UserID: 6602
           UserName: Bea
        """;

    [Fact]
    public async Task TwoDriversPublishOneReplacesHisStatementAndDeletesItAndTheResultsFollow()
    {
        var press = PressConferenceService.Instance;
        SimulatorStandIn.Reset();
        SimulatorStandIn.Set("SessionNum", 0);
        SimulatorStandIn.Set("SessionState", 5);
        SimulatorStandIn.SetSessionInfo(Race(6601));
        SimulatorStandIn.Connected = true;
        var session = new IRacingSession();
        // The MVP service is set up on the session before Activate, and its VoterId follows
        // DriverUserID.
        MvpVotingService.Instance.Initialize(session);
        var toldWritable = false;
        // Records whether CanWrite was true at any change notice, so the test checks that the
        // service announced it could be written to.
        System.ComponentModel.PropertyChangedEventHandler told = (_, _) => toldWritable |= press.CanWrite;
        press.PropertyChanged += told;
        session.Activate();
        try
        {
            Assert.True(Wait.Until(() => press.CanWrite && MvpVotingService.Instance.VoterId == 6601));
            Assert.True(Wait.Until(() => toldWritable));
            Assert.True(await press.PublishAsync("Buena carrera"));

            // Changing DriverUserID to 6602 makes Bea the author; her second statement replaces
            // her first.
            SimulatorStandIn.SetSessionInfo(Race(6602));
            Assert.True(Wait.Until(() => MvpVotingService.Instance.VoterId == 6602));
            Assert.True(await press.PublishAsync("Primera"));
            Assert.True(await press.PublishAsync("Me quedo con esta"));
            // The headers take each driver's place from ResultsPositions, and the statements run
            // in finish order.
            Assert.Equal(new[] { "P1  ·  Ana: Buena carrera", "P2  ·  Bea: Me quedo con esta" },
                press.Results!.Statements.Select(s => s.Header + ": " + s.Text));
            Assert.Equal(2, press.Results.Total);

            await press.DeleteAsync();
            Assert.Null(press.Mine);
            await press.RefreshAsync();
            // After the delete and a refresh, only Ana's statement is counted.
            Assert.Equal((1, "Buena carrera"), (press.Results!.Total, press.Results.Statements.Single().Text));
        }
        finally
        {
            // Unhooks the handler and deactivates the session, because the service instance is
            // shared with other tests.
            press.PropertyChanged -= told;
            session.Deactivate();
        }
    }
}
