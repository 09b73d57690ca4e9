using EvsaZo.Clips;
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
            return Task.FromResult<ClipReviewResult?>(new ClipReviewResult(request.Preselected, true, ["Mi carrera"]));
        });
        var produced = await job.RunAsync(CancellationToken.None);

        var overtake = Assert.Single(asked!.Candidates);
        Assert.Equal("overtake", overtake.Type);
        Assert.Equal([0, 1], overtake.Cars);
        var clip = Assert.Single(produced, p => Path.GetFileName(p).StartsWith("clip_"));
        Assert.Equal((1080, 1920, false), Media.Probe(clip));
        var summary = Assert.Single(produced, p => Path.GetFileName(p).StartsWith("resumen_"));
        Assert.Equal("vertical", Path.GetFileName(Path.GetDirectoryName(summary)));
        Assert.Contains(steps, s => s.Step == "scene" && s.Message.Contains("Escena"));
        Assert.Equal("done", steps[^1].Step);
    }

    [Fact]
    public async Task StreamlabsRecorderAuthenticatesSwitchesSceneAndRecordsAFile()
    {
        using var slobs = new RecorderStandIn("slobs", "token");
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
        if (withSong) Media.Ffmpeg("-f", "lavfi", "-i", "sine=frequency=660:duration=1", Path.Combine(music, "song.mp3"));
        var input = Media.Clip(dir, "160x90", 1, audio: true);
        var exporter = new VideoExporter(new ClipSettings { Audio = audio, MusicDir = music, VideoEncoder = "cpu",
            ExportQuality = "normal", Watermark = false });
        var output = Path.Combine(dir, "square", "c.mp4");

        var done = await exporter.ExportAsync(input, new Dictionary<string, string> { ["square"] = output },
            "Ana adelanta a Bea\nV1 · P1", _ => { }, CancellationToken.None);

        Assert.Equal(output, done["square"]);
        Assert.Equal((1080, 1080, expectSound), Media.Probe(output));
    }

    [Fact]
    public async Task WithoutFfmpegOnlyThePcFormatIsMadeAsACopy()
    {
        var dir = Media.TempDir();
        var input = Media.Clip(dir, "160x90", 1, audio: false);
        var path = Environment.GetEnvironmentVariable("PATH");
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
            Assert.Equal(["pc"], done.Keys);
            Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(outputs["pc"]));
            Assert.False(await exporter.BuildSummaryAsync([outputs["pc"]], ["t"], Path.Combine(dir, "r.mp4"), CancellationToken.None));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
