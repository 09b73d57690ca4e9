using System.Diagnostics;
using EvsaZo.Clips;
using EvsaZo.Providers;
using EvsaZo.Tests.Support;
using HerboldRacing;

namespace EvsaZo.Tests;

/// <summary>The clips pipeline on the simulator and recorder stand-ins, with real ffmpeg.</summary>
[Collection("Simulator")]
public class ClipsTests
{
    [Fact]
    public async Task ClipJobRecordsTheOvertakeAndExportsAVerticalClipAndASummary()
    {
        ClipTape.Load();
        using var obs = new RecorderStandIn("obs64", "secreto");
        var dir = Media.TempDir();
        // Settings go through a temp ini: they are saved, then loaded again for the job, so the
        // job sees what the file holds.
        var service = new ClipSettingsService(Path.Combine(dir, "ixterel.ini"));
        var saved = service.Load();
        saved.RecorderType = "obs";
        saved.ObsHost = "127.0.0.1";
        saved.ObsPort = obs.Port;
        saved.ObsPassword = "secreto";
        saved.RecorderScene = "Clips";
        saved.OutputDir = Path.Combine(dir, "out");
        saved.OutputFormats = ["vertical"];
        saved.ExportQuality = "normal";
        saved.VideoEncoder = "cpu";
        saved.Audio = "none";
        saved.Watermark = true;
        // Only overtakes stay on, with a 5 s length and one clip at most, so the tape yields one
        // candidate and one clip.
        saved.IncludeRaceStart = saved.IncludeBattles = saved.IncludeOffTracks = saved.IncludeContacts = false;
        saved.DurationOvertake = saved.BattleMaxDuration = 5;
        saved.MaxClips = 1;
        saved.CoverFromRace = saved.StreamSummary = false;
        service.Save(saved);

        var steps = new List<ClipProgress>();
        ClipReviewRequest? asked = null;
        // As ClipsService builds it: settings from the settings service, a progress sink and the review.
        var job = new ClipJob(service.Load(), p => { lock (steps) steps.Add(p); }, request =>
        {
            asked = request;
            // The review answers with the preselected candidates and the title line "Mi carrera".
            return Task.FromResult<ClipReviewResult?>(new ClipReviewResult(request.Preselected, true, ["Mi carrera"]));
        });
        var produced = await job.RunAsync(CancellationToken.None);

        // The review callback must have been called, with the overtake as the only candidate.
        var overtake = Assert.Single(asked!.Candidates);
        Assert.Equal("overtake", overtake.Type);
        // Car 0 passing car 1, as on the tape.
        Assert.Equal([0, 1], overtake.Cars);
        var clip = Assert.Single(produced, p => Path.GetFileName(p).StartsWith("clip_"));
        // The vertical format is 1080 by 1920, and Audio "none" leaves it silent.
        Assert.Equal((1080, 1920, false), Media.Probe(clip));
        var summary = Assert.Single(produced, p => Path.GetFileName(p).StartsWith("resumen_"));
        // The summary is written inside the folder of its format.
        Assert.Equal("vertical", Path.GetFileName(Path.GetDirectoryName(summary)));
        Assert.Contains(steps, s => s.Step == "scene" && s.Message.Contains("Escena"));
        // Progress ends with the "done" step.
        Assert.Equal("done", steps[^1].Step);
    }

    [Fact]
    public void LiveEventRecorderLogsTheGreenAndTheOvertakeOfARace()
    {
        SimulatorStandIn.Reset();
        foreach (var flag in new[] { "IsOnTrack", "IsGarageVisible", "IsReplayPlaying" }) SimulatorStandIn.Set(flag, false);
        SimulatorStandIn.Set("SessionNum", 0);
        // Changing the id in the YAML gives this test its own log file, separate from the one for
        // the tape's id.
        SimulatorStandIn.SetSessionInfo(ClipTape.Yaml.Replace("505550", "505551"));
        var path = LiveEventLog.PathFor(505551);
        // A log left by an earlier run would let the wait below pass before this run saves
        // anything.
        if (File.Exists(path)) File.Delete(path);
        var session = new IRacingSession();
        // The recorder is tied to the session before it is activated, so it sees the connection
        // from the start.
        LiveEventRecorder.Instance.Initialize(session);
        session.Activate();
        try
        {
            SimulatorStandIn.Connected = true;
            // Session time runs four times faster than the wall clock: the 26 s race takes 6.5 s.
            var clock = Stopwatch.StartNew();
            // Each pass sets SessionTime and the tape's variables for that moment; with 50 ms
            // sleeps the race is sampled about every 0.2 s of session time.
            for (double t = 0; t <= 26; t = clock.Elapsed.TotalSeconds * 4)
            {
                SimulatorStandIn.Set("SessionTime", t);
                foreach (var (name, value) in ClipTape.At(t)) SimulatorStandIn.Set(name, value);
                Thread.Sleep(50);
            }
            SimulatorStandIn.Connected = false;
            // The log is saved every 10 s and once more on disconnecting.
            Assert.True(Wait.Until(() => LiveEventLog.Load(505551)?.Session(0)?.To > 25));
            var race = LiveEventLog.Load(505551)!.Session(0)!;
            // The range allows for the coarse sampling of the loop around the green on the tape.
            Assert.InRange(race.Green!.Value, 4, 5.5);
            var pass = Assert.Single(race.Events, e => e.Type == "overtake");
            // The focus of the overtake is car 0, the one that made the pass.
            Assert.Equal(0, pass.FocusCar);
        }
        finally
        {
            session.Deactivate();
            File.Delete(path);
        }
    }

    [Fact]
    public async Task StreamlabsRecorderAuthenticatesSwitchesSceneAndRecordsAFile()
    {
        using var slobs = new RecorderStandIn("slobs", "token");
        // The wrong token "otro" makes ConnectAsync return false instead of throwing.
        using var wrong = new StreamlabsRecorder("127.0.0.1", slobs.Port, "otro", slobs.RecordDir);
        Assert.False(await wrong.ConnectAsync(CancellationToken.None));

        var settings = new ClipSettings { RecorderType = "slobs", StreamlabsHost = "127.0.0.1",
            StreamlabsPort = slobs.Port, StreamlabsApiToken = "token", RecordDir = slobs.RecordDir };
        Assert.True(RecorderFactory.IsRunning(settings));
        using var recorder = RecorderFactory.Create(settings);
        Assert.True(await recorder.ConnectAsync(CancellationToken.None));
        Assert.Equal(["Escena", "Clips"], await recorder.ListScenesAsync(CancellationToken.None));
        Assert.False(await recorder.SetSceneAsync("No existe", CancellationToken.None));
        Assert.True(await recorder.SetSceneAsync("clips", CancellationToken.None));
        Assert.Equal("Clips", await recorder.CurrentSceneAsync(CancellationToken.None));

        Assert.True(await recorder.StartRecordingAsync(CancellationToken.None));
        Assert.True(await recorder.IsRecordingAsync(CancellationToken.None));
        // A second start is refused: the recording already running is not toggled off.
        Assert.False(await recorder.StartRecordingAsync(CancellationToken.None));
        await recorder.StopRecordingAsync(CancellationToken.None);
        Assert.False(await recorder.IsRecordingAsync(CancellationToken.None));
        var file = Assert.Single(Directory.GetFiles(slobs.RecordDir, "*.mp4"));
        Assert.Equal((320, 180, true), Media.Probe(file));
    }

    /// <summary>
    /// Rows: "none" is silent even with a song; "game" keeps the clip's sound without songs;
    /// "music" has sound only when the folder holds a song.
    /// </summary>
    [Theory]
    [InlineData("none", true, false)]
    [InlineData("game", false, true)]
    [InlineData("music", true, true)]
    [InlineData("music", false, false)]
    public async Task ExporterAppliesTheAudioRule(string audio, bool withSong, bool expectSound)
    {
        var dir = Media.TempDir();
        var music = Path.Combine(dir, "musica");
        Directory.CreateDirectory(music);
        // A one-second sine tone serves as the only song.
        if (withSong) Media.Ffmpeg("-f", "lavfi", "-i", "sine=frequency=660:duration=1", Path.Combine(music, "song.mp3"));
        var input = Media.Clip(dir, "160x90", 1, audio: true);
        var exporter = new VideoExporter(new ClipSettings { Audio = audio, MusicDir = music, VideoEncoder = "cpu",
            ExportQuality = "normal", Watermark = false });
        var output = Path.Combine(dir, "square", "c.mp4");

        // Each key of the dictionary is a format and its value the output path; the text has two
        // lines.
        var done = await exporter.ExportAsync(input, new Dictionary<string, string> { ["square"] = output },
            "Ana adelanta a Bea\nV1 · P1", _ => { }, CancellationToken.None);

        Assert.Equal(output, done["square"]);
        // The square format is 1080 by 1080 whatever the input size.
        Assert.Equal((1080, 1080, expectSound), Media.Probe(output));
    }

    [Fact]
    public async Task SummaryPutsATitleCardOverTheCoverFrameBeforeTheClips()
    {
        var dir = Media.TempDir();
        var clip = Media.Clip(dir, "160x90", 1, audio: true);
        var exporter = new VideoExporter(new ClipSettings { VideoEncoder = "cpu", ExportQuality = "normal" });
        var cover = Path.Combine(dir, "cover.png");
        // The cover is the frame at 0.5 s of the clip.
        Assert.True(await exporter.ExtractFrameAsync(clip, 0.5, cover, CancellationToken.None));

        var output = Path.Combine(dir, "resumen.mp4");
        // Two clips, two title lines and the cover; the summary keeps the clips' 160 by 90 size.
        Assert.True(await exporter.BuildSummaryAsync([clip, clip], ["Carrera", "Spa"], output, CancellationToken.None, cover));
        Assert.Equal((160, 90, true), Media.Probe(output));
        // Three seconds of title, then the two clips of one second.
        Assert.Contains("Duration: 00:00:05", Media.Ffmpeg("-i", output));
    }

    [Fact]
    public async Task WithoutFfmpegOnlyThePcFormatIsMadeAsACopy()
    {
        var dir = Media.TempDir();
        var input = Media.Clip(dir, "160x90", 1, audio: false);
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH points only to the temp folder and FfmpegPath to a file that does not exist, so
        // ffmpeg cannot be found either way.
        Environment.SetEnvironmentVariable("PATH", dir);
        try
        {
            var exporter = new VideoExporter(new ClipSettings { FfmpegPath = Path.Combine(dir, "no-ffmpeg") });
            Assert.False(exporter.HasFfmpeg);
            var outputs = new Dictionary<string, string>
            {
                ["vertical"] = Path.Combine(dir, "vertical", "c.mp4"),
                ["pc"] = Path.Combine(dir, "pc", "c.mp4"),
            };
            var done = await exporter.ExportAsync(input, outputs, "", _ => { }, CancellationToken.None);
            // Of the two formats only "pc" is produced, as a byte-for-byte copy of the input.
            Assert.Equal(["pc"], done.Keys);
            Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(outputs["pc"]));
            // The summary needs ffmpeg, so it is refused.
            Assert.False(await exporter.BuildSummaryAsync([outputs["pc"]], ["t"], Path.Combine(dir, "r.mp4"), CancellationToken.None));
        }
        finally
        {
            // PATH is process-wide, so it is restored even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}

/// <summary>The rules the replay scan and the clip choice rest on.</summary>
public class ClipRulesTests
{
    /// <summary>
    /// Car indexes to driver names for the detector.
    /// </summary>
    private static readonly Dictionary<int, string> Names = new() { [0] = "Ana", [1] = "Bea" };

    [Fact]
    public void DetectorConfirmsAHeldPassFromTheFirstAttemptAndIgnoresASwapBack()
    {
        var detector = new TelemetryEventDetector(Names, detectOvertakes: true, detectOffTracks: false);
        for (double t = 0; t <= 14; t += 0.5)
        {
            // Car 0 runs 0.01 lap behind, pokes ahead at 2 s and drops back, then passes for good at 10 s.
            var gap = t == 2 ? 0.005 : t < 10 ? -0.01 : t == 10 ? 0.005 : 0.01;
            detector.Feed(t, [1, 1], [(float)(0.5 + gap), 0.5f], [3, 3], [false, false]);
        }
        // One overtake: it dates from the first attempt at 2 s and is confirmed at 10 s, and the
        // swap back at 2.5 s makes no second event.
        var pass = Assert.Single(detector.Events);
        Assert.Equal(("overtake", 2.0, 10.0, 0), (pass.Type, pass.Time, pass.EndTime!.Value, pass.FocusCar!.Value));
        Assert.Equal([0, 1], pass.Cars);
    }

    /// <summary>
    /// The cars given as params become the event's Cars list; Description is just the type.
    /// </summary>
    private static ClipEvent At(string type, double time, int session = 0, params int[] cars)
        => new() { Type = type, Time = time, SessionNum = session, Cars = [.. cars], Description = type };

    [Fact]
    public void SelectionMergesCloseMomentsAndSpreadsTheLimitAfterTheStart()
    {
        // Window 4: the contact at 103 falls within 4 s of the overtake at 100 in the same session
        // and is merged into it; the off-track at 102 is in session 1 and stays apart; the race
        // start at 99 stays its own moment.
        var merged = EventSelection.MergeClose([At("overtake", 100, 0, 0, 1), At("race_start", 99),
            At("contact", 103, 0, 1, 2), At("off_track", 102, 1, 3)], window: 4);
        Assert.Equal(["race_start", "overtake", "off_track"], merged.Select(e => e.Type));
        // The merged moment holds the cars of both events, 0 and 1 plus 2.
        Assert.Equal([0, 1, 2], merged[1].Cars);
        Assert.Equal("overtake (+1 más)", merged[1].Description);

        // Ten overtakes at 0, 60, …, 540 s and a race start at 5 s.
        var events = Enumerable.Range(0, 10).Select(i => At("overtake", i * 60)).Append(At("race_start", 5)).ToList();
        var chosen = EventSelection.Select(events, maxClips: 5);
        // With five slots the start comes first, then overtakes 0, 3, 6 and 9, spread over the
        // race: 0, 180, 360 and 540 s.
        Assert.Equal([5.0, 0, 180, 360, 540], chosen.Select(e => e.Time));
        Assert.Empty(EventSelection.Select(events, 0));
    }

    [Fact]
    public void ScopeMineKeepsThePlayersMomentsInTheChosenRole()
    {
        // At 10 s car 0 passes 1, at 20 s car 1 passes 0, at 30 s car 1 passes 2; the race start
        // has no cars.
        var events = new[] { At("overtake", 10, 0, 0, 1), At("overtake", 20, 0, 1, 0), At("overtake", 30, 0, 1, 2),
            At("race_start", 0) };
        var made = EventSelection.FilterScope(events, "mine", playerCarIdx: 0, overtakeRole: "made");
        // Role "made" keeps only the pass car 0 made, plus the race start, in input order.
        Assert.Equal([10.0, 0], made.Select(e => e.Time));
        var classOnly = EventSelection.FilterScope(events, "class", 0, classes: new Dictionary<int, int> { [0] = 1, [1] = 1, [2] = 2 });
        // Cars 0 and 1 are in class 1 like the player, car 2 in class 2: the pass involving car 2
        // is dropped.
        Assert.Equal([10.0, 20, 0], classOnly.Select(e => e.Time));
    }

    [Fact]
    public void ClipWindowsFitTheMomentAndTheTape()
    {
        var s = new ClipSettings { DurationOvertake = 20, BattleMaxDuration = 40, MinClipDuration = 5 };
        var pass = new ClipEvent { Type = "overtake", Time = 100, EndTime = 104 };
        var (start, end) = ClipPlanning.Window(pass, s)!.Value;
        // The 20 s overtake length is laid around the 100–104 s pass, two thirds before and one
        // third after: 100 − 13.33 = 86.67 and 104 + 6.67 = 110.67, 24 s in all.
        Assert.Equal((86.67, 110.67), (Math.Round(start, 2), Math.Round(end, 2)));
        pass.TapeEnd = 105;
        // With the tape ending at 105 the end is clamped there and the 24 s window moves back to
        // start at 81.
        Assert.Equal((81.0, 105.0), ClipPlanning.Window(pass, s)!.Value);
        var battle = new ClipEvent { Type = "battle", Time = 100, EndTime = 120 };
        // A 20 s battle gets 3 s on each side: 97 to 123, within the 40 s maximum.
        Assert.Equal((97.0, 123.0), ClipPlanning.Window(battle, s)!.Value);
        // The tape is only 3 s long, below MinClipDuration of 5, and the test expects no window.
        Assert.Null(ClipPlanning.Window(new ClipEvent { Type = "off_track", Time = 2, TapeStart = 0, TapeEnd = 3 }, s));
    }

    [Fact]
    public void GreenAndLineCrossingsAreNarrowedDownOnTheTape()
    {
        // The value changes from 3 to 4 at 37.3 s; the search narrows it to within half a second;
        // a value that never changes gives null.
        Assert.InRange(RaceLogic.FindGreen(t => t < 37.3 ? 3 : 4, 0, 120)!.Value, 37.3, 37.8);
        Assert.Null(RaceLogic.FindGreen(_ => 4, 0, 120));

        // Cars 0 and 1 cross the line at 10 s and 15 s, car 2 at 50 s.
        IReadOnlyList<float> Pcts(double t) => new[] { 0.9, 0.85, 0.5 }.Select(p => (float)((p + 0.01 * t) % 1)).ToArray();
        // Car 0 alone, one car needed: its crossing at 10 s is found within 0.3 s.
        Assert.InRange(RaceLogic.FindFirstCrossing(Pcts, [0], 0, 120, minCars: 1)!.Value, 10, 10.3);
        // A pack of three closes at 50 s: the two early cars, more than 10 s ahead, are left out.
        Assert.InRange(RaceLogic.FindFirstCrossing(Pcts, [0, 1, 2], 0, 120, minCars: 3)!.Value, 50, 50.3);
        // Car 2 only reaches 0.9 by 40 s, so there is no crossing in the range.
        Assert.Null(RaceLogic.FindFirstCrossing(Pcts, [2], 0, 40));
    }

    [Fact]
    public void TapeBoundsSpanSessions()
    {
        var tape = new TapeBounds { StartSession = 0, StartTime = 100, EndSession = 2, EndTime = 50 };
        // Session 1 lies wholly inside; 99 s in session 0 is before the start and 51 s in session
        // 2 after the end; the end time 50 itself is inside.
        Assert.Equal([true, false, false, true], new[] { tape.Contains(1, 0), tape.Contains(0, 99), tape.Contains(2, 51), tape.Contains(2, 50) });
        // Session 0 is limited from 100 s with no end, session 1 not at all, session 2 up to 50 s.
        Assert.Equal([(100.0, (double?)null), (0, null), (0, 50)], new[] { tape.SessionLimits(0), tape.SessionLimits(1), tape.SessionLimits(2) });
    }

    [Fact]
    public void LiveEventLogIsSavedLoadedAndPruned()
    {
        var dir = Media.TempDir();
        var log = new LiveEventLog { SubSessionId = 42 };
        log.GetOrAddSession(3, isRace: true).Events.Add(At("overtake", 12, 3, 0, 1));
        log.Save(dir);
        var loaded = LiveEventLog.Load(42, dir)!;
        Assert.Equal([0, 1], loaded.Session(3)!.Events.Single().Cars);
        Assert.True(loaded.Session(3)!.IsRace);

        // The log for 42 is made 31 days old, so pruning at 30 days removes it and keeps the new
        // one for 43.
        File.SetLastWriteTimeUtc(LiveEventLog.PathFor(42, dir), DateTime.UtcNow.AddDays(-31));
        new LiveEventLog { SubSessionId = 43 }.Save(dir);
        LiveEventLog.Prune(30, dir);
        Assert.Null(LiveEventLog.Load(42, dir));
        Assert.NotNull(LiveEventLog.Load(43, dir));
        // A file that is not valid JSON loads as null instead of throwing.
        File.WriteAllText(LiveEventLog.PathFor(43, dir), "{roto");
        Assert.Null(LiveEventLog.Load(43, dir));
    }

    [Fact]
    public void ClipSettingsRoundTripAndBadValuesFallBack()
    {
        var ini = Path.Combine(Media.TempDir(), "ixterel.ini");
        var service = new ClipSettingsService(ini);
        var s = service.Load();
        s.ObsPort = 4460;
        s.OutputFormats = ["square", "pc"];
        s.BattleMaxGap = 0.35;
        // An empty camera group list is saved and read back as empty, not replaced by the default.
        s.PreferredCameraGroups = [];
        s.DurationOvertake = 12;
        service.Save(s);
        var back = service.Load();
        Assert.Equal((4460, 0.35, 12), (back.ObsPort, back.BattleMaxGap, back.DurationOvertake));
        Assert.Equal(["square", "pc"], back.OutputFormats);
        Assert.Empty(back.PreferredCameraGroups);

        // The ini is written directly in its Clips section to put in values Save would never
        // write.
        var raw = new EvsaZo.Services.IniFile(ini);
        raw.Write("Clips", "settings_version", "1");
        raw.Write("Clips", "max_clips", "muchos");
        raw.Write("Clips", "audio", "altavoz");
        raw.Write("Clips", "output_formats", "");
        var bad = service.Load();
        var d = new ClipSettings();
        // The non-numeric max_clips gives the default, the unknown audio gives "music", and the 12
        // saved earlier is not kept: the test expects the default once settings_version reads 1.
        Assert.Equal((d.MaxClips, "music", d.DurationOvertake), (bad.MaxClips, bad.Audio, bad.DurationOvertake));
        // An empty output_formats gives the default formats.
        Assert.Equal(d.OutputFormats, bad.OutputFormats);
    }
}
