namespace EvsaZo.Clips;

/// <summary>The on-track event types — the same keys used in clips.events and shown in the Race widget.</summary>
public static class EventTypes
{
  /// <summary>
  /// Keep the values identical to the clips.events keys, or matching breaks.
  /// </summary>
  public const string RaceStart = "race_start";
  public const string Overtake = "overtake";
  public const string Battle = "battle";
  public const string OffTrack = "off_track";
  public const string Contact = "contact";
  public const string Incident = "incident";
}
