/*
 * Tests RaceFeedEngine. It is built with the field, the player's car index and a mode, "all" or
 * "mine", and fed samples of laps, lap fractions, surfaces and pit flags. From these it reports
 * passes as Overtake messages, or as Leader messages when the pass takes P1. On lap 1 only lead
 * changes are reported, in "mine" mode only passes involving the player, and never a pass between
 * classes.
 */
using EvsaZo.Services;

namespace EvsaZo.Tests;

public class RaceFeedTests
{
    /// <summary>
    /// All three cars share the class given by the third and fourth values; the class test replaces
    /// Bea's.
    /// </summary>
    private static readonly Dictionary<int, FeedCar> Field = new()
    {
        [0] = new FeedCar(0, "Ana", 1, "GT3"),
        [1] = new FeedCar(1, "Bea", 1, "GT3"),
        [2] = new FeedCar(2, "Carla", 1, "GT3"),
    };

    /// <summary>Feeds the engine 250 ms samples for the given seconds, all cars on track on one lap.</summary>
    private static List<FeedMessage> Drive(RaceFeedEngine engine, ref double t, double seconds, int lap, params float[] pcts)
    {
        var messages = new List<FeedMessage>();
        var laps = Enumerable.Repeat(lap, pcts.Length).ToArray();
        // Every car has surface value 3 and no pit flag, as for cars on track.
        var surfaces = Enumerable.Repeat(3, pcts.Length).ToArray();
        var pits = new bool[pcts.Length];
        // t is passed by reference, so each call continues the clock of the previous one, with
        // four samples per second.
        for (double end = t + seconds; t < end; t += 0.25)
            messages.AddRange(engine.Feed(t, laps, pcts, surfaces, pits));
        return messages;
    }

    /// <summary>Carla leads; Bea, just behind Ana, gets by her and then by Carla. The messages of each pass.</summary>
    private static (List<FeedMessage> Pass, List<FeedMessage> Lead) TwoPasses(RaceFeedEngine engine, int lap)
    {
        double t = 100;
        // One second with Bea (0.29) just behind Ana (0.30) sets the order, and nothing is
        // reported.
        Assert.Empty(Drive(engine, ref t, 1, lap, 0.30f, 0.29f, 0.50f));
        // Bea moves to 0.31, ahead of Ana, and the messages of the next 3 s are kept.
        var pass = Drive(engine, ref t, 3, lap, 0.30f, 0.31f, 0.50f);
        Drive(engine, ref t, 1, lap, 0.30f, 0.49f, 0.50f);
        // Bea goes from 0.49 to 0.51, past Carla at 0.50, which takes P1.
        return (pass, Drive(engine, ref t, 3, lap, 0.30f, 0.51f, 0.50f));
    }

    [Fact]
    public void APassBecomesAnOvertakeAndAPassIntoP1ANewLeader()
    {
        var (pass, lead) = TwoPasses(new RaceFeedEngine(Field, 0, "all"), 2);

        var overtake = Assert.Single(pass);
        Assert.Equal(FeedKind.Overtake, overtake.Kind);
        Assert.Equal(new[] { 1, 0 }, overtake.Cars);
        Assert.Equal("Bea adelanta a Ana y se coloca P2", overtake.Text);
        // The player is car 0, Ana, who is the car passed.
        Assert.True(overtake.InvolvesMe);

        var leader = Assert.Single(lead);
        Assert.Equal(FeedKind.Leader, leader.Kind);
        Assert.Equal(("Bea", "Carla", "P1"), (leader.Who, leader.Whom, leader.Detail));
        Assert.False(leader.InvolvesMe);
    }

    [Fact]
    public void OnTheFirstLapOnlyALeadChangeIsReported()
    {
        var (pass, lead) = TwoPasses(new RaceFeedEngine(Field, 0, "all"), 1);
        Assert.Empty(pass);
        Assert.Equal(FeedKind.Leader, Assert.Single(lead).Kind);
    }

    [Fact]
    public void MineModeShowsOnlyThePlayersOwnPasses()
    {
        // The player is Carla: Bea passing Ana is hidden, but Bea passing Carla for the lead is
        // shown.
        var (pass, lead) = TwoPasses(new RaceFeedEngine(Field, 2, "mine"), 2);
        Assert.Empty(pass);
        Assert.Single(lead);
    }

    [Fact]
    public void PassesBetweenClassesAreNotReported()
    {
        // Bea is now in another class, so both her passes cross classes.
        var field = new Dictionary<int, FeedCar>(Field) { [1] = new FeedCar(1, "Bea", 2, "LMP2") };
        var (pass, lead) = TwoPasses(new RaceFeedEngine(field, 0, "all"), 2);
        Assert.Empty(pass);
        Assert.Empty(lead);
    }
}
