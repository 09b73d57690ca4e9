namespace EvsaZo.Clips;

/// <summary>The categories a session is classified into for scene mapping, in the same vocabulary the
/// result uploads use so a session "means" the same thing everywhere.</summary>
public static class SessionKinds
{
  /// <summary>
  /// Values must match the result uploads exactly, or the two sides classify sessions differently.
  /// </summary>
  public const string MainRace = "main_race";
  public const string OtherRaces = "other_races";
  public const string Qualify = "qualify";
  public const string Practice = "practice";
}
