// Stand-in for the iRacing simulator (not the project's code): it plays the part of the simulator's
// shared memory for the SDK replacement in IRSDKSharper.cs. Tests and runs set it up in code: the
// session YAML with its update counter, telemetry variables by name (values or per-car arrays),
// connected or not, and a replay tape of frames whose cursor the replay and camera calls move.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HerboldRacing
{
    /// <summary>One frame of the replay tape: where it sits and the variables it shows.</summary>
    public class ReplayFrame
    {
        public int SessionNum { get; set; }
        public double SessionTime { get; set; }
        public Dictionary<string, object> Variables { get; set; } = new();
        /// <summary>An incident mark: NextIncident stops here.</summary>
        public bool Incident { get; set; }
    }

    /// <summary>The simulator's shared memory, as one process-wide state.</summary>
    public static class SimulatorStandIn
    {
        private static readonly object Lock = new();
        private static readonly Dictionary<string, object> Variables = new();
        private static List<ReplayFrame> _tape = new();
        private static int _cursor;
        private static double _playSpeed;
        private static double _playFrom;
        private static DateTime _playStarted;

        public static bool Connected { get; set; }
        public static string? SessionInfoYaml { get; private set; }
        /// <summary>Starts above 0 with the first YAML and rises with each new one.</summary>
        public static int SessionInfoUpdate { get; private set; }

        public static void Reset()
        {
            lock (Lock)
            {
                Connected = false;
                SessionInfoYaml = null;
                Variables.Clear();
                _tape = new();
                _cursor = 0;
                _playSpeed = 0;
            }
        }

        public static void SetSessionInfo(string yaml)
        {
            lock (Lock)
            {
                SessionInfoYaml = yaml;
                SessionInfoUpdate++;
            }
        }

        /// <summary>Sets a variable: a single value, or an array of 64 per-car values.</summary>
        public static void Set(string name, object value)
        {
            lock (Lock) Variables[name] = value;
        }

        /// <summary>Loads a replay tape and puts the cursor on its first frame, paused.</summary>
        public static void LoadTape(IEnumerable<ReplayFrame> frames)
        {
            lock (Lock)
            {
                _tape = frames.ToList();
                _cursor = 0;
                _playSpeed = 0;
            }
        }

        /// <summary>Reads a variable; one the simulator does not hold throws.</summary>
        public static object Get(string name, int index)
        {
            lock (Lock)
            {
                Advance();
                object value = ReplayValue(name) ?? Lookup(name)
                    ?? throw new KeyNotFoundException($"Variable '{name}' not found");
                return value is Array array ? array.GetValue(index)! : value;
            }
        }

        private static object? Lookup(string name)
        {
            if (_tape.Count > 0 && _tape[_cursor].Variables.TryGetValue(name, out var fromFrame))
                return fromFrame;
            return Variables.TryGetValue(name, out var value) ? value : null;
        }

        private static object? ReplayValue(string name)
        {
            if (_tape.Count == 0) return null;
            var frame = _tape[_cursor];
            return name switch
            {
                "ReplayFrameNum" => _cursor,
                "ReplaySessionNum" => frame.SessionNum,
                "ReplaySessionTime" => frame.SessionTime,
                "SessionNum" => frame.Variables.GetValueOrDefault("SessionNum", frame.SessionNum),
                "SessionTime" => frame.Variables.GetValueOrDefault("SessionTime", frame.SessionTime),
                "ReplayPlaySpeed" => (int)_playSpeed,
                _ => null,
            };
        }

        /// <summary>Moves the cursor along the tape by the time played since the last move.</summary>
        private static void Advance()
        {
            if (_playSpeed == 0 || _tape.Count == 0) return;
            double target = _playFrom + (DateTime.UtcNow - _playStarted).TotalSeconds * _playSpeed;
            int session = _tape[_cursor].SessionNum;
            while (_cursor + 1 < _tape.Count && _tape[_cursor + 1].SessionNum == session
                   && _tape[_cursor + 1].SessionTime <= target)
                _cursor++;
            if (_cursor + 1 < _tape.Count && _tape[_cursor + 1].SessionNum != session
                && target > _tape[_cursor].SessionTime)
            {
                _cursor++;
                Anchor();
            }
        }

        private static void Anchor()
        {
            _playFrom = _tape.Count > 0 ? _tape[_cursor].SessionTime : 0;
            _playStarted = DateTime.UtcNow;
        }

        public static void SetPlaySpeed(int speed)
        {
            lock (Lock)
            {
                Advance();
                _playSpeed = speed;
                Anchor();
            }
        }

        public static void Search(IRacingSdkEnum.RpySrchMode mode)
        {
            lock (Lock)
            {
                if (_tape.Count == 0) return;
                Advance();
                switch (mode)
                {
                    case IRacingSdkEnum.RpySrchMode.ToStart: _cursor = 0; break;
                    case IRacingSdkEnum.RpySrchMode.ToEnd: _cursor = _tape.Count - 1; break;
                    case IRacingSdkEnum.RpySrchMode.NextIncident:
                        int next = _tape.FindIndex(_cursor + 1, f => f.Incident);
                        if (next >= 0) _cursor = next;
                        break;
                }
                Anchor();
            }
        }

        public static void SearchSessionTime(int sessionNum, int sessionTimeMs)
        {
            lock (Lock)
            {
                double time = sessionTimeMs / 1000.0;
                int found = _tape.FindIndex(f => f.SessionNum == sessionNum && f.SessionTime >= time);
                if (found < 0) found = _tape.FindLastIndex(f => f.SessionNum == sessionNum);
                if (found >= 0) _cursor = found;
                Anchor();
            }
        }
    }
}
