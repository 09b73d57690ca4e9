/*
 * Runs a post-race MVP vote and a driver press conference from simulator session data.
 * MvpVotingService listens to a session's info and telemetry events. Info updates refresh the
 * event ids, the viewer's identity and the candidate list. Telemetry, checked at most about once a
 * second, opens the vote when MvpVotingRules reports that the race session has reached the right
 * state, and opening fetches results and raises VotingOpened if no vote is recorded.
 * PressConferenceService follows the vote service's property changes, dropping its statements when
 * the subsession id changes and taking its open and write state from the vote; both raise changes
 * on the WPF dispatcher when one exists.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using EvsaZo.Localization;
using EvsaZo.Models;
using EvsaZo.Providers;
using EvsaZo.Repositories;
using HerboldRacing;

namespace EvsaZo.Services;

/// <summary>
/// Drives the MVP vote. Reads the session's info (event, candidates, viewer) straight from the telemetry and watches the
/// session state itself, so the vote opens once per race when it ends.
/// </summary>
public sealed class MvpVotingService : INotifyPropertyChanged
{
    /// <summary>
    /// Single shared instance, guaranteed by the private constructor; PressConferenceService reads
    /// this instance directly.
    /// </summary>
    public static MvpVotingService Instance { get; } = new();

    /// <summary>
    /// Set once by Initialize; any later session passed in is ignored.
    /// </summary>
    private EvsaZo.Providers.IRacingSession? _session;
    private readonly IracingRepository _repo = new(new IxterelApiService());
    public string VoterName { get; private set; } = "";
    public IReadOnlyList<MvpCandidate> Candidates { get; private set; } = [];
    public string Message { get; private set; } = "";

    private MvpVotingService() { }

    public int SubsessionId { get; private set; }
    public int SeriesId { get; private set; }
    public int VoterId { get; private set; }
    public bool SelfIsDriver { get; private set; }
    public int? SelfPosition { get; private set; }
    public bool IsOpen { get; private set; }
    public bool IsBusy { get; private set; }
    public MvpResults? Results { get; private set; }
    /// <summary>
    /// True only after a fetch or a vote has returned results that carry MyVote.
    /// </summary>
    public bool HasVoted => Results?.MyVote is not null;

    /// <summary>
    /// Race session number chosen by MvpVotingRules.RaceSessionNum; while it is null the telemetry
    /// handler never checks whether to open.
    /// </summary>
    private int? _raceSession;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first telemetry tick is checked at once.
    /// </summary>
    private DateTime _lastCheck;

    public bool HasRace => _raceSession is not null && SubsessionId > 0;

    /// <summary>Raised once when the vote opens and the viewer hasn't voted yet.</summary>
    public event Action? VotingOpened;

    /// <summary>
    /// Listens to the session's info and telemetry updates; only the first session passed in is used.
    /// </summary>
    public void Initialize(EvsaZo.Providers.IRacingSession session)
    {
        if (_session is not null) return;

        _session = session;
        session.OnSessionUpdated += OnSessionUpdated;
        session.OnTelemetryUpdated += OnTelemetryUpdated;
    }

    private void OnSessionUpdated(HerboldRacing.IRacingSdkSessionInfo info)
    {
        // Incomplete session info is skipped entirely, which leaves the previous values in place.
        if (info?.WeekendInfo is null || info.DriverInfo is null) return;

        var sessions = info.SessionInfo?.Sessions ?? [];
        // Sessions with no type are passed as empty strings, so the rules helper never receives
        // null.
        var race = MvpVotingRules.RaceSessionNum(sessions.Select(s => (s.SessionNum, s.SessionType ?? "")));
        var raceSession = sessions.FirstOrDefault(s => s.SessionNum == race);
        // Maps car index to finishing position; GroupBy keeps the first entry when a car appears
        // twice, so ToDictionary cannot throw on a duplicate key. With no race session or no
        // results the map is empty.
        var final = raceSession?.ResultsPositions?
            .GroupBy(p => p.CarIdx).ToDictionary(g => g.Key, g => g.First().Position)
            ?? new Dictionary<int, int>();

        var self = info.DriverInfo.DriverUserID;
        var candidates = MvpVotingRules.Candidates(
            info.DriverInfo.Drivers?.Select(d => new MvpDriver(
                d.CarIdx, d.UserID, d.UserName ?? "", d.CarNumber ?? "", d.CarIsPaceCar != 0, d.IsSpectator != 0)) ?? [],
            final, self);
        var me = info.DriverInfo.Drivers?.FirstOrDefault(d => d.UserID == self);
        var name = me?.UserName ?? "";

        // The viewer counts as a driver only when found among the drivers and neither a spectator
        // nor the pace car.
        var selfIsDriver = me is not null && me.IsSpectator == 0 && me.CarIsPaceCar == 0;
        // Null when the viewer is absent or has no positive position; for example car 5 finishing
        // 3rd gives 3, while a stored 0 gives null.
        var selfPosition = me is not null && final.TryGetValue(me.CarIdx, out var v) && v > 0 ? v : (int?)null;

        OnUi(() =>
        {
            // Only a change of subsession resets the vote state; repeated info updates for the
            // same race keep an open vote and its results.
            if (SubsessionId != info.WeekendInfo.SubSessionID)
            {
                IsOpen = false;
                Results = null;
                Message = "";
            }

            SubsessionId = info.WeekendInfo.SubSessionID;
            SeriesId = info.WeekendInfo.SeriesID;
            VoterId = self;
            VoterName = name;
            SelfIsDriver = selfIsDriver;
            SelfPosition = selfPosition;
            _raceSession = race;
            Candidates = candidates;
            RaiseAll();
        });
    }

    private void OnTelemetryUpdated(HerboldRacing.IRacingSdkData data)
    {
        // Returns early when the vote is already open, no race is known, or less than one second
        // has passed since the last check.
        if (IsOpen || _raceSession is null || (DateTime.Now - _lastCheck).TotalSeconds < 1)
            return;
        // The timestamp is updated before reading, so a failing read is also throttled to once a
        // second.
        _lastCheck = DateTime.Now;

        int sessionNum, state;
        try
        {
            sessionNum = data.GetInt("SessionNum", 0);
            state = data.GetInt("SessionState", 0);
        }
        catch
        {
            // Any failure reading these variables just skips this tick.
            return;
        }

        if (!MvpVotingRules.IsOpen(_raceSession, sessionNum, state)) return;

        OnUi(() =>
        {
            // Re-checked on the UI thread because several ticks can queue before IsOpen is set; a
            // subsession id of 0 or less means event info hasn't arrived yet.
            if (IsOpen || SubsessionId <= 0) return;
            IsOpen = true;
            RaiseAll();
            // Not awaited, so the telemetry path isn't blocked by the network call.
            _ = OpenedAsync();
        });
    }

    private async Task OpenedAsync()
    {
        await RefreshAsync();
        // The event fires only when the fetched results show no vote by the viewer, or the fetch
        // returned nothing.
        if (!HasVoted)
            VotingOpened?.Invoke();
    }

    /// <summary>
    /// Only overwrites what came back: the popup's own refresh shouldn't wipe the vote just cast or the message just shown.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (SubsessionId <= 0) return;

        // The subsession is captured so results that arrive after a race change are discarded.
        var subsession = SubsessionId;
        var results = await _repo.GetMvpResults(subsession, VoterId);
        if (subsession != SubsessionId) return;

        if (results is not null)
        {
            Results = results;
            // Leaves the "sending" message alone while a vote is in progress.
            if (!IsBusy) Message = "";
        }

        RaiseAll();
    }

    public async Task<bool> VoteAsync(MvpCandidate candidate)
    {
        if (!IsOpen || IsBusy || SubsessionId <= 0 || VoterId <= 0) return false;

        // The busy flag is set before the await, so a second click during the request returns
        // false.
        IsBusy = true;
        Message = L.T("Enviando voto...");
        RaiseAll();

        var results = await _repo.AddMvpVote(new MvpVoteRequest
        {
            SeriesId = SeriesId,
            SubsessionId = SubsessionId,
            VoterId = VoterId,
            VoterName = VoterName,
            DriverId = candidate.UserId,
            DriverName = candidate.Name
        });

        IsBusy = false;
        // On failure the previous results stay and a retry message is shown.
        if (results is null)
        {
            Message = L.T("No se ha podido enviar el voto. Inténtalo de nuevo en un momento.");
            RaiseAll();
            return false;
        }

        Results = results;
        Message = "";
        RaiseAll();
        return true;
    }

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Runs inline when there is no WPF application or when already on its thread; otherwise
        // the action is queued asynchronously.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// A null property name tells bindings that every property may have changed.
    /// </summary>
    private void RaiseAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>A driver's post-race statement.</summary>
public class PressStatement
{
    [System.Text.Json.Serialization.JsonPropertyName("author_id")]
    public int AuthorId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("author_name")]
    public string AuthorName { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("position")]
    public int? Position { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("text")]
    public string Text { get; set; } = "";

    /// <summary>"P3 · Name", or just the name without a position.</summary>
    public string Header => Position is > 0 ? $"P{Position}  ·  {AuthorName}" : AuthorName;
}

/// <summary>One race's press statements.</summary>
public class PressResults
{
    [System.Text.Json.Serialization.JsonPropertyName("statements")]
    public List<PressStatement> Statements { get; set; } = [];

    [System.Text.Json.Serialization.JsonPropertyName("total")]
    public int Total { get; set; }

    public static PressResults? Parse(string json)
    {
        // Empty responses, responses starting with "Error:" and invalid JSON all yield null; other
        // exceptions propagate.
        if (string.IsNullOrEmpty(json) || json.StartsWith("Error:")) return null;

        try
        {
            return JsonSerializer.Deserialize<PressResults>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// The post-race press conference: statements by the drivers. Open while the vote is open. Every driver may write;
/// everyone reads.
/// </summary>
public sealed class PressConferenceService : INotifyPropertyChanged
{
    public static PressConferenceService Instance { get; } = new();

    /// <summary>
    /// Limit on the trimmed statement length, counted in UTF-16 characters.
    /// </summary>
    public const int MaxLength = 280;
    private const string Endpoint = "iracing/press";

    /// <summary>
    /// Subsession whose statements are held; compared on each vote change to detect a new race.
    /// </summary>
    private int _subsession;
    private readonly IxterelApiService _api = new();

    private readonly MvpVotingService _race = MvpVotingService.Instance;

    /// <summary>Last thing the server complained about.</summary>
    public string Message { get; private set; } = "";

    /// <summary>Follows the vote's open state.</summary>
    public bool IsOpen => _race.IsOpen;

    /// <summary>Your statement, when you made one.</summary>
    public PressStatement? Mine => Results?.Statements.FirstOrDefault(s => s.AuthorId == _race.VoterId);

    /// <summary>A statement is a driver's, and only while the vote's open and you have an identity.</summary>
    public bool CanWrite => _race.IsOpen && _race.SelfIsDriver && _race.VoterId > 0;
    public bool IsBusy { get; private set; }
    public PressResults? Results { get; private set; }

    private PressConferenceService()
    {
        // A new race clears the last one's statements; any other change (the vote opening) is
        // passed on, since IsOpen and CanWrite follow the vote.
        _race.PropertyChanged += (_, _) =>
        {
            if (_race.SubsessionId == _subsession) { Raise(); return; }
            _subsession = _race.SubsessionId;
            Results = null;
            Message = "";
            Raise();
        };
    }

    public async Task RefreshAsync()
    {
        var subsession = _race.SubsessionId;
        if (subsession <= 0) return;

        var results = PressResults.Parse(await _api.GetAsync(Endpoint + "/" + subsession));
        // Drops the response if the race changed during the request; a failed parse keeps the
        // previous statements.
        if (subsession != _race.SubsessionId || results is null) return;

        Results = results;
        Raise();
    }

    public async Task<bool> PublishAsync(string text)
    {
        // Trimming first rejects whitespace-only text and measures the limit without surrounding
        // spaces; 281 characters after trimming shows the length message.
        text = text.Trim();
        if (!CanWrite || IsBusy || text.Length == 0) return false;

        if (text.Length > MaxLength)
        {
            Message = Localization.L.F("La declaración no puede pasar de {0} caracteres.", MaxLength);
            Raise();
            return false;
        }

        IsBusy = true;
        Message = Localization.L.T("Publicando...");
        Raise();

        // The anonymous object's snake_case names become the JSON keys; position is null when the
        // viewer has no finishing position.
        var body = JsonSerializer.Serialize(new
        {
            series_id = _race.SeriesId,
            subsession_id = _race.SubsessionId,
            author_id = _race.VoterId,
            author_name = _race.VoterName,
            position = _race.SelfPosition,
            text
        });

        var results = PressResults.Parse(
            await _api.PostAsync(Endpoint, new StringContent(body, Encoding.UTF8, "application/json")));

        IsBusy = false;
        // Success clears the message and replaces the statements with the server's returned list.
        Message = results is null ? Localization.L.T("No se ha podido publicar. Inténtalo de nuevo en un momento.") : "";
        if (results is not null) Results = results;
        Raise();
        return results is not null;
    }

    public async Task DeleteAsync()
    {
        // Deletes only when the viewer's statement is present in the current results.
        if (!CanWrite || IsBusy || Mine is null) return;

        IsBusy = true;
        Raise();
        var results = PressResults.Parse(
            await _api.DeleteAsync($"{Endpoint}/{_race.SubsessionId}/{_race.VoterId}"));
        IsBusy = false;

        Message = results is null ? Localization.L.T("No se ha podido borrar la declaración.") : "";
        if (results is not null) Results = results;
        Raise();
    }

    /// <summary>
    /// Dispatches the same way as the vote service's OnUi, so handlers run on the UI thread when
    /// one exists.
    /// </summary>
    private void Raise()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        else dispatcher.BeginInvoke(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
