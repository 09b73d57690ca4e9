
namespace EvsaZo.Providers
{
  /// <summary>
  /// What kind of session is being reported — matches the three result endpoints.
  /// </summary>
  public enum SessionKind
  {
    /// <summary>
    /// Unknown is 0, so a default SessionKind maps to none of the three endpoints.
    /// </summary>
    Unknown,
    Official,   // official iRacing session  -> custom_leagues/week-race-result
    League,     // official iRacing league  -> custom_leagues/league-results-weekly
    Hosted      // non-registered/hosted session -> custom_leagues/manual-result
  }
}
