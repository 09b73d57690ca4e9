using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Windows.Threading;
using EvsaZo.Providers;

namespace EvsaZo.Services;

/// <summary>Qué comunica la app de una sesión: es lo que verán en Discord.</summary>
public sealed record PresenceReport(
    int CustId,
    string Name,
    int SubsessionId,
    string? Kind,
    string SessionType,
    string State,
    string Series,
    string SeriesLogo,
    string Track,
    string Car,
    string CarClass,
    long? RaceStart,
    int? Position,
    int? Drivers,
    int? IRatingChange)
{
    /// <summary>
    /// Serializes with default options, so the JSON property names are the PascalCase record member
    /// names and null optional fields are written as null.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this);
}

/// <summary>
/// Decide qué avisa la app: una nota al empezar, otra al acabar y —en carrera— la posición,
/// pero solo al cambiar de posición y cada dos minutos como mucho.
/// </summary>
public sealed class PresencePlanner
{
    public static readonly TimeSpan PositionEvery = TimeSpan.FromMinutes(2);

    private PresenceReport? _last;
    private DateTime _lastAt;

    /// <summary>
    /// Returns the report to send, or null when nothing changed enough; a returned report becomes
    /// the new baseline for later comparisons.
    /// </summary>
    public PresenceReport? Next(PresenceReport now, DateTime at)
    {
        var last = _last;
        // Any change of subsession, session type, state or series always pushes; a position change
        // alone only pushes while racing and "in", and no sooner than PositionEvery after the last
        // push.
        var push = last is null
            || last.SubsessionId != now.SubsessionId
            || last.SessionType != now.SessionType
            || last.State != now.State
            || last.Series != now.Series
            || (now.SessionType == "Race" && now.State == "in" && last.Position != now.Position
                && at - _lastAt >= PositionEvery);
        if (!push)
        {
            return null;
        }
        _last = now;
        _lastAt = at;
        return now;
    }

    /// <summary>La sesión anterior, en la que se estaba, para avisar de que se ha dejado.</summary>
    public int LastSubsession { get => _last?.SubsessionId ?? 0; }

    /// <summary>
    /// Only a session that was "in" produces a "left" report; otherwise the baseline is cleared
    /// silently, so the next Next always pushes.
    /// </summary>
    public PresenceReport? Leave(DateTime at)
    {
        if (_last is null || _last.State != "in")
        {
            _last = null;
            return null;
        }
        // Reuses the last report so the server gets the same subsession, series and track it was
        // told about, only with State "left".
        var left = _last with { State = "left" };
        _last = null;
        _lastAt = at;
        return left;
    }
}

/// <summary>
/// Lo comparte en directo con el Discord de una comunidad.
/// </summary>
public sealed class DiscordPresence
{
    public static DiscordPresence Instance { get; } = new();

    private const string Section = "Discord";

    private readonly PresencePlanner _planner = new();
    private readonly object _lock = new();
    private bool? _enabled;

    public bool Enabled
    {
        get
        {
            if (_enabled is null)
            {
                var ini = new IniFile(SettingsService.IniPath);
                // A missing or unparseable value counts as enabled; only an explicit "false" turns
                // presence off.
                _enabled = !bool.TryParse(ini.Read(Section, "presence", ""), out var on) || on;
            }
            return _enabled.Value;
        }
        set
        {
            _enabled = value;
            new IniFile(SettingsService.IniPath).Write(Section, "presence", value.ToString());
        }
    }

    public static string? KindName(SessionKind kind) => kind switch
    {
        SessionKind.Official => "Official",
        SessionKind.League => "League",
        SessionKind.Hosted => "Hosted",
        _ => null,
    };

    /// <summary>
    /// La hora de salida que enseña la app ("20:30" sin más) pasada a hora real del momento
    /// de partida.
    /// </summary>
    public static long? RaceStartUnix(string hhmm, DateTime now)
    {
        // Only the exact two-digit "hh:mm" form is accepted; anything else yields no start time.
        if (!TimeSpan.TryParseExact(hhmm, "hh\\:mm", CultureInfo.InvariantCulture, out var time))
        {
            return null;
        }
        var start = now.Date + time;
        // A time more than six hours behind now is taken as tomorrow: at 23:50, "00:30" becomes
        // the next day, while at 20:40, "20:30" stays today because it started ten minutes ago.
        if (start < now - TimeSpan.FromHours(6))
        {
            start = start.AddDays(1);
        }
        // The DateTime is local, so the offset is the machine's local offset at that moment.
        return new DateTimeOffset(start).ToUnixTimeSeconds();
    }

    public void Update(PresenceReport report, IxterelApiService? api)
    {
        if (!Enabled || api is null)
        {
            return;
        }
        // Planner decisions are made under the lock, but sending happens outside it so the lock is
        // never held across network work.
        PresenceReport? left, now;
        lock (_lock)
        {
            // Cambia de sesión sin haber dicho que dejaba la anterior (recarga multijugador, otro
            // evento...): se avisa de lo que se acaba de dejar antes de explicar lo que empieza.
            left = _planner.LastSubsession != 0 && _planner.LastSubsession != report.SubsessionId
                ? _planner.Leave(DateTime.Now)
                : null;
            // The planner still advances even when the leave report was produced, so the new
            // session is sent right after the old one is closed.
            now = _planner.Next(report, DateTime.Now);
        }
        if (left is not null)
        {
            Send(left, api);
        }
        if (now is not null)
        {
            Send(now, api);
        }
    }

    /// <summary>Se avisa de que se ha dejado la sesión en la que se estaba.</summary>
    public void Leave(IxterelApiService? api)
    {
        PresenceReport? left;
        lock (_lock)
        {
            // The planner is cleared even when presence is disabled or there is no API, so a later
            // re-enable does not announce a stale "left".
            left = _planner.Leave(DateTime.Now);
        }
        if (left is not null && Enabled && api is not null)
        {
            Send(left, api);
        }
    }

    private static void Send(PresenceReport report, IxterelApiService api)
    {
        // Fire-and-forget: send order between a "left" and the following report is not guaranteed,
        // and failures are only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                using var content = new StringContent(report.ToJson(), System.Text.Encoding.UTF8, "application/json");
                await api.PostAsync("communities/presence", content);
            }
            catch (Exception ex)
            {
                AppLogger.Log("[Discord] No se ha podido avisar de la sesión: " + ex.Message);
            }
        });
    }
}
