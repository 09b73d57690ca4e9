/*
 * Records live race events from the connected session into a stored log for each subsession, and
 * ignores telemetry while a replay file or replay playback is active. Session updates rebuild
 * driver names, car classes and the race session numbers. When the subsession or the set of cars
 * changes, the old recording is saved and a new LiveEventRecording is created. Telemetry,
 * throttled to one sample per 250 ms, is copied into fixed arrays and handed to that recording.
 * The recording is saved when it is dirty and the save interval has passed, and also on
 * disconnect. One lock guards the state shared by the event handlers.
 */
using EvsaZo.Providers;
using EvsaZo.Services;
using HerboldRacing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EvsaZo.Clips
{
    /// <summary>
    /// Graba los eventos en directo de la sesión conectada y los guarda cada cierto tiempo y al
    /// desconectar. No graba mientras se reproduce una repetición.
    /// </summary>
    public sealed class LiveEventRecorder
    {
        public static LiveEventRecorder Instance { get; } = new();
        private static readonly TimeSpan SampleInterval = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan SaveInterval = TimeSpan.FromSeconds(10);
        private const int MaxCars = 64;

        private IRacingSession? _session;
        private Dictionary<int, string> _names = new();
        private HashSet<int> _raceSessions = new();
        private int _subsession;
        private LiveEventRecording? _recording;
        private bool _isReplayFile;
        private DateTime _lastSample, _lastSave;
        private readonly object _lock = new();

        private LiveEventRecorder() { }

        public void Initialize(IRacingSession session)
        {
            // Calls after the first are ignored, so each handler is attached only once.
            if (_session != null) return;
            _session = session;
            session.OnSessionUpdated += OnSessionUpdated;
            session.OnTelemetryUpdated += OnTelemetryUpdated;
            session.OnConnectionStateChanged += connected => { if (!connected) Flush(); };
            // Pruning runs in the background and is not awaited.
            _ = Task.Run(() => LiveEventLog.Prune());
        }

        private void OnSessionUpdated(IRacingSdkSessionInfo info)
        {
            if (info?.DriverInfo?.Drivers == null || info.WeekendInfo == null) return;
            lock (_lock)
            {
                _isReplayFile = string.Equals(info.WeekendInfo.SimMode, "replay", StringComparison.OrdinalIgnoreCase);
                // Any session whose type contains "race", ignoring case, counts as a race; Sample
                // receives this as its isRace flag.
                _raceSessions = (info.SessionInfo?.Sessions ?? new List<IRacingSdkSessionInfo.SessionInfoModel.SessionModel>())
                    .Where(s => (s.SessionType ?? "").Contains("race", StringComparison.OrdinalIgnoreCase))
                    .Select(s => s.SessionNum).ToHashSet();
                var names = new Dictionary<int, string>();
                var classes = new Dictionary<int, int>();
                foreach (var d in info.DriverInfo.Drivers)
                {
                    // Pace cars, spectators and negative car indexes are skipped, so names and
                    // classes cover only competing cars.
                    if (d.CarIsPaceCar != 0 || d.IsSpectator != 0 || d.CarIdx < 0) continue;
                    if (string.Equals(d.UserName, "Pace Car", StringComparison.OrdinalIgnoreCase)) continue;
                    // A blank user name falls back to "#" plus the car number.
                    names[d.CarIdx] = string.IsNullOrWhiteSpace(d.UserName) ? "#" + d.CarNumber : d.UserName.Trim();
                    classes[d.CarIdx] = d.CarClassID;
                }

                var subsession = info.WeekendInfo.SubSessionID;
                // Name changes alone keep the current recording; only a new subsession id, a
                // missing recording or a different set of car indexes replaces it.
                if (subsession != _subsession || _recording == null || !names.Keys.ToHashSet().SetEquals(_names.Keys))
                {
                    // Events still pending in the outgoing recording are saved before it is
                    // replaced.
                    FlushLocked();
                    _subsession = subsession;
                    _names = names;
                    var settings = new ClipSettingsService().Load();
                    // Events already recorded for the same subsession carry over; otherwise the
                    // stored log is loaded, or an empty one is created.
                    var log = _recording?.Log is { } previous && previous.SubSessionId == subsession
                        ? previous : LiveEventLog.Load(subsession) ?? new LiveEventLog { SubSessionId = subsession };
                    // A subsession id of zero or less gives no recording, so telemetry is ignored
                    // until a positive id arrives.
                    _recording = subsession > 0
                        ? new LiveEventRecording(log, names, settings.BattleMaxGap, settings.BattleMinSeconds, settings.IncludeContacts,
                            RaceLogic.TrackMeters(info.WeekendInfo.TrackLength), classes)
                        : null;
                }
            }
        }

        private void OnTelemetryUpdated(IRacingSdkData data)
        {
            // The throttle check and timestamp run outside the lock and outside the try block.
            if (_session == null || DateTime.Now - _lastSample < SampleInterval) return;
            _lastSample = DateTime.Now;
            try
            {
                lock (_lock)
                {
                    if (_recording == null || _isReplayFile || _session.IsReplayPlaying) return;
                    var sessionNum = Convert.ToInt32(data.GetValue("SessionNum", 0));
                    var state = Convert.ToInt32(data.GetValue("SessionState", 0));
                    var t = Convert.ToDouble(data.GetValue("SessionTime", 0));
                    // The arrays are sized to MaxCars (64), so car indexes from 64 upward are
                    // never read.
                    var laps = new int[MaxCars]; var pcts = new float[MaxCars]; var surfaces = new int[MaxCars];
                    var pits = new bool[MaxCars]; var est = new float[MaxCars]; var positions = new int[MaxCars];
                    var steer = new float[MaxCars];
                    data.GetIntArray("CarIdxLap", laps, 0, MaxCars);
                    data.GetFloatArray("CarIdxLapDistPct", pcts, 0, MaxCars);
                    data.GetIntArray("CarIdxTrackSurface", surfaces, 0, MaxCars);
                    data.GetBoolArray("CarIdxOnPitRoad", pits, 0, MaxCars);
                    data.GetFloatArray("CarIdxEstTime", est, 0, MaxCars);
                    data.GetIntArray("CarIdxPosition", positions, 0, MaxCars);
                    data.GetFloatArray("CarIdxSteer", steer, 0, MaxCars);

                    _recording.Sample(sessionNum, _raceSessions.Contains(sessionNum), t, state,
                        laps, pcts, surfaces, pits, est, positions, steer);
                    // _lastSave starts at DateTime's default value, so the first dirty sample
                    // saves immediately; after that, saves happen at most every ten seconds.
                    if (_recording.Dirty && DateTime.Now - _lastSave > SaveInterval) FlushLocked();
                }
            }
            catch (Exception ex) { AppLogger.Log("[Clips] Error grabando momentos en directo: " + ex.Message); }
        }

        public void Flush() { lock (_lock) FlushLocked(); }

        private void FlushLocked()
        {
            // A missing or clean recording writes nothing.
            if (_recording == null || !_recording.Dirty) return;
            // Dirty is cleared only after a successful save; if the save fails, _lastSave is not
            // updated, so the next sample tries again.
            try { _recording.Log.Save(); _recording.Dirty = false; _lastSave = DateTime.Now; }
            catch (Exception ex) { AppLogger.Log("[Clips] No se han podido guardar los momentos en directo: " + ex.Message); }
        }
    }
}
