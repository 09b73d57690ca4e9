/*
 * Tests the in-race helpers: DuelTracker, UndercutTracker and RivalTarget. The trackers get the
 * session time, a 0 in their second time argument, the lap time and the cars, with each car's
 * progress split into a whole lap and a lap fraction, and car 0 plays the player. A duel opens
 * after 15 s held close to the same car. It ends 6 s after the gap grows past 2 s, or at once when
 * the player enters pit road. The undercut opens after the player's stop and shows the virtual
 * order. It closes once the rival stops, or when the session string changes. RivalTarget picks a
 * car from class positions by mode.
 */
using EvsaZo.Views.Widgets;

namespace EvsaZo.Tests;

public class InRaceWidgetTests
{
    /// <summary>
    /// Turns lap fractions into seconds: 0.01 lap is 0.9 s.
    /// </summary>
    private const double LapTime = 90;

    /// <summary>
    /// The progress is split into its whole lap and its fraction, and the customer id is 100 plus
    /// the car index, so car 1 is customer 101.
    /// </summary>
    private static DuelCar Duel(int carIdx, double progress, bool onPitRoad = false) =>
        new(carIdx, 100 + carIdx, $"Piloto {carIdx}", (int)progress, (float)(progress % 1), onPitRoad);

    [Fact]
    public void ADuelOpensAfterAHeldCloseGapAndClosesOnceTheGapStaysOpen()
    {
        var tracker = new DuelTracker();
        // 0.005 lap at 90 s is 0.45 s: close enough, but only after 15 s next to the same car.
        Assert.Null(tracker.Update(0, 0, LapTime, new[] { Duel(0, 5.300), Duel(1, 5.305) }));
        // At 14 s the 15-second hold has not been reached.
        Assert.Null(tracker.Update(14, 0, LapTime, new[] { Duel(0, 5.300), Duel(1, 5.305) }));
        var view = tracker.Update(15, 0, LapTime, new[] { Duel(0, 5.300), Duel(1, 5.305) });

        Assert.NotNull(view);
        Assert.True(tracker.IsActive);
        Assert.Equal((1, 101, true), (view.RivalCarIdx, view.RivalCustId, view.RivalAhead));
        // The gap is 0.005 lap × 90 s = 0.45 s, and car 1 is ahead, so the player is P2 and the
        // rival P1.
        Assert.Equal(0.45, view.GapSeconds, 3);
        Assert.Equal((2, 1), (view.MyPosition, view.RivalPosition));

        // Beyond 2 s the battle holds for 6 s, then ends.
        Assert.NotNull(tracker.Update(20, 0, LapTime, new[] { Duel(0, 5.300), Duel(1, 5.340) }));
        Assert.NotNull(tracker.Update(25, 0, LapTime, new[] { Duel(0, 5.300), Duel(1, 5.340) }));
        Assert.Null(tracker.Update(26, 0, LapTime, new[] { Duel(0, 5.300), Duel(1, 5.340) }));
        Assert.False(tracker.IsActive);
    }

    [Fact]
    public void ANewNeighbourRestartsTheHoldAndPitRoadEndsTheDuel()
    {
        var tracker = new DuelTracker();
        // At 0 s car 1 is nearest, 0.005 lap away, and car 2 is 0.1 lap away.
        tracker.Update(0, 0, LapTime, new[] { Duel(0, 5.300), Duel(1, 5.305), Duel(2, 5.400) });
        // Car 2 is now the nearest: its own 15 s start here.
        Assert.Null(tracker.Update(15, 0, LapTime, new[] { Duel(0, 5.300), Duel(1, 5.320), Duel(2, 5.302) }));
        Assert.NotNull(tracker.Update(30, 0, LapTime, new[] { Duel(0, 5.300), Duel(1, 5.320), Duel(2, 5.302) }));

        // The player on pit road ends the duel at once, with no 6-second wait.
        Assert.Null(tracker.Update(31, 0, LapTime, new[] { Duel(0, 5.300, onPitRoad: true), Duel(2, 5.302) }));
        Assert.False(tracker.IsActive);
    }

    /// <summary>
    /// Same split as Duel, with no customer id.
    /// </summary>
    private static UndercutCar Car(int carIdx, double progress, bool onPitRoad = false) =>
        new(carIdx, $"Piloto {carIdx}", (int)progress, (float)(progress % 1), onPitRoad);

    /// <summary>Car 0 stops from 5.90 to 6.05 laps in 25 s; car 1, just ahead, has still to stop.</summary>
    private static UndercutTracker AfterMyStop(out UndercutView? view)
    {
        // Session "1/2" throughout, with the player on pit road from 100 s to 124 s and back on
        // track at 125 s.
        var tracker = new UndercutTracker();
        tracker.Update("1/2", 90, 0, LapTime, new[] { Car(0, 5.85), Car(1, 5.95), Car(2, 5.50) });
        tracker.Update("1/2", 100, 0, LapTime, new[] { Car(0, 5.90, true), Car(1, 6.00), Car(2, 5.55) });
        tracker.Update("1/2", 124, 0, LapTime, new[] { Car(0, 6.04, true), Car(1, 6.09), Car(2, 5.79) });
        view = tracker.Update("1/2", 125, 0, LapTime, new[] { Car(0, 6.05), Car(1, 6.10), Car(2, 5.80) });
        return tracker;
    }

    [Fact]
    public void AfterAPitStopTheUndercutShowsTheVirtualOrder()
    {
        var tracker = AfterMyStop(out var view);

        Assert.NotNull(view);
        Assert.True(tracker.IsActive);
        // 25 s in the pits minus 0.15 lap driven (13.5 s).
        Assert.Equal(11.5, view!.PitLossSeconds, 3);
        // The player entered behind car 1 (5.90 against 6.00) and is still behind it (6.05 against
        // 6.10), but comes first virtually because car 1 has still to stop.
        Assert.Equal((2, 1, 2), (view.EntryPosition, view.MyVirtualPosition, view.MyRealPosition));
        Assert.Null(view.Ahead);
        // Car 2, well behind, is not counted among the rivals that still have to stop.
        Assert.Equal(1, view.RivalsToStop);
        var behind = view.Behind!.Value;
        Assert.Equal(("Piloto 1", 2, true), (behind.Name, behind.Position, behind.HasToStop));
        // Car 1 is 0.05 lap ahead on track but owes 11.5 s: 11.5 - 4.5 = 7 s behind.
        Assert.Equal(7.0, behind.GapSeconds, 3);
    }

    [Fact]
    public void TheUndercutClosesWhenTheRivalStopsAndSurvivesALapOfMinusOne()
    {
        var tracker = AfterMyStop(out _);
        // A car with no lap (towed, not in world) shows nothing and keeps the window.
        Assert.Null(tracker.Update("1/2", 126, 0, LapTime, new[] { Car(0, -1), Car(1, 6.11), Car(2, 5.81) }));
        // The lap of -1 leaves the undercut window open.
        Assert.True(tracker.IsActive);

        // Car 1 enters pit road at 130 s, so by 150 s its stop is done and the window closes.
        tracker.Update("1/2", 130, 0, LapTime, new[] { Car(0, 6.10), Car(1, 6.15, true), Car(2, 5.85) });
        Assert.Null(tracker.Update("1/2", 150, 0, LapTime, new[] { Car(0, 6.30), Car(1, 6.25), Car(2, 6.05) }));
        Assert.False(tracker.IsActive);
    }

    [Fact]
    public void AStopFromTheGridOrInAnotherSessionIsNoUndercut()
    {
        var tracker = new UndercutTracker();
        // A pit-road flag at 0 s on lap 1.0 is a grid start, not a stop that opens an undercut.
        tracker.Update("1/2", 0, 0, LapTime, new[] { Car(0, 1.0, true), Car(1, 1.1) });
        Assert.Null(tracker.Update("1/2", 20, 0, LapTime, new[] { Car(0, 1.1), Car(1, 1.3) }));
        Assert.False(tracker.IsActive);

        tracker = AfterMyStop(out _);
        // Moving from session "1/2" to "1/3" closes the window.
        Assert.Null(tracker.Update("1/3", 126, 0, LapTime, new[] { Car(0, 6.06), Car(1, 6.11) }));
        Assert.False(tracker.IsActive);
    }

    [Theory]
    [InlineData(RivalTarget.ClassLeader, 1)]
    [InlineData(RivalTarget.CarAhead, 2)]
    [InlineData(RivalTarget.CarBehind, 3)]
    public void TheRivalTargetFollowsTheClassPositions(int mode, int expectedCar)
    {
        // The keys are car indexes and the values class positions: the player, car 0, is P3, so
        // the leader is car 1, the car ahead (P2) is car 2 and the car behind (P4) is car 3.
        var positions = new Dictionary<int, int> { [0] = 3, [1] = 1, [2] = 2, [3] = 4 };
        Assert.True(RivalTarget.IsDynamic(mode));
        Assert.Equal(expectedCar, RivalTarget.Pick(mode, 0, positions));
    }

    [Fact]
    public void WithoutAKnownPositionOrNeighbourTheRivalIsNotKnownYet()
    {
        // As class leader: the leader target is the car in second, and nobody is ahead.
        var leading = new Dictionary<int, int> { [0] = 1, [1] = 2 };
        Assert.Equal(1, RivalTarget.Pick(RivalTarget.ClassLeader, 0, leading));
        Assert.Equal(-1, RivalTarget.Pick(RivalTarget.CarAhead, 0, leading));
        // Car 1 is P2 and last, so there is no car behind it.
        Assert.Equal(-1, RivalTarget.Pick(RivalTarget.CarBehind, 1, leading));
        // A position of 0 counts as unknown, so no car ahead can be picked.
        Assert.Equal(-1, RivalTarget.Pick(RivalTarget.CarAhead, 0, new Dictionary<int, int> { [0] = 0, [1] = 1 }));
        // A mode that is not one of the three targets is not dynamic.
        Assert.False(RivalTarget.IsDynamic(4242));
    }
}
