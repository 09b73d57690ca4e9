using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HerboldRacing;

namespace EvsaZo.Clips;

// Thin REPLAY-ONLY wrapper over HerboldRacing.IRSDKSharper.
//
// irsdk's shared memory reflects the *replay* session when the sim is in
// replay playback. Session info is parsed by the library and signalled via
// OnSessionInfo, so Connect() waits for that event before returning.
public sealed class ReplaySdk : IDisposable
{
    private const int MaxCars = 64;

    private readonly IRSDKSharper _irsdk = new IRSDKSharper(false);
    private readonly ManualResetEventSlim _sessionInfoReady = new ManualResetEventSlim(false);

    private ReplaySdk()
    {
        // The event only marks that session info has arrived at least once; Connect also checks
        // SessionInfo is non-null before trusting it.
        _irsdk.OnSessionInfo += () => _sessionInfoReady.Set();
    }

    // Starts the connection, then polls until it is connected and session
    // info is available (OnSessionInfo + non-null SessionInfo) or the
    // timeout elapses. Returns null on timeout or cancellation.
    public static ReplaySdk Connect(TimeSpan timeout, CancellationToken token)
    {
        var sdk = new ReplaySdk();
        sdk._irsdk.Start();

        DateTime until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until && !token.IsCancellationRequested)
        {
            // All three conditions must hold together; being connected alone does not mean session
            // info has been parsed.
            if (sdk._irsdk.IsConnected && sdk._sessionInfoReady.IsSet
                && sdk.SessionInfo != null)
                return sdk;
            Thread.Sleep(100);
        }

        // On timeout or cancellation the half-started connection is stopped here, so callers only
        // ever own a connected instance.
        sdk.Dispose();
        return null;
    }

    public void Dispose()
    {
        // Stop is allowed to fail so the event handle is still disposed.
        try { _irsdk.Stop(); } catch { }
        _sessionInfoReady.Dispose();
    }

    private IRacingSdkData Data => _irsdk.Data;
    public IRacingSdkSessionInfo SessionInfo => Data?.SessionInfo;
    public bool IsConnected => _irsdk.IsConnected;

    // ---- raw telemetry reads ------------------------------------------------

    private int ReadInt(string name)
    {
        // Every read returns a fallback instead of throwing when the variable is missing or not
        // yet available: 0 here, NaN for doubles, false for bools.
        try { return Convert.ToInt32(Data.GetValue(name, 0)); }
        catch { return 0; }
    }

    private double ReadDouble(string name)
    {
        try { return Convert.ToDouble(Data.GetValue(name, 0)); }
        catch { return double.NaN; }
    }

    private bool ReadBool(string name)
    {
        try { return Convert.ToBoolean(Data.GetValue(name, 0)); }
        catch { return false; }
    }

    public int ReplayFrameNum => ReadInt("ReplayFrameNum");
    public int ReplaySessionNum => ReadInt("ReplaySessionNum");
    public double ReplaySessionTime => ReadDouble("ReplaySessionTime");
    public int ReplayPlaySpeed => ReadInt("ReplayPlaySpeed");
    public int SessionState => ReadInt("SessionState");
    public bool IsOnTrack => ReadBool("IsOnTrack");
    public int CamCarIdx => ReadInt("CamCarIdx");

    public int[] CarIdxLap()
    {
        // Arrays always have MaxCars entries indexed by CarIdx, whether or not that many cars are
        // present.
        var a = new int[MaxCars];
        Data.GetIntArray("CarIdxLap", a, 0, MaxCars);
        return a;
    }

    public float[] CarIdxLapDistPct()
    {
        var a = new float[MaxCars];
        Data.GetFloatArray("CarIdxLapDistPct", a, 0, MaxCars);
        return a;
    }
    public int[] CarIdxTrackSurface()
    {
        var a = new int[MaxCars];
        Data.GetIntArray("CarIdxTrackSurface", a, 0, MaxCars);
        return a;
    }
    public bool[] CarIdxOnPitRoad()
    {
        var a = new bool[MaxCars];
        Data.GetBoolArray("CarIdxOnPitRoad", a, 0, MaxCars);
        return a;
    }
    public float[] CarIdxEstTime()
    {
        var a = new float[MaxCars];
        Data.GetFloatArray("CarIdxEstTime", a, 0, MaxCars);
        return a;
    }
    public int[] CarIdxPosition()
    {
        var a = new int[MaxCars];
        Data.GetIntArray("CarIdxPosition", a, 0, MaxCars);
        return a;
    }
    public int[] CarIdxClassPosition()
    {
        var a = new int[MaxCars];
        Data.GetIntArray("CarIdxClassPosition", a, 0, MaxCars);
        return a;
    }
    public float[] CarIdxSteer()
    {
        var a = new float[MaxCars];
        Data.GetFloatArray("CarIdxSteer", a, 0, MaxCars);
        return a;
    }

    // ---- session-info queries ----------------------------------------------

    public int? PlayerCarIdx => SessionInfo?.DriverInfo?.DriverCarIdx;
    public double? DriverCarEstLapTime => SessionInfo?.DriverInfo?.DriverCarEstLapTime;

    // CarIdx -> display name (user name, else #number), pace car excluded.
    public Dictionary<int, string> CarNames()
    {
        var names = new Dictionary<int, string>();
        var drivers = SessionInfo?.DriverInfo?.Drivers
                      ?? new List<IRacingSdkSessionInfo.DriverInfoModel.DriverModel>();
        foreach (var d in drivers)
        {
            // The pace car is recognised either by its flag or by its user name, and it is left
            // out of names and classes alike.
            if (d.CarIsPaceCar != 0
                || string.Equals(d.UserName, "Pace Car", StringComparison.OrdinalIgnoreCase))
                continue;
            // A blank user name falls back to the car number, e.g. "#42"; a later entry with the
            // same CarIdx overwrites an earlier one.
            names[d.CarIdx] = string.IsNullOrWhiteSpace(d.UserName)
                ? "#" + d.CarNumber : d.UserName.Trim();
        }
        return names;
    }

    public Dictionary<int, int> CarClasses()
    {
        var classes = new Dictionary<int, int>();
        var drivers = SessionInfo?.DriverInfo?.Drivers
                      ?? new List<IRacingSdkSessionInfo.DriverInfoModel.DriverModel>();
        foreach (var d in drivers)
        {
            if (d.CarIsPaceCar != 0
                || string.Equals(d.UserName, "Pace Car", StringComparison.OrdinalIgnoreCase))
                continue;
            classes[d.CarIdx] = d.CarClassID;
        }
        return classes;
    }

    public string TrackName
    {
        get
        {
            var wi = SessionInfo?.WeekendInfo;
            if (wi == null) return "";
            string cfg = wi.TrackConfigName;
            // The layout name is appended only when one exists, e.g. "Track · Layout"; otherwise
            // just the display name, or empty when none.
            return string.IsNullOrWhiteSpace(cfg)
                ? wi.TrackDisplayName ?? "" : (wi.TrackDisplayName + " · " + cfg);
        }
    }
    public double? TrackMeters => RaceLogic.TrackMeters(SessionInfo?.WeekendInfo?.TrackLength);
    public string EventDate => SessionInfo?.WeekendInfo?.WeekendOptions?.Date ?? "";

    public List<ReplaySession> Sessions() =>
        RaceLogic.ClassifySessions(
            (SessionInfo?.SessionInfo?.Sessions
             ?? new List<IRacingSdkSessionInfo.SessionInfoModel.SessionModel>())
            .Select(s => (s.SessionNum, s.SessionType ?? "", s.SessionName ?? "")));

    // ---- replay control -----------------------------------------------------

    // Waits until a replay frame move is observed (ReplayFrameNum != baseline).
    private bool WaitFrameChange(int baseline, TimeSpan timeout)
    {
        DateTime until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            if (ReplayFrameNum != baseline)
                return true;
            Thread.Sleep(50);
        }
        return false;
    }

    // Play speed 0 = paused.
    public void Pause() => _irsdk.ReplaySetPlaySpeed(0, false);

    // Determines the tape's bounds: pauses, jumps to the end and then to the
    // start, reading session number and time after each move has settled.
    // Returns null when the session time can't be read.
    public TapeBounds ReadTapeBounds()
    {
        Pause();

        int baseline = ReplayFrameNum;
        // Baseline is taken before the search so WaitFrameChange sees the move; a timeout is
        // ignored here because at the end of the tape already the frame never changes, and the NaN
        // check below is what rejects a bad read.
        _irsdk.ReplaySearch(IRacingSdkEnum.RpySrchMode.ToEnd);
        WaitFrameChange(baseline, TimeSpan.FromSeconds(5));
        // The search can report a frame move before the session number and time catch up, so this
        // pause lets those reads settle; reading straight away can return the pre-seek values.
        Thread.Sleep(500);
        int endSession = ReplaySessionNum;
        double endTime = ReplaySessionTime;

        baseline = ReplayFrameNum;
        _irsdk.ReplaySearch(IRacingSdkEnum.RpySrchMode.ToStart);
        WaitFrameChange(baseline, TimeSpan.FromSeconds(5));
        Thread.Sleep(500);
        int startSession = ReplaySessionNum;
        double startTime = ReplaySessionTime;

        // ReadDouble yields NaN when the variable can't be read, so a NaN at either end means the
        // bounds are unknown rather than zero.
        if (double.IsNaN(endTime) || double.IsNaN(startTime))
            return null;
        return new TapeBounds
        {
            StartSession = startSession, StartTime = startTime,
            EndSession = endSession, EndTime = endTime,
        };
    }

    // Pauses and searches to the given session time, then polls until the
    // playhead is in that session and within tolerance of the time.
    // Returns false on timeout.
    public bool Seek(int session, double time, double tolerance = 1.0, double timeoutSeconds = 10)
    {
        Pause();
        // Session time is passed in whole milliseconds, truncated: 12.3456 s becomes 12345 ms,
        // which the default 1.0 s tolerance easily absorbs.
        _irsdk.ReplaySearchSessionTime(session, (int)(time * 1000));

        DateTime until = DateTime.UtcNow + TimeSpan.FromSeconds(timeoutSeconds);
        while (DateTime.UtcNow < until)
        {
            // Both checks are needed: the same session time can occur in another session, so
            // matching time alone could accept the wrong session.
            if (ReplaySessionNum == session && Math.Abs(ReplaySessionTime - time) <= tolerance)
                return true;
            Thread.Sleep(100);
        }
        return false;
    }

    // Resume playback at the given speed (1 = real time). Verifies by reading
    // ReplayPlaySpeed back and reapplies until it is confirmed or the
    // timeout elapses.
    public bool Play(int speed = 1, double timeoutSeconds = 3)
    {
        DateTime until = DateTime.UtcNow + TimeSpan.FromSeconds(timeoutSeconds);
        while (DateTime.UtcNow < until)
        {
            // The speed is reapplied every 0.5 s rather than once, since a single request may not
            // take; with the default 3 s timeout that is up to six attempts.
            _irsdk.ReplaySetPlaySpeed(speed, false);
            DateTime inner = DateTime.UtcNow;
            while ((DateTime.UtcNow - inner).TotalSeconds < 0.5)
            {
                if (ReplayPlaySpeed == speed)
                    return true;
                Thread.Sleep(50);
            }
        }
        return false;
    }

    // Advances to the next incident using the sim's own incident search,
    // waits for the frame move, then returns the car the camera went to,
    // session and session time read after the move. Returns null at the boundary.
    public (int CarIdx, int Session, double Time)? NextIncident()
    {
        int baseline = ReplayFrameNum;
        _irsdk.ReplaySearch(IRacingSdkEnum.RpySrchMode.NextIncident);
        // The sim leaves the frame unchanged when there is no further incident, so a frame that
        // never moves within 10 s is treated as the end of the tape.
        if (!WaitFrameChange(baseline, TimeSpan.FromSeconds(10)))
            return null;       // boundary reached
        Thread.Sleep(300);     // let the session/time readbacks settle
        return (CamCarIdx, ReplaySessionNum, ReplaySessionTime);
    }

    // Hides the sim UI for clean captures; disposing the result restores the
    // previous camera state. Does nothing when the UI is already hidden.
    public IDisposable HideUi()
    {
        var original = (IRacingSdkEnum.CameraState)ReadInt("CamCameraState");
        // If the UI is already hidden the returned restore does nothing, so disposing it never
        // shows a UI the caller didn't hide.
        if (original.HasFlag(IRacingSdkEnum.CameraState.UIHidden))
            return new Restore(() => { });
        // Only the UIHidden flag is added; the other camera-state bits are kept so the restore can
        // put back exactly the original value.
        _irsdk.CamSetState(original | IRacingSdkEnum.CameraState.UIHidden);
        Thread.Sleep(300);
        return new Restore(() =>
        {
            // Restore runs from Dispose, which may happen after the connection is gone, so
            // failures are swallowed rather than thrown from Dispose.
            try { _irsdk.CamSetState(original); } catch { }
        });
    }

    private sealed class Restore : IDisposable
    {
        private Action _action;
        public Restore(Action action) { _action = action; }
        /// <summary>
        /// The action is cleared after running, so disposing twice restores the camera state only
        /// once.
        /// </summary>
        public void Dispose() { _action?.Invoke(); _action = null; }
    }

    // Group preference: the first of preferredGroups present in the session
    // (camera 0), else whatever the sim currently has active (read live from
    // CamGroupNumber/CamCameraNumber).
    public bool SwitchCamera(int? carIdx, IReadOnlyList<string> preferredGroups)
    {
        if (carIdx == null) return false;
        var driver = SessionInfo?.DriverInfo?.Drivers
            ?.FirstOrDefault(d => d.CarIdx == carIdx);
        if (driver == null) return false;

        var groups = SessionInfo?.CameraInfo?.Groups
                     ?? new List<IRacingSdkSessionInfo.CameraInfoModel.GroupModel>();
        // Preferred groups are tried in the caller's order and the first one present in the
        // session wins; names match case-insensitively.
        var preferredGroup = preferredGroups.Select(name =>
                      groups.FirstOrDefault(g =>
                          string.Equals(g.GroupName, name, StringComparison.OrdinalIgnoreCase)))
                  .FirstOrDefault(g => g != null);

        int groupNum = preferredGroup?.GroupNum ?? ReadInt("CamGroupNumber");
        // A preferred group is used from its camera 0; without one the group and camera currently
        // active in the sim are kept, so only the focused car changes.
        int cameraNum = preferredGroup != null ? 0 : ReadInt("CamCameraNumber");

        // The switch is addressed by the car's raw number, not its CarIdx, so the driver entry is
        // looked up first.
        _irsdk.CamSwitchNum(IRacingSdkEnum.CamSwitchMode.FocusAtDriver,
            driver.CarNumberRaw, groupNum, cameraNum);
        return true;
    }
}
