/*
 * Shows three ranking lists (drivers, teams, and the members of the user's own team), each fetched
 * with a GET from the backend through IxterelApiService. The tab handlers switch which panel is
 * visible and start the team and my-team loads only while their cached result field is still null;
 * the driver list is loaded only when GetRanking is invoked. Each loader blocks a second call with
 * its own flag, shows the Empty state on an empty, "Error:"-prefixed or failing response, and
 * sizes each row's font by position. It then moves the current user's or team's row to the top and
 * binds the list on the dispatcher. SetUser should run before any load, because it supplies the
 * ids used in the URLs and for highlighting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using EvsaZo.Models;
using EvsaZo.Services;

namespace EvsaZo.Views.TabContent
{
    public partial class RankingTab : UserControl
    {
        /// <summary>
        /// Created in the constructor and shared by all three loaders.
        /// </summary>
        private readonly EvsaZo.Services.IxterelApiService _ixterelApiService;
        /// <summary>
        /// Set at the start of GetRanking and cleared in its finally block, so an overlapping call
        /// returns at once without loading.
        /// </summary>
        private bool isLoadingInfo = false;
        private bool isLoadingTeamInfo = false;
        /// <summary>
        /// Cached results. Teams and my-team use a non-null value to skip refetching, so a load
        /// that deserialized an empty list is not retried, while one that stopped on an empty or
        /// error response leaves null and retries on the next click.
        /// </summary>
        private List<Ranking>? results;
        private List<TeamRanking>? teamResults;
        private List<Ranking>? myTeamResults;
        private bool isLoadingMyTeamInfo = false;
        private UserIxterel? _user;
        private UserIracing? _irUser;

        /// <summary>
        /// Sent as the limit query parameter of both the driver and the team ranking requests.
        /// </summary>
        private const int RankingRows = 500;

        /// <summary>
        /// Each value maps to exactly one visible element in SetState and SetTeamsState; the others
        /// are collapsed.
        /// </summary>
        private enum RankingState { Loading, Empty, Data }
        /// <summary>
        /// NoTeam is used when there is no iRacing user or no ClanId, so no request is made.
        /// </summary>
        private enum MyTeamRankingState { NoTeam, Loading, Empty, Data }

        public RankingTab()
        {
            InitializeComponent();
            _ixterelApiService = new IxterelApiService();
        }

        /// <summary>
        /// Exactly one of the loading indicator, the empty message and the list is visible after
        /// each call.
        /// </summary>
        private void SetState(RankingState state)
        {
            StateLoading.Visibility = state == RankingState.Loading ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            StateEmpty.Visibility = state == RankingState.Empty ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ListViewRanking.Visibility = state == RankingState.Data ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private void SetTeamsState(RankingState state)
        {
            StateTeamLoading.Visibility = state == RankingState.Loading ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            StateTeamEmpty.Visibility = state == RankingState.Empty ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ListViewTeamRanking.Visibility = state == RankingState.Data ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private void SetMyTeamState(MyTeamRankingState state)
        {
            StateMyTeamNoTeam.Visibility = state == MyTeamRankingState.NoTeam ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            StateMyTeamLoading.Visibility = state == MyTeamRankingState.Loading ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            StateMyTeamEmpty.Visibility = state == MyTeamRankingState.Empty ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ListViewMyTeamRanking.Visibility = state == MyTeamRankingState.Data ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Without irUser the My Team tab shows NoTeam, and the team ranking is requested without a
        /// teamId.
        /// </summary>
        public void SetUser(UserIxterel user, UserIracing? irUser = null)
        {
            _user = user;
            _irUser = irUser;
        }

        private void BtnTabDrivers_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Guards against the handler running before the named panels exist, as can happen
            // while the XAML is still being loaded.
            if (PanelDrivers is null) return;
            PanelDrivers.Visibility = System.Windows.Visibility.Visible;
            PanelTeams.Visibility = System.Windows.Visibility.Collapsed;
            PanelMyTeam.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void BtnTabTeams_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            PanelDrivers.Visibility = System.Windows.Visibility.Collapsed;
            PanelTeams.Visibility = System.Windows.Visibility.Visible;
            PanelMyTeam.Visibility = System.Windows.Visibility.Collapsed;

            // A non-null list, even an empty one, means a load already finished, so switching tabs
            // only changes visibility.
            if (teamResults is not null)
            {
                return;
            }

            SetTeamsState(RankingState.Loading);
            _ = GetTeamRanking();
        }

        private void BtnTabMyTeam_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            PanelDrivers.Visibility = System.Windows.Visibility.Collapsed;
            PanelTeams.Visibility = System.Windows.Visibility.Collapsed;
            PanelMyTeam.Visibility = System.Windows.Visibility.Visible;

            if (myTeamResults is not null)
            {
                return;
            }

            // myTeamResults stays null here, so each later click checks the user again.
            if (_irUser is null || !_irUser.ClanId.HasValue)
            {
                SetMyTeamState(MyTeamRankingState.NoTeam);
                return;
            }

            SetMyTeamState(MyTeamRankingState.Loading);
            // Fire-and-forget call; GetMyTeamRanking catches its own exceptions and shows Empty.
            _ = GetMyTeamRanking(_irUser.ClanId.Value);
        }

        public async Task GetRanking()
        {
            AppLogger.Log("[RankingTab] GetRanking() llamado");
            if (isLoadingInfo)
            {
                AppLogger.Log("[RankingTab] ya cargando, saliendo");
                return;
            }
            isLoadingInfo = true;
            try
            {
                // 0 means no user. Such an id adds nothing to the query; an id of 12345 gives
                // "iracing/ranking?limit=500&custId=12345".
                int custId = _user?.IracingId ?? 0;
                string url = "iracing/ranking" + $"?limit={RankingRows}" + (custId > 0 ? $"&custId={custId}" : "");
                AppLogger.Log($"[RankingTab] llamando API: {url}");
                string responseData = await _ixterelApiService.GetAsync(url);
                // Math.Min keeps Substring in range for responses shorter than 120 characters.
                AppLogger.Log($"[RankingTab] respuesta API (primeros 120 chars): {responseData?.Substring(0, Math.Min(120, responseData?.Length ?? 0))}");
                // A response starting with "Error:" is handled the same as an empty one.
                if (string.IsNullOrEmpty(responseData) || responseData.StartsWith("Error:"))
                {
                    AppLogger.Log("[RankingTab] respuesta vacía o error");
                    Dispatcher.Invoke(() => SetState(RankingState.Empty));
                    return;
                }
                var backendPage = System.Text.Json.JsonSerializer.Deserialize<RankingPage>(responseData);
                // Rows without an IracingId are dropped. A null page leaves results null, which
                // the check below treats as empty.
                results = backendPage?.Results.Where(r => r.IracingId.HasValue).ToList();
                var self = backendPage?.Self;
                // The backend's self row is appended at the end when it is not already among the
                // returned rows, so a user outside the first 500 still appears.
                if (self is not null && self.IracingId.HasValue &&
                    results is not null && !results.Any(r => r.IracingId == self.IracingId))
                    results.Add(self);
                AppLogger.Log($"[RankingTab] deserializado: {results?.Count ?? 0} registros");
                if (results is null || results.Count == 0)
                {
                    AppLogger.Log("[RankingTab] results null o vacío tras deserializar");
                    Dispatcher.Invoke(() => SetState(RankingTab.RankingState.Empty));
                    return;
                }

                // With no user set, no row is marked and the list keeps backend order.
                Ranking? myResult = null;
                if (_user is not null)
                {
                    myResult = results.FirstOrDefault(w => w.IracingId == _user.IracingId);
                    AppLogger.Log($"[RankingTab] usuario {_user.IracingId} encontrado: {myResult is not null}");
                }
                else
                    AppLogger.Log("[RankingTab] _user es null, no se marca usuario actual");

                foreach (var item in results)
                {
                    // Position 1 gets 18, 7 gets 14, 42 gets 13 and 250 gets 12; the first
                    // matching arm wins, so 2 and 3 never fall into the <= 10 tier.
                    item.RowFontSize = item.Position switch
                    {
                        1      => 18,
                        2      => 16,
                        3      => 15,
                        <= 10  => 14,
                        <= 100 => 13,
                        _      => 12
                    };
                }

                // The user's row is pulled out and put first. A user at position 57 gives [57, 1,
                // 2, …, 56, 58, …]; the Position values themselves are unchanged.
                var rest = myResult is not null ? results.Where(r => r.IracingId != myResult.IracingId).ToList() : results;
                var finalList = new List<Ranking>();
                if (myResult is not null)
                {
                    myResult.IsCurrentUser = true;
                    finalList.Add(myResult);
                }
                finalList.AddRange(rest);
                AppLogger.Log($"[RankingTab] actualizando UI con {finalList.Count} filas");
                // Queued at Background priority without waiting, so the method returns and clears
                // its flag before the list is bound.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // Clears the old source before the new list is assigned.
                    ListViewRanking.ItemsSource = null;
                    ListViewRanking.ItemsSource = finalList;
                    SetState(RankingTab.RankingState.Data);
                    AppLogger.Log("[RankingTab] UI actualizada");
                }));
            }
            catch (Exception ex)
            {
                // Any failure, including malformed JSON, shows Empty; results may already hold a
                // partly built list.
                AppLogger.Log($"[RankingTab] EXCEPCIÓN: {ex.GetType().Name}: {ex.Message}");
                Dispatcher.Invoke(() => SetState(RankingState.Empty));
            }
            finally
            {
                // Runs on the early returns too, so a later call can load again.
                isLoadingInfo = false;
            }

            return;
        }

        public async Task GetTeamRanking()
        {
            AppLogger.Log("[RankingTab] GetTeamRanking() llamado");
            if (isLoadingTeamInfo)
            {
                AppLogger.Log("[RankingTab] equipos: ya cargando, saliendo");
                return;
            }
            isLoadingTeamInfo = true;
            try
            {
                int teamId = _irUser?.ClanId ?? 0;
                // The teamId parameter is added only for a nonzero ClanId.
                string url = "iracing/team-ranking" + $"?limit={RankingRows}" + (teamId != 0 ? $"&teamId={teamId}" : "");
                AppLogger.Log($"[RankingTab] equipos: llamando API: {url}");
                string responseData = await _ixterelApiService.GetAsync(url);
                AppLogger.Log($"[RankingTab] equipos: respuesta (120 chars): {responseData?.Substring(0, Math.Min(120, responseData?.Length ?? 0))}");
                if (string.IsNullOrEmpty(responseData) || responseData.StartsWith("Error:"))
                {
                    AppLogger.Log("[RankingTab] equipos: respuesta vacía o error");
                    Dispatcher.Invoke(() => SetTeamsState(RankingState.Empty));
                    return;
                }

                var teamPage = System.Text.Json.JsonSerializer.Deserialize<TeamRankingPage>(responseData);
                teamResults = teamPage?.Results;
                var selfTeam = teamPage?.Self;
                // The user's team row from self is appended when missing. Unlike drivers, rows are
                // not filtered by id.
                if (selfTeam is not null && teamResults is not null && !teamResults.Any(t => t.TeamId == selfTeam.TeamId))
                    teamResults.Add(selfTeam);
                AppLogger.Log($"[RankingTab] equipos: deserializado: {teamResults?.Count ?? 0} registros");
                if (teamResults is null || teamResults.Count == 0)
                {
                    AppLogger.Log("[RankingTab] equipos: lista vacía");
                    Dispatcher.Invoke(() => SetTeamsState(RankingState.Empty));
                    return;
                }

                foreach (var item in teamResults)
                {
                    item.RowFontSize = item.Position switch
                    {
                        1      => 18,
                        2      => 16,
                        3      => 15,
                        <= 10  => 14,
                        <= 100 => 13,
                        _      => 12
                    };
                }

                // The team is matched by ClanId; with no iRacing user, myTeam is null and backend
                // order is kept.
                var myTeam = _irUser?.ClanId is not null
                    ? teamResults.FirstOrDefault(t => t.TeamId == _irUser.ClanId)
                    : null;

                var teamFinalList = new List<TeamRanking>();
                if (myTeam is not null)
                {
                    // Same reorder as the driver list: the current team first, then the rest in
                    // order.
                    var rest = teamResults.Where(t => t.TeamId != myTeam.TeamId).ToList();
                    myTeam.IsCurrentTeam = true;
                    teamFinalList.Add(myTeam);
                    teamFinalList.AddRange(rest);
                }
                else
                    teamFinalList.AddRange(teamResults);

                AppLogger.Log($"[RankingTab] equipos: actualizando UI con {teamFinalList.Count} filas. Equipo encontrado: {myTeam is not null}");
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    ListViewTeamRanking.ItemsSource = null;
                    ListViewTeamRanking.ItemsSource = teamFinalList;
                    SetTeamsState(RankingState.Data);
                    AppLogger.Log("[RankingTab] equipos: UI actualizada");
                }));
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[RankingTab] EXCEPCIÓN equipos: {ex.GetType().Name}: {ex.Message}");
                Dispatcher.Invoke(() => SetTeamsState(RankingState.Empty));
            }
            finally
            {
                isLoadingTeamInfo = false;
            }

            return;
        }

        /// <summary>
        /// Loads the members of team teamId into the My Team panel, using its own reentry flag,
        /// caching field and states.
        /// </summary>
        public async Task GetMyTeamRanking(int teamId)
        {
            if (isLoadingMyTeamInfo)
            {
                return;
            }
            isLoadingMyTeamInfo = true;
            try
            {
                // Team 777 gives "iracing/team/777/ranking"; this endpoint returns a bare JSON
                // array rather than a self/results page.
                var url = $"iracing/team/{teamId}/ranking";
                AppLogger.Log($"[RankingTab] mi equipo: llamando API: {url}");
                var responseData = await _ixterelApiService.GetAsync(url);
                if (string.IsNullOrEmpty(responseData) || responseData.StartsWith("Error:"))
                {
                    Dispatcher.Invoke(() => SetMyTeamState(MyTeamRankingState.Empty));
                    return;
                }
                var teamList = System.Text.Json.JsonSerializer.Deserialize<List<Ranking>>(responseData);
                // Rows without an IracingId are dropped; if none remain, Empty is shown.
                myTeamResults = teamList?.Where(r => r.IracingId.HasValue).ToList();
                if (myTeamResults is null || myTeamResults.Count == 0)
                {
                    Dispatcher.Invoke(() => SetMyTeamState(MyTeamRankingState.Empty));
                    return;
                }
                foreach (var item in myTeamResults)
                {
                    // This mapping has no 12 tier: every position above 10 gets 13.
                    item.RowFontSize = item.Position switch
                    {
                        1      => 18,
                        2      => 16,
                        3      => 15,
                        <= 10  => 14,
                        _      => 13,
                    };
                }
                // The user's own row is found by IracingId and moved first, as in GetRanking.
                var myResult = _user is not null ? myTeamResults.FirstOrDefault(r => r.IracingId == _user.IracingId) : null;
                var rest = myResult is not null ? myTeamResults.Where(r => r.IracingId != myResult.IracingId).ToList() : myTeamResults;
                var finalList = new List<Ranking>();
                if (myResult is not null)
                {
                    myResult.IsCurrentUser = true;
                    finalList.Add(myResult);
                }
                finalList.AddRange(rest);
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    ListViewMyTeamRanking.ItemsSource = null;
                    ListViewMyTeamRanking.ItemsSource = finalList;
                    SetMyTeamState(MyTeamRankingState.Data);
                }));
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[RankingTab] EXCEPCIÓN mi equipo: {ex.GetType().Name}: {ex.Message}");
                Dispatcher.Invoke(() => SetMyTeamState(MyTeamRankingState.Empty));
            }
            finally
            {
                // Cleared on every exit path so the tab can load again after an error.
                isLoadingMyTeamInfo = false;
            }
        }

        /// <summary>
        /// Shape of the driver ranking response, {"self": …, "results": [...]}; a missing results
        /// key leaves an empty list rather than null.
        /// </summary>
        private sealed class RankingPage
        {
            [JsonPropertyName("self")] public Ranking? Self { get; set; }
            [JsonPropertyName("results")] public List<Ranking> Results { get; set; } = new();
        }

        /// <summary>
        /// Same page shape for the team ranking response, with an optional self row for the user's
        /// team.
        /// </summary>
        private sealed class TeamRankingPage
        {
            [JsonPropertyName("self")] public TeamRanking? Self { get; set; }
            [JsonPropertyName("results")] public List<TeamRanking> Results { get; set; } = new();
        }
    }
}
