namespace EvsaZo.Services
{
  /// <summary>Which feed a GET /feed/events request filters on — the "Recientes" chips.</summary>
  public enum FeedKind
  {
    /// <summary>
    /// There is no None member, so an unset FeedKind defaults to Overtake.
    /// </summary>
    Overtake,
    Leader,
    OffTrack,
    FastestLap,
    Pit,
  }

  /// <summary>
  /// What the driver wants to see in the recent-events feed. "important" is the
  /// old serverless heuristic; "all" and "mine" map to KarInfo follow modes
  /// (the Mine driver then goes through /feed/events for the chips).
  /// </summary>
  public static class FeedModes
  {
    public const string Important = "important";
    public const string All = "all";
    public const string Mine = "mine";
  }
}
