/*
 * Helpers for the clip tests. RecorderStandIn runs a recorder program from stubs/Recorders as a
 * child process on a free loopback port. Media finds the repository root, makes temp folders, and
 * runs ffmpeg to create test videos and read their size and sound. ClipTape fills the process-wide
 * SimulatorStandIn with a 26 s replay of two cars on one lap, computing every frame from one
 * formula so that the clip code sees a known overtake.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using HerboldRacing;

namespace EvsaZo.Tests.Support;

/// <summary>A recorder stand-in (stubs/Recorders) run as its own process on a free port; disposing ends it.</summary>
public sealed class RecorderStandIn : IDisposable
{
    /// <summary>
    /// Owned by this instance; Dispose kills it with its children.
    /// </summary>
    private readonly Process _process;
    public int Port { get; }
    public string RecordDir { get; }

    /// <param name="name">"obs64" or "slobs", the process names RecorderFactory looks for.</param>
    public RecorderStandIn(string name, string secret)
    {
        // Port 0 lets the system pick a free port. The listener is stopped once the number is
        // read, so the child can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Each instance records into a folder of its own.
        RecordDir = Media.TempDir();
        // Output is redirected so the constructor can wait for the ready line; redirection
        // requires UseShellExecute to be false.
        var psi = new ProcessStartInfo(Path.Combine(Media.RepoRoot, "stubs", "Recorders", name))
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each value as its own argument, so a record path with spaces needs
        // no quoting.
        foreach (var a in new[] { "--port", Port.ToString(), "--record-dir", RecordDir, "--secret", secret })
            psi.ArgumentList.Add(a);
        _process = Process.Start(psi)!;
        // The stand-in says so once it listens.
        _process.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited, so Dispose
        // still works after the recorder ends by itself.
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

public static class Media
{
    /// <summary>
    /// Worked out once, on first use.
    /// </summary>
    public static string RepoRoot { get; } = FindRoot();

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir!.FullName, "stubs"))) dir = dir.Parent;
        return dir.FullName;
    }

    public static string TempDir()
    {
        // A short name of eight hex digits from a new GUID keeps parallel runs apart.
        var dir = Path.Combine(Path.GetTempPath(), "evsazo-clips-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs ffmpeg and returns its log (stderr).</summary>
    public static string Ffmpeg(params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
        // -hide_banner keeps the log short, -nostdin stops ffmpeg from waiting on the console, and
        // -y lets it overwrite the output.
        foreach (var a in new[] { "-hide_banner", "-nostdin", "-y" }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stderr is read to the end before the wait, so a full pipe cannot block ffmpeg.
        var log = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return log;
    }

    /// <summary>A short test pattern of the given size, with a tone when asked.</summary>
    public static string Clip(string dir, string size, double seconds, bool audio)
    {
        var path = Path.Combine(dir, $"in_{Guid.NewGuid():N}.mp4");
        // A synthetic pattern at 15 fps, lasting the given number of seconds.
        var args = new List<string> { "-f", "lavfi", "-i", $"testsrc2=size={size}:rate=15:duration={seconds}" };
        // A second synthetic input adds a tone of the same length, so the output gets an audio
        // stream.
        if (audio) args.AddRange(new[] { "-f", "lavfi", "-i", $"sine=duration={seconds}" });
        args.AddRange(new[] { "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", path });
        // The log is dropped and the path is returned even if ffmpeg failed.
        Ffmpeg(args.ToArray());
        return path;
    }

    /// <summary>Width, height and whether a file has sound, as ffmpeg reads it.</summary>
    public static (int Width, int Height, bool Audio) Probe(string path)
    {
        // With only an input, ffmpeg prints the stream details to stderr and exits without writing
        // anything.
        var log = Ffmpeg("-i", path);
        // The lazy match takes the first W×H after "Video:", so "1280x720" yields 1280 and 720.
        var m = Regex.Match(log, @"Video:.*?(\d{2,5})x(\d{2,5})");
        // A file with no video stream gives 0 × 0.
        return (m.Success ? int.Parse(m.Groups[1].Value) : 0, m.Success ? int.Parse(m.Groups[2].Value) : 0,
            log.Contains("Audio:"));
    }
}

/// <summary>A replay tape of one race: two cars on one lap, car 0 catching and passing car 1.</summary>
public static class ClipTape
{
    /// <summary>
    /// The player is car 0, and its 40 s lap estimate is the factor that At uses for CarIdxEstTime.
    /// </summary>
    public const string Yaml = """
        WeekendInfo:
         TrackDisplayName: Spa
         TrackLength: 6.93 km
         SubSessionID: 505550
         WeekendOptions:
          Date: 2026-12-14
        SessionInfo:
         Sessions:
         - SessionNum: 0
           SessionType: Race
           SessionName: RACE
        CameraInfo:
         Groups:
         - GroupNum: 1
           GroupName: TV1
        DriverInfo:
         DriverCarIdx: 0
         DriverCarEstLapTime: 40
         Drivers:
         - CarIdx: 0
           UserName: Ana
           CarNumber: "1"
           CarNumberRaw: 1
           CarClassID: 1
         - CarIdx: 1
           UserName: Bea
           CarNumber: "2"
           CarNumberRaw: 2
           CarClassID: 1
        """;

    /// <summary>Green at 4 s; car 0 (0.0265 lap/s) passes car 1 (0.025 lap/s) at 13.3 s; the tape ends at 26 s.</summary>
    public static void Load()
    {
        SimulatorStandIn.Reset();
        // The car is set off track, and the camera watches car 0.
        SimulatorStandIn.Set("IsOnTrack", false);
        SimulatorStandIn.Set("CamCarIdx", 0);
        SimulatorStandIn.SetSessionInfo(Yaml);
        var frames = new List<ReplayFrame>();
        // A frame every 0.25 s from 0 to 26 inclusive gives 105 frames.
        for (double t = 0; t <= 26; t += 0.25)
            frames.Add(new ReplayFrame { SessionNum = 0, SessionTime = t, Variables = At(t) });
        SimulatorStandIn.LoadTape(frames);
        // The connect comes last, so the tape is complete by the time the session reads it.
        SimulatorStandIn.Connected = true;
    }

    /// <summary>What the simulator shows at session time t.</summary>
    public static Dictionary<string, object> At(double t)
    {
        // The positions meet where 0.28 + 0.0265t = 0.30 + 0.025t, at t ≈ 13.33. At 13.25 car 1
        // still leads (0.63125 against 0.63113); at 13.5 car 0 leads (0.63775 against 0.6375).
        float p0 = (float)(0.28 + 0.0265 * t), p1 = (float)(0.30 + 0.025 * t);
        return new()
        {
            ["SessionState"] = t < 4 ? 3 : 4,
            ["CarIdxLap"] = Cars(1, 1, -1),
            ["CarIdxLapDistPct"] = Cars(p0, p1, -1f),
            ["CarIdxTrackSurface"] = Cars(3, 3, -1),
            ["CarIdxOnPitRoad"] = Cars(false, false, false),
            ["CarIdxEstTime"] = Cars(p0 * 40, p1 * 40, 0f),
            ["CarIdxPosition"] = p0 > p1 ? Cars(1, 2, 0) : Cars(2, 1, 0),
            ["CarIdxClassPosition"] = p0 > p1 ? Cars(1, 2, 0) : Cars(2, 1, 0),
            ["CarIdxSteer"] = Cars(0f, 0f, 0f),
        };
    }

    /// <summary>
    /// Fills all 64 car slots with the rest value and then sets cars 0 and 1.
    /// </summary>
    private static T[] Cars<T>(T car0, T car1, T rest)
    {
        var a = Enumerable.Repeat(rest, 64).ToArray();
        a[0] = car0;
        a[1] = car1;
        return a;
    }
}
