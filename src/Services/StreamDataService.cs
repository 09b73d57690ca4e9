/*
 * Turns live sim telemetry and session info into files that a streaming overlay reads, and keeps a
 * log of the day's sessions. Initialize wires the session events, a profile timer and a
 * user-loaded handler. Telemetry is thinned to one sample every 30 s, and each sample updates the
 * current StreamSession inside the day under _lock. A sample also starts background API lookups
 * for the series or league and for the track and car logos; their results are cached and written
 * back to the session. Write turns the live flag, profile, current session and day into one JSON
 * and skips all files when that JSON is unchanged. Every call to Write here is made while holding
 * _lock, whether it comes from the telemetry callback, the disconnect handler, the profile refresh
 * or the lookup tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvsaZo.Models;
using EvsaZo.Providers;
using HerboldRacing;

namespace EvsaZo.Services
{
    /// <summary>
    /// Datos del directo a ficheros que lee la plantilla OBS (directo.json, directo.js, hoy.json y un
    /// .txt por dato en la carpeta «texto»). La sesión se muestrea cada 30 s y se acumula en el diario
    /// del día, con la serie, los logos y las licencias que da la API.
    /// </summary>
    public sealed class StreamDataService
    {
        /// <summary>
        /// The one shared instance; the private constructor below stops other instances being
        /// created.
        /// </summary>
        public static StreamDataService Instance { get; } = new StreamDataService();

        /// <summary>
        /// Every file Save writes goes under this folder in roaming application data.
        /// </summary>
        public static string Folder { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsaZo", "directo");

        private StreamDataService() { }

        // El perfil (licencias + redes) se relee de la API cada tanto, no en cada muestra.
        private static readonly TimeSpan ProfileRefresh = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Telemetry that arrives sooner than this after the last accepted sample is dropped.
        /// </summary>
        private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// For a race, a SessionState reading at or above this value marks the entry finished and
        /// allows the iRating estimate.
        /// </summary>
        private const int StateCheckered = 5;

        /// <summary>
        /// Non-null once Initialize has run, which is what makes a second Initialize call a no-op.
        /// </summary>
        private IRacingSession _session;
        /// <summary>
        /// The latest session info, taken from the session event or from telemetry, and cleared on
        /// disconnect.
        /// </summary>
        private IRacingSdkSessionInfo _info;
        /// <summary>
        /// The day's log, loaded from hoy.json and reloaded when the date changes.
        /// </summary>
        private StreamDay _day;
        /// <summary>
        /// The entry being shown; null means nothing is live, and Write then emits live=false and
        /// session=null.
        /// </summary>
        private StreamSession _current;
        private DateTime _lastSample;
        private UserService _users;
        private Timer _profileTimer;
        private StreamProfile _profile = new StreamProfile();
        /// <summary>
        /// The last JSON actually written, compared in Write to skip writes that would change
        /// nothing.
        /// </summary>
        private string _lastWritten = "";
        /// <summary>
        /// Guards the fields and caches, which are touched from the telemetry callback, the timer,
        /// the session events and the background lookup tasks.
        /// </summary>
        private readonly object _lock = new object();

        // serie o liga: { nombre, logo }, de la API, cacheado por clave.
        // El valor va nullable para poder marcar como «cargando» la entrada recién creada y no lanzar una
        // segunda petición mientras la primera sigue en vuelo.
        private readonly Dictionary<string, (string Name, string Logo)?> _seriesInfo = new Dictionary<string, (string Name, string Logo)?>();

        // Logo y mapa de circuito y coche, cacheados por id.
        private readonly Dictionary<string, (string Logo, string Map)?> _logos = new Dictionary<string, (string Logo, string Map)?>();

        /// <summary>
        /// Arranca el volcado. Se llama una sola vez, con la sesión y el usuario ya vivos.
        /// </summary>
        public void Initialize(IRacingSession session, UserService users)
        {
            // A second call returns here without subscribing the handlers again.
            if (_session != null)
            {
                return;
            }

            _session = session;
            _users = users;

            // The profile is fetched as soon as a user loads, so the overlay does not wait for the
            // first timer tick.
            users.OnUserLoaded += (_, _) => RefreshProfileAsync();

            // The first tick comes after ProfileRefresh (30 min), and later ticks repeat at the
            // same period.
            _profileTimer = new Timer(_ => { _ = RefreshProfileAsync(); }, null, ProfileRefresh, ProfileRefresh);

            // Session info events only replace _info under the lock; the next sample makes use of
            // it.
            session.OnSessionUpdated += info => { lock (_lock) { _info = info; } };
            session.OnTelemetryUpdated += OnTelemetryUpdated;
            session.OnConnectionStateChanged += connected =>
            {
                // Only a disconnection needs work here.
                if (connected)
                {
                    return;
                }

                // Dropping _info and _current makes the next JSON show nothing live, but the day
                // log is kept.
                lock (_lock)
                {
                    _info = null;
                    _current = null;
                    Write();
                }

                // Discord presence is left outside the lock.
                DiscordPresence.Instance.Leave(_users?.ApiService);
            };
        }

        /// <summary>
        /// Muestra de la sesión en vivo: se ignoran las repeticiones, los espectadores y el pace car.
        /// Cada sesión del día se guarda por subsesión y número de sesión en el diario.
        /// </summary>
        private void OnTelemetryUpdated(IRacingSdkData data)
        {
            // At many readings per second, only one sample every 30 s gets through.
            if (_session == null || DateTime.Now - _lastSample < SampleInterval)
            {
                return;
            }

            // The timestamp is set before processing, so a sample that throws still counts against
            // the interval.
            _lastSample = DateTime.Now;

            try
            {
                lock (_lock)
                {
                    // Session info carried in the telemetry takes precedence; when it is null, the
                    // last value from OnSessionUpdated is used.
                    IRacingSdkSessionInfo info = data.SessionInfo;
                    if (info != null)
                    {
                        _info = info;
                    }

                    // Replays are caught both by the session flag and by a SimMode of "replay".
                    if (_info?.WeekendInfo == null || _info.DriverInfo?.Drivers == null
                        || _session.IsReplayPlaying || string.Equals(_info.WeekendInfo.SimMode, "replay", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // The player's own driver row is found by car index; with no row, or as a
                    // spectator or the pace car, nothing is sampled.
                    int myIdx = _info.DriverInfo.DriverCarIdx;
                    IRacingSdkSessionInfo.DriverInfoModel.DriverModel me = _info.DriverInfo.Drivers.FirstOrDefault(d => d.CarIdx == myIdx);
                    if (me == null || me.IsSpectator != 0 || me.CarIsPaceCar != 0)
                    {
                        return;
                    }

                    // GetValue returns an object, so each reading goes through Convert.
                    int sessionNum = Convert.ToInt32(data.GetValue("SessionNum"));
                    int sessionState = Convert.ToInt32(data.GetValue("SessionState"));
                    IRacingSdkSessionInfo.SessionInfoModel.SessionModel sessionInfo = _info.SessionInfo?.Sessions?.FirstOrDefault(s => s.SessionNum == sessionNum);

                    DateTime now = DateTime.Now;
                    // The day is compared by its date text, so the first sample after midnight
                    // loads a new day through LoadToday.
                    if (_day == null || _day.Date != now.ToString("yyyy-MM-dd"))
                    {
                        _day = StreamDay.LoadToday(Path.Combine(Folder, "hoy.json"), now);
                    }

                    IRacingSdkSessionInfo.WeekendInfoModel w = _info.WeekendInfo;
                    // For example, SubSessionID 12345 with SessionNum 2 gives "12345-2", so
                    // practice, qualifying and race in one subsession get separate entries.
                    string key = $"{w.SubSessionID}-{sessionNum}";
                    string type = sessionInfo?.SessionType ?? "";

                    // The fields set in this factory (time, type, name, IsRace, Event) are not
                    // touched again in this method, while the fields below are refreshed on every
                    // sample.
                    StreamSession e = _day.Get(key, () => new StreamSession
                    {
                        Key = key,
                        Time = now.ToString("HH:mm"),
                        Type = type,
                        Name = sessionInfo?.SessionName ?? type,
                        IsRace = type.Contains("race", StringComparison.OrdinalIgnoreCase),
                        Event = _session.Kind switch
                        {
                            SessionKind.Official => "Oficial",
                            SessionKind.League => "Liga",
                            SessionKind.Hosted => "Hosted",
                            _ => string.Equals(w.EventType, "Test", StringComparison.OrdinalIgnoreCase) ? "Test" : "",
                        },
                    });
                    // _current is the same object as the day's entry, so each change shows in both
                    // the live session and the day.
                    _current = e;

                    // A league id is passed only for league sessions; any other kind looks up by
                    // series id.
                    RequestSeries(e, _session.Kind == SessionKind.League ? _session.LeagueId : 0, w.SeriesID);
                    // An id of zero or less gives a null endpoint, so no lookup happens. The
                    // setter chooses what the cached pair fills: the track takes logo and map, the
                    // car takes only the logo.
                    RequestLogo(e, $"t{w.TrackID}", w.TrackID > 0 ? $"iracing/tracks/{w.TrackID}/info" : null,
                        (x, logo, map) => { x.TrackLogo = logo; x.TrackMap = map; });
                    RequestLogo(e, $"c{me.CarID}", me.CarID > 0 ? $"iracing/cars/{me.CarID}/info" : null,
                        (x, logo, _) => { x.CarLogo = logo; });

                    // For example, display name "A" with config "B" gives "A · B"; with no config
                    // it is just "A".
                    e.Track = !string.IsNullOrWhiteSpace(w.TrackConfigName)
                        ? $"{w.TrackDisplayName} · {w.TrackConfigName}"
                        : w.TrackDisplayName ?? "";
                    e.Car = me.CarScreenName ?? "";
                    e.CarClass = me.CarClassShortName ?? "";
                    e.IRating = me.IRating;
                    // The lap total is kept as text; Texts parses it when building the lap file.
                    e.TotalLaps = sessionInfo?.SessionLaps ?? "";

                    // La hora de salida de la carrera; en una carrera ya apuntada no se toca.
                    DateTime? raceStart = StreamSchedule.RaceStart(now, sessionNum, data.GetDouble("SessionTime"), data.GetDouble("SessionTimeRemain"),
                        _info.SessionInfo?.Sessions?.Select(x => (x.SessionNum, x.SessionType ?? "", x.SessionTime?.ToString() ?? ""))
                            ?? Array.Empty<(int, string, string)>());
                    // The start time is rewritten on each sample for non-races, but a race keeps
                    // the first time recorded.
                    if (raceStart.HasValue && (!e.IsRace || e.RaceStart == ""))
                    {
                        e.RaceStart = raceStart.Value.ToString("HH:mm");
                    }

                    // The field drops pace cars, spectators and negative car indexes; it feeds the
                    // counts, the gap names and the iRating estimate.
                    List<IRacingSdkSessionInfo.DriverInfoModel.DriverModel> field = _info.DriverInfo.Drivers
                        .Where(d => d.CarIsPaceCar == 0 && d.IsSpectator == 0 && d.CarIdx >= 0)
                        .ToList();
                    e.Drivers = field.Count;
                    e.ClassDrivers = field.Count(d => d.CarClassID == me.CarClassID);

                    int position = Convert.ToInt32(data.GetValue("PlayerCarPosition"));
                    int classPosition = Convert.ToInt32(data.GetValue("PlayerCarClassPosition"));
                    // A reading of zero leaves the last known position in place.
                    if (position > 0)
                    {
                        e.Position = position;
                    }

                    if (classPosition > 0)
                    {
                        e.ClassPosition = classPosition;
                    }

                    int laps = Convert.ToInt32(data.GetValue("LapCompleted"));
                    // Laps only go up, so a reading of 0 after 12 laps keeps 12.
                    if (laps > e.Laps)
                    {
                        e.Laps = laps;
                    }

                    double best = Convert.ToDouble(data.GetValue("LapBestLapTime"));
                    // Keeps the lowest positive time, rounded to milliseconds; for example, a
                    // stored 92.5 and a reading of 92.1234 give 92.123.
                    if (best > 0 && (e.BestLap <= 0 || best < e.BestLap))
                    {
                        e.BestLap = Math.Round(best, 3);
                    }

                    double last = Convert.ToDouble(data.GetValue("LapLastLapTime"));
                    // The last lap is overwritten whenever the reading is positive.
                    if (last > 0)
                    {
                        e.LastLap = Math.Round(last, 3);
                    }

                    // The incident count never goes down.
                    e.Incidents = Math.Max(e.Incidents, Convert.ToInt32(data.GetValue("PlayerCarMyIncidentCount")));

                    string limit = w.WeekendOptions?.IncidentLimit?.ToString() ?? "";
                    // The limit is kept only when it parses to a positive integer; "17" stays,
                    // while "0" or non-numeric text becomes "".
                    e.IncidentLimit = int.TryParse(limit, out int parsedLimit) && parsedLimit > 0 ? limit : "";

                    // Distancias con el de delante y el de detrás de la clase, solo en carrera en marcha.
                    if (e.IsRace && !e.Finished)
                    {
                        // The per-car arrays are read for 64 cars. Names cover only same-class
                        // drivers that have a user name, and the previous Ahead and Behind are
                        // passed to Compute.
                        int[] classPositions = new int[64];
                        float[] f2Times = new float[64];
                        data.GetIntArray("CarIdxClassPosition", classPositions, 0, 64);
                        data.GetFloatArray("CarIdxF2Time", f2Times, 0, 64);
                        Dictionary<int, string> names = field
                            .Where(d => d.CarClassID == me.CarClassID && !string.IsNullOrEmpty(d.UserName))
                            .ToDictionary(d => d.CarIdx, d => d.UserName);
                        (e.Ahead, e.Behind) = StreamGaps.Compute(myIdx, classPositions, f2Times, names, e.Ahead, e.Behind);
                    }
                    else
                    {
                        // Outside a running race, and from the first sample after the finish, the
                        // gaps are cleared.
                        e.Ahead = null;
                        e.Behind = null;
                    }

                    // Los resultados de la sesión mandan sobre la telemetría cuando los hay.
                    List<IRacingSdkSessionInfo.SessionInfoModel.SessionModel.PositionModel> results = sessionInfo?.ResultsPositions;
                    // The player's row in the official results, when present, takes priority over
                    // the telemetry values set above.
                    IRacingSdkSessionInfo.SessionInfoModel.SessionModel.PositionModel result = results?.FirstOrDefault(r => r.CarIdx == myIdx);
                    if (result != null)
                    {
                        if (result.Position > 0)
                        {
                            e.Position = result.Position;
                        }

                        if (result.ClassPosition >= 0)
                        {
                            // The code adds one to the results' class position, so 0 becomes P1.
                            e.ClassPosition = result.ClassPosition + 1;
                        }

                        if (result.FastestTime > 0 && (e.BestLap <= 0 || result.FastestTime < e.BestLap))
                        {
                            e.BestLap = Math.Round(result.FastestTime, 3);
                        }

                        e.Incidents = Math.Max(e.Incidents, result.Incidents);
                    }

                    // Once the race is marked finished, the gap block above is skipped. The
                    // estimate runs only for official sessions with results, and it is recomputed
                    // on each later sample.
                    if (sessionState >= StateCheckered && e.IsRace)
                    {
                        e.Finished = true;
                        if (results != null && w.Official == 1)
                        {
                            e.IRatingChange = EstimateIRating(results, field, me);
                        }
                    }

                    // The files are written before the presence update, so a presence failure does
                    // not hold them back.
                    Write();

                    // A null kind name skips the presence update entirely.
                    string kind = DiscordPresence.KindName(_session.Kind);
                    if (kind != null)
                    {
                        // The phase is Race for race entries, Qualify when the type contains
                        // "qual", and Practice otherwise.
                        string phase = e.IsRace ? "Race" : type.Contains("qual", StringComparison.OrdinalIgnoreCase) ? "Qualify" : "Practice";
                        DiscordPresence.Instance.Update(new PresenceReport(
                            me.UserID,
                            me.UserName ?? "",
                            w.SubSessionID,
                            kind,
                            phase,
                            e.Finished ? "finished" : "in",
                            e.Series,
                            e.SeriesLogo,
                            e.Track,
                            e.Car,
                            e.CarClass,
                            DiscordPresence.RaceStartUnix(e.RaceStart, now),
                            e.IsRace && e.ClassPosition > 0 ? e.ClassPosition : null,
                            e.IsRace && e.ClassDrivers > 0 ? e.ClassDrivers : null,
                            e.IRatingChange), _users?.ApiService);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the sample is logged, and the next try waits out the 30 s
                // interval.
                AppLogger.Log($"[Directo] Error actualizando los datos del directo: {ex.Message}");
            }
        }

        // Serie/liga: nombre y logo, de la API. Va cacheado: cambia pocas veces. La clave lleva el prefijo
        // del tipo porque una serie y una liga pueden compartir id.
        private void RequestSeries(StreamSession s, int leagueId, int seriesId)
        {
            // For example, league 42 gives "l42" and series 7 gives "s7"; a league takes
            // precedence, and with neither id no lookup is made.
            string key = leagueId > 0 ? $"l{leagueId}" : seriesId > 0 ? $"s{seriesId}" : "";
            if (key == "")
            {
                return;
            }

            // A null value means a lookup is in flight, so nothing is set now; the task fills this
            // session when it finishes.
            if (_seriesInfo.TryGetValue(key, out (string Name, string Logo)? cacheado))
            {
                if (cacheado.HasValue)
                {
                    (string nombre, string logo) = cacheado.Value;
                    s.Series = nombre;
                    s.SeriesLogo = logo;
                }

                return;
            }

            // Reservada antes de lanzar, para que las muestras siguientes no disparen otra petición mientras
            // ésta siga en vuelo. Si la lectura sale mal, se borra: así se reintenta.
            _seriesInfo[key] = null;

            string endpoint = leagueId > 0 ? $"iracing/leagues/{leagueId}/info" : $"iracing/series/{seriesId}/info";
            // This method runs inside the sample's lock, but the task runs later on its own, so it
            // takes _lock itself before touching the cache or the session.
            _ = Task.Run(async () =>
            {
                try
                {
                    string json = await _users.ApiService.GetOrNullAsync(endpoint);
                    // An empty answer drops the reservation, so the next sample asks again.
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        lock (_lock)
                        {
                            _seriesInfo.Remove(key);
                        }

                        return;
                    }

                    using JsonDocument doc = JsonDocument.Parse(json);
                    JsonElement root = doc.RootElement;

                    // Returns "" when the property is missing or is not a string.
                    string Texto(string propiedad) =>
                        root.TryGetProperty(propiedad, out JsonElement value) && value.ValueKind == JsonValueKind.String
                            ? value.GetString() ?? ""
                            : "";

                    // Liga y serie devuelven el mismo JSON salvo el nombre, que en las ligas va con otra clave.
                    (string Name, string Logo) leido = (leagueId > 0 ? Texto("leagueName") : Texto("seriesName"), Texto("logoUrl"));

                    // Cache, session and files are updated together under the lock.
                    lock (_lock)
                    {
                        // The answer goes to the session that made the request, in the day's log,
                        // whichever session is current when it arrives.
                        _seriesInfo[key] = leido;
                        s.Series = leido.Name;
                        s.SeriesLogo = leido.Logo;

                        // Writing here shows the name and logo without waiting for the next
                        // sample.
                        Write();
                    }
                }
                catch (Exception ex)
                {
                    // On a network or parse error, the reservation is dropped so a later sample
                    // retries.
                    lock (_lock)
                    {
                        _seriesInfo.Remove(key);
                    }

                    AppLogger.Log($"[Directo] No se ha podido leer la serie/liga ({endpoint}): {ex.Message}");
                }
            });
        }

        // El logo y el mapa de circuito y coche, por la misma vía que RequestSeries y también cacheados.
        private void RequestLogo(StreamSession s, string key, string endpoint, Action<StreamSession, string, string> set)
        {
            // A null endpoint means the id was not positive, and nothing is looked up.
            if (endpoint == null)
            {
                return;
            }

            // The cache states match _seriesInfo: no entry means never asked, null means in
            // flight, and a value means ready.
            if (_logos.TryGetValue(key, out (string Logo, string Map)? cacheado))
            {
                if (cacheado.HasValue)
                {
                    (string logo, string map) = cacheado.Value;
                    set(s, logo, map);
                }

                return;
            }

            // Reserved before the task starts, so later samples do not send the same request
            // again.
            _logos[key] = null;
            _ = Task.Run(async () =>
            {
                try
                {
                    // This runs off the lock, like the series lookup.
                    string json = await _users.ApiService.GetOrNullAsync(endpoint);
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        lock (_lock)
                        {
                            _logos.Remove(key);
                        }

                        return;
                    }

                    using JsonDocument doc = JsonDocument.Parse(json);

                    string Texto(string propiedad) =>
                        doc.RootElement.TryGetProperty(propiedad, out JsonElement value) && value.ValueKind == JsonValueKind.String
                            ? value.GetString() ?? ""
                            : "";

                    // Both URLs are read for any key, and the setter decides which ones to keep.
                    string logo = Texto("logoUrl");
                    string map = Texto("mapUrl");
                    lock (_lock)
                    {
                        // The answer is cached and applied under the lock, so it cannot interleave
                        // with a sample.
                        _logos[key] = (logo, map);
                        // The setter runs on the session that made the request, in the day's log,
                        // whichever session is current when it arrives.
                        set(s, logo, map);
                        Write();
                    }
                }
                catch (Exception ex)
                {
                    lock (_lock)
                    {
                        _logos.Remove(key);
                    }

                    // The cache entry is dropped so a later sample retries.
                    AppLogger.Log($"[Directo] No se ha podido leer el logo ({endpoint}): {ex.Message}");
                }
            });
        }

        // Las licencias se piden a la API; si fallan se conservan las anteriores.
        private async Task RefreshProfileAsync()
        {
            // Without a user or an iRacing id, the current profile stays as it is.
            UserIxterel user = _users?.User;
            if (user == null || user.IracingId <= 0)
            {
                return;
            }

            // Stays null if the call fails or returns nothing, and then the previous licenses are
            // kept below.
            Dictionary<string, StreamLicense> licenses = null;

            try
            {
                string json = await _users.ApiService.GetOrNullAsync($"iracing/userinfo/{user.IracingId}");
                if (!string.IsNullOrWhiteSpace(json))
                {
                    licenses = StreamProfile.LicensesOf(json);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[Directo] No se han podido leer tus licencias: {ex.Message}");
            }

            lock (_lock)
            {
                // A new profile object replaces the old one under the lock, because Write reads
                // _profile.
                _profile = new StreamProfile
                {
                    Name = user.Username ?? "",
                    Social = StreamProfile.SocialOf(user),
                    Licenses = licenses ?? _profile.Licenses,
                };
                Write();
            }
        }

        /// <summary>
        /// Estimación del cambio de iRating al terminar una carrera oficial, con los resultados de la clase.
        /// null si el piloto no aparece o la clase tiene menos de dos coches.
        /// </summary>
        private static int? EstimateIRating(
            List<IRacingSdkSessionInfo.SessionInfoModel.SessionModel.PositionModel> results,
            List<IRacingSdkSessionInfo.DriverInfoModel.DriverModel> field,
            IRacingSdkSessionInfo.DriverInfoModel.DriverModel me)
        {
            // Results rows count only if their car is in the field and in the player's class.
            Dictionary<int, IRacingSdkSessionInfo.DriverInfoModel.DriverModel> byIdx = field.ToDictionary(d => d.CarIdx);

            // Rows are sorted by class position and renumbered from 1, so class positions 0, 1 and
            // 3 become places 1, 2 and 3; a car counts as started when it completed at least one
            // lap.
            List<(int CarIdx, int IRating, int Place, bool Started)> clase = results
                .Where(r => byIdx.TryGetValue(r.CarIdx, out IRacingSdkSessionInfo.DriverInfoModel.DriverModel d) && d.CarClassID == me.CarClassID)
                .OrderBy(r => r.ClassPosition)
                .Select((r, i) => (r.CarIdx, byIdx[r.CarIdx].IRating, i + 1, r.LapsComplete > 0))
                .ToList();

            // This index is used both in clase and in the result of Changes, so it relies on
            // Changes returning one value per entry in input order.
            int mine = clase.FindIndex(r => r.CarIdx == me.CarIdx);
            // No estimate is made when the player is missing or has no classmate.
            if (mine < 0 || clase.Count < 2)
            {
                return null;
            }

            return IRatingEstimator.Changes(clase.Select(r => (r.IRating, r.Place, r.Started)).ToList())[mine];
        }

        /// <summary>
        /// Escribe el directo, el diario del día y un .txt por dato. Si el JSON no cambió, no toca nada.
        /// </summary>
        private void Write()
        {
            try
            {
                // Before the first sample there is no loaded day, so today's saved day is loaded, as
                // the sample path does.
                StreamDay day = _day ??= StreamDay.LoadToday(Path.Combine(Folder, "hoy.json"), DateTime.Now);
                // The social links are refreshed from the current user on every write, so a change
                // there also changes the compared JSON.
                _profile.Social = StreamProfile.SocialOf(_users?.User);

                // This JSON is used both as the change check and as the contents of directo.json.
                string json = StreamDay.ToJson(new { live = _current != null, profile = _profile, session = _current, day });

                // When nothing changed, no file is touched, including the texts and hoy.json.
                if (json == _lastWritten)
                {
                    return;
                }

                // Creating texto also creates Folder if it is missing.
                Directory.CreateDirectory(Path.Combine(Folder, "texto"));
                Save("directo.json", json);
                // The same JSON as directo.json, wrapped as an assignment to window.IXTEREL.
                Save("directo.js", "window.IXTEREL = " + json + ";\n");
                // hoy.json holds only the day, which is the file LoadToday reads back.
                Save("hoy.json", StreamDay.ToJson(day));
                // The text files are built from the same current session, day and profile as the
                // JSON.
                foreach ((string name, string text) in Texts(_current, day, _profile))
                {
                    Save(Path.Combine("texto", name + ".txt"), text);
                }

                // Updated only after every save has succeeded, so a failed write is tried again on
                // the next call.
                _lastWritten = json;
            }
            catch (Exception ex)
            {
                // A failed write is logged, and the method returns without throwing.
                AppLogger.Log($"[Directo] No se han podido escribir los datos del directo: {ex.Message}");
            }
        }

        /// <summary>Los textos sueltos para OBS: nombre del fichero y contenido.</summary>
        public static IEnumerable<(string Name, string Text)> Texts(StreamSession s, StreamDay day, StreamProfile profile = null)
        {
            // Each category gives two files; a missing license gives empty texts, as in
            // irating_oval and licencia_oval.
            foreach (string categoria in new[] { "oval", "sports_car", "formula_car" })
            {
                StreamLicense licencia = profile?.Licenses.GetValueOrDefault(categoria);
                yield return ("irating_" + categoria, licencia != null ? $"{licencia.IRating}" : "");
                yield return ("licencia_" + categoria, licencia?.Text ?? "");
            }

            // One file per social network, named red_ followed by its key.
            foreach ((string red, string valor) in profile?.Social ?? new Dictionary<string, string>())
            {
                yield return ("red_" + red, valor);
            }

            // The averages come from the day, independent of whether a session is live.
            StreamAverages medias = day.Averages;

            yield return ("sesion", s?.Name ?? "");
            yield return ("serie", s?.Series ?? "");
            yield return ("hora_carrera", s?.RaceStart ?? "");
            yield return ("circuito", s?.Track ?? "");
            yield return ("coche", s?.Car ?? "");
            // For example, position 3 of 20 gives "P3/20"; a position of zero or less gives empty
            // text.
            yield return ("posicion", s == null || s.Position <= 0 ? "" : $"P{s.Position}/{s.Drivers}");
            yield return ("posicion_clase", s == null || s.ClassPosition <= 0 ? "" : $"P{s.ClassPosition}/{s.ClassDrivers}");
            // For example, 10 laps of "25" gives "10/25"; a total that does not parse gives just
            // "10".
            yield return ("vuelta", s == null ? "" : int.TryParse(s.TotalLaps, out int total) ? $"{s.Laps}/{total}" : $"{s.Laps}");
            yield return ("incidentes", s == null ? "" : $"{s.Incidents}x");
            yield return ("mejor_vuelta", s?.BestLapText ?? "");
            yield return ("ultima_vuelta", s?.LastLapText ?? "");
            // With iRating 1500, a change of 35 gives "1500 (+35)", -12 gives "1500 (-12)", and 0
            // gives "1500 (0)".
            yield return ("irating", s == null
                ? ""
                : s.IRatingChange.HasValue ? $"{s.IRating} ({s.IRatingChange.Value:+0;-0;0})" : $"{s.IRating}");
            // For example, 2 races with average position 4.5, 3 incidents and +20 iR give "Hoy: 2
            // carreras · media P4.5 · 3x · iR +20".
            yield return ("hoy", medias.Races == 0
                ? ""
                : $"Hoy: {medias.Races} {(medias.Races == 1 ? "carrera" : "carreras")} · media P{medias.AvgPosition:0.#} · {medias.AvgIncidents:0.#}x · iR {medias.IRatingChange:+0;-0;0}");
        }

        private static void Save(string name, string content)
        {
            // A un .tmp y un movimiento: el stream no capta un fichero a medio escribir.
            string path = Path.Combine(Folder, name);
            string tmp = path + ".tmp";
            // UTF8Encoding(false) writes UTF-8 without a byte order mark.
            File.WriteAllText(tmp, content, new UTF8Encoding(false));
            // The move with overwrite replaces any earlier file at the same path.
            File.Move(tmp, path, overwrite: true);
        }
    }
}
