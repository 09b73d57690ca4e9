/*
 * Shows a league (or hosted) session in three sub-tabs: the championship standings, the season
 * calendar, and a card for each driver in the current session. Session updates come in through
 * ApplySession, which rebuilds the driver list and works out whether the league season changed. If
 * it did, the season is fetched again. If the set of track, car, league and drivers changed, a
 * debounced track query runs. Each async loader stamps its request with a generation counter and
 * drops replies that a newer request has overtaken. After every state change, Render redraws the
 * header and all three lists, and UpdatePanels decides whether to show a loading state, a status
 * message, or the selected panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EvsaZo.Localization;
using EvsaZo.Models;
using EvsaZo.Providers;
using EvsaZo.Services;
using HerboldRacing;

namespace EvsaZo.Views.TabContent
{
    /// <summary>
    /// Pestaña de liga: campeonato, calendario y pilotos de la sesión en curso.
    ///
    /// Fuentes:
    ///   GET iracing/leagues/{id}/seasons/{sid}?sessionId=   campeonato → clasificación y calendario
    ///   GET iracing/track/{trackId}/drivers?custIds=…       estilos y ritmos de todos los pilotos en bloque
    /// </summary>
    public partial class LeagueTab : UserControl
    {
        /// <summary>
        /// How old a loaded season may be before OnShown fetches it again.
        /// </summary>
        static readonly TimeSpan SeasonMaxAge = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Server replies are matched to model properties regardless of name casing.
        /// </summary>
        static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// A snapshot of one real driver taken from the session info, with spectators and the pace
        /// car already removed. Its CustId is the key used to join standings, track data and notes.
        /// </summary>
        private record SessionDriver(
            int CustId,
            string Name,
            string CarNumber,
            int CarId,
            string CarName,
            int IRating,
            string License,
            string TeamName);

        readonly IxterelApiService _api = new();
        IRacingSession _session;
        int _userCustId;
        SessionKind _kind = SessionKind.Unknown;
        int _leagueId;
        int _leagueSeasonId;
        long _sessionId;
        int _trackId;
        string _trackName = "";
        int _carId;
        string _category;
        List<SessionDriver> _drivers = new();
        LeagueSeason _season;
        /// <summary>
        /// This starts at DateTime.MinValue, so the first OnShown in a league session always counts
        /// the season as stale.
        /// </summary>
        DateTime _seasonLoadedAt;
        bool _seasonLoading;
        string _seasonError;
        /// <summary>
        /// Each loader increments its counter when it starts and keeps its reply only if the
        /// counter has not moved since. ApplySession also bumps the season counter so that an
        /// in-flight load for the old season is discarded.
        /// </summary>
        int _seasonGeneration, _trackGeneration;
        Dictionary<int, TrackDriver> _trackDrivers = new();
        /// <summary>
        /// A fingerprint of the last track query (track, car, league, sorted driver ids). A new
        /// debounced fetch starts only when this value changes.
        /// </summary>
        string _trackKey = "";
        /// <summary>
        /// Each change to the key restarts this 3-second timer, so a burst of session updates
        /// produces a single track request.
        /// </summary>
        readonly DispatcherTimer _trackDebounce = new() { Interval = TimeSpan.FromSeconds(3) };
        SubTab _subTab = SubTab.Standings;

        /// <summary>
        /// Standings and Calendar depend on the league season data. Track depends only on the
        /// session drivers and the track reply.
        /// </summary>
        enum SubTab
        {
            Standings,
            Calendar,
            Track
        }

        public LeagueTab()
        {
            InitializeComponent();
            _trackDebounce.Tick += async (_, _) =>
            {
                // The timer is stopped before the load so the tick fires once per restart instead
                // of repeating every 3 seconds.
                _trackDebounce.Stop();
                await LoadTrackAsync();
            };
        }

        // ---- conexión de sesión ----
        public void Initialize(IRacingSession session, IRacingSdkSessionInfo lastSessionInfo)
        {
            _session = session;
            // Session updates and note changes are queued onto the control's dispatcher, so every
            // render and state mutation happens there.
            _session.OnSessionUpdated += info => Dispatcher.BeginInvoke(() => ApplySession(info));
            _session.Activate();
            DriverNotesService.Instance.Changed += () => Dispatcher.BeginInvoke(RenderTrack);
            if (lastSessionInfo != null)
            {
                // Applying the last known info right away fills the tab without waiting for the
                // next session update.
                ApplySession(lastSessionInfo);
            }
        }

        public void SetUser(UserIracing irUser)
        {
            // An explicit user id takes precedence. ApplySession falls back to the session's own
            // user id only while this value is still unset.
            if (irUser != null && irUser.Id > 0)
            {
                _userCustId = irUser.Id;
            }
        }

        public void OnShown()
        {
            // A stale season is refreshed in the background, and Render runs at once with whatever
            // data is currently held.
            if (_kind == SessionKind.League && !_seasonLoading && DateTime.Now - _seasonLoadedAt > SeasonMaxAge)
            {
                _ = LoadSeasonAsync();
            }

            Render();
        }

        // ---- ciclo de vida de la sesión ----
        void ApplySession(IRacingSdkSessionInfo info)
        {
            var weekend = info?.WeekendInfo;
            if (weekend == null)
            {
                return;
            }

            var kind = _session.Kind;
            // This comparison must happen before the fields below are overwritten. A change of
            // session kind, league or league season counts as a season change.
            var seasonChanged = kind != _kind || _session.LeagueId != _leagueId || _session.LeagueSeasonId != _leagueSeasonId;

            _kind = kind;
            _leagueId = _session.LeagueId;
            _leagueSeasonId = _session.LeagueSeasonId;
            _sessionId = weekend.SessionID;
            _trackId = weekend.TrackID;
            // The track name becomes "Name · Config" when a config name exists, or the plain
            // display name otherwise.
            _trackName = !string.IsNullOrEmpty(weekend.TrackConfigName)
                ? weekend.TrackDisplayName + " · " + weekend.TrackConfigName
                : weekend.TrackDisplayName ?? "";
            _category = weekend.Category;

            if (info.DriverInfo is { } drivers)
            {
                if (_userCustId <= 0)
                {
                    _userCustId = drivers.DriverUserID;
                }

                var models = drivers.Drivers ?? new();
                // Your own car is the entry whose CarIdx matches DriverCarIdx. If there is no
                // match, _carId becomes 0.
                _carId = models.FirstOrDefault(d => d.CarIdx == drivers.DriverCarIdx)?.CarID ?? 0;

                // Only real drivers remain: those with a user id, who are not spectators and whose
                // car is not the pace car.
                _drivers = models.Where(d => d.UserID > 0 && d.IsSpectator == 0 && d.CarIsPaceCar == 0)
                    // Un piloto que lleva varios coches en la misma sesión sale repetido.
                    // El ritmo se pide una vez por piloto (custIds), así que se queda el primero.
                    .GroupBy(d => d.UserID).Select(g => g.First())
                    .Select(d => new SessionDriver(d.UserID, d.UserName ?? "", d.CarNumber ?? "", d.CarID,
                        d.CarScreenName ?? "", d.IRating, d.LicString ?? "", d.TeamName))
                    .ToList();
            }

            if (seasonChanged)
            {
                _season = null;
                _seasonError = null;
                // A load still running for the previous season must not store its reply.
                _seasonGeneration++;
                // The abandoned load can no longer reset this flag, because its reply is dropped
                // by the generation check, so it is reset here.
                _seasonLoading = false;
                if (_kind == SessionKind.League)
                {
                    _ = LoadSeasonAsync();
                }
            }

            // Driver ids are sorted, so reordering the same drivers does not change the key. For
            // example, track 12, car 3, no league and drivers 9 and 5 give "12|3|0|5,9".
            var key = $"{_trackId}|{_carId}|{_leagueId}|{string.Join(",", _drivers.Select(d => d.CustId).OrderBy(x => x))}";
            // No track query is scheduled without a track or drivers. In that case the key is left
            // unchanged so the next valid update still triggers one.
            if (key != _trackKey && _trackId > 0 && _drivers.Count > 0)
            {
                _trackKey = key;
                _trackDebounce.Stop();
                _trackDebounce.Start();
            }

            Render();
        }

        async Task LoadSeasonAsync()
        {
            // Missing league or season ids produce an error message with no request. The
            // generation counter is left untouched, so an earlier pending load can still complete.
            if (_leagueId <= 0 || _leagueSeasonId <= 0)
            {
                _seasonError = L.T("iRacing no ha indicado la temporada de la liga");
                Render();
                return;
            }

            // The season is marked as loading and rendered before the request, so the header shows
            // the loading subtitle and UpdatePanels shows the loading state.
            var generation = ++_seasonGeneration;
            _seasonLoading = true;
            _seasonError = null;
            Render();

            var json = await _api.GetAsync($"iracing/leagues/{_leagueId}/seasons/{_leagueSeasonId}?sessionId={_sessionId}");
            // If another load or a season change happened during the await, this reply belongs to
            // outdated state. It is ignored, and the flag is left to whoever replaced it.
            if (generation != _seasonGeneration)
            {
                return; // temporada distinta o un refresco más reciente
            }

            _seasonLoading = false;
            // A reply beginning with "Error" is treated as a failed request. Any earlier _season
            // is kept, but the error text is set.
            if (json.StartsWith("Error"))
            {
                _seasonError = L.T("No se ha podido cargar el campeonato");
            }
            else
            {
                try
                {
                    _season = System.Text.Json.JsonSerializer.Deserialize<LeagueSeason>(json, JsonOptions);
                    // The load time is recorded only when a reply parses successfully, so a
                    // failure leaves the season eligible for refresh on the next OnShown.
                    _seasonLoadedAt = DateTime.Now;
                }
                catch (Exception e)
                {
                    AppLogger.Log("[LeagueTab] Respuesta de liga no válida: " + e.Message);
                    _seasonError = L.T("Respuesta del servidor no válida");
                }
            }

            Render();
        }

        async Task LoadTrackAsync()
        {
            if (_trackId <= 0 || _drivers.Count == 0)
            {
                return;
            }

            var generation = ++_trackGeneration;
            // Ids go in _drivers order. The league id is added only in league sessions, and the
            // category is URL-escaped.
            var custIds = string.Join(",", _drivers.Select(d => d.CustId));
            var url = $"iracing/track/{_trackId}/drivers?custIds={custIds}&carId={_carId}" +
                      $"&category={Uri.EscapeDataString(_category ?? "")}" +
                      (_kind == SessionKind.League && _leagueId > 0 ? $"&leagueId={_leagueId}" : "");

            var json = await _api.GetAsync(url);
            // A stale or failed reply leaves the previous _trackDrivers in place, so the cards
            // keep their last known data.
            if (generation != _trackGeneration || json.StartsWith("Error"))
            {
                return;
            }

            try
            {
                var list = System.Text.Json.JsonSerializer.Deserialize<List<TrackDriver>>(json, JsonOptions) ?? new List<TrackDriver>();
                // A reply that repeats a CustId makes ToDictionary throw inside this try. The
                // error is logged and the old dictionary is kept.
                _trackDrivers = list.ToDictionary(d => d.CustId);
            }
            catch (Exception e)
            {
                AppLogger.Log("[LeagueTab] Respuesta de pilotos en pista no válida: " + e.Message);
            }

            RenderTrack();
        }

        // ---- render ----
        void Render()
        {
            // The header runs first because it may force the Track sub-tab in non-league sessions.
            // UpdatePanels runs last so it sees the final sub-tab and season state.
            RenderHeader();
            RenderStandings();
            RenderCalendar();
            RenderTrack();
            UpdatePanels();
        }

        void RenderHeader()
        {
            var inLeague = _kind == SessionKind.League;
            BtnTabStandings.Visibility = inLeague ? Visibility.Visible : Visibility.Collapsed;
            BtnTabCalendar.Visibility = inLeague ? Visibility.Visible : Visibility.Collapsed;
            BtnLeaguePage.Visibility = inLeague ? Visibility.Visible : Visibility.Collapsed;
            BtnRefresh.Visibility = Visibility.Visible;

            // Standings and Calendar only make sense in a league, so a non-league session has its
            // Track button checked instead.
            if (!inLeague && _subTab != SubTab.Track)
            {
                BtnTabTrack.IsChecked = true;
            }

            if (!inLeague)
            {
                TxtLeagueName.Text = L.T("Sesión privada");
                BadgeSeason.Visibility = Visibility.Collapsed;
                TxtSubtitle.Text = string.IsNullOrEmpty(_trackName)
                    ? L.T("Hosted sin liga")
                    : L.F("Hosted · {0}", _trackName);
                SeasonProgress.Visibility = Visibility.Collapsed;
                BtnDiscord.Visibility = Visibility.Collapsed;
                SetLogo(null);
                return;
            }

            // _season is read once into a local so every line below uses the same instance.
            var season = _season;
            TxtLeagueName.Text = season?.LeagueName ?? L.T("Liga");
            TxtSeasonName.Text = season?.SeasonName ?? "";
            BadgeSeason.Visibility = string.IsNullOrEmpty(season?.SeasonName) ? Visibility.Collapsed : Visibility.Visible;
            BtnDiscord.Visibility = string.IsNullOrEmpty(season?.Url) ? Visibility.Collapsed : Visibility.Visible;
            SetLogo(season?.LogoUrl);

            if (season == null)
            {
                TxtSubtitle.Text = _seasonLoading ? L.T("Cargando campeonato…") : "";
                SeasonProgress.Visibility = Visibility.Collapsed;
                return;
            }

            var parts = new List<string>();
            if (season.RacesTotal > 0)
            {
                parts.Add(L.F("Carrera {0} de {1}", season.RacesDone, season.RacesTotal));
            }
            // Only drivers with at least one race count as scoring.
            parts.Add(L.F("{0} pilotos puntuando", season.Standings.Count(x => x.Races > 0)));

            // The next session's countdown is shown when there is one. Otherwise the organiser's
            // name is used, if available.
            var next = season.Calendar.FirstOrDefault(c => c.IsNext);
            if (next != null)
            {
                parts.Add(L.F("Próxima: {0} {1}", next.TrackName, Countdown(next.LaunchAt)));
            }
            else if (!string.IsNullOrEmpty(season.OwnerName))
            {
                parts.Add(L.F("Organiza {0}", season.OwnerName));
            }

            TxtSubtitle.Text = string.Join("  ·  ", parts);

            var total = season.RacesTotal;
            SeasonProgress.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The fill scales to a 260-pixel bar. For example, 3 races done out of 8 gives 260 × 3
            // / 8 = 97.5.
            SeasonProgressFill.Width = total > 0 ? 260.0 * season.RacesDone / total : 0;
        }

        // ---- logo de la liga ----
        string _logoUrl;

        void SetLogo(string url)
        {
            // Render calls this on every update, so an unchanged URL returns early to avoid
            // reloading the image.
            if (url == _logoUrl)
            {
                return;
            }

            _logoUrl = url;
            ImgLogo.Source = null;
            // The fallback text stays visible until the bitmap reports its download complete, or
            // permanently when the URL is empty or fails.
            TxtLogoFallback.Visibility = Visibility.Visible;

            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // A malformed URL throws here and lands in the catch, leaving the fallback in
                // place.
                bmp.UriSource = new Uri(url);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.DownloadCompleted += (_, _) => TxtLogoFallback.Visibility = Visibility.Collapsed;
                ImgLogo.Source = bmp;
            }
            catch (Exception e)
            {
                AppLogger.Log("[LeagueTab] Logo de liga no disponible: " + e.Message);
            }
        }

        /// <summary>Cuenta atrás natural hasta una carrera.</summary>
        private static string Countdown(DateTime launchAt)
        {
            // Both sides are compared in UTC. Each unit is truncated, so 90 minutes gives "en 1 h"
            // and 3 days 20 hours gives "en 3 d".
            var span = launchAt.ToUniversalTime() - DateTime.UtcNow;
            // Anything under a minute away, including races already started, shows as "ya".
            if (span.TotalMinutes < 1)
            {
                return L.T("ya");
            }

            if (span.TotalHours < 1)
            {
                return L.F("en {0} min", (int)span.TotalMinutes);
            }

            if (span.TotalDays < 1)
            {
                return L.F("en {0} h", (int)span.TotalHours);
            }

            if (span.TotalDays < 7)
            {
                return L.F("en {0} d", (int)span.TotalDays);
            }

            // Seven or more days away, the local date is shown in the localisation culture instead
            // of a count.
            return L.F("el {0}", launchAt.ToLocalTime().ToString("d MMM", L.Culture));
        }

        void RenderStandings()
        {
            var season = _season;
            if (season == null)
            {
                ListStandings.ItemsSource = null;
                return;
            }

            // A set of the current session's ids, used to flag standings rows for drivers who are
            // present.
            var inSession = _drivers.Select(d => d.CustId).ToHashSet();
            foreach (var st in season.Standings)
            {
                // The flags are written onto the shared standing objects themselves. The current
                // user is never also flagged as in-session.
                st.IsCurrentUser = st.CustId == _userCustId;
                st.IsInSession = inSession.Contains(st.CustId) && !st.IsCurrentUser;
                st.ShowPoints = season.HasPointsSystem;
            }

            NoPointsBanner.Visibility = season.HasPointsSystem ? Visibility.Collapsed : Visibility.Visible;

            // The list is reset to null first because the same collection instance is reassigned.
            // This makes the list re-read the freshly flagged items.
            ListStandings.ItemsSource = null;
            ListStandings.ItemsSource = season.Standings;

            var mine = season.Standings.FirstOrDefault(x => x.IsCurrentUser);
            if (mine != null)
            {
                // Scrolling is deferred to Background priority so it runs after the list has
                // generated its items.
                Dispatcher.BeginInvoke(() => ListStandings.ScrollIntoView(mine), DispatcherPriority.Background);
            }
        }

        void RenderCalendar()
        {
            var season = _season;
            if (season == null)
            {
                ListCalendar.ItemsSource = null;
                return;
            }

            var showPractices = ChkPractices.IsChecked == true;
            // A row is kept if practices are shown, if it is a race, if it is current, or if it is
            // not yet done. Completed non-race sessions are therefore hidden unless the box is
            // checked.
            var all = season.Calendar.Where(c => showPractices || c.IsRace || c.IsCurrent || !c.IsDone).ToList();

            ListCalendar.ItemsSource = all;

            // La carrera en curso (o la próxima) arriba del todo: es por lo que entra uno
            var focus = all.FirstOrDefault(c => c.IsCurrent) ?? all.FirstOrDefault(c => c.IsNext);
            if (focus != null)
            {
                Dispatcher.BeginInvoke(() => ListCalendar.ScrollIntoView(focus), DispatcherPriority.Background);
            }
        }

        void RenderTrack()
        {
            var isLeague = _kind == SessionKind.League;
            // Standings are indexed by CustId so each card can look up its driver's standing.
            var standings = _season?.Standings.ToDictionary(x => x.CustId) ?? new Dictionary<int, LeagueStanding>();

            var list = _drivers
                .Select(d =>
                {
                    _trackDrivers.TryGetValue(d.CustId, out var t);
                    standings.TryGetValue(d.CustId, out var standing);
                    var note = DriverNotesService.Instance.Get(d.CustId);

                    return new SessionDriverCard
                    {
                        CustId = d.CustId,
                        Name = d.Name,
                        CarNumber = d.CarNumber,
                        CarName = d.CarName,
                        TeamName = !string.IsNullOrWhiteSpace(d.TeamName) && d.TeamName != d.Name ? d.TeamName : t?.TeamName,
                        CountryCode = t?.CountryCode,
                        IRating = d.IRating,
                        License = d.License,
                        IsCurrentUser = d.CustId == _userCustId,
                        InLeague = isLeague,
                        Standing = standing?.Races > 0 || standing?.Points > 0 ? standing : null,
                        Track = t,
                        NoteIcon = note == null ? null
                            : string.IsNullOrEmpty(DriverRatings.Icon(note.Rating)) ? "📝" : DriverRatings.Icon(note.Rating),
                        NoteText = note?.Text
                    };
                })
                // En liga, lo lógico es ver arriba a los que la han ganado
                .OrderBy(c => c.Standing?.Position ?? int.MaxValue)
                .ThenByDescending(c => c.IRating)
                .ToList();

            ListTrack.ItemsSource = list;
            TxtTrackInfo.Text = string.IsNullOrEmpty(_trackName)
                ? ""
                : L.F("📍 {0} · {1} pilotos", _trackName, list.Count);
        }

        void UpdatePanels()
        {
            ChkPractices.Visibility = _subTab == SubTab.Calendar ? Visibility.Visible : Visibility.Collapsed;
            TxtTrackInfo.Visibility = _subTab == SubTab.Track ? Visibility.Visible : Visibility.Collapsed;

            // Only Standings and Calendar wait on the season, so the Track panel is never blocked
            // by a season load or error.
            var needsSeason = _subTab != SubTab.Track;
            var loading = needsSeason && _season == null && _seasonLoading;

            // Mensaje de estado (cargando / vacío / error) o clasificación + pilotos en pista.
            string title = null, detail = null, icon = "🏁";
            // Case order matters. An unknown session always wins, then a missing season with no
            // load running (for season-based sub-tabs). The default branch checks each sub-tab for
            // an empty list.
            switch (_kind)
            {
                case SessionKind.Unknown:
                    title = L.T("Sin sesión de liga");
                    detail = L.T("Entra en una sesión de liga o hosted de iRacing para ver el campeonato.");
                    break;
                case var _ when needsSeason && _season == null && !_seasonLoading:
                    icon = "⚠️";
                    title = _seasonError ?? L.T("Sin datos del campeonato");
                    detail = L.T("Pulsa actualizar para reintentarlo.");
                    break;
                default:
                    if (_subTab == SubTab.Standings && _season?.Standings.Count == 0)
                    {
                        icon = "🏆";
                        title = L.T("Aún no hay clasificación");
                        detail = L.T("La clasificación aparecerá cuando se dispute la primera carrera de la temporada.");
                    }
                    else if (_subTab == SubTab.Calendar && _season?.Calendar.Count == 0)
                    {
                        icon = "📅";
                        title = L.T("La liga no ha publicado sesiones");
                        detail = L.T("Cuando la liga programe sesiones en iRacing aparecerán aquí.");
                    }
                    else if (_subTab == SubTab.Track && _drivers.Count == 0)
                    {
                        title = L.T("Esperando pilotos");
                        detail = L.T("Los pilotos de la sesión aparecerán en cuanto iRacing los publique.");
                    }
                    break;
            }

            // Content is shown only when nothing is loading and no status message was chosen.
            // Exactly one of the loading state, the message, or the selected panel is visible.
            var showContent = !loading && title == null;
            StateLoading.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            StateMessage.Visibility = !loading && title != null ? Visibility.Visible : Visibility.Collapsed;
            TxtStateIcon.Text = icon;
            TxtStateTitle.Text = title ?? "";
            TxtStateDetail.Text = detail ?? "";

            PanelStandings.Visibility = showContent && _subTab == SubTab.Standings ? Visibility.Visible : Visibility.Collapsed;
            PanelCalendar.Visibility = showContent && _subTab == SubTab.Calendar ? Visibility.Visible : Visibility.Collapsed;
            PanelTrack.Visibility = showContent && _subTab == SubTab.Track ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---- eventos ----
        private void SubTab_Checked(object sender, RoutedEventArgs e)
        {
            // Checked events raised while the XAML is still loading are ignored, since the other
            // named elements may not exist yet.
            if (!IsInitialized)
            {
                return;
            }

            // Any sender other than the Calendar and Track buttons maps to Standings.
            _subTab = sender == BtnTabCalendar ? SubTab.Calendar : sender == BtnTabTrack ? SubTab.Track : SubTab.Standings;
            UpdatePanels();
        }

        private void ChkPractices_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsInitialized)
            {
                return;
            }

            // Toggling practices only changes the calendar filter, so the other lists are not
            // redrawn.
            RenderCalendar();
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the key makes the next session update treat the track query as new. The
            // track data is also fetched directly below.
            _trackKey = "";
            if (_kind == SessionKind.League)
            {
                await LoadSeasonAsync();
            }

            // This runs after the season load completes and still returns immediately if there is
            // no track or no drivers.
            await LoadTrackAsync();
        }

        private void BtnDiscord_Click(object sender, RoutedEventArgs e) => OpenUrl(_season?.Url);

        private void BtnLeaguePage_Click(object sender, RoutedEventArgs e) =>
            OpenUrl(_season?.LeagueUrl ?? $"https://members.iracing.com/membersite/member/LeagueView.do?league={_leagueId}");

        private static void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            try
            {
                // Shell execution opens the URL with the system's default handler. Any failure is
                // logged and not rethrown.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                AppLogger.Log("[LeagueTab] No se pudo abrir " + url + ": " + e.Message);
            }
        }
    }
}
