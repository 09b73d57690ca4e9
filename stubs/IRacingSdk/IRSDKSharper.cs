// Replacement for the iRacing SDK library (not served by any registry here): only the members the
// project calls, written from its callers. It reads the simulator stand-in (SimulatorStandIn.cs)
// in place of the simulator's shared memory and parses the session YAML with YamlDotNet.
using System;
using System.Threading;
using YamlDotNet.Serialization;

namespace HerboldRacing
{
    public static class IRacingSdkEnum
    {
        public enum RpySrchMode { ToStart, ToEnd, PrevSession, NextSession, PrevLap, NextLap, PrevFrame, NextFrame, PrevIncident, NextIncident }

        [Flags]
        public enum CameraState
        {
            IsSessionScreen = 0x01, IsScenicActive = 0x02, CamToolActive = 0x04, UIHidden = 0x08,
            UseAutoShotSelection = 0x10, UseTemporaryEdits = 0x20, UseKeyAcceleration = 0x40,
            UseKey10xAcceleration = 0x80, UseMouseAimMode = 0x100,
        }

        public enum CamSwitchMode { FocusAtIncident = -3, FocusAtLeader = -2, FocusAtExciting = -1, FocusAtDriver = 0 }
    }

    /// <summary>What the simulator shows: the parsed session info and the telemetry variables.</summary>
    public class IRacingSdkData
    {
        private static readonly IDeserializer Yaml = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();

        public IRacingSdkSessionInfo? SessionInfo { get; private set; }
        public string? SessionInfoYaml { get; private set; }
        public int SessionInfoUpdate { get; private set; }

        internal void LoadSessionInfo(string yaml, int update)
        {
            SessionInfo = Yaml.Deserialize<IRacingSdkSessionInfo>(yaml);
            SessionInfoYaml = yaml;
            SessionInfoUpdate = update;
        }

        public object GetValue(string name, int index = 0) => SimulatorStandIn.Get(name, index);
        public int GetInt(string name, int index = 0) => Convert.ToInt32(GetValue(name, index));
        public float GetFloat(string name, int index = 0) => Convert.ToSingle(GetValue(name, index));
        public double GetDouble(string name, int index = 0) => Convert.ToDouble(GetValue(name, index));
        public bool GetBool(string name, int index = 0) => Convert.ToBoolean(GetValue(name, index));

        public void GetIntArray(string name, int[] array, int index, int count)
        {
            for (int i = 0; i < count; i++) array[i] = GetInt(name, index + i);
        }

        public void GetFloatArray(string name, float[] array, int index, int count)
        {
            for (int i = 0; i < count; i++) array[i] = GetFloat(name, index + i);
        }

        public void GetBoolArray(string name, bool[] array, int index, int count)
        {
            for (int i = 0; i < count; i++) array[i] = GetBool(name, index + i);
        }
    }

    /// <summary>Polls the simulator on its own thread and raises the connection, session and telemetry events.</summary>
    public class IRSDKSharper
    {
        private readonly bool _throwYamlExceptions;
        private Thread? _thread;
        private volatile bool _running;

        public IRSDKSharper(bool throwYamlExceptions)
        {
            _throwYamlExceptions = throwYamlExceptions;
        }

        public IRacingSdkData Data { get; } = new();
        public bool IsConnected { get; private set; }

        public event Action? OnConnected;
        public event Action? OnDisconnected;
        public event Action? OnSessionInfo;
        public event Action? OnTelemetryData;
        public event Action<Exception>? OnException;

        public void Start()
        {
            if (_running) return;
            _running = true;
            _thread = new Thread(Run) { IsBackground = true, Name = "IRSDKSharper" };
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
            if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(1000);
            _thread = null;
            IsConnected = false;
        }

        private void Run()
        {
            while (_running)
            {
                try { Tick(); }
                catch (Exception ex) when (!_throwYamlExceptions || ex is not YamlDotNet.Core.YamlException)
                {
                    OnException?.Invoke(ex);
                }
                Thread.Sleep(16);
            }
        }

        private void Tick()
        {
            if (!SimulatorStandIn.Connected)
            {
                if (!IsConnected) return;
                IsConnected = false;
                OnDisconnected?.Invoke();
                return;
            }
            if (!IsConnected)
            {
                IsConnected = true;
                OnConnected?.Invoke();
            }
            var yaml = SimulatorStandIn.SessionInfoYaml;
            int update = SimulatorStandIn.SessionInfoUpdate;
            if (yaml != null && update != Data.SessionInfoUpdate)
            {
                Data.LoadSessionInfo(yaml, update);
                OnSessionInfo?.Invoke();
            }
            OnTelemetryData?.Invoke();
        }

        /// <summary>
        /// The slowMotion argument is ignored in this stub, so slow-motion playback is never
        /// requested; the real library passes it on to the simulator with the replay-speed
        /// broadcast.
        /// </summary>
        public void ReplaySetPlaySpeed(int speed, bool slowMotion) => SimulatorStandIn.SetPlaySpeed(speed);
        public void ReplaySearch(IRacingSdkEnum.RpySrchMode mode) => SimulatorStandIn.Search(mode);
        public void ReplaySearchSessionTime(int sessionNum, int sessionTimeMS) => SimulatorStandIn.SearchSessionTime(sessionNum, sessionTimeMS);
        /// <summary>
        /// This stub writes the camera state straight into the simulator's variables, while the
        /// real library sends it to the simulator as a CamSetState broadcast message.
        /// </summary>
        public void CamSetState(IRacingSdkEnum.CameraState state) => SimulatorStandIn.Set("CamCameraState", (int)state);

        /// <summary>
        /// Only FocusAtDriver moves the camera car in this stub, and only to a driver found in the
        /// parsed session info; the real library passes the mode or car number to the simulator,
        /// which picks the leader, incident or exciting car itself.
        /// </summary>
        public void CamSwitchNum(IRacingSdkEnum.CamSwitchMode mode, int carNumberRaw, int group, int camera)
        {
            var driver = Data.SessionInfo?.DriverInfo?.Drivers?.Find(d => d.CarNumberRaw == carNumberRaw);
            if (mode == IRacingSdkEnum.CamSwitchMode.FocusAtDriver && driver != null)
                SimulatorStandIn.Set("CamCarIdx", driver.CarIdx);
            SimulatorStandIn.Set("CamGroupNumber", group);
            SimulatorStandIn.Set("CamCameraNumber", camera);
        }
    }
}
