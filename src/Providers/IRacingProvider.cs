/*
 * Wraps the iRacing SDK reader, re-raising its connection, session-info and telemetry callbacks as
 * its own events and tracking one connected flag. Once stopped, an SDK object is dropped and a new
 * one with the same handlers is built on the next Start. An SDK exception stops it, reports a
 * disconnect and schedules a restart five seconds later.
 */
using System;
using System.Threading.Tasks;
using EvsaZo.Services;

namespace EvsaZo.Providers;

/// <summary>
/// Envoltorio sobre IRSDKSharper. Tras un Stop() o un error del SDK la
/// instancia no se reutiliza: se crea una nueva antes del siguiente Start().
/// </summary>
public class IRacingProvider
{
    private HerboldRacing.IRSDKSharper _irsdk;
    private readonly object _lock = new();
    private bool _stopped;
    private bool _wantRunning;
    private bool _restartPending;
    private bool _isConnected;

    /// <summary>
    /// Last session-info counter seen; HandleSessionInfo compares against it to skip repeated
    /// callbacks, and Replace resets it to 0.
    /// </summary>
    private int _sessionInfoUpdate;

    private static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(5);

    public event Action<HerboldRacing.IRacingSdkSessionInfo>? OnSessionUpdated;
    public event Action<HerboldRacing.IRacingSdkData>? OnTelemetryUpdated;
    public event Action<bool>? OnConnectionStateChanged;

    public bool IsConnected => _isConnected;
    public string? SessionInfoYaml => _irsdk.Data?.SessionInfoYaml;

    public IRacingProvider()
    {
        _irsdk = Create();
    }

    public void Start()
    {
        lock (_lock)
        {
            _wantRunning = true;
            // A stopped SDK object is not started again; Replace swaps in a new one first.
            if (_stopped) Replace();
            _irsdk.Start();
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _wantRunning = false;
            _irsdk.Stop();
            _stopped = true;
        }
        HandleDisconnected();
    }

    private HerboldRacing.IRSDKSharper Create()
    {
        var irsdk = new HerboldRacing.IRSDKSharper(false);
        irsdk.OnConnected += HandleConnected;
        irsdk.OnDisconnected += HandleDisconnected;
        irsdk.OnSessionInfo += HandleSessionInfo;
        irsdk.OnTelemetryData += HandleTelemetry;
        irsdk.OnException += HandleException;
        return irsdk;
    }

    private void Replace()
    {
        var old = _irsdk;
        // Handlers are detached from the old object so its late callbacks no longer reach this
        // provider's state or events.
        old.OnConnected -= HandleConnected;
        old.OnDisconnected -= HandleDisconnected;
        old.OnSessionInfo -= HandleSessionInfo;
        old.OnTelemetryData -= HandleTelemetry;
        old.OnException -= HandleException;

        _irsdk = Create();
        _stopped = false;
        _sessionInfoUpdate = 0;
    }

    private void HandleConnected()
    {
        if (!_isConnected)
        {
            _isConnected = true;
            OnConnectionStateChanged?.Invoke(true);
        }
    }

    private void HandleDisconnected()
    {
        if (_isConnected)
        {
            _isConnected = false;
            OnConnectionStateChanged?.Invoke(false);
        }
    }

    private void HandleSessionInfo()
    {
        if (_sessionInfoUpdate != _irsdk.Data.SessionInfoUpdate)
            OnSessionUpdated?.Invoke(_irsdk.Data.SessionInfo!);
        _sessionInfoUpdate = _irsdk.Data.SessionInfoUpdate;
    }

    private void HandleTelemetry()
    {
        OnTelemetryUpdated?.Invoke(_irsdk.Data);
    }

    /// <summary>
    /// Se lanza desde el loop interno del SDK. Detiene el SDK, fija el
    /// desconectado y programa su re-arranque tras un retardo. La instancia
    /// vieja ya no se reusa: se recrea al arrancar el reintento.
    /// </summary>
    private void HandleException(Exception ex)
    {
        AppLogger.Log($"[iRacingProvider] Error de IRSDKSharper, se reinicia: {ex.GetType().Name}: {ex.Message}");

        lock (_lock)
        {
            // Only one restart is scheduled at a time; further exceptions before the delay ends
            // are logged but otherwise ignored.
            if (_restartPending) return;
            _restartPending = true;
            _irsdk.Stop();
            _stopped = true;
        }

        HandleDisconnected();

        Task.Delay(RestartDelay).ContinueWith(_ =>
        {
            lock (_lock)
            {
                _restartPending = false;
                // Restarts only if running is still wanted and nothing else has handled it: a Stop
                // during the delay clears _wantRunning, and a Start during the delay replaces the
                // object and clears _stopped.
                if (!_wantRunning || !_stopped) return;
                Replace();
                _irsdk.Start();
            }
        });
    }
}
