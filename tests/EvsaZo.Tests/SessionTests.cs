/*
 * Checks that IRacingSession reads the session kind from the weekend YAML, clears it on disconnect
 * and publishes on-track changes only once they hold steady, and that ClipSettingsService and
 * IniFile keep an empty value apart from an absent one. The simulator tests reset
 * SimulatorStandIn, call Activate and always Deactivate in a finally block. They share the
 * "Simulator" collection, which Simulator.cs declares with parallelization disabled, because
 * SimulatorStandIn is process-wide.
 */
using EvsaZo.Clips;
using EvsaZo.Providers;
using EvsaZo.Services;
using EvsaZo.Tests.Support;
using HerboldRacing;

namespace EvsaZo.Tests;

[Collection("Simulator")]
public class SessionTests
{
    /// <summary>A disconnected simulator with the car off track, garage closed and no replay.</summary>
    private static void ResetOffTrack()
    {
        // Reset alone leaves these flags unset, so each is forced to false and every test starts
        // off track with no garage or replay.
        SimulatorStandIn.Reset();
        SimulatorStandIn.Set("IsOnTrack", false);
        SimulatorStandIn.Set("IsGarageVisible", false);
        SimulatorStandIn.Set("IsReplayPlaying", false);
    }

    [Fact]
    public void SessionKindFollowsTheYamlAndResetsOnDisconnect()
    {
        ResetOffTrack();
        var session = new IRacingSession();
        session.Activate();
        try
        {
            // The YAML is set before connecting, so the first read after the connect already sees
            // Official 1.
            SimulatorStandIn.SetSessionInfo(Wait.SessionYaml(official: 1, leagueId: 0));
            SimulatorStandIn.Connected = true;
            Assert.True(Wait.Until(() => session.IsConnected && session.Kind == SessionKind.Official));

            // Official 0 with a non-zero LeagueID gives League, and the extra text carries the
            // season id that LeagueSeasonId reads.
            SimulatorStandIn.SetSessionInfo(Wait.SessionYaml(official: 0, leagueId: 77, extra: "LeagueSeasonID: 5150"));
            Assert.True(Wait.Until(() => session.Kind == SessionKind.League));
            Assert.Equal(77, session.LeagueId);
            Assert.Equal(5150, session.LeagueSeasonId);

            // With both flags at zero the kind falls back to Hosted.
            SimulatorStandIn.SetSessionInfo(Wait.SessionYaml(official: 0, leagueId: 0));
            Assert.True(Wait.Until(() => session.Kind == SessionKind.Hosted));

            SimulatorStandIn.Connected = false;
            Assert.True(Wait.Until(() => !session.IsConnected));
            // Once disconnected, Kind returns to Unknown and HasSession goes false.
            Assert.Equal(SessionKind.Unknown, session.Kind);
            Assert.False(session.HasSession);
        }
        finally
        {
            // Without this the session would keep polling into the next test of the collection.
            session.Deactivate();
        }
    }

    [Fact]
    public void OnTrackIsPublishedOnlyOnceItHoldsSteady()
    {
        ResetOffTrack();
        SimulatorStandIn.SetSessionInfo(Wait.SessionYaml(official: 1, leagueId: 0));
        SimulatorStandIn.Connected = true;
        var session = new IRacingSession();
        var changes = new List<bool>();
        // The handler runs on the SDK's thread, so the list is locked both here and where the test
        // reads it.
        session.OnContextChanged += (onTrack, _) => { lock (changes) changes.Add(onTrack); };
        session.Activate();
        try
        {
            Assert.True(Wait.Until(() => session.IsConnected));
            // A flicker shorter than the confirmation delay is never published.
            SimulatorStandIn.Set("IsOnTrack", true);
            Thread.Sleep(100);
            SimulatorStandIn.Set("IsOnTrack", false);
            // The 100 ms blip is followed by a 600 ms wait, so a confirmation pending from it
            // would have had time to fire.
            Thread.Sleep(600);
            Assert.False(session.IsOnTrack);
            lock (changes) Assert.Empty(changes);

            var since = DateTime.UtcNow;
            SimulatorStandIn.Set("IsOnTrack", true);
            Assert.True(Wait.Until(() => session.IsOnTrack, 3000));
            // At least 400 ms pass between the raw change and IsOnTrack turning true.
            Assert.True(DateTime.UtcNow - since >= TimeSpan.FromMilliseconds(400));
            // A single true shows that the earlier blip raised no event at all.
            lock (changes) Assert.Equal(new[] { true }, changes);
        }
        finally
        {
            session.Deactivate();
        }
    }

    [Fact]
    public void AnEmptyIniValueIsKeptWhileAnAbsentOneTakesTheDefault()
    {
        var dir = Directory.CreateTempSubdirectory("evsazo-ini").FullName;
        var path = Path.Combine(dir, "ixterel.ini");
        var service = new ClipSettingsService(path);
        // A file that is not there gives the defaults, and Load does not create it.
        Assert.Equal("localhost", service.Load().ObsHost);
        Assert.False(File.Exists(path));

        var ini = new IniFile(path);
        ini.Write("Settings", "Language", "en");
        ini.Write("Clips", "obs_host", "");
        ini.Write("Clips", "obs_password", " secreto ");
        new IniFile(path).Write("Settings", "Language", "es");

        var loaded = service.Load();
        Assert.Equal("", loaded.ObsHost);
        Assert.Equal(" secreto ", loaded.ObsPassword);
        // obs_port was never written, so the default 4455 applies.
        Assert.Equal(4455, loaded.ObsPort);
        Assert.Equal("es", ini.Read("Settings", "Language"));
        Assert.Equal("x", ini.Read("Settings", "missing", "x"));
    }
}
