/*
 * Holds relative paths of the Ixterel API, grouped by area: client version, results and team
 * rankings, general listings, per-track and voting data, and rivals. None has a leading slash, so
 * each reads as a suffix of some base address, and several of them are text prefixes of others.
 */
namespace EvsaZo.Services;

/// <summary>API path constants used by the v2 sync (and Report).</summary>
internal static class IxterelEndpoints
{
  public const string latestVersion = "softclient/latestversion";

  public const string resultsweek = "iracing/results";
  public const string teamresultsweek = "iracing/team-results";
  public const string teamranking = "iracing/team-ranking";
  /// <summary>
  /// This string is also a text prefix of teamresultsweek and of every team-* ranking path, so a
  /// prefix check on it matches those too.
  /// </summary>
  public const string teamDriverBase = "iracing/team";
  public const string cleanRanking = "iracing/clean-ranking";
  public const string overtakesRanking = "iracing/overtakes-ranking";
  public const string iratingRanking = "iracing/irating-ranking";
  public const string teamCleanRanking = "iracing/team-clean-ranking";
  public const string teamOvertakesRanking = "iracing/team-overtakes-ranking";
  public const string teamIratingRanking = "iracing/team-irating-ranking";
  public const string hasChallenges = "iracing/hasSerieChallenges";

  public const string ranking = "iracing/ranking";
  public const string events = "iracing/events";
  public const string leagues = "iracing/leagues";
  public const string upcomingEvents = "iracing/upcoming-events";
  public const string userLeagues = "iracing/leagues/user";
  /// <summary>
  /// Same value as leagues above, and userLeagues extends it with "/user", so changing one of the
  /// three alone splits them apart.
  /// </summary>
  public const string leagueSeason = "iracing/leagues";

  public const string trackDrivers = "iracing/track";
  public const string mvpVotes = "iracing/votes/mvp";
  public const string achievements = "iracing/achievements";

  public const string topRivals = "iracing/top-rivals";
  public const string rivalsResults = "iracing/rivals/results";
  public const string rivalsRanking = "iracing/rivals/ranking";
  public const string rivalsCleanRanking = "iracing/rivals/clean-ranking";
  public const string rivalsOvertakesRanking = "iracing/rivals/overtakes-ranking";
  public const string rivalsIratingRanking = "iracing/rivals/irating-ranking";
}
