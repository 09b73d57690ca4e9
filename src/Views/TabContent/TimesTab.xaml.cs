/*
 * Shows lap-time tables and metric rankings for the current simulator session, split into driver,
 * team, own-team, country and session-rival views, plus a list of top rivals for the series.
 * OnSessionUpdated records the season, week, series, session and car class, clears the cached
 * lists and starts PrefetchAllTimesViews, which fetches the views one after another and stops as
 * soon as a newer session arrives. Button and tab handlers set _currentMetric and _activeView,
 * call UpdatePanelVisibility and then a Load...IfNeeded method that either reuses cached data or
 * starts a fetch. Fetchers call the backend through _ixterelApiService, deserialize paged or plain
 * JSON, pin the user's own row first, assign medal tiers and push rows into the bound lists
 * through the Dispatcher. Time tiers read cut-off fields shared by all time views, while ranking
 * tiers read cut-offs kept per metric in the driver ranking caches.
 */
using EvsaZo.Localization;
using EvsaZo.Models;
using EvsaZo.Providers;
using EvsaZo.Services;
using HerboldRacing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace EvsaZo.Views.TabContent
{
    // TimesTab - Vista de tiempos de la sesion, mas tiempos por equipo, mas tiempos de mi equipo, mas tiempos del pais, rankings y top rivales
    public partial class TimesTab : UserControl
    {
        /// <summary>
        /// Created in Initialize and dereferenced with ! by every fetcher. Fetches are gated on
        /// SeasonId != 0, and SeasonId only changes in OnSessionUpdated, which is wired up in
        /// Initialize, so in practice no request starts before this is set.
        /// </summary>
        private IxterelApiService? _ixterelApiService;
        private IRacingSession? _iRacingProvider;
        private UserIxterel? _user;
        /// <summary>
        /// Supplies ClanId and ClubShortName. A null ClanId turns the own-team views into NoTeam,
        /// an empty ClubShortName turns the country views into NoCountry, and the prefetch skips
        /// both in those cases.
        /// </summary>
        private UserIracing? _irUser;
        /// <summary>
        /// The local driver's user id taken from the session. It is sent as custId on first pages
        /// so the backend returns the user's own row as Self, and it is matched against
        /// DriverId/CustId in the non-paged lists to pin the user first. It stays null until the
        /// first session update, so the top-rivals list shows Pending until then.
        /// </summary>
        private int? userId;
        /// <summary>
        /// SeasonId == 0 is the "no session yet" sentinel: every loader and the refresh button
        /// check it and show Pending or do nothing. The five ids are all replaced together in
        /// OnSessionUpdated and are read by fetchers at call time, not captured.
        /// </summary>
        private int SeriesId = 0;
        private int SeasonId = 0;
        private int RaceWeek = 0;
        private int SessionId = 0;
        private int CarClassId = 0;
        /// <summary>
        /// True only when the session EventType, upper-cased, equals "RACE"; a null EventType gives
        /// false. The two session-rival panels show NotRaceSession otherwise, and the prefetch
        /// skips rival results and rankings.
        /// </summary>
        private bool _isRaceSession = false;
        /// <summary>
        /// Comma-separated ids for the custIds query parameter, built from every other driver with
        /// a positive UserID plus the user's own id last. Example: rivals 101 and 202 with userId
        /// 55 give "101,202,55". It is null when there are no other drivers, which makes the rival
        /// panels show Pending.
        /// </summary>
        private string? _rivalsCustIdsParam = null;

        // Paginacion Rankings (Ixterel app: limite 50 por página, scroll infinito)
        private const int RankingPageSize = 50;

        // Contador de sesion: se incrementa en OnSessionUpdated para que un cambio rapido
        // de sesion en iRacing corte la precarga que seguia con datos de la anterior.
        private int _sessionGeneration = 0;

        // Métrica activa
        private enum RankingMetric { Times = -1, Clean, Overtakes, IRating, Rivals }
        /// <summary>
        /// Because Times is -1, the remaining members count from 0: Clean is 0, Overtakes 1,
        /// IRating 2, Rivals 3. (int)_currentMetric is used as an index into the three-slot cache
        /// arrays, so code rules out Times and Rivals before that cast.
        /// </summary>
        private RankingMetric _currentMetric = RankingMetric.Times;

        // Sub-vista activa dentro del panel de métrica seleccionada.
        private enum ActiveView { Drivers, Teams, MyTeam, Country, Rivals }
        /// <summary>
        /// Drivers is the default view; it also decides which view the prefetch loads first.
        /// </summary>
        private ActiveView _activeView = ActiveView.Drivers;

        // === Estado de la columna METRICAS DE TIEMPOS ===
        private const int ResultsPageSize = 50;
        /// <summary>
        /// Bound to ListViewTimes once in the constructor. A first page clears it and adds the Self
        /// row on top; later pages only append, so scrolling extends the list without rebinding.
        /// </summary>
        private readonly ObservableCollection<Times> _resultsCollection = new ObservableCollection<Times>();
        /// <summary>
        /// Rows of the driver time list other than the user's own row. Null means never loaded;
        /// GetResults replaces it with an empty list before fetching, and OnSessionUpdated only
        /// skips a reload when this is non-null.
        /// </summary>
        private List<Times>? results;
        /// <summary>
        /// Number of rows the server has returned so far, including a Self row that was filtered
        /// out, so it can be sent back as the next offset. _resultsTotal is -1 until a page reports
        /// its total.
        /// </summary>
        private int _resultsOffset = 0;
        private int _resultsTotal = -1;
        /// <summary>
        /// DriverId of the Self row from the first page, used to drop that driver from every page's
        /// results so the pinned row is not shown twice.
        /// </summary>
        private int? _resultsSelfDriverId = null;
        /// <summary>
        /// Set for the whole of GetResults; a second GetResults returns at once while it is set,
        /// and LoadMoreResults will not page meanwhile.
        /// </summary>
        private bool isLoadingInfo = false;
        private bool _isLoadingMoreResults = false;
        /// <summary>
        /// Same paging scheme as the driver time list, but keyed by TeamId and bound to
        /// ListViewTeamTimes.
        /// </summary>
        private readonly ObservableCollection<TeamTimes> _teamResultsCollection = new ObservableCollection<TeamTimes>();
        private List<TeamTimes>? teamResults;
        private int _teamResultsOffset = 0;
        private int _teamResultsTotal = -1;
        private int? _teamResultsSelfTeamId = null;
        private bool isLoadingTeamInfo = false;
        private bool _isLoadingMoreTeamResults = false;
        /// <summary>
        /// The own-team and country time lists are not paged. Null means not loaded; the tab
        /// handlers only fetch while they are null.
        /// </summary>
        private List<Times>? myTeamResults;
        private List<Times>? countryResults;
        private bool isLoadingMyTeamInfo = false;
        private bool isLoadingCountryInfo = false;

        // Medallas
        private string? _goldCutoffTime, _silverCutoffTime, _bronzeCutoffTime;

        // === Estado de la columna METRICAS RANKINGS ===
        private readonly RankingPageCache<RankingRow>[] _rankingDrivers = new RankingPageCache<RankingRow>[]
        {
            new RankingPageCache<RankingRow>(),
            new RankingPageCache<RankingRow>(),
            new RankingPageCache<RankingRow>()
        };
        /// <summary>
        /// Each of the four ranking cache arrays has one slot per ranking metric, indexed by
        /// (int)metric: 0 Clean, 1 Overtakes, 2 IRating. The driver slots also hold the medal
        /// cut-offs that tier the team, own-team and country rankings.
        /// </summary>
        private readonly RankingPageCache<TeamRankingRow>[] _rankingTeams = new RankingPageCache<TeamRankingRow>[]
        {
            new RankingPageCache<TeamRankingRow>(),
            new RankingPageCache<TeamRankingRow>(),
            new RankingPageCache<TeamRankingRow>()
        };
        private readonly RankingPageCache<RankingRow>[] _rankingMyTeam = new RankingPageCache<RankingRow>[]
        {
            new RankingPageCache<RankingRow>(),
            new RankingPageCache<RankingRow>(),
            new RankingPageCache<RankingRow>()
        };
        private readonly RankingPageCache<RankingRow>[] _rankingCountry = new RankingPageCache<RankingRow>[]
        {
            new RankingPageCache<RankingRow>(),
            new RankingPageCache<RankingRow>(),
            new RankingPageCache<RankingRow>()
        };
        /// <summary>
        /// Top rivals of the user in the series; null means not loaded. It is cleared on every
        /// session update and on refresh in Rivals mode.
        /// </summary>
        private List<TopRival>? _rivals;
        private bool _isLoadingRivals;
        /// <summary>
        /// Session-rival time rows with the user pinned first; null means not loaded yet.
        /// </summary>
        private List<Times>? _rivalsResults;
        private bool _isLoadingRivalsResults;

        // Rankings del overlay de rivales (datos de ranking filtrado a los rivales )
        private readonly List<RankingRow>?[] _rivalsRanking = new List<RankingRow>?[3];
        /// <summary>
        /// Per-metric guard so LoadRivalsRankingIfNeeded does not start a second request while one
        /// for the same metric is running.
        /// </summary>
        private readonly bool[] _isLoadingRivalsRanking = new bool[3];

        // Distancia al final de la lista (px) a partir de la que se pide la página siguiente
        private const double InfiniteScrollThreshold = 80;

        /// <summary>
        /// Order in which the prefetch walks the ranking metrics; Times and Rivals are left out
        /// because they have no ranking caches.
        /// </summary>
        private static readonly RankingMetric[] _prefetchMetrics = new RankingMetric[]
        {
            RankingMetric.Clean, RankingMetric.Overtakes, RankingMetric.IRating
        };

        /// <summary>
        /// Shape of a paged backend response. Total is the full row count, Results one page, Self
        /// the caller's own row when custId or teamId was sent, and MedalCutoffs the tier
        /// thresholds.
        /// </summary>
        private class PagedResult<T>
        {
            [JsonPropertyName("total")]
            public int Total { get; set; }

            [JsonPropertyName("offset")]
            public int Offset { get; set; }

            [JsonPropertyName("limit")]
            public int Limit { get; set; }

            /// <summary>
            /// Filled when the request carried custId or teamId; the same row can also appear
            /// inside Results, which is why the fetchers filter it out by id.
            /// </summary>
            [JsonPropertyName("self")]
            public T? Self { get; set; }

            /// <summary>
            /// Read from the first page for time lists; ranking pages overwrite the driver cache's
            /// cut-offs with each page.
            /// </summary>
            [JsonPropertyName("medalCutoffs")]
            public MedalCutoffs? MedalCutoffs { get; set; }

            [JsonPropertyName("results")]
            public List<T> Results { get; set; } = new List<T>();
        }

        // Corte de medalla: valor límite de cada categoría (gold/silver/bronze).
        private class MedalCutoffEntry
        {
            [JsonPropertyName("rank")]
            public int Rank { get; set; }

            /// <summary>
            /// Formatted threshold value. Time views parse it with ParseLapTime as minutes:seconds,
            /// ranking views parse it with ParseMetricValue as a plain number with an optional
            /// leading "+".
            /// </summary>
            [JsonPropertyName("metricFmt")]
            public string? MetricFmt { get; set; }
        }

        /// <summary>
        /// Any of the three entries may be null; a missing or unparseable entry simply never
        /// matches, so rows fall through to the next tier.
        /// </summary>
        private class MedalCutoffs
        {
            [JsonPropertyName("gold")]
            public MedalCutoffEntry? Gold { get; set; }

            [JsonPropertyName("silver")]
            public MedalCutoffEntry? Silver { get; set; }

            [JsonPropertyName("bronze")]
            public MedalCutoffEntry? Bronze { get; set; }
        }

        // Caché por (métrica, vista). Resetable cuando cambia Season/RaceWeek/sesión.
        private class RankingPageCache<T>
        {
            /// <summary>
            /// Rows received so far, without the Self row. Null is the "not loaded" marker checked
            /// by LoadRankingIfNeeded and CanLoadMore; Collection holds the Self row too because
            /// that is what the list shows.
            /// </summary>
            public List<T>? Accumulated;
            /// <summary>
            /// Offset counts every row the server returned, Self included, and is the next
            /// request's offset. Total is -1 until a page has been parsed.
            /// </summary>
            public int Offset = 0;
            public int Total = -1;
            /// <summary>
            /// IsLoadingFirst is held for the whole first-page fetch so neither a second first page
            /// nor a next page starts in parallel; IsLoadingMore does the same for scroll paging.
            /// </summary>
            public bool IsLoadingFirst = false;
            public bool IsLoadingMore = false;
            /// <summary>
            /// Only the driver caches fill this field. The other three views read the driver slot
            /// through EnsureDriverCutoffs.
            /// </summary>
            public MedalCutoffs? Cutoffs = null;
            /// <summary>
            /// CustId or TeamId of the Self row, used to drop that row from later pages.
            /// </summary>
            public int? SelfId = null;
            /// <summary>
            /// Bound as ItemsSource of the matching ranking list; it is only changed on the
            /// Dispatcher inside the fetchers and in Reset.
            /// </summary>
            public readonly ObservableCollection<T> Collection = new ObservableCollection<T>();

            /// <summary>
            /// Returns the cache to the not-loaded state so the next LoadRankingIfNeeded fetches
            /// again. Clearing Collection empties a list that is still bound right away; the
            /// loading flags are left as they are.
            /// </summary>
            public void Reset()
            {
                Accumulated = null;
                Offset = 0;
                Total = -1;
                Cutoffs = null;
                SelfId = null;
                Collection.Clear();
            }
        }

        // people (tiempos de sesion) y team (equipos de sesion)
        private class ResultListWithCutoffs<T>
        {
            /// <summary>
            /// Wrapper used by the non-paged endpoints called with includeCutoffs=true; the callers
            /// fall back to a plain array when the body is not in this form.
            /// </summary>
            [JsonPropertyName("results")]
            public List<T> Results { get; set; } = new List<T>();

            [JsonPropertyName("medalCutoffs")]
            public MedalCutoffs? MedalCutoffs { get; set; }
        }

        /// <summary>
        /// The two paged time lists are bound once here to observable collections, so later pages
        /// only add items and never reassign ItemsSource.
        /// </summary>
        public TimesTab()
        {
            InitializeComponent();
            ListViewTimes.ItemsSource = _resultsCollection;
            ListViewTeamTimes.ItemsSource = _teamResultsCollection;
        }

        /// <summary>
        /// Only stores the users. Views already loaded keep their state; the new ClanId and
        /// ClubShortName take effect on the next load or session update.
        /// </summary>
        public void SetUser(UserIxterel user, UserIracing? irUser = null)
        {
            _user = user;
            _irUser = irUser;
        }

        /// <summary>
        /// Subscribing before Activate means any session update raised once the provider is active
        /// reaches OnSessionUpdated, which is what first sets SeasonId and starts loading.
        /// </summary>
        public void Initialize(IRacingSession iRacingSession)
        {
            _ixterelApiService = new IxterelApiService();
            _iRacingProvider = iRacingSession;
            _iRacingProvider.OnSessionUpdated += OnSessionUpdated;
            _iRacingProvider.Activate();
        }

        // Cambiar vista columna METRICAS DE TIEMPOS
        private enum TimesState { Pending, Loading, Empty, Data }
        /// <summary>
        /// Each Set...State method below makes exactly one element of its group visible and
        /// collapses the others. The NoTeam and NoCountry states exist only for views that need the
        /// user's team or country.
        /// </summary>
        private enum MyTeamTimesState { NoTeam, Pending, Loading, Empty, Data }
        private enum CountryTimesState { NoCountry, Pending, Loading, Empty, Data }

        /// <summary>
        /// The Tuesday note is only recomputed when Empty is entered; switching to another state
        /// leaves its last visibility in place.
        /// </summary>
        private void SetState(TimesTab.TimesState state)
        {
            StatePending.Visibility = state == TimesState.Pending ? Visibility.Visible : Visibility.Collapsed;
            StateLoading.Visibility = state == TimesState.Loading ? Visibility.Visible : Visibility.Collapsed;
            StateEmpty.Visibility = state == TimesState.Empty ? Visibility.Visible : Visibility.Collapsed;
            ListViewTimes.Visibility = state == TimesState.Data ? Visibility.Visible : Visibility.Collapsed;
            if (state == TimesState.Empty)
                TxtTuesdayNote.Visibility = DateTime.Now.DayOfWeek == DayOfWeek.Tuesday ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Same scheme as SetState for the team time list.
        /// </summary>
        private void SetTeamsState(TimesState state)
        {
            StateTeamPending.Visibility = state == TimesState.Pending ? Visibility.Visible : Visibility.Collapsed;
            StateTeamLoading.Visibility = state == TimesState.Loading ? Visibility.Visible : Visibility.Collapsed;
            StateTeamEmpty.Visibility = state == TimesState.Empty ? Visibility.Visible : Visibility.Collapsed;
            ListViewTeamTimes.Visibility = state == TimesState.Data ? Visibility.Visible : Visibility.Collapsed;
            if (state == TimesState.Empty)
                TxtTeamsTuesdayNote.Visibility = DateTime.Now.DayOfWeek == DayOfWeek.Tuesday ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Own-team time list: NoTeam is shown when the user has no ClanId, before any season
        /// check.
        /// </summary>
        private void SetMyTeamState(MyTeamTimesState state)
        {
            StateMyTeamNoTeam.Visibility = state == MyTeamTimesState.NoTeam ? Visibility.Visible : Visibility.Collapsed;
            StateMyTeamPending.Visibility = state == MyTeamTimesState.Pending ? Visibility.Visible : Visibility.Collapsed;
            StateMyTeamLoading.Visibility = state == MyTeamTimesState.Loading ? Visibility.Visible : Visibility.Collapsed;
            StateMyTeamEmpty.Visibility = state == MyTeamTimesState.Empty ? Visibility.Visible : Visibility.Collapsed;
            ListViewMyTeamTimes.Visibility = state == MyTeamTimesState.Data ? Visibility.Visible : Visibility.Collapsed;
            if (state == MyTeamTimesState.Empty)
                TxtMyTeamTuesdayNote.Visibility = DateTime.Now.DayOfWeek == DayOfWeek.Tuesday ? Visibility.Visible : Visibility.Collapsed;
        }

        // Estados de los rankings 
        private void SetRankingDriversState(TimesState state)
        {
            StateRankingPending.Visibility = state == TimesState.Pending ? Visibility.Visible : Visibility.Collapsed;
            StateRankingLoading.Visibility = state == TimesState.Loading ? Visibility.Visible : Visibility.Collapsed;
            StateRankingEmpty.Visibility = state == TimesState.Empty ? Visibility.Visible : Visibility.Collapsed;
            ListViewRankingDrivers.Visibility = state == TimesState.Data ? Visibility.Visible : Visibility.Collapsed;
            if (state == TimesState.Empty)
                TxtRankingTuesdayNote.Visibility = DateTime.Now.DayOfWeek == DayOfWeek.Tuesday ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Team ranking list.
        /// </summary>
        private void SetRankingTeamsState(TimesState state)
        {
            StateRankingTeamPending.Visibility = state == TimesState.Pending ? Visibility.Visible : Visibility.Collapsed;
            StateRankingTeamLoading.Visibility = state == TimesState.Loading ? Visibility.Visible : Visibility.Collapsed;
            StateRankingTeamEmpty.Visibility = state == TimesState.Empty ? Visibility.Visible : Visibility.Collapsed;
            ListViewRankingTeams.Visibility = state == TimesState.Data ? Visibility.Visible : Visibility.Collapsed;
            if (state == TimesState.Empty)
                TxtRankingTeamTuesdayNote.Visibility = DateTime.Now.DayOfWeek == DayOfWeek.Tuesday ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Own-team ranking list, with the extra NoTeam state.
        /// </summary>
        private void SetRankingMyTeamState(MyTeamTimesState state)
        {
            StateRankingMyTeamNoTeam.Visibility = state == MyTeamTimesState.NoTeam ? Visibility.Visible : Visibility.Collapsed;
            StateRankingMyTeamPending.Visibility = state == MyTeamTimesState.Pending ? Visibility.Visible : Visibility.Collapsed;
            StateRankingMyTeamLoading.Visibility = state == MyTeamTimesState.Loading ? Visibility.Visible : Visibility.Collapsed;
            StateRankingMyTeamEmpty.Visibility = state == MyTeamTimesState.Empty ? Visibility.Visible : Visibility.Collapsed;
            ListViewRankingMyTeam.Visibility = state == MyTeamTimesState.Data ? Visibility.Visible : Visibility.Collapsed;
            if (state == MyTeamTimesState.Empty)
                TxtRankingMyTeamTuesdayNote.Visibility = DateTime.Now.DayOfWeek == DayOfWeek.Tuesday ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Country ranking list, with the extra NoCountry state.
        /// </summary>
        private void SetRankingCountryState(CountryTimesState state)
        {
            StateRankingCountryNoCountry.Visibility = state == CountryTimesState.NoCountry ? Visibility.Visible : Visibility.Collapsed;
            StateRankingCountryPending.Visibility = state == CountryTimesState.Pending ? Visibility.Visible : Visibility.Collapsed;
            StateRankingCountryLoading.Visibility = state == CountryTimesState.Loading ? Visibility.Visible : Visibility.Collapsed;
            StateRankingCountryEmpty.Visibility = state == CountryTimesState.Empty ? Visibility.Visible : Visibility.Collapsed;
            ListViewRankingCountry.Visibility = state == CountryTimesState.Data ? Visibility.Visible : Visibility.Collapsed;
            if (state == CountryTimesState.Empty)
                TxtRankingCountryTuesdayNote.Visibility = DateTime.Now.DayOfWeek == DayOfWeek.Tuesday ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Country time list, with the extra NoCountry state.
        /// </summary>
        private void SetCountryState(CountryTimesState state)
        {
            StateCountryNoCountry.Visibility = state == CountryTimesState.NoCountry ? Visibility.Visible : Visibility.Collapsed;
            StateCountryPending.Visibility = state == CountryTimesState.Pending ? Visibility.Visible : Visibility.Collapsed;
            StateCountryLoading.Visibility = state == CountryTimesState.Loading ? Visibility.Visible : Visibility.Collapsed;
            StateCountryEmpty.Visibility = state == CountryTimesState.Empty ? Visibility.Visible : Visibility.Collapsed;
            ListViewCountryTimes.Visibility = state == CountryTimesState.Data ? Visibility.Visible : Visibility.Collapsed;
            if (state == CountryTimesState.Empty)
                TxtCountryTuesdayNote.Visibility = DateTime.Now.DayOfWeek == DayOfWeek.Tuesday ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Top-rivals list; unlike the other groups it has no Tuesday note.
        /// </summary>
        private void SetRivalsState(TimesState state)
        {
            StateRivalsPending.Visibility = state == TimesState.Pending ? Visibility.Visible : Visibility.Collapsed;
            StateRivalsLoading.Visibility = state == TimesState.Loading ? Visibility.Visible : Visibility.Collapsed;
            StateRivalsEmpty.Visibility = state == TimesState.Empty ? Visibility.Visible : Visibility.Collapsed;
            ListViewRivals.Visibility = state == TimesState.Data ? Visibility.Visible : Visibility.Collapsed;
        }

        // Estados para los páneles de rivales de la sesión (resultados y ranking)
        private enum RivalsViewState { NotRaceSession, Pending, Loading, Empty, Data }

        /// <summary>
        /// Session-rival time list. NotRaceSession takes priority in LoadRivalsResultsIfNeeded, so
        /// outside a race this panel never loads.
        /// </summary>
        private void SetRivalsResultsState(RivalsViewState state)
        {
            StateRivalsResultsNotRace.Visibility = state == RivalsViewState.NotRaceSession ? Visibility.Visible : Visibility.Collapsed;
            StateRivalsResultsPending.Visibility = state == RivalsViewState.Pending ? Visibility.Visible : Visibility.Collapsed;
            StateRivalsResultsLoading.Visibility = state == RivalsViewState.Loading ? Visibility.Visible : Visibility.Collapsed;
            StateRivalsResultsEmpty.Visibility = state == RivalsViewState.Empty ? Visibility.Visible : Visibility.Collapsed;
            ListViewRivalsResults.Visibility = state == RivalsViewState.Data ? Visibility.Visible : Visibility.Collapsed;
            if (state == RivalsViewState.Empty)
                TxtRivalsResultsTuesdayNote.Visibility = DateTime.Now.DayOfWeek == DayOfWeek.Tuesday ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Session-rival ranking list, with the same priority for NotRaceSession.
        /// </summary>
        private void SetRivalsRankingState(RivalsViewState state)
        {
            StateRivalsRankingNotRace.Visibility = state == RivalsViewState.NotRaceSession ? Visibility.Visible : Visibility.Collapsed;
            StateRivalsRankingPending.Visibility = state == RivalsViewState.Pending ? Visibility.Visible : Visibility.Collapsed;
            StateRivalsRankingLoading.Visibility = state == RivalsViewState.Loading ? Visibility.Visible : Visibility.Collapsed;
            StateRivalsRankingEmpty.Visibility = state == RivalsViewState.Empty ? Visibility.Visible : Visibility.Collapsed;
            ListViewRivalsRanking.Visibility = state == RivalsViewState.Data ? Visibility.Visible : Visibility.Collapsed;
            if (state == RivalsViewState.Empty)
                TxtRivalsRankingTuesdayNote.Visibility = DateTime.Now.DayOfWeek == DayOfWeek.Tuesday ? Visibility.Visible : Visibility.Collapsed;

        }

        // Alternar visibilidad de los páneles según métrica y vista seleccionadas
        private void UpdatePanelVisibility()
        {
            if (PanelDrivers == null) return; // Llega antes del InitializeComponent

            // The metric picks the column family: Times uses the time panels,
            // Clean/Overtakes/IRating the ranking panels, Rivals its own top-rivals panel.
            bool isTimes = _currentMetric == RankingMetric.Times;
            // El modo rivals muestra su panel propio y oculta las pestañas de vista.
            bool isRivalsOverlayMode = _currentMetric == RankingMetric.Rivals;
            // True only for the three ranking metrics, which are the ones with cache slots.
            bool isRanking = !isTimes && !isRivalsOverlayMode;
            // The Rivals view replaces the four normal view panels in both the time and the
            // ranking families.
            bool isRivalsResultsView = _activeView == ActiveView.Rivals;

            // Métricas tiempo: una vista activa a la vez (Drivers / Teams / MyTeam / Country), salvo en la vista de rivales
            PanelDrivers.Visibility = !isRivalsResultsView && isTimes && _activeView == ActiveView.Drivers ? Visibility.Visible : Visibility.Collapsed;
            // At most one time panel is visible: it needs the Times metric, a non-Rivals view and
            // the matching view. Example: Times with Teams shows only PanelTeams.
            PanelTeams.Visibility = !isRivalsResultsView && isTimes && _activeView == ActiveView.Teams ? Visibility.Visible : Visibility.Collapsed;
            PanelMyTeam.Visibility = !isRivalsResultsView && isTimes && _activeView == ActiveView.MyTeam ? Visibility.Visible : Visibility.Collapsed;
            PanelCountry.Visibility = !isRivalsResultsView && isTimes && _activeView == ActiveView.Country ? Visibility.Visible : Visibility.Collapsed;

            // Métricas rankings: misma lógica; la vista de rivales tiene sus páneles de resultados y ranking
            PanelRankingDrivers.Visibility = !isRivalsResultsView && isRanking && _activeView == ActiveView.Drivers ? Visibility.Visible : Visibility.Collapsed;
            // Same rule for the ranking family, so the time and ranking panels for a view are
            // never visible together.
            PanelRankingTeams.Visibility = !isRivalsResultsView && isRanking && _activeView == ActiveView.Teams ? Visibility.Visible : Visibility.Collapsed;
            PanelRankingMyTeam.Visibility = !isRivalsResultsView && isRanking && _activeView == ActiveView.MyTeam ? Visibility.Visible : Visibility.Collapsed;
            PanelRankingCountry.Visibility = !isRivalsResultsView && isRanking && _activeView == ActiveView.Country ? Visibility.Visible : Visibility.Collapsed;
            // Top-rivals mode ignores _activeView; its panel is shown and the view tabs are
            // hidden.
            PanelRivals.Visibility = isRivalsOverlayMode ? Visibility.Visible : Visibility.Collapsed;
            // With the Rivals view, Times shows the rival time list and a ranking metric shows the
            // rival ranking; with the Rivals metric neither is shown and only PanelRivals remains.
            PanelRivalsResults.Visibility = isRivalsResultsView && isTimes ? Visibility.Visible : Visibility.Collapsed;
            PanelRivalsRanking.Visibility = isRivalsResultsView && isRanking ? Visibility.Visible : Visibility.Collapsed;
            // The view tabs are hidden only in top-rivals mode.
            ViewTabsBorder.Visibility = isRivalsOverlayMode ? Visibility.Collapsed : Visibility.Visible;

            // Medallas: tiempos (headers Gold/Silver/Bronze fijos) o título de métrica + cortes
            PanelMedals.Visibility = isTimes ? Visibility.Visible : Visibility.Collapsed;
            PanelRankingMedals.Visibility = isRanking ? Visibility.Visible : Visibility.Collapsed;
            // The ranking medal bar is rebuilt for the newly chosen metric from that metric's
            // driver cut-offs, or placeholders if none are loaded.
            if (isRanking) UpdateRankingMedalsPanel();
            // The time medal bar is repainted from the stored cut-offs, which may have changed
            // while another view or metric was showing.
            if (isTimes) ShowTimeMedalCutoffs();

            // Cabecera de la columna métrica en el panel Rankings = métrica activa (LIMPIEZA / ADELANTAM. / IRATING ±)
            if (isRanking)
            {
                // All four ranking column headers get the label, even those of hidden panels, so
                // switching view later needs no header update.
                string metricLabel = GetMetricLabel(_currentMetric);
                TxtMetricColHeaderDrivers.Text = metricLabel;
                TxtMetricColHeaderTeams.Text = metricLabel;
                TxtMetricColHeaderMyTeam.Text = metricLabel;
                TxtMetricColHeaderCountry.Text = metricLabel;
                // The rival header is only set here when the Rivals view is open; GetRivalsRanking
                // also sets it when its data arrives.
                if (isRivalsResultsView) TxtMetricColHeaderRivals.Text = metricLabel;
            }
        }

        // Etiqueta corta de la métrica activa para cabeceras
        private static string GetMetricLabel(RankingMetric metric)
        {
            // Short label for column headers; any metric without a ranking falls to the default
            // label.
            switch (metric)
            {
                case RankingMetric.Clean: return L.T("LIMPIEZA");
                case RankingMetric.Overtakes: return L.T("ADELANTAM.");
                case RankingMetric.IRating: return "IRATING ±";
                default: return L.T("MÉTRICA");
            }
        }

        // Etiqueta larga (Limpieza / Adelantamientos / iRating) según métrica
        private static string GetMetricFriendlyName(RankingMetric metric)
        {
            // Long label for the ranking medal bar title.
            switch (metric)
            {
                case RankingMetric.Clean: return L.T("Limpieza");
                case RankingMetric.Overtakes: return L.T("Adelantamientos");
                case RankingMetric.IRating: return "iRating";
                default: return L.T("Métrica");
            }
        }

        // Recalcular medallas podio + cortes para la métrica rankings actual 
        private void UpdateRankingMedalsPanel()
        {
            // Times and Rivals have no cache slot, so there is nothing to show for them.
            if (_currentMetric == RankingMetric.Times || _currentMetric == RankingMetric.Rivals) return;
            int idx = (int)_currentMetric;
            // The medal bar always shows the driver cut-offs of the metric, whichever ranking view
            // is open, matching the cut-offs used to tier the team, own-team and country rows.
            MedalCutoffs? cutoffs = _rankingDrivers[idx].Cutoffs;
            TxtRankingMedalsTitle.Text = GetMetricFriendlyName(_currentMetric);
            // A missing entry or unset cut-offs shows "—" after the medal.
            txtRankGold.Text = "🥇  " + (cutoffs?.Gold?.MetricFmt ?? "—");
            txtRankSilver.Text = "🥈  " + (cutoffs?.Silver?.MetricFmt ?? "—");
            txtRankBronze.Text = "🥉  " + (cutoffs?.Bronze?.MetricFmt ?? "—");
        }

        // Menor mejor (limpieza); mayor mejor (adelantamientos, iRating).
        private static bool IsLowerBetter(RankingMetric metric) => metric == RankingMetric.Clean;

        // Parser de metricFmt numérico (admite signo "+" delante)
        private static double? ParseMetricValue(string? metricFmt)
        {
            // Null or empty text gives null, which TierFromMetricCutoffs treats as no tier.
            if (string.IsNullOrEmpty(metricFmt)) return null;
            // The leading "+" is stripped and the number parsed with the invariant culture.
            // Example: "+12.5" gives 12.5 and "-3" gives -3; "1,5" fails because thousands
            // separators are not allowed by NumberStyles.Float, so it gives null.
            if (double.TryParse(metricFmt.TrimStart('+'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return v;
            return null;
        }

        // Tier de la métrica frente a los cortes del piloto.
        private static string TierFromMetricCutoffs(string? rowMetricFmt, MedalCutoffs? driverCutoffs, RankingMetric metric)
        {
            // Row value is compared against each cut-off from Gold down. Example for Overtakes
            // (higher is better) with Gold "30", Silver "20", Bronze "10": a row of "+25" fails
            // Gold, meets Silver and becomes "Silver"; a row of "5" is "Normal".
            var rowVal = ParseMetricValue(rowMetricFmt);
            if (rowVal == null || driverCutoffs == null)
                return "Normal";

            // For Clean the comparison flips. Example with Gold "0.5", Silver "1.0": a row of
            // "0.8" fails Gold (0.8 > 0.5), meets Silver and becomes "Silver".
            bool lowerIsBetter = IsLowerBetter(metric);
            // Returns false for a missing or unparseable cut-off, so an absent Gold entry lets a
            // row still qualify for Silver or Bronze.
            bool Meets(MedalCutoffEntry? cutoff)
            {
                var cutoffVal = ParseMetricValue(cutoff?.MetricFmt);
                if (cutoffVal == null) return false;
                return lowerIsBetter ? rowVal.Value <= cutoffVal.Value : rowVal.Value >= cutoffVal.Value;
            }

            // Order matters: a row meeting Gold also meets the looser cut-offs, so Gold must be
            // tested first.
            if (Meets(driverCutoffs.Gold)) return "Gold";
            if (Meets(driverCutoffs.Silver)) return "Silver";
            if (Meets(driverCutoffs.Bronze)) return "Bronze";
            return "Normal";
        }

        // Los cortes de limpieza/adelantamientos/iRating llegan con el ranking de pilotos (medalCutoffs); si aún no están se pide una página de 1 fila.
        private async Task<MedalCutoffs?> EnsureDriverCutoffs(RankingMetric metric, int idx)
        {
            // Cut-offs already loaded by a driver ranking page or an earlier call are reused
            // without a request.
            if (_rankingDrivers[idx].Cutoffs != null) return _rankingDrivers[idx].Cutoffs;

            try
            {
                string baseUrl = metric switch
                {
                    RankingMetric.Clean => "iracing/clean-ranking",
                    RankingMetric.Overtakes => "iracing/overtakes-ranking",
                    RankingMetric.IRating => "iracing/irating-ranking",
                    _ => throw new ArgumentOutOfRangeException()
                };
                // One row is enough because only the medalCutoffs part of the response is used.
                // Example: season 4000, week 3 gives ".../4000/3?offset=0&limit=1".
                string apiUrl = $"{baseUrl}/{SeasonId}/{RaceWeek}?offset=0&limit=1";
                string response = await _ixterelApiService!.GetAsync(apiUrl);
                // The service is treated as returning an empty string or text starting with
                // "Error:" on failure; both give null, and callers then tier every row as
                // "Normal".
                if (string.IsNullOrEmpty(response) || response.StartsWith("Error:")) return null;

                var page = JsonSerializer.Deserialize<PagedResult<RankingRow>>(response);
                if (page?.MedalCutoffs == null) return null;

                // Stored in the driver slot so later team, own-team and country pages of this
                // metric skip the extra request.
                _rankingDrivers[idx].Cutoffs = page.MedalCutoffs;
                // The medal bar is only repainted if this metric is still the one on screen;
                // BeginInvoke queues it on the Dispatcher.
                if (metric == _currentMetric)
                    Dispatcher.BeginInvoke(new Action(UpdateRankingMedalsPanel));
                return page.MedalCutoffs;
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into null, so a failed cut-off request only loses
                // the tiers, not the ranking page.
                AppLogger.Log($"[TimesTab] Error obteniendo cortes de medalla de pilotos {metric}: {ex.Message}");
                return null;
            }
        }

        // Eventos cambio de metrica de ranking (tiempos -> métricas y página rivales)
        private void BtnMetricTimes_Checked(object sender, RoutedEventArgs e)
        {
            // Time views other than the Rivals view are not fetched here; they are filled by the
            // session prefetch and by the tab handlers.
            _currentMetric = RankingMetric.Times;
            UpdatePanelVisibility();
            if (_activeView == ActiveView.Rivals) LoadRivalsResultsIfNeeded();
        }

        private void BtnMetricClean_Checked(object sender, RoutedEventArgs e)
        {
            // Ranking metrics load either the session-rival ranking or the ranking of the active
            // view; the same pattern repeats for Overtakes and IRating.
            _currentMetric = RankingMetric.Clean;
            UpdatePanelVisibility();
            if (_activeView == ActiveView.Rivals) LoadRivalsRankingIfNeeded();
            else LoadRankingIfNeeded();
        }

        private void BtnMetricOvertakes_Checked(object sender, RoutedEventArgs e)
        {
            _currentMetric = RankingMetric.Overtakes;
            UpdatePanelVisibility();
            if (_activeView == ActiveView.Rivals) LoadRivalsRankingIfNeeded();
            else LoadRankingIfNeeded();
        }

        private void BtnMetricIRating_Checked(object sender, RoutedEventArgs e)
        {
            _currentMetric = RankingMetric.IRating;
            UpdatePanelVisibility();
            if (_activeView == ActiveView.Rivals) LoadRivalsRankingIfNeeded();
            else LoadRankingIfNeeded();
        }

        private void BtnMetricRivals_Checked(object sender, RoutedEventArgs e)
        {
            // Top-rivals mode does not depend on the active view or on the season, only on userId
            // and SeriesId.
            _currentMetric = RankingMetric.Rivals;
            UpdatePanelVisibility();
            LoadRivalsIfNeeded();
        }

        // Eventos cambio de pestaña (drivers -> teams -> mi team y rivals)
        private void BtnTabDrivers_Checked(object sender, RoutedEventArgs e)
        {
            if (PanelDrivers == null) return; // Llega antes del InitializeComponent

            // Drivers needs no time fetch here because the driver time list is loaded first by
            // every session prefetch and refresh.
            _activeView = ActiveView.Drivers;
            UpdatePanelVisibility();
            if (_currentMetric != RankingMetric.Times) LoadRankingIfNeeded();
        }

        private void BtnTabTeams_Checked(object sender, RoutedEventArgs e)
        {
            // Views are switched first so the panel is visible before any state is set.
            _activeView = ActiveView.Teams;
            UpdatePanelVisibility();
            if (_currentMetric == RankingMetric.Times)
            {
                // A non-null list is either loaded or being loaded, because GetTeamResults assigns
                // it before fetching, so returning avoids a second request; the panel keeps its
                // current state.
                if (teamResults != null) return;
                if (SeasonId == 0)
                {
                    SetTeamsState(TimesState.Pending);
                    return;
                }
                SetTeamsState(TimesState.Loading);
                // Fire-and-forget: the task sets the Empty or Data state itself when it finishes.
                _ = GetTeamResults(SeasonId, RaceWeek, CarClassId);
            }
            else LoadRankingIfNeeded();
        }

        private void BtnTabMyTeam_Checked(object sender, RoutedEventArgs e)
        {
            _activeView = ActiveView.MyTeam;
            UpdatePanelVisibility();
            if (_currentMetric == RankingMetric.Times)
            {
                if (myTeamResults != null) return;
                // The team check comes before the season check, so a user without a team sees
                // NoTeam even before any session.
                if (_irUser?.ClanId == null)
                {
                    SetMyTeamState(MyTeamTimesState.NoTeam);
                    return;
                }
                if (SeasonId == 0)
                {
                    SetMyTeamState(MyTeamTimesState.Pending);
                    return;
                }
                // Cargar la vista
                SetMyTeamState(MyTeamTimesState.Loading);
                // ClanId is known non-null here because of the check above.
                _ = GetMyTeamResults(_irUser.ClanId.Value, SeasonId, RaceWeek, CarClassId);
            }
            else LoadRankingIfNeeded();
        }

        private void BtnTabCountry_Checked(object sender, RoutedEventArgs e)
        {
            _activeView = ActiveView.Country;
            UpdatePanelVisibility();
            if (_currentMetric == RankingMetric.Times)
            {
                if (countryResults != null) return;
                // The country is ClubShortName; an empty value shows NoCountry before any season
                // check.
                if (string.IsNullOrEmpty(_irUser?.ClubShortName))
                {
                    SetCountryState(CountryTimesState.NoCountry);
                    return;
                }
                if (SeasonId == 0)
                {
                    SetCountryState(CountryTimesState.Pending);
                    return;
                }
                // Cargar la vista
                SetCountryState(CountryTimesState.Loading);
                _ = GetCountryResults(_irUser.ClubShortName, SeasonId, RaceWeek, CarClassId);
            }
            else LoadRankingIfNeeded();
        }

        /// <summary>
        /// In top-rivals mode nothing is loaded here, because that panel does not depend on the
        /// view.
        /// </summary>
        private void BtnTabRivals_Checked(object sender, RoutedEventArgs e)
        {
            _activeView = ActiveView.Rivals;
            UpdatePanelVisibility();
            // La vista de rivales depende de la métrica activa: tiempos o ranking
            if (_currentMetric == RankingMetric.Times) LoadRivalsResultsIfNeeded();
            else if (_currentMetric != RankingMetric.Rivals) LoadRivalsRankingIfNeeded();
        }

        // Paginacion

        // VistaTiempos: scroll infinito en ambas vistas
        private void ListViewTimes_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // An empty or unmeasured list reports no extent; without this guard any scroll event
            // would count as reaching the end.
            if (e.ExtentHeight <= 0) return;
            // Loads the next page once the visible bottom is within InfiniteScrollThreshold pixels
            // of the end. Example: extent 2000, viewport 500, offset 1420 gives 1920 >= 1920, so a
            // page is requested; LoadMoreResults ignores repeated calls while one is running.
            if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - InfiniteScrollThreshold)
                _ = LoadMoreResults();
        }

        private void ListViewTeamTimes_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Same end-of-list test for the team time list.
            if (e.ExtentHeight <= 0) return;
            if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - InfiniteScrollThreshold)
                _ = LoadMoreTeamResults();
        }

        // Botón REFRESCAR: resetea vista(s) activa(s) y re-dispara fetch.
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Without a session there are no ids to build requests from, so refresh does nothing.
            if (SeasonId == 0) return;

            // Vista de rivales: segun la métrica (tiempos, limpieza, adelantamientos, iRating)
            if (_activeView == ActiveView.Rivals)
            {
                // In the Rivals view only the list on screen is dropped and refetched; the other
                // rival data is kept.
                if (_currentMetric == RankingMetric.Times)
                {
                    _rivalsResults = null;
                    LoadRivalsResultsIfNeeded();
                }
                else if (_currentMetric != RankingMetric.Rivals)
                {
                    // Only the slot of the current metric is cleared.
                    int idx = (int)_currentMetric;
                    _rivalsRanking[idx] = null;
                    LoadRivalsRankingIfNeeded();
                }
                return;
            }

            // Setting the four lists to null makes the tab handlers fetch again when those views
            // are opened later.
            if (_currentMetric == RankingMetric.Times)
            {
                // Reset todas las vistas de times y resetear fetch
                results = null;
                teamResults = null;
                myTeamResults = null;
                countryResults = null;
                // Reloads the driver list and the active time view; the other time views reload
                // when their tab is next opened.
                _ = LoadTimesViewsSequentially();
            }
            else if (_currentMetric == RankingMetric.Rivals)
            {
                // Listado de rivales (sin dependencia de sesión activa)
                _rivals = null;
                // Top rivals are reloaded from userId and SeriesId only.
                LoadRivalsIfNeeded();
            }
            else
            {
                // Reset todas las vistas de rankings y resetear fetch
                int idx = (int)_currentMetric;
                // Resets the four views of the current metric only; the other metrics keep their
                // cached pages.
                _rankingDrivers[idx].Reset();
                _rankingTeams[idx].Reset();
                _rankingMyTeam[idx].Reset();
                _rankingCountry[idx].Reset();
                LoadRankingIfNeeded();
            }
        }

        // Evento Sesiones
        private void OnSessionUpdated(IRacingSdkSessionInfo sessionInfo)
        {
            // Logs every update, including those that cause no reload.
            AppLogger.Log($"[TimesTab] OnSessionUpdated series={sessionInfo.WeekendInfo.SeriesID} season={sessionInfo.WeekendInfo.SeasonID} week={sessionInfo.WeekendInfo.RaceWeek}");
            // Solo recarga si cambia serie/temporada/semana/sesión
            if (results != null && SeriesId == sessionInfo.WeekendInfo.SeriesID && SeasonId == sessionInfo.WeekendInfo.SeasonID && RaceWeek == sessionInfo.WeekendInfo.RaceWeek && SessionId == sessionInfo.WeekendInfo.SessionID)
            {
                AppLogger.Log("[TimesTab] Misma serie/semana/sesión, sin recarga");
                return;
            }
            // Reached on the first update, while results is still null, and whenever any of
            // series, season, week or session id changes.
            userId = sessionInfo.DriverInfo.DriverUserID;
            SeasonId = sessionInfo.WeekendInfo.SeasonID;
            SeriesId = sessionInfo.WeekendInfo.SeriesID;
            RaceWeek = sessionInfo.WeekendInfo.RaceWeek;
            SessionId = sessionInfo.WeekendInfo.SessionID;
            // First throws if no driver in the list has the user's id, which stops the update
            // before any list is cleared.
            CarClassId = sessionInfo.DriverInfo.Drivers.First(w => w.UserID == userId).CarClassID;
            _isRaceSession = sessionInfo.WeekendInfo.EventType?.ToUpper() == "RACE";

            // Rivales IDs de los drivers de esta sesión (sin el usuario)
            var rivalIds = sessionInfo.DriverInfo.Drivers
                .Where(d => d.UserID != userId && d.UserID > 0)
                .Select(d => d.UserID)
                .ToList();
            // The user's own id is appended so the rival endpoints also return the user's row,
            // which the fetchers then pin first. userId is non-null here because it was read from
            // the session above.
            _rivalsCustIdsParam = rivalIds.Count > 0 ? string.Join(",", rivalIds.Append(userId!.Value)) : null;
            AppLogger.Log($"[TimesTab] isRaceSession={_isRaceSession}, rivals={rivalIds.Count}");

            // Reset de listas
            teamResults = null;
            // results itself is not cleared; GetResults replaces it at the start of its next
            // fetch.
            myTeamResults = null;
            countryResults = null;
            _rivals = null;
            _rivalsResults = null;
            // Reset listas rankings (cargan cuando se seleccione)
            for (int i = 0; i < 3; i++)
            {
                // All three metric slots of every ranking view are reset, because cached pages
                // belong to the previous season and week.
                _rankingDrivers[i].Reset();
                _rankingTeams[i].Reset();
                _rankingMyTeam[i].Reset();
                _rankingCountry[i].Reset();
                _rivalsRanking[i] = null;
            }

            // Each update gets a new number; a prefetch started by an earlier update sees a
            // different value at its next check and stops.
            int gen = ++_sessionGeneration;
            _ = PrefetchAllTimesViews(gen);
        }

        // Precarga tras cambio de sesión: primero la vista activa, después el resto en orden.
        // Se corta en cuanto llega una sesión nueva (gen distinto).
        private async Task PrefetchAllTimesViews(int gen)
        {
            // A season id of 0 means the session carries no season, and there is nothing to
            // request.
            if (SeasonId == 0) return;

            // 1) Vista activa
            if (_activeView == ActiveView.Rivals)
            {
                // Session-rival data is only requested in a race with at least one other driver;
                // otherwise the active step does nothing.
                if (_isRaceSession && !string.IsNullOrEmpty(_rivalsCustIdsParam))
                {
                    if (_currentMetric == RankingMetric.Times)
                    {
                        // The Loading state is set through Dispatcher.Invoke so it appears before
                        // the request starts.
                        Dispatcher.Invoke(() => SetRivalsResultsState(RivalsViewState.Loading));
                        await GetRivalsResults(SeasonId, RaceWeek, CarClassId, _rivalsCustIdsParam);
                    }
                    else if (_currentMetric != RankingMetric.Rivals)
                    {
                        Dispatcher.Invoke(() => SetRivalsRankingState(RivalsViewState.Loading));
                        await GetRivalsRanking(_currentMetric, SeasonId, RaceWeek, _rivalsCustIdsParam);
                    }
                }
            }
            else if (_currentMetric == RankingMetric.Times)
            {
                // The active time view is loaded together with the driver time list.
                await LoadTimesViewsSequentially();
            }
            else if (_currentMetric != RankingMetric.Rivals)
            {
                // Only the active ranking view of the current metric is loaded first; the rest
                // follows in step 3.
                await PrefetchActiveRanking(_currentMetric, _activeView);
            }
            // Checked after each awaited fetch so a newer session stops this run between requests.
            if (gen != _sessionGeneration) return;

            // 2) Vistas de Tiempos
            await GetResults(SeasonId, RaceWeek, CarClassId);
            if (gen != _sessionGeneration) return;
            // Step 2 fills every time view into its field even when not visible, so a later tab
            // switch finds data and skips the request.
            await GetTeamResults(SeasonId, RaceWeek, CarClassId);
            if (gen != _sessionGeneration) return;
            // Own-team and country times need the user's team and country, so they are skipped
            // without them.
            if (_irUser?.ClanId != null)
            {
                await GetMyTeamResults(_irUser.ClanId.Value, SeasonId, RaceWeek, CarClassId);
                if (gen != _sessionGeneration) return;
            }
            if (!string.IsNullOrEmpty(_irUser?.ClubShortName))
            {
                await GetCountryResults(_irUser.ClubShortName, SeasonId, RaceWeek, CarClassId);
                if (gen != _sessionGeneration) return;
            }

            // 3) Las 3 métricas de Rankings en sus 4 vistas (Drivers/Teams/Mi Equipo/País), secuencial
            foreach (var metric in _prefetchMetrics)
            {
                // Step 3 walks Clean, Overtakes and IRating; for each it fills the driver, team,
                // own-team and country caches, one request after another.
                await GetRankingDrivers(metric);
                if (gen != _sessionGeneration) return;
                await GetRankingTeams(metric);
                if (gen != _sessionGeneration) return;
                if (_irUser?.ClanId != null)
                {
                    await GetRankingMyTeam(metric, _irUser.ClanId.Value);
                    if (gen != _sessionGeneration) return;
                }
                if (!string.IsNullOrEmpty(_irUser?.ClubShortName))
                {
                    await GetRankingCountry(metric, _irUser.ClubShortName);
                    if (gen != _sessionGeneration) return;
                }
            }

            // 4) Rivales de la sesión (solo en carrera)
            if (_isRaceSession && !string.IsNullOrEmpty(_rivalsCustIdsParam))
            {
                // Step 4 loads the rival time list, then the rival ranking of each metric.
                await GetRivalsResults(SeasonId, RaceWeek, CarClassId, _rivalsCustIdsParam);
                if (gen != _sessionGeneration) return;
                foreach (var metric in _prefetchMetrics)
                {
                    await GetRivalsRanking(metric, SeasonId, RaceWeek, _rivalsCustIdsParam);
                    if (gen != _sessionGeneration) return;
                }
            }

            // 5) Top rivales de la serie
            if (userId != null && SeriesId != 0)
                await GetTopRivals(userId.Value, SeriesId);
        }

        // Precarga de la vista activa de Ranking
        private async Task PrefetchActiveRanking(RankingMetric metric, ActiveView view)
        {
            // Sets the Loading state of the active ranking view and awaits its first page.
            // Own-team and country views without team or country load nothing and keep their
            // current state.
            switch (view)
            {
                case ActiveView.Drivers:
                    Dispatcher.Invoke(() => SetRankingDriversState(TimesState.Loading));
                    await GetRankingDrivers(metric);
                    break;
                case ActiveView.Teams:
                    Dispatcher.Invoke(() => SetRankingTeamsState(TimesState.Loading));
                    await GetRankingTeams(metric);
                    break;
                case ActiveView.MyTeam:
                    if (_irUser?.ClanId != null)
                    {
                        Dispatcher.Invoke(() => SetRankingMyTeamState(MyTeamTimesState.Loading));
                        await GetRankingMyTeam(metric, _irUser.ClanId.Value);
                    }
                    break;
                case ActiveView.Country:
                    if (!string.IsNullOrEmpty(_irUser?.ClubShortName))
                    {
                        Dispatcher.Invoke(() => SetRankingCountryState(CountryTimesState.Loading));
                        await GetRankingCountry(metric, _irUser.ClubShortName);
                    }
                    break;
            }
        }

        /// <summary>
        /// Used by the prefetch and by refresh. The driver time list is always loaded first; the
        /// Teams, MyTeam and Country views then load their own list, while the Drivers view needs
        /// nothing more.
        /// </summary>
        private async Task LoadTimesViewsSequentially()
        {
            // Tiempos de sesión primero y después la vista de tiempos activa
            Dispatcher.Invoke(() =>
            {
                SetState(TimesState.Loading);
            });
            await GetResults(SeasonId, RaceWeek, CarClassId);

            // Only the active view is loaded here; the Rivals view is handled elsewhere.
            switch (_activeView)
            {
                case ActiveView.Teams:
                    Dispatcher.Invoke(() => SetTeamsState(TimesState.Loading));
                    await GetTeamResults(SeasonId, RaceWeek, CarClassId);
                    break;
                case ActiveView.MyTeam:
                    if (_irUser?.ClanId != null)
                    {
                        Dispatcher.Invoke(() => SetMyTeamState(MyTeamTimesState.Loading));
                        await GetMyTeamResults(_irUser.ClanId.Value, SeasonId, RaceWeek, CarClassId);
                    }
                    break;
                case ActiveView.Country:
                    if (!string.IsNullOrEmpty(_irUser?.ClubShortName))
                    {
                        Dispatcher.Invoke(() => SetCountryState(CountryTimesState.Loading));
                        await GetCountryResults(_irUser.ClubShortName, SeasonId, RaceWeek, CarClassId);
                    }
                    break;
            }
        }

        private void LoadRivalsResultsIfNeeded()
        {
            // The order of checks sets priority: a non-race session always shows NotRaceSession,
            // then missing ids or season show Pending, then cached data is shown.
            if (!_isRaceSession)
            {
                SetRivalsResultsState(RivalsViewState.NotRaceSession);
                return;
            }
            if (string.IsNullOrEmpty(_rivalsCustIdsParam) || SeasonId == 0)
            {
                SetRivalsResultsState(RivalsViewState.Pending);
                return;
            }
            // Cached rows are shown again without a request.
            if (_rivalsResults != null)
            {
                ListViewRivalsResults.ItemsSource = _rivalsResults;
                SetRivalsResultsState(RivalsViewState.Data);
                return;
            }
            // Si ya hay fetch en curso, esperamos.
            if (!_isLoadingRivalsResults)
            {
                // When a fetch is already running its completion sets the Data state, so nothing
                // else is needed here.
                SetRivalsResultsState(RivalsViewState.Loading);
                _ = GetRivalsResults(SeasonId, RaceWeek, CarClassId, _rivalsCustIdsParam);
            }
        }

        private void LoadRivalsRankingIfNeeded()
        {
            if (!_isRaceSession)
            {
                SetRivalsRankingState(RivalsViewState.NotRaceSession);
                return;
            }
            if (string.IsNullOrEmpty(_rivalsCustIdsParam) || SeasonId == 0)
            {
                SetRivalsRankingState(RivalsViewState.Pending);
                return;
            }
            // Callers only reach this with Clean, Overtakes or IRating active, so the index is 0
            // to 2.
            int idx = (int)_currentMetric;
            if (_rivalsRanking[idx] != null)
            {
                ListViewRivalsRanking.ItemsSource = _rivalsRanking[idx];
                SetRivalsRankingState(RivalsViewState.Data);
                return;
            }
            // A second request for the same metric is not started while one is running.
            if (!_isLoadingRivalsRanking[idx])
            {
                SetRivalsRankingState(RivalsViewState.Loading);
                _ = GetRivalsRanking(_currentMetric, SeasonId, RaceWeek, _rivalsCustIdsParam);
            }
        }

        private void LoadRivalsIfNeeded()
        {
            // Top rivals need only the user and the series, not the season.
            if (userId == null || SeriesId == 0)
            {
                SetRivalsState(TimesState.Pending);
                return;
            }
            if (_rivals != null)
            {
                ListViewRivals.ItemsSource = _rivals;
                SetRivalsState(TimesState.Data);
                return;
            }
            // GetTopRivals shows the data when it arrives if top-rivals mode is still active.
            if (!_isLoadingRivals)
            {
                SetRivalsState(TimesState.Loading);
                _ = GetTopRivals(userId.Value, SeriesId);
            }
        }

        private void LoadRankingIfNeeded()
        {
            // Time data has no ranking caches; top-rivals mode is forwarded to its own loader.
            if (_currentMetric == RankingMetric.Times) return;
            if (_currentMetric == RankingMetric.Rivals)
            {
                LoadRivalsIfNeeded();
                return;
            }

            // Index of the current metric in the four cache arrays.
            int idx = (int)_currentMetric;
            switch (_activeView)
            {
                case ActiveView.Drivers:
                    if (SeasonId == 0)
                    {
                        SetRankingDriversState(TimesState.Pending);
                        return;
                    }
                    // A loaded cache is shown again by rebinding its collection and repainting the
                    // medal bar.
                    if (_rankingDrivers[idx].Accumulated != null)
                    {
                        ListViewRankingDrivers.ItemsSource = _rankingDrivers[idx].Collection;
                        SetRankingDriversState(TimesState.Data);
                        UpdateRankingMedalsPanel();
                        return;
                    }
                    // If the first page is already loading, its completion will set the Data
                    // state, so nothing is started.
                    if (!_rankingDrivers[idx].IsLoadingFirst)
                    {
                        // Reset visual inmediato antes del fetch (evita ver la métrica anterior)
                        ListViewRankingDrivers.ItemsSource = _rankingDrivers[idx].Collection;
                        // The collection is bound before the fetch so the list shows this metric's
                        // rows, or none, rather than the previous metric's.
                        SetRankingDriversState(TimesState.Loading);
                        _ = GetRankingDrivers(_currentMetric);
                    }
                    break;

                case ActiveView.Teams:
                    if (SeasonId == 0)
                    {
                        SetRankingTeamsState(TimesState.Pending);
                        return;
                    }
                    if (_rankingTeams[idx].Accumulated != null)
                    {
                        ListViewRankingTeams.ItemsSource = _rankingTeams[idx].Collection;
                        SetRankingTeamsState(TimesState.Data);
                        UpdateRankingMedalsPanel();
                        return;
                    }
                    if (!_rankingTeams[idx].IsLoadingFirst)
                    {
                        // Reset visual inmediato
                        ListViewRankingTeams.ItemsSource = _rankingTeams[idx].Collection;
                        SetRankingTeamsState(TimesState.Loading);
                        _ = GetRankingTeams(_currentMetric);
                    }
                    break;

                case ActiveView.MyTeam:
                    // Own-team ranking needs the user's team; NoTeam is shown before the season is
                    // checked.
                    if (_irUser?.ClanId == null)
                    {
                        SetRankingMyTeamState(MyTeamTimesState.NoTeam);
                        return;
                    }
                    if (SeasonId == 0)
                    {
                        SetRankingMyTeamState(MyTeamTimesState.Pending);
                        return;
                    }
                    if (_rankingMyTeam[idx].Accumulated != null)
                    {
                        ListViewRankingMyTeam.ItemsSource = _rankingMyTeam[idx].Collection;
                        SetRankingMyTeamState(MyTeamTimesState.Data);
                        UpdateRankingMedalsPanel();
                        return;
                    }
                    if (!_rankingMyTeam[idx].IsLoadingFirst)
                    {
                        // Reset visual inmediato
                        ListViewRankingMyTeam.ItemsSource = _rankingMyTeam[idx].Collection;
                        SetRankingMyTeamState(MyTeamTimesState.Loading);
                        _ = GetRankingMyTeam(_currentMetric, _irUser.ClanId.Value);
                    }
                    break;

                case ActiveView.Country:
                    // Country ranking needs the user's club short name; NoCountry is shown before
                    // the season is checked.
                    if (string.IsNullOrEmpty(_irUser?.ClubShortName))
                    {
                        SetRankingCountryState(CountryTimesState.NoCountry);
                        return;
                    }
                    if (SeasonId == 0)
                    {
                        SetRankingCountryState(CountryTimesState.Pending);
                        return;
                    }
                    if (_rankingCountry[idx].Accumulated != null)
                    {
                        ListViewRankingCountry.ItemsSource = _rankingCountry[idx].Collection;
                        SetRankingCountryState(CountryTimesState.Data);
                        UpdateRankingMedalsPanel();
                        return;
                    }
                    if (!_rankingCountry[idx].IsLoadingFirst)
                    {
                        // Reset visual inmediato
                        ListViewRankingCountry.ItemsSource = _rankingCountry[idx].Collection;
                        SetRankingCountryState(CountryTimesState.Loading);
                        _ = GetRankingCountry(_currentMetric, _irUser.ClubShortName);
                    }
                    break;
            }
        }

        // Scroll infinito de Rankings: Vista - Pilotos / Equipos / Mí Equipo / País
        private void ListViewRankingDrivers_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Same end-of-list test as the time lists; the LoadMore methods decide whether a page
            // is actually due.
            if (e.ExtentHeight <= 0) return;
            if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - InfiniteScrollThreshold)
                _ = LoadMoreRankingDrivers();
        }

        private void ListViewRankingTeams_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.ExtentHeight <= 0) return;
            if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - InfiniteScrollThreshold)
                _ = LoadMoreRankingTeams();
        }

        private void ListViewRankingMyTeam_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.ExtentHeight <= 0) return;
            if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - InfiniteScrollThreshold)
                _ = LoadMoreRankingMyTeam();
        }

        private void ListViewRankingCountry_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.ExtentHeight <= 0) return;
            if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - InfiniteScrollThreshold)
                _ = LoadMoreRankingCountry();
        }

        // Solo pide otra página si no hay carga en curso, ya hay primera página y quedan filas.
        private static bool CanLoadMore<T>(RankingPageCache<T> cache)
            => !cache.IsLoadingMore && !cache.IsLoadingFirst && cache.Accumulated != null && cache.Total >= 0 && cache.Offset < cache.Total;

        /// <summary>
        /// Pages only while a ranking metric is active. Example: after a first page with Total 120
        /// and Offset 50, CanLoadMore is true; after two more full pages Offset reaches 120 and
        /// paging stops.
        /// </summary>
        private async Task LoadMoreRankingDrivers()
        {
            if (_currentMetric == RankingMetric.Times || _currentMetric == RankingMetric.Rivals) return;
            int idx = (int)_currentMetric;
            var cache = _rankingDrivers[idx];
            if (!CanLoadMore(cache)) return;
            // The flag is set before the await so the many ScrollChanged events fired while
            // scrolling do not start parallel requests for the same offset.
            cache.IsLoadingMore = true;
            try
            {
                // The current metric is read when the scroll happens; the fetch adds to that
                // metric's cache even if the user switches metric meanwhile.
                await FetchRankingDriversPage(_currentMetric, idx, isFirstPage: false);
            }
            finally { cache.IsLoadingMore = false; }
        }

        private async Task LoadMoreRankingTeams()
        {
            if (_currentMetric == RankingMetric.Times || _currentMetric == RankingMetric.Rivals) return;
            int idx = (int)_currentMetric;
            var cache = _rankingTeams[idx];
            if (!CanLoadMore(cache)) return;
            cache.IsLoadingMore = true;
            try
            {
                await FetchRankingTeamsPage(_currentMetric, idx, isFirstPage: false);
            }
            finally { cache.IsLoadingMore = false; }
        }

        private async Task LoadMoreRankingMyTeam()
        {
            if (_currentMetric == RankingMetric.Times || _currentMetric == RankingMetric.Rivals) return;
            // The team id is needed in the request path, so without it there is nothing to page.
            if (_irUser?.ClanId == null) return;
            int idx = (int)_currentMetric;
            var cache = _rankingMyTeam[idx];
            if (!CanLoadMore(cache)) return;
            cache.IsLoadingMore = true;
            try
            {
                await FetchRankingMyTeamPage(_currentMetric, idx, _irUser.ClanId.Value, isFirstPage: false);
            }
            finally { cache.IsLoadingMore = false; }
        }

        private async Task LoadMoreRankingCountry()
        {
            if (_currentMetric == RankingMetric.Times || _currentMetric == RankingMetric.Rivals) return;
            if (string.IsNullOrEmpty(_irUser?.ClubShortName)) return;
            int idx = (int)_currentMetric;
            var cache = _rankingCountry[idx];
            if (!CanLoadMore(cache)) return;
            cache.IsLoadingMore = true;
            try
            {
                await FetchRankingCountryPage(_currentMetric, idx, _irUser.ClubShortName, isFirstPage: false);
            }
            finally { cache.IsLoadingMore = false; }
        }

        // Vista - RESULTADOS para Rivales: tiempos de la semana filtrados a los pilotos de la sesión (sin paginar)
        private async Task GetRivalsResults(int seasonId, int week, int carClassId, string custIdsParam)
        {
            // The guard is cleared in finally, so an error does not block later requests.
            _isLoadingRivalsResults = true;
            try
            {
                // Series id comes from the field set in OnSessionUpdated, while season, week and
                // car class come from the arguments.
                string apiUrl = $"iracing/rivals/results/{seasonId}/{week}/{SeriesId}/{carClassId}?custIds={custIdsParam}&includeCutoffs=true";
                string response = await _ixterelApiService!.GetAsync(apiUrl);
                // An empty or "Error:" response shows Empty only if the Rivals view is still open,
                // so it does not disturb another panel.
                if (string.IsNullOrEmpty(response) || response.StartsWith("Error:"))
                {
                    Dispatcher.Invoke(() => { if (_activeView == ActiveView.Rivals) SetRivalsResultsState(RivalsViewState.Empty); });
                    return;
                }

                // Respuesta backend: resultados filtrados a rivales + cortes de medalla del piloto (tiempos).
                // Si no viene envuelta, se lee como lista simple.
                List<Times>? items;
                MedalCutoffs? cutoffs = null;
                try
                {
                    // A plain JSON array makes this wrapper parse throw and the catch reads the
                    // body as a list; a wrapper with no rows is also read again as a list. If that
                    // second read fails too, the exception reaches the outer catch and the view
                    // shows Empty.
                    var wrapped = JsonSerializer.Deserialize<ResultListWithCutoffs<Times>>(response);
                    if (wrapped != null && wrapped.Results != null && wrapped.Results.Count > 0)
                    {
                        items = wrapped.Results;
                        cutoffs = wrapped.MedalCutoffs;
                    }
                    else items = JsonSerializer.Deserialize<List<Times>>(response);
                }
                catch
                {
                    items = JsonSerializer.Deserialize<List<Times>>(response);
                }

                if (items == null || items.Count == 0)
                {
                    Dispatcher.Invoke(() => { if (_activeView == ActiveView.Rivals) SetRivalsResultsState(RivalsViewState.Empty); });
                    return;
                }

                // These are the fields shared by every time view, so loading rival times also
                // changes the time medal bar and the tiers of later time rows.
                if (cutoffs != null)
                {
                    _goldCutoffTime = cutoffs.Gold?.MetricFmt;
                    _silverCutoffTime = cutoffs.Silver?.MetricFmt;
                    _bronzeCutoffTime = cutoffs.Bronze?.MetricFmt;
                }

                // Tiers are computed after the cut-offs above are stored, because GetTimeTier
                // reads those fields.
                foreach (var row in items)
                    row.Tier = GetTimeTier(row.BestTime);

                // El usuario va primero y marcado como actual
                var myRow = items.FirstOrDefault(r => r.DriverId == userId);
                // The user's own row, if present, is flagged and placed first; the remaining rows
                // keep the backend order.
                var finalList = new List<Times>();
                if (myRow != null)
                {
                    myRow.IsCurrentUser = true;
                    finalList.Add(myRow);
                }
                // Reference comparison drops exactly the pinned row; when myRow is null every row
                // is kept.
                finalList.AddRange(items.Where(r => r != myRow));

                // The result is cached before the UI update, so a view switch in between still
                // finds it later.
                _rivalsResults = finalList;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Nothing is painted if the user has left the rival time list; the cached data
                    // is shown when the view is opened again.
                    if (_currentMetric != RankingMetric.Times || _activeView != ActiveView.Rivals) return;
                    ListViewRivalsResults.ItemsSource = null;
                    ListViewRivalsResults.ItemsSource = finalList;
                    SetRivalsResultsState(RivalsViewState.Data);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[TimesTab] Error rivals results: {ex.Message}");
                Dispatcher.Invoke(() => { if (_activeView == ActiveView.Rivals) SetRivalsResultsState(RivalsViewState.Empty); });
            }
            finally
            {
                _isLoadingRivalsResults = false;
            }
        }

        // Vista - RANKING para Rivales: ranking de la métrica filtrado a los pilotos de la sesión (sin paginar)
        private async Task GetRivalsRanking(RankingMetric metric, int seasonId, int week, string custIdsParam)
        {
            // Callers pass only ranking metrics, so the index is 0 to 2 and the switch default is
            // not reached.
            int idx = (int)metric;
            _isLoadingRivalsRanking[idx] = true;
            try
            {
                string baseUrl = metric switch
                {
                    RankingMetric.Clean => "iracing/rivals/clean-ranking",
                    RankingMetric.Overtakes => "iracing/rivals/overtakes-ranking",
                    RankingMetric.IRating => "iracing/rivals/irating-ranking",
                    _ => throw new ArgumentOutOfRangeException()
                };
                // Unlike the driver ranking, this endpoint is not paged and takes the full list of
                // session driver ids.
                string apiUrl = $"{baseUrl}/{seasonId}/{week}?custIds={custIdsParam}";
                string response = await _ixterelApiService!.GetAsync(apiUrl);
                if (string.IsNullOrEmpty(response) || response.StartsWith("Error:"))
                {
                    Dispatcher.Invoke(() => { if (_currentMetric == metric && _activeView == ActiveView.Rivals) SetRivalsRankingState(RivalsViewState.Empty); });
                    return;
                }
                var rows = JsonSerializer.Deserialize<List<RankingRow>>(response);
                if (rows == null || rows.Count == 0)
                {
                    Dispatcher.Invoke(() => { if (_currentMetric == metric && _activeView == ActiveView.Rivals) SetRivalsRankingState(RivalsViewState.Empty); });
                    return;
                }

                // The rows are matched by CustId against userId to pin and flag the user's own
                // row.
                var myRow = rows.FirstOrDefault(r => r.CustId == userId);
                if (myRow != null) myRow.IsCurrentUser = true;
                var finalList = new List<RankingRow>();
                if (myRow != null) finalList.Add(myRow);
                finalList.AddRange(rows.Where(r => r != myRow));

                _rivalsRanking[idx] = finalList;

                // Background priority runs after input and rendering work already queued on the
                // Dispatcher.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Cambio rapido de tab: solo pinta si sigue activa la misma métrica
                    if (_currentMetric != metric || _activeView != ActiveView.Rivals) return;
                    ListViewRivalsRanking.ItemsSource = null;
                    ListViewRivalsRanking.ItemsSource = finalList;
                    // The header is set here because UpdatePanelVisibility may have run before the
                    // data existed.
                    TxtMetricColHeaderRivals.Text = GetMetricLabel(metric);
                    SetRivalsRankingState(RivalsViewState.Data);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[TimesTab] Error rivals ranking {metric}: {ex.Message}");
                Dispatcher.Invoke(() => { if (_currentMetric == metric && _activeView == ActiveView.Rivals) SetRivalsRankingState(RivalsViewState.Empty); });
            }
            finally
            {
                _isLoadingRivalsRanking[idx] = false;
            }
        }

        /// <summary>
        /// Depends only on the user and the series, so it survives a week change but is still
        /// cleared on every session update.
        /// </summary>
        private async Task GetTopRivals(int custId, int seriesId)
        {
            _isLoadingRivals = true;
            try
            {
                string apiUrl = $"iracing/top-rivals/{custId}/{seriesId}";
                string response = await _ixterelApiService!.GetAsync(apiUrl);
                if (string.IsNullOrEmpty(response) || response.StartsWith("Error:"))
                {
                    Dispatcher.Invoke(() => SetRivalsState(TimesState.Empty));
                    return;
                }

                var rivals = JsonSerializer.Deserialize<List<TopRival>>(response);
                if (rivals == null || rivals.Count == 0)
                {
                    Dispatcher.Invoke(() => SetRivalsState(TimesState.Empty));
                    return;
                }

                _rivals = rivals;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Data arriving after the user left top-rivals mode is cached but not painted.
                    if (_currentMetric != RankingMetric.Rivals) return;
                    ListViewRivals.ItemsSource = null;
                    ListViewRivals.ItemsSource = _rivals;
                    SetRivalsState(TimesState.Data);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[TimesTab] Error rivales: {ex.Message}");
                Dispatcher.Invoke(() => SetRivalsState(TimesState.Empty));
            }
            finally
            {
                _isLoadingRivals = false;
            }
        }

        // Funcion de Carga Drivers Team MyTeam Country con paginado 
        private async Task GetRankingDrivers(RankingMetric metric)
        {
            int idx = (int)metric;
            var cache = _rankingDrivers[idx];
            // IsLoadingFirst is set before the await so LoadRankingIfNeeded and CanLoadMore do not
            // start another request while the first page is in flight.
            cache.IsLoadingFirst = true;
            cache.Offset = 0; // a first page starts at 0 even when the cache already holds rows
            try
            {
                await FetchRankingDriversPage(metric, idx, isFirstPage: true);
            }
            finally { cache.IsLoadingFirst = false; }
        }

        /// <summary>
        /// Shared by the first-page and scroll paths. The first page creates Accumulated, records
        /// SelfId and rebuilds Collection; later pages only append. Offset, Total and Cutoffs are
        /// updated from every page.
        /// </summary>
        private async Task FetchRankingDriversPage(RankingMetric metric, int idx, bool isFirstPage)
        {
            var cache = _rankingDrivers[idx];
            try
            {
                // custId solo en la página 0 para que .self vuelva rellena
                string baseUrl = metric switch
                {
                    RankingMetric.Clean => "iracing/clean-ranking",
                    RankingMetric.Overtakes => "iracing/overtakes-ranking",
                    RankingMetric.IRating => "iracing/irating-ranking",
                    _ => throw new ArgumentOutOfRangeException()
                };
                // Example of a first page: season 4000, week 3, user 55 gives
                // ".../4000/3?offset=0&limit=50&custId=55"; later pages omit custId.
                string apiUrl = $"{baseUrl}/{SeasonId}/{RaceWeek}?offset={cache.Offset}&limit={RankingPageSize}" + (isFirstPage ? $"&custId={userId}" : "");
                string response = await _ixterelApiService!.GetAsync(apiUrl);
                if (string.IsNullOrEmpty(response) || response.StartsWith("Error:"))
                {
                    // Only a failed first page changes the view state; a failed later page leaves
                    // the rows already shown and stops that scroll attempt.
                    if (isFirstPage) Dispatcher.Invoke(() => { if (_currentMetric == metric && _activeView == ActiveView.Drivers) SetRankingDriversState(TimesState.Empty); });
                    return;
                }

                var page = JsonSerializer.Deserialize<PagedResult<RankingRow>>(response);
                // A total of zero on the first page means an empty ranking; a null page also ends
                // here, with Accumulated left null.
                if (page == null || (isFirstPage && page.Total == 0))
                {
                    if (isFirstPage) Dispatcher.Invoke(() => { if (_currentMetric == metric && _activeView == ActiveView.Drivers) SetRankingDriversState(TimesState.Empty); });
                    return;
                }

                // Total can change between pages; the newest value decides when CanLoadMore stops.
                cache.Total = page.Total;
                // Every page replaces the cut-offs of this metric, and they are what tiers this
                // page's rows and the other views' rows.
                cache.Cutoffs = page.MedalCutoffs;

                // Self va primero; en esta y las siguientes páginas se filtra de .results
                if (isFirstPage)
                {
                    cache.Accumulated = new List<RankingRow>();
                    cache.SelfId = page.Self?.CustId;
                    // The Self row is flagged and tiered here because it is not part of newRows.
                    if (page.Self != null) { page.Self.IsCurrentUser = true; page.Self.Tier = TierFromMetricCutoffs(page.Self.MetricFmt, page.MedalCutoffs, metric); }
                }

                // When there was no Self row, SelfId is null and nothing is filtered.
                var newRows = page.Results.Where(r => r.CustId != cache.SelfId).ToList();
                foreach (var row in newRows) row.Tier = TierFromMetricCutoffs(row.MetricFmt, page.MedalCutoffs, metric);
                cache.Accumulated.AddRange(newRows);
                // Offset advances by the raw page size, Self included. Example: a first page of 50
                // rows that contains the user adds 49 rows to Accumulated but moves Offset to 50.
                cache.Offset += page.Results.Count;

                // The collection is updated even if the metric has changed, because each metric
                // owns its own collection; only the state and the medal bar are skipped then.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (isFirstPage)
                    {
                        cache.Collection.Clear();
                        if (page.Self != null) cache.Collection.Add(page.Self);
                    }
                    foreach (var r in newRows) cache.Collection.Add(r);
                    // Rows are already in the collection at this point, so a later switch back to
                    // this metric shows them.
                    if (metric != _currentMetric) return;
                    UpdateRankingMedalsPanel();
                    if (_activeView == ActiveView.Drivers) SetRankingDriversState(TimesState.Data);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[TimesTab] Error ranking drivers {metric}: {ex.Message}");
                if (isFirstPage) Dispatcher.Invoke(() => { if (_currentMetric == metric && _activeView == ActiveView.Drivers) SetRankingDriversState(TimesState.Empty); });
            }
        }

        /// <summary>
        /// Same first-page wrapper as GetRankingDrivers, for the team cache of the metric.
        /// </summary>
        private async Task GetRankingTeams(RankingMetric metric)
        {
            int idx = (int)metric;
            var cache = _rankingTeams[idx];
            cache.IsLoadingFirst = true;
            cache.Offset = 0; // a first page starts at 0 even when the cache already holds rows
            try
            {
                await FetchRankingTeamsPage(metric, idx, isFirstPage: true);
            }
            finally { cache.IsLoadingFirst = false; }
        }

        /// <summary>
        /// Same paging scheme as the driver ranking, keyed by TeamId. Its rows are tiered with the
        /// driver cut-offs of the metric, fetched through EnsureDriverCutoffs when no driver page
        /// has supplied them yet.
        /// </summary>
        private async Task FetchRankingTeamsPage(RankingMetric metric, int idx, bool isFirstPage)
        {
            var cache = _rankingTeams[idx];
            try
            {
                string baseUrl = metric switch
                {
                    RankingMetric.Clean => "iracing/team-clean-ranking",
                    RankingMetric.Overtakes => "iracing/team-overtakes-ranking",
                    RankingMetric.IRating => "iracing/team-irating-ranking",
                    _ => throw new ArgumentOutOfRangeException()
                };
                // Solo first page necesita teamId para que el backend resuelva self
                int? teamId = isFirstPage ? _irUser?.ClanId : null;
                // Example: ClanId 77 on a first page gives "...?offset=0&limit=50&teamId=77"; a
                // user without a team gets no teamId and so no Self row.
                string apiUrl = $"{baseUrl}/{SeasonId}/{RaceWeek}?offset={cache.Offset}&limit={RankingPageSize}" + (teamId.HasValue ? $"&teamId={teamId.Value}" : "");
                string response = await _ixterelApiService!.GetAsync(apiUrl);
                if (string.IsNullOrEmpty(response) || response.StartsWith("Error:"))
                {
                    if (isFirstPage) Dispatcher.Invoke(() => { if (_currentMetric == metric && _activeView == ActiveView.Teams) SetRankingTeamsState(TimesState.Empty); });
                    return;
                }

                var page = JsonSerializer.Deserialize<PagedResult<TeamRankingRow>>(response);
                if (page == null || (isFirstPage && page.Total == 0))
                {
                    if (isFirstPage) Dispatcher.Invoke(() => { if (_currentMetric == metric && _activeView == ActiveView.Teams) SetRankingTeamsState(TimesState.Empty); });
                    return;
                }

                cache.Total = page.Total;

                // May issue one extra request; it runs after Total is stored but before the rows
                // are tiered.
                var driverCutoffs = await EnsureDriverCutoffs(metric, idx);

                if (isFirstPage)
                {
                    cache.Accumulated = new List<TeamRankingRow>();
                    cache.SelfId = page.Self?.TeamId;
                    // A team Self row is flagged with IsCurrentTeam rather than IsCurrentUser.
                    if (page.Self != null) { page.Self.IsCurrentTeam = true; page.Self.Tier = TierFromMetricCutoffs(page.Self.MetricFmt, driverCutoffs, metric); }
                }

                var newRows = page.Results.Where(r => r.TeamId != cache.SelfId).ToList();
                foreach (var row in newRows) row.Tier = TierFromMetricCutoffs(row.MetricFmt, driverCutoffs, metric);
                cache.Accumulated.AddRange(newRows);
                // As with drivers, Offset counts every returned row, including a filtered Self
                // row.
                cache.Offset += page.Results.Count;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (isFirstPage)
                    {
                        cache.Collection.Clear();
                        if (page.Self != null) cache.Collection.Add(page.Self);
                    }
                    foreach (var r in newRows) cache.Collection.Add(r);
                    if (metric != _currentMetric) return;
                    UpdateRankingMedalsPanel();
                    if (_activeView == ActiveView.Teams) SetRankingTeamsState(TimesState.Data);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[TimesTab] Error ranking teams {metric}: {ex.Message}");
                if (isFirstPage) Dispatcher.Invoke(() => { if (_currentMetric == metric && _activeView == ActiveView.Teams) SetRankingTeamsState(TimesState.Empty); });
            }
        }

        /// <summary>
        /// Same first-page wrapper for the own-team cache; teamId is passed on to every page of
        /// this fetch.
        /// </summary>
        private async Task GetRankingMyTeam(RankingMetric metric, int teamId)
        {
            int idx = (int)metric;
            var cache = _rankingMyTeam[idx];
            cache.IsLoadingFirst = true;
            cache.Offset = 0; // a first page starts at 0 even when the cache already holds rows
            try
            {
                await FetchRankingMyTeamPage(metric, idx, teamId, isFirstPage: true);
            }
            finally { cache.IsLoadingFirst = false; }
        }

        /// <summary>
        /// The team id is part of the path, and custId is added on the first page so the user's own
        /// row returns as Self.
        /// </summary>
        private async Task FetchRankingMyTeamPage(RankingMetric metric, int idx, int teamId, bool isFirstPage)
        {
            var cache = _rankingMyTeam[idx];
            try
            {
                // custId solo en la página 0 para que .self vuelva rellena
                string basePath = metric switch
                {
                    RankingMetric.Clean => $"iracing/team/{teamId}/clean-ranking",
                    RankingMetric.Overtakes => $"iracing/team/{teamId}/overtakes-ranking",
                    RankingMetric.IRating => $"iracing/team/{teamId}/irating-ranking",
                    _ => throw new ArgumentOutOfRangeException()
                };
                string apiUrl = $"{basePath}/{SeasonId}/{RaceWeek}?offset={cache.Offset}&limit={RankingPageSize}" + (isFirstPage ? $"&custId={userId}" : "");
                string response = await _ixterelApiService!.GetAsync(apiUrl);
                if (string.IsNullOrEmpty(response) || response.StartsWith("Error:"))
                {
                    if (isFirstPage) Dispatcher.Invoke(() => { if (_currentMetric == metric && _activeView == ActiveView.MyTeam) SetRankingMyTeamState(MyTeamTimesState.Empty); });
                    return;
                }

                var page = JsonSerializer.Deserialize<PagedResult<RankingRow>>(response);
                if (page == null || (isFirstPage && page.Total == 0))
                {
                    if (isFirstPage) Dispatcher.Invoke(() => { if (_currentMetric == metric && _activeView == ActiveView.MyTeam) SetRankingMyTeamState(MyTeamTimesState.Empty); });
                    return;
                }

                cache.Total = page.Total;

                // Own-team rows are tiered with the driver cut-offs of the metric, like team rows.
                var driverCutoffs = await EnsureDriverCutoffs(metric, idx);

                if (isFirstPage)
                {
                    cache.Accumulated = new List<RankingRow>();
                    cache.SelfId = page.Self?.CustId;
                    if (page.Self != null) { page.Self.IsCurrentUser = true; page.Self.Tier = TierFromMetricCutoffs(page.Self.MetricFmt, driverCutoffs, metric); }
                }

                var newRows = page.Results.Where(r => r.CustId != cache.SelfId).ToList();
                foreach (var row in newRows) row.Tier = TierFromMetricCutoffs(row.MetricFmt, driverCutoffs, metric);
                cache.Accumulated.AddRange(newRows);
                // Offset counts every returned row, including a filtered Self row.
                cache.Offset += page.Results.Count;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (isFirstPage)
                    {
                        cache.Collection.Clear();
                        if (page.Self != null) cache.Collection.Add(page.Self);
                    }
                    foreach (var r in newRows) cache.Collection.Add(r);
                    if (metric != _currentMetric) return;
                    UpdateRankingMedalsPanel();
                    if (_activeView == ActiveView.MyTeam) SetRankingMyTeamState(MyTeamTimesState.Data);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[TimesTab] Error ranking my team {metric}: {ex.Message}");
                if (isFirstPage) Dispatcher.Invoke(() => { if (_currentMetric == metric && _activeView == ActiveView.MyTeam) SetRankingMyTeamState(MyTeamTimesState.Empty); });
            }
        }
  
        /// <summary>
        /// Same first-page wrapper for the country cache; the country code comes from
        /// ClubShortName.
        /// </summary>
        private async Task GetRankingCountry(RankingMetric metric, string countryCode)
        {
            int idx = (int)metric;
            var cache = _rankingCountry[idx];
            cache.IsLoadingFirst = true;
            cache.Offset = 0; // a first page starts at 0 even when the cache already holds rows
            try
            {
                await FetchRankingCountryPage(metric, idx, countryCode, isFirstPage: true);
            }
            finally { cache.IsLoadingFirst = false; }
        }

        /// <summary>
        /// Same paging scheme as the own-team ranking, with the country code in the path instead of
        /// the team id.
        /// </summary>
        private async Task FetchRankingCountryPage(RankingMetric metric, int idx, string countryCode, bool isFirstPage)
        {
            var cache = _rankingCountry[idx];
            try
            {
                // custId solo en la página 0 para que .self vuelva rellena
                string basePath = metric switch
                {
                    RankingMetric.Clean => $"iracing/country/{countryCode}/clean-ranking",
                    RankingMetric.Overtakes => $"iracing/country/{countryCode}/overtakes-ranking",
                    RankingMetric.IRating => $"iracing/country/{countryCode}/irating-ranking",
                    _ => throw new ArgumentOutOfRangeException()
                };
                string apiUrl = $"{basePath}/{SeasonId}/{RaceWeek}?offset={cache.Offset}&limit={RankingPageSize}" + (isFirstPage ? $"&custId={userId}" : "");
                string response = await _ixterelApiService!.GetAsync(apiUrl);
                if (string.IsNullOrEmpty(response) || response.StartsWith("Error:"))
                {
                    if (isFirstPage) Dispatcher.Invoke(() => { if (_currentMetric == metric && _activeView == ActiveView.Country) SetRankingCountryState(CountryTimesState.Empty); });
                    return;
                }

                var page = JsonSerializer.Deserialize<PagedResult<RankingRow>>(response);
                if (page == null || (isFirstPage && page.Total == 0))
                {
                    if (isFirstPage) Dispatcher.Invoke(() => { if (_currentMetric == metric && _activeView == ActiveView.Country) SetRankingCountryState(CountryTimesState.Empty); });
                    return;
                }

                cache.Total = page.Total;

                // Country rows are also tiered with the driver cut-offs of the metric.
                var driverCutoffs = await EnsureDriverCutoffs(metric, idx);

                if (isFirstPage)
                {
                    cache.Accumulated = new List<RankingRow>();
                    cache.SelfId = page.Self?.CustId;
                    if (page.Self != null) { page.Self.IsCurrentUser = true; page.Self.Tier = TierFromMetricCutoffs(page.Self.MetricFmt, driverCutoffs, metric); }
                }

                var newRows = page.Results.Where(r => r.CustId != cache.SelfId).ToList();
                foreach (var row in newRows) row.Tier = TierFromMetricCutoffs(row.MetricFmt, driverCutoffs, metric);
                cache.Accumulated.AddRange(newRows);
                // Offset counts every returned row, including a filtered Self row.
                cache.Offset += page.Results.Count;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (isFirstPage)
                    {
                        cache.Collection.Clear();
                        if (page.Self != null) cache.Collection.Add(page.Self);
                    }
                    foreach (var r in newRows) cache.Collection.Add(r);
                    if (metric != _currentMetric) return;
                    UpdateRankingMedalsPanel();
                    if (_activeView == ActiveView.Country) SetRankingCountryState(CountryTimesState.Data);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[TimesTab] Error ranking country {metric}: {ex.Message}");
                if (isFirstPage) Dispatcher.Invoke(() => { if (_currentMetric == metric && _activeView == ActiveView.Country) SetRankingCountryState(CountryTimesState.Empty); });
            }
        }

        // Tiempos sesión
        public async Task GetResults(int seasonId, int week, int carClassId)
        {
            // A call made while a load is running is dropped, not queued; the running load fills
            // the same fields.
            if (isLoadingInfo)
            {
                AppLogger.Log("[TimesTab] ya cargando, saliendo");
                return;
            }
            isLoadingInfo = true;
            try
            {
                // Paging state is reset before the first page so the request starts at offset 0
                // and Self is filtered anew.
                results = new List<Times>();
                _resultsOffset = 0;
                _resultsTotal = -1;
                _resultsSelfDriverId = null;
                // Cut-offs are cleared so rows are never tiered with the previous week's values;
                // ShowTimeMedalCutoffs then shows only the medal prefixes until the first page
                // arrives.
                _goldCutoffTime = _silverCutoffTime = _bronzeCutoffTime = null;
                await FetchResultsPage(seasonId, week, carClassId, isFirstPage: true);
            }
            finally
            {
                isLoadingInfo = false;
            }
        }

        // Scroll infinito VistaTiempos: pide la página siguiente al llegar al final de la lista (evita doble petición en paralelo)
        private async Task LoadMoreResults()
        {
            // Pages only when the first page is done, its total is known and rows remain. Example:
            // total 130 with offset 100 allows one more page; offset 130 stops paging.
            if (_isLoadingMoreResults || isLoadingInfo || results == null || _resultsTotal < 0 || _resultsOffset >= _resultsTotal) return;
            _isLoadingMoreResults = true;
            try
            {
                await FetchResultsPage(SeasonId, RaceWeek, CarClassId, isFirstPage: false);
            }
            finally
            {
                _isLoadingMoreResults = false;
            }
        }

        private async Task FetchResultsPage(int seasonId, int week, int carClassId, bool isFirstPage)
        {
            try
            {
                // custId solo en la primera página para que venga self y se marque como usuario actual.
                string apiUrl = $"iracing/results/{seasonId}/{week}/{SeriesId}/{carClassId}?offset={_resultsOffset}&limit={ResultsPageSize}" + (isFirstPage ? $"&custId={userId}" : "");
                string response = await _ixterelApiService!.GetAsync(apiUrl);
                if (string.IsNullOrEmpty(response) || response.StartsWith("Error:"))
                {
                    if (isFirstPage) Dispatcher.Invoke(() => SetState(TimesState.Empty));
                    return;
                }

                // Example first request: season 4000, week 3, series 200, class 5, user 55 gives
                // ".../4000/3/200/5?offset=0&limit=50&custId=55".
                var page = JsonSerializer.Deserialize<PagedResult<Times>>(response);
                if (page == null || (isFirstPage && page.Total == 0))
                {
                    if (isFirstPage) Dispatcher.Invoke(() => SetState(TimesState.Empty));
                    return;
                }

                // The total is taken from every page, so the end-of-list test follows the latest
                // value.
                _resultsTotal = page.Total;
                if (isFirstPage)
                {
                    // The cut-offs are taken from the first page only. They are written before the
                    // tiers below are computed, because GetTimeTier reads these fields.
                    _goldCutoffTime = page.MedalCutoffs?.Gold?.MetricFmt;
                    _silverCutoffTime = page.MedalCutoffs?.Silver?.MetricFmt;
                    _bronzeCutoffTime = page.MedalCutoffs?.Bronze?.MetricFmt;
                }

                // The user's row is tiered with the cut-offs just stored and its DriverId is kept
                // for filtering later pages.
                if (isFirstPage && page.Self != null)
                {
                    page.Self.IsCurrentUser = true;
                    page.Self.Tier = GetTimeTier(page.Self.BestTime);
                    _resultsSelfDriverId = page.Self.DriverId;
                }

                // A null _resultsSelfDriverId filters nothing, so users without a Self row get
                // every row.
                var newRows = page.Results.Where(r => r.DriverId != _resultsSelfDriverId).ToList();
                foreach (var row in newRows) row.Tier = GetTimeTier(row.BestTime);
                results.AddRange(newRows);
                // Offset counts all returned rows, Self included, so the next request continues
                // after them.
                _resultsOffset += page.Results.Count;

                // The collection is only changed on the Dispatcher, because it is bound to
                // ListViewTimes.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (isFirstPage)
                    {
                        _resultsCollection.Clear();
                        if (page.Self != null) _resultsCollection.Add(page.Self);
                    }
                    foreach (var r in newRows) _resultsCollection.Add(r);
                    // Data is set on every page, which also replaces a Loading state left by
                    // another caller.
                    SetState(TimesState.Data);
                    // The time medal bar is updated whenever it is showing, whichever time view is
                    // open.
                    if (PanelMedals.Visibility == Visibility.Visible) ShowTimeMedalCutoffs();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[TimesTab] Error tiempos: {ex.Message}");
                if (isFirstPage) Dispatcher.Invoke(() => SetState(TimesState.Empty));
            }
        }

        /// <summary>
        /// Shows whatever cut-offs were stored last by any time view; a null field adds nothing
        /// after the medal, because string concatenation treats null as empty.
        /// </summary>
        private void ShowTimeMedalCutoffs()
        {
            txtTimeGold.Text = "🥇  " + _goldCutoffTime;
            txtTimeSilver.Text = "🥈  " + _silverCutoffTime;
            txtTimeBronze.Text = "🥉  " + _bronzeCutoffTime;
        }

        // Tiempos del team
        public async Task GetTeamResults(int seasonId, int week, int carClassId)
        {
            // A call while the team list is loading is dropped; the running load fills
            // teamResults.
            if (isLoadingTeamInfo)
            {
                return;
            }
            isLoadingTeamInfo = true;
            try
            {
                // Assigning the list before the request makes BtnTabTeams treat the list as
                // present and skip a second fetch.
                teamResults = new List<TeamTimes>();
                _teamResultsOffset = 0;
                _teamResultsTotal = -1;
                _teamResultsSelfTeamId = null;
                await FetchTeamResultsPage(seasonId, week, carClassId, isFirstPage: true);
            }
            finally
            {
                isLoadingTeamInfo = false;
            }
        }

        // Scroll infinito Tiempos Team: similar Drivers
        private async Task LoadMoreTeamResults()
        {
            // Same conditions as LoadMoreResults, for the team time list.
            if (_isLoadingMoreTeamResults || isLoadingTeamInfo || teamResults == null || _teamResultsTotal < 0 || _teamResultsOffset >= _teamResultsTotal) return;
            _isLoadingMoreTeamResults = true;
            try
            {
                await FetchTeamResultsPage(SeasonId, RaceWeek, CarClassId, isFirstPage: false);
            }
            finally
            {
                _isLoadingMoreTeamResults = false;
            }
        }

        private async Task FetchTeamResultsPage(int seasonId, int week, int carClassId, bool isFirstPage)
        {
            try
            {
                // teamId incluido sólo en la primera página para que venga self relleno
                int? teamId = isFirstPage ? _irUser?.ClanId : null;
                // Example first page for ClanId 77:
                // ".../team-results/4000/3/200/5?offset=0&limit=50&teamId=77"; without a team no
                // teamId is sent.
                string apiUrl = $"iracing/team-results/{seasonId}/{week}/{SeriesId}/{carClassId}?offset={_teamResultsOffset}&limit={ResultsPageSize}" + (teamId.HasValue ? $"&teamId={teamId.Value}" : "");
                string response = await _ixterelApiService!.GetAsync(apiUrl);
                if (string.IsNullOrEmpty(response) || response.StartsWith("Error:"))
                {
                    if (isFirstPage) Dispatcher.Invoke(() => SetTeamsState(TimesState.Empty));
                    return;
                }

                var page = JsonSerializer.Deserialize<PagedResult<TeamTimes>>(response);
                if (page == null || (isFirstPage && page.Total == 0))
                {
                    if (isFirstPage) Dispatcher.Invoke(() => SetTeamsState(TimesState.Empty));
                    return;
                }

                _teamResultsTotal = page.Total;
                // The first team page overwrites the shared time cut-offs, so the medal bar and
                // later time tiers follow the team data once it loads.
                if (isFirstPage)
                {
                    _goldCutoffTime = page.MedalCutoffs?.Gold?.MetricFmt;
                    _silverCutoffTime = page.MedalCutoffs?.Silver?.MetricFmt;
                    _bronzeCutoffTime = page.MedalCutoffs?.Bronze?.MetricFmt;
                }

                if (isFirstPage && page.Self != null)
                {
                    page.Self.IsCurrentTeam = true;
                    // Position is copied into Rank on every team row, the Self row included.
                    page.Self.Rank = page.Self.Position;
                    page.Self.Tier = GetTimeTier(page.Self.BestTime);
                    _teamResultsSelfTeamId = page.Self.TeamId;
                }

                // A null _teamResultsSelfTeamId filters nothing.
                var newRows = page.Results.Where(r => r.TeamId != _teamResultsSelfTeamId).ToList();
                foreach (var row in newRows)
                {
                    row.Rank = row.Position;
                    row.Tier = GetTimeTier(row.BestTime);
                }
                teamResults.AddRange(newRows);
                // Offset counts all returned rows, a filtered Self row included.
                _teamResultsOffset += page.Results.Count;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (isFirstPage)
                    {
                        _teamResultsCollection.Clear();
                        if (page.Self != null) _teamResultsCollection.Add(page.Self);
                    }
                    foreach (var r in newRows) _teamResultsCollection.Add(r);
                    SetTeamsState(TimesState.Data);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[TimesTab] Error tiempos equipos: {ex.Message}");
                if (isFirstPage) Dispatcher.Invoke(() => SetTeamsState(TimesState.Empty));
            }
        }

        // Get tiempos de mi equipo
        public async Task GetMyTeamResults(int teamId, int seasonId, int week, int carClassId)
        {
            // A call while the own-team list is loading is dropped.
            if (isLoadingMyTeamInfo)
            {
                return;
            }
            isLoadingMyTeamInfo = true;
            try
            {
                // Not paged: one request returns the whole team list, with cut-offs when the
                // backend wraps the response.
                string apiUrl = $"iracing/team/{teamId}/results/{seasonId}/{week}/{SeriesId}/{carClassId}?includeCutoffs=true";
                string response = await _ixterelApiService!.GetAsync(apiUrl);
                if (string.IsNullOrEmpty(response) || response.StartsWith("Error:"))
                {
                    Dispatcher.Invoke(() => SetMyTeamState(MyTeamTimesState.Empty));
                    return;
                }

                // Respuesta: corte de medalla para el color de tiempos
                List<Times>? items;
                MedalCutoffs? cutoffs = null;
                try
                {
                    var wrapped = JsonSerializer.Deserialize<ResultListWithCutoffs<Times>>(response);
                    // Same wrapper-or-array reading as in GetRivalsResults; a second parse failure
                    // reaches the outer catch and the view shows Empty.
                    if (wrapped != null && wrapped.Results != null && wrapped.Results.Count > 0)
                    {
                        items = wrapped.Results;
                        cutoffs = wrapped.MedalCutoffs;
                    }
                    else items = JsonSerializer.Deserialize<List<Times>>(response);
                }
                catch
                {
                    items = JsonSerializer.Deserialize<List<Times>>(response);
                }

                // Stored before the empty check, so an empty list still counts as loaded for
                // BtnTabMyTeam, which only refetches while this is null.
                myTeamResults = items;
                if (myTeamResults == null || myTeamResults.Count == 0)
                {
                    Dispatcher.Invoke(() => SetMyTeamState(MyTeamTimesState.Empty));
                    return;
                }

                // Cut-offs from this response replace the shared time cut-offs before any row is
                // tiered.
                if (cutoffs != null)
                {
                    _goldCutoffTime = cutoffs.Gold?.MetricFmt;
                    _silverCutoffTime = cutoffs.Silver?.MetricFmt;
                    _bronzeCutoffTime = cutoffs.Bronze?.MetricFmt;
                }

                foreach (var row in myTeamResults) row.Tier = GetTimeTier(row.BestTime);

                // Tu fila primera y resaltada
                var myResult = myTeamResults.FirstOrDefault(w => w.DriverId == userId);
                // The user's own row goes first and is flagged; the others keep the backend order.
                var finalList = new List<Times>();
                if (myResult != null) { myResult.IsCurrentUser = true; finalList.Add(myResult); }
                finalList.AddRange(myTeamResults.Where(r => r != myResult));

                // The panel is painted even if another view is open, since its own panel
                // visibility decides whether it is seen.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ListViewMyTeamTimes.ItemsSource = null;
                    ListViewMyTeamTimes.ItemsSource = finalList;
                    SetMyTeamState(MyTeamTimesState.Data);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[TimesTab] Error tiempos mi equipo: {ex.Message}");
                Dispatcher.Invoke(() => SetMyTeamState(MyTeamTimesState.Empty));
            }
            finally
            {
                isLoadingMyTeamInfo = false;
            }
        }

        // Get tiempos del pais
        public async Task GetCountryResults(string countryCode, int seasonId, int week, int carClassId)
        {
            // A call while the country list is loading is dropped.
            if (isLoadingCountryInfo)
            {
                return;
            }
            isLoadingCountryInfo = true;
            try
            {
                // Not paged: the whole country list comes in one request, with cut-offs when the
                // response is wrapped.
                string apiUrl = $"iracing/country/{countryCode}/results/{seasonId}/{week}/{SeriesId}/{carClassId}?includeCutoffs=true";
                string response = await _ixterelApiService!.GetAsync(apiUrl);
                if (string.IsNullOrEmpty(response) || response.StartsWith("Error:"))
                {
                    Dispatcher.Invoke(() => SetCountryState(CountryTimesState.Empty));
                    return;
                }

                // Respuesta {results, medalCutoffs}: corte de medalla para el color de los tiempos
                List<Times>? items;
                MedalCutoffs? cutoffs = null;
                try
                {
                    // Same wrapper-or-array reading as the own-team list.
                    var wrapped = JsonSerializer.Deserialize<ResultListWithCutoffs<Times>>(response);
                    if (wrapped != null && wrapped.Results != null && wrapped.Results.Count > 0)
                    {
                        items = wrapped.Results;
                        cutoffs = wrapped.MedalCutoffs;
                    }
                    else items = JsonSerializer.Deserialize<List<Times>>(response);
                }
                catch
                {
                    items = JsonSerializer.Deserialize<List<Times>>(response);
                }

                // As with the own-team list, an empty result still counts as loaded for
                // BtnTabCountry.
                countryResults = items;
                if (countryResults == null || countryResults.Count == 0)
                {
                    Dispatcher.Invoke(() => SetCountryState(CountryTimesState.Empty));
                    return;
                }

                // Cut-offs from this response replace the shared time cut-offs before any row is
                // tiered.
                if (cutoffs != null)
                {
                    _goldCutoffTime = cutoffs.Gold?.MetricFmt;
                    _silverCutoffTime = cutoffs.Silver?.MetricFmt;
                    _bronzeCutoffTime = cutoffs.Bronze?.MetricFmt;
                }

                foreach (var row in countryResults) row.Tier = GetTimeTier(row.BestTime);

                // Tu fila primera y resaltada, como Drivers/MyTeam
                var myResult = countryResults.FirstOrDefault(w => w.DriverId == userId);
                // The user's own row goes first and is flagged, as in the own-team list.
                var finalList = new List<Times>();
                if (myResult != null) { myResult.IsCurrentUser = true; finalList.Add(myResult); }
                finalList.AddRange(countryResults.Where(r => r != myResult));

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ListViewCountryTimes.ItemsSource = null;
                    ListViewCountryTimes.ItemsSource = finalList;
                    SetCountryState(CountryTimesState.Data);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[TimesTab] Error tiempos país: {ex.Message}");
                Dispatcher.Invoke(() => SetCountryState(CountryTimesState.Empty));
            }
            finally
            {
                isLoadingCountryInfo = false;
            }
        }

        // Tier color para los tiempos
        private string GetTimeTier(string lapTime)
        {
            // Without a Gold cut-off no row gets a tier, even if Silver or Bronze are set; an
            // empty lap time is also "Normal".
            if (_goldCutoffTime == null || string.IsNullOrEmpty(lapTime)) return "Normal";
            try
            {
                TimeSpan lapTimeSpan = ParseLapTime(lapTime);
                // Tiers are tested from fastest to slowest, using <= so a lap equal to a cut-off
                // earns it. Example with Gold "1:30.000" and Silver "1:31.000": "1:30.500" fails
                // Gold and meets Silver.
                if (lapTimeSpan <= ParseLapTime(_goldCutoffTime)) return "Gold";
                if (_silverCutoffTime != null && lapTimeSpan <= ParseLapTime(_silverCutoffTime)) return "Silver";
                if (_bronzeCutoffTime != null && lapTimeSpan <= ParseLapTime(_bronzeCutoffTime)) return "Bronze";
            }
            catch { /* Ignorar tiempos malformados */ }
            // Also reached when a lap or cut-off cannot be parsed, because the catch above
            // swallows the exception.
            return "Normal";
        }

        /// <summary>
        /// Reads "minutes:seconds" text. Example: "1:23.456" gives 1 minute plus 23.456 seconds,
        /// 83.456 seconds in all. Text without a colon or with non-numeric parts throws, and only
        /// the first two colon-separated fields are read.
        /// </summary>
        public static TimeSpan ParseLapTime(string lap)
        {
            string[] parts = lap.Split(':');
            int minutes = int.Parse(parts[0]);
            // Seconds are parsed with the invariant culture, so the decimal separator must be a
            // dot whatever the machine's locale.
            double seconds = double.Parse(parts[1], CultureInfo.InvariantCulture);
            return TimeSpan.FromMinutes(minutes) + TimeSpan.FromSeconds(seconds);
        }
    }
}
