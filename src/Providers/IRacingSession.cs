using System;
using System.Text.RegularExpressions;
using EvsaZo.Services;
using HerboldRacing;

namespace EvsaZo.Providers;

/// <summary>
/// Sesión iRacing construida sobre IRSDKSharper para no romper la lectura de telemetría.
/// Ref-counting: el SDK arranca con el primer consumidor y se para con el último.
/// Estado de sesión (oficial/liga/práctica) derivado del YAML: se conoce sin estar en pista.
/// Estado soft en pista/garaje: debounced para evitar parpadeos.
/// </summary>
public class IRacingSession
{
    /// <summary>
    /// Started lazily by Activate and stopped by Deactivate; all telemetry and session events reach
    /// this class only through this provider.
    /// </summary>
    private readonly IRacingProvider _provider;
    private readonly object _lock = new();
    /// <summary>
    /// Number of active consumers; guarded by _lock so Start and Stop run exactly once per
    /// transition between zero and one.
    /// </summary>
    private int _activeCount;

    /// <summary>
    /// A changed on-track or garage flag must hold for this long before it is published, e.g. a
    /// flag that flips and flips back within 300 ms never fires OnContextChanged.
    /// </summary>
    private static readonly TimeSpan StateConfirmationDelay = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Pending value and the time it was first seen; DateTime.MinValue means nothing is pending.
    /// </summary>
    private bool _pendingOnTrack;
    private DateTime _onTrackPendingSince = DateTime.MinValue;

    private bool _pendingGarage;
    private DateTime _garagePendingSince = DateTime.MinValue;

    public bool IsConnected { get; private set; }
    public bool IsOnTrack { get; private set; }
    public bool IsGarageVisible { get; private set; }
    public bool IsReplayPlaying { get; private set; }
    public bool HasSession { get; private set; }
    public SessionKind Kind { get; private set; } = SessionKind.Unknown;

    /// <summary>Id de la liga a la que pertenece la sesión (0 si no es de liga).</summary>
    public int LeagueId { get; private set; } = 0;

    // Regex compilado para LeagueSeasonID (campo top-level; no existe en el modelo tipado).
    private static readonly Regex LeagueSeasonIdRegex = new(
        @"^\s*LeagueSeasonID:\s*(\d+)",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>ID de temporada (LeagueSeasonID) tomado del YAML; 0 = desconocido.</summary>
    public int LeagueSeasonId { get; private set; } = 0;

    public event Action<bool>? OnConnectionStateChanged;
    public event Action<HerboldRacing.IRacingSdkSessionInfo>? OnSessionUpdated;
    public event Action<HerboldRacing.IRacingSdkData>? OnTelemetryUpdated;
    public event Action<SessionKind>? OnSessionKindChanged;
    public event Action<bool, bool>? OnContextChanged;

    public IRacingSession()
    {
        _provider = new IRacingProvider();
        _provider.OnConnectionStateChanged += connected =>
        {
            IsConnected = connected;
            // On disconnect the session kind and the on-track, garage and replay flags are reset so
            // consumers never keep showing a state from a previous session.
            if (!connected)
            {
                HasSession = false;
                SetKind(SessionKind.Unknown, 0, 0);
                var hadContext = IsOnTrack || IsGarageVisible;
                IsOnTrack = IsGarageVisible = IsReplayPlaying = false;
                if (hadContext) OnContextChanged?.Invoke(false, false);
            }
            OnConnectionStateChanged?.Invoke(connected);
        };

        _provider.OnSessionUpdated += info =>
        {
            // Kind is updated before forwarding, so OnSessionUpdated handlers already see the new
            // Kind, LeagueId and LeagueSeasonId.
            UpdateKind(info);
            OnSessionUpdated?.Invoke(info);
        };

        _provider.OnTelemetryUpdated += HandleTelemetry;
    }

    public void Activate()
    {
        lock (_lock)
        {
            if (++_activeCount == 1)
                _provider.Start();
        }
    }

    public void Deactivate()
    {
        lock (_lock)
        {
            // The count never goes negative: an extra Deactivate without a matching Activate is
            // ignored instead of stopping the SDK early.
            if (_activeCount > 0 && --_activeCount == 0)
                _provider.Stop();
        }
    }

    private void UpdateKind(HerboldRacing.IRacingSdkSessionInfo? info)
    {
        var weekend = info?.WeekendInfo;
        // Without WeekendInfo the previous kind is kept rather than reset to Unknown.
        if (weekend == null) return;

        int leagueId = weekend.LeagueID;   // LeagueID sí es campo tipado del modelo
        int leagueSeasonId = 0;

        // The season id is only looked up for league sessions, so it stays 0 for official and
        // practice sessions.
        if (leagueId > 0)
        {
            // LeagueSeasonID es campo top-level del YAML (no existe en WeekendInfoModel).
            var yaml = _provider.SessionInfoYaml;
            if (yaml != null)
            {
                var m = LeagueSeasonIdRegex.Match(yaml);
                if (m.Success)
                    int.TryParse(m.Groups[1].Value, out leagueSeasonId);
            }
        }

        // Official takes precedence: an official session with a league id is still reported as
        // Official, though LeagueId keeps its value.
        var kind = weekend.Official == 1 ? SessionKind.Official
                 : leagueId > 0 ? SessionKind.League
                 : SessionKind.Hosted;

        SetKind(kind, leagueId, leagueSeasonId);
    }

    private void SetKind(SessionKind kind, int leagueId, int leagueSeasonId)
    {
        // Only a real change in any of the three values raises OnSessionKindChanged, so repeated
        // session updates do not re-fire it.
        if (kind == Kind && leagueId == LeagueId && leagueSeasonId == LeagueSeasonId)
            return;
        Kind = kind;
        LeagueId = leagueId;
        LeagueSeasonId = leagueSeasonId;
        OnSessionKindChanged?.Invoke(kind);
    }

    private void HandleTelemetry(HerboldRacing.IRacingSdkData data)
    {
        HasSession = data.SessionInfo != null;

        bool newOnTrack = false, newGarage = false, newReplay = false;
        // If any flag is not available, the remaining ones stay false and are debounced toward
        // false.
        try
        {
            newOnTrack = data.GetBool("IsOnTrack");
            newGarage = data.GetBool("IsGarageVisible");
            newReplay = data.GetBool("IsReplayPlaying");
        }
        catch { /* campo no disponible */ }

        bool prevOnTrack = IsOnTrack;
        bool prevGarage = IsGarageVisible;

        // The previous values are captured first so OnContextChanged fires only when a debounced
        // value actually flips.
        IsOnTrack = Debounce(newOnTrack, IsOnTrack, ref _pendingOnTrack, ref _onTrackPendingSince);
        IsGarageVisible = Debounce(newGarage, IsGarageVisible, ref _pendingGarage, ref _garagePendingSince);
        // Replay state is not debounced and does not trigger OnContextChanged.
        IsReplayPlaying = newReplay;

        if (IsOnTrack != prevOnTrack || IsGarageVisible != prevGarage)
            OnContextChanged?.Invoke(IsOnTrack, IsGarageVisible);

        OnTelemetryUpdated?.Invoke(data);
    }

    private static bool Debounce(bool newValue, bool currentValue, ref bool pendingValue, ref DateTime pendingSince)
    {
        // A reading equal to the current value cancels any pending change.
        if (newValue == currentValue)
        {
            pendingSince = DateTime.MinValue;
            return currentValue;
        }

        // A new or different pending value restarts the timer, so the value must be seen steadily
        // for the full delay.
        if (newValue != pendingValue || pendingSince == DateTime.MinValue)
        {
            pendingValue = newValue;
            pendingSince = DateTime.Now;
            return currentValue;
        }

        // The change is only applied on a later sample; with no further samples a pending value is
        // never published.
        return (DateTime.Now - pendingSince) >= StateConfirmationDelay ? newValue : currentValue;
    }
}
