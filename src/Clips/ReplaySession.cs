namespace EvsaZo.Clips;

/// <summary>
/// One session of the replay's session list.
/// </summary>
public class ReplaySession
{
    public int Num { get; set; }
    public string Type { get; set; } = "";                       // e.g. "Race", "Offline Testing"
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "practice";               // practice | qualify | main_race | other_races
    /// <summary>
    /// Falls back to the session type when no name is set.
    /// </summary>
    public string Label => string.IsNullOrEmpty(Name) ? Type : Name;
    public bool IsRace => Kind is "main_race" or "other_races";
}
