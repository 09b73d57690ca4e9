/*
 * Checks what StreamDataService writes for an official race: directo.json, the texts under texto
 * and the day in hoy.json. The same file also tests the pure helpers behind those files: the day
 * reset, IRatingEstimator, StreamSchedule.RaceStart, StreamGaps.Compute and
 * StreamProfile.LicensesOf. Only the first test drives SimulatorStandIn. It attaches the service
 * to an IRacingSession, connects and disconnects twice and reads the files after each step.
 */
using System.Text.Json;
using EvsaZo.Providers;
using EvsaZo.Services;
using EvsaZo.Tests.Support;
using HerboldRacing;

namespace EvsaZo.Tests;

[Collection("Simulator")]
public class StreamDataTests
{
    /// <summary>
    /// In this schedule session 1 is the race, with 20 laps, which is the session the telemetry's
    /// SessionNum 1 points at; "5/20" comes from these laps.
    /// </summary>
    private const string Sessions = """
        SessionInfo:
         Sessions:
         - SessionNum: 0
           SessionType: Practice
           SessionTime: 600.0000 sec
         - SessionNum: 1
           SessionType: Race
           SessionName: RACE
           SessionLaps: 20
           SessionTime: unlimited
        """;

    private const string Drivers = """
         - CarIdx: 0
           UserName: Yo
           CarClassID: 10
           CarScreenName: Mazda MX-5
           IRating: 1500
         - CarIdx: 1
           UserName: Ana
           CarClassID: 10
         - CarIdx: 2
           UserName: Luis
           CarClassID: 10
         - CarIdx: 3
           UserName: Pace Car
           CarClassID: 11
           CarIsPaceCar: 1
        """;

    [Fact]
    public void AnOfficialRaceSampleWritesTheSessionAndItsNeighboursAndKeepsTheDay()
    {
        string folder = StreamDataService.Folder;
        // The recursive delete below is allowed only when the folder lies under the temp path,
        // where StreamDataFolders points the application data.
        Assert.StartsWith(Path.GetTempPath(), folder);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        // A finished race from an earlier run today.
        var earlier = new StreamDay { Date = DateTime.Now.ToString("yyyy-MM-dd") };
        // This is a different subsession from the live 789, so the day must keep it next to the
        // live race.
        earlier.Sessions.Add(new StreamSession { Key = "788-1", IsRace = true, Finished = true, ClassPosition = 3, Incidents = 4, IRatingChange = -12 });
        File.WriteAllText(Path.Combine(folder, "hoy.json"), StreamDay.ToJson(earlier));

        SimulatorStandIn.Reset();
        // The race is running with 400 s of session time gone. The player is 2nd overall and in
        // class after 5 laps, with a best lap of 83.4567 s.
        foreach (var (name, value) in new (string, object)[]
        {
            ("IsOnTrack", true), ("IsGarageVisible", false), ("IsReplayPlaying", false),
            ("SessionNum", 1), ("SessionState", 4), ("SessionTime", 400.0), ("SessionTimeRemain", 0.0),
            ("PlayerCarPosition", 2), ("PlayerCarClassPosition", 2), ("LapCompleted", 5),
            ("LapBestLapTime", 83.4567), ("LapLastLapTime", 84.0), ("PlayerCarMyIncidentCount", 2),
        })
            SimulatorStandIn.Set(name, value);
        var classPositions = new int[64];
        var f2 = new float[64];
        (classPositions[0], classPositions[1], classPositions[2]) = (2, 1, 3);
        (f2[0], f2[1], f2[2]) = (12.5f, 10.25f, 15f);
        SimulatorStandIn.Set("CarIdxClassPosition", classPositions);
        SimulatorStandIn.Set("CarIdxF2Time", f2);
        // The three-space indent places IsSpectator inside the player's own entry.
        SimulatorStandIn.SetSessionInfo(Wait.SessionYaml(official: 1, leagueId: 0, extra: Sessions,
            drivers: Drivers.Replace("UserName: Yo", "UserName: Yo\n   IsSpectator: 1")));

        var session = new IRacingSession();
        // The service is attached before Activate, so it sees the first connect.
        StreamDataService.Instance.Initialize(session, new UserService(null, null, Array.Empty<TimeSpan>()));
        session.Activate();
        try
        {
            // Spectating takes no sample, but the disconnect writes the files: the earlier race stays in the day.
            SimulatorStandIn.Connected = true;
            Assert.True(Wait.Until(() => session.IsConnected));
            SimulatorStandIn.Connected = false;
            string directo = Path.Combine(folder, "directo.json");
            Assert.True(Wait.Until(() => File.Exists(directo)));
            // The file is deleted so that the next wait sees a new write and not this one.
            File.Delete(directo);
            // While spectating no session was added; hoy.json still holds only the earlier race.
            Assert.Equal(new[] { "788-1" }, StreamDay.LoadToday(Path.Combine(folder, "hoy.json"), DateTime.Now).Sessions.Select(x => x.Key));

            // The same YAML, now without the spectator flag.
            SimulatorStandIn.SetSessionInfo(Wait.SessionYaml(official: 1, leagueId: 0, extra: Sessions, drivers: Drivers));
            // raceStart is the write time minus 400 s, and the write lands within about 40 s of
            // now. A 40 s span crosses at most one minute boundary, so its two ends cover every
            // possible HH:mm.
            var started = new[] { DateTime.Now, DateTime.Now.AddSeconds(40) }.Select(t => t.AddSeconds(-400).ToString("HH:mm"));
            SimulatorStandIn.Connected = true;
            // The spectator's telemetry already counted as a sample, so the next one waits the 30 s interval.
            Assert.True(Wait.Until(() => File.Exists(directo), 40000));
            using (var doc = JsonDocument.Parse(File.ReadAllText(directo)))
            {
                var root = doc.RootElement;
                Assert.True(root.GetProperty("live").GetBoolean());
                var s = root.GetProperty("session");
                // The key matches SubSessionID 789 and SessionNum 1 of this YAML.
                Assert.Equal("789-1", s.GetProperty("key").GetString());
                Assert.Equal("Oficial", s.GetProperty("event").GetString());
                Assert.Equal("RACE", s.GetProperty("name").GetString());
                Assert.Equal((3, 3, 2, 2), (s.GetProperty("drivers").GetInt32(), s.GetProperty("classDrivers").GetInt32(),
                    s.GetProperty("position").GetInt32(), s.GetProperty("classPosition").GetInt32()));
                // 83.4567 s is 1 min 23.4567 s, rounded to three decimals.
                Assert.Equal("1:23.457", s.GetProperty("bestLapText").GetString());
                Assert.Contains(s.GetProperty("raceStart").GetString(), started);
                Assert.Equal("Ana", s.GetProperty("ahead").GetProperty("name").GetString());
                Assert.Equal(2.25, s.GetProperty("ahead").GetProperty("gap").GetDouble());
                Assert.Equal("Luis", s.GetProperty("behind").GetProperty("name").GetString());
                Assert.Equal(2.5, s.GetProperty("behind").GetProperty("gap").GetDouble());
            }
            Assert.Equal("P2/3", File.ReadAllText(Path.Combine(folder, "texto", "posicion.txt")));
            Assert.Equal("5/20", File.ReadAllText(Path.Combine(folder, "texto", "vuelta.txt")));
            // Only the earlier finished race is summarised: class P3, 4 incidents and −12 iRating.
            // The live race is not counted yet.
            Assert.Equal("Hoy: 1 carrera · media P3 · 4x · iR -12", File.ReadAllText(Path.Combine(folder, "texto", "hoy.txt")));

            // On disconnect the files say live false and the day keeps both sessions.
            SimulatorStandIn.Connected = false;
            // The disconnect rewrites directo.json with live false instead of deleting it.
            Assert.True(Wait.Until(() => File.ReadAllText(directo).Contains("\"live\": false")));
            var day = StreamDay.LoadToday(Path.Combine(folder, "hoy.json"), DateTime.Now);
            // The live race joins the day after the earlier one, in that order.
            Assert.Equal(new[] { "788-1", "789-1" }, day.Sessions.Select(x => x.Key));
        }
        finally
        {
            session.Deactivate();
        }
    }

    [Fact]
    public void ADayFileFromAnotherDateStartsAnEmptyDay()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("evsazo-day").FullName, "hoy.json");
        var yesterday = new StreamDay { Date = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd") };
        yesterday.Get("1-0", () => new StreamSession { Key = "1-0" });
        File.WriteAllText(path, StreamDay.ToJson(yesterday));

        // The stored date is yesterday, so the loaded day takes today's date and drops the old
        // sessions.
        var day = StreamDay.LoadToday(path, DateTime.Now);
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), day.Date);
        Assert.Empty(day.Sessions);
    }

    [Fact]
    public void TheEstimatedIRatingChangesRewardTheWinnerAndBalance()
    {
        // The assertions treat each entry as a rating, a finishing place and whether the car
        // started. The winner gains, the last place loses, and rounding keeps the total within one
        // point of zero.
        var changes = IRatingEstimator.Changes(new List<(int, int, bool)> { (1500, 1, true), (1600, 2, true), (1400, 3, true) });
        Assert.True(changes[0] > 0);
        Assert.True(changes[2] < 0);
        Assert.InRange(changes.Sum(), -1, 1);

        // A car that never started pays what the starters gained.
        changes = IRatingEstimator.Changes(new List<(int, int, bool)> { (1500, 1, true), (1500, 2, true), (1500, 3, false) });
        Assert.True(changes[2] < 0);
        // The non-starter's loss equals exactly the sum of what the two starters gain.
        Assert.Equal(-changes[0] - changes[1], changes[2]);
    }

    [Fact]
    public void TheRaceStartFollowsTheScheduleOrIsUnknown()
    {
        var now = new DateTime(2026, 5, 1, 20, 0, 0);
        var event_ = new[] { (0, "Practice", "600.0000 sec"), (1, "Lone Qualify", "480.0000 sec"), (2, "Race", "unlimited") };
        // From session 0, the 300 s still to run in practice and the 480 s qualify put the race
        // 780 s ahead.
        Assert.Equal(now.AddSeconds(300 + 480), StreamSchedule.RaceStart(now, 0, 300, 300, event_));
        // Inside the race session the start lies 90 s back, the session time given.
        Assert.Equal(now.AddSeconds(-90), StreamSchedule.RaceStart(now, 2, 90, 0, event_));
        // Without a race session in the schedule there is no start to give.
        Assert.Null(StreamSchedule.RaceStart(now, 0, 300, 300, event_.Take(2)));
        // An unlimited practice before the race leaves the start unknown.
        Assert.Null(StreamSchedule.RaceStart(now, 0, 300, 604800, new[] { (0, "Practice", "unlimited"), (1, "Race", "unlimited") }));
    }

    [Fact]
    public void TheClassNeighboursComeFromTheClassPositions()
    {
        var positions = new int[64];
        var f2 = new float[64];
        (positions[4], positions[7]) = (1, 2);
        (f2[4], f2[7]) = (0f, 3.5f);
        var previous = new StreamNeighbour { Name = "antes" };

        // Alone in the class: nobody ahead or behind.
        Assert.Equal((null, null), StreamGaps.Compute(4, positions, f2, new Dictionary<int, string> { [4] = "Yo" }, previous, previous));
        // The leader has only someone behind.
        var (ahead, behind) = StreamGaps.Compute(4, positions, f2, new Dictionary<int, string> { [4] = "Yo", [7] = "Ana" }, previous, previous);
        Assert.Null(ahead);
        // The gap is car 7's F2 time minus the leader's: 3.5 − 0.
        Assert.Equal(("Ana", 3.5), (behind!.Name, behind.Gap));
        // No class position yet: the last neighbours stay.
        Assert.Equal((previous, previous), StreamGaps.Compute(9, positions, f2, new Dictionary<int, string>(), previous, previous));
    }

    [Fact]
    public void TheLicencesAreReadByCategory()
    {
        var licenses = StreamProfile.LicensesOf("""
            {"custId": 1001, "licenses": {
              "oval": {"irating": 1350, "safety_rating": 2.5, "group_name": "Rookie"},
              "sports_car": {"irating": 2104, "safety_rating": 3.47, "group_name": "Class A"}}}
            """);
        // Text pairs a letter for the group with the safety rating to two decimals, so 2.5 becomes
        // "R 2.50".
        Assert.Equal((1350, "R 2.50"), (licenses["oval"].IRating, licenses["oval"].Text));
        Assert.Equal((2104, "A 3.47"), (licenses["sports_car"].IRating, licenses["sports_car"].Text));
        // Categories missing from the JSON get no key.
        Assert.False(licenses.ContainsKey("formula_car"));
    }
}
