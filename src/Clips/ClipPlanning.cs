namespace EvsaZo.Clips;

/// <summary>
/// How long a clip lasts and where inside it the moment starts.
/// </summary>
public static class ClipPlanning
{
    public static double DurationFor(ClipEvent e, ClipSettings s)
    {
        // Durations are seconds of clip, not session times.
        return e.Type switch
        {
            "race_start" => s.DurationRaceStart,
            // A passing manoeuvre and its aftermath are shown whole, up to the same
            // limit a battle is.
            "overtake" => Math.Min(Math.Max(s.BattleMaxDuration, s.DurationOvertake),
                                   s.DurationOvertake + ((e.EndTime ?? e.Time) - e.Time)),
            "off_track" or "incident" => s.DurationOffTrack,
            "contact" => s.DurationOvertake,
            "battle" => Math.Min(s.BattleMaxDuration, Math.Max(s.DurationOvertake, (e.EndTime ?? e.Time) - e.Time + 6)),
            _ => s.DurationOvertake,
        };
    }

    /// <summary>
    /// Start and end, in session time, limited by what the tape holds.
    /// </summary>
    public static (double start, double end)? Window(ClipEvent e, ClipSettings s)
    {
        var duration = DurationFor(e, s);
        double before;
        if (e.Type == "battle")
        {
            // The moment sits at a third of the battle's window.
            var end = (e.EndTime ?? e.Time + duration) + 3;
            // Starts three seconds before the battle unless that would exceed the duration, in
            // which case the start moves later.
            var start = Math.Max(e.Time - 3, end - duration);
            // Anchors a third into the window. E.g. start 100, end 130 gives 110.
            var beforeBattle = start + (end - start) / 3;
            return RaceLogic.ClipWindow(beforeBattle, end - start, e.TapeStart, e.TapeEnd, s.MinClipDuration, null);
        }
        before = e.Type switch
        {
            "overtake" => (duration - ((e.EndTime ?? e.Time) - e.Time)) * 2 / 3,
            "off_track" or "incident" or "contact" => duration / 2,
            _ => duration / 3,
        };
        return RaceLogic.ClipWindow(e.Time, duration, e.TapeStart, e.TapeEnd, s.MinClipDuration, before);
    }

    // Different cameras for a batch of clips of the same kind.
    private static readonly string[][] Rotation =
    [
        ["TV1", "TV2", "TV3"],
        ["Chase", "Far Chase", "TV1"],
        ["TV2", "TV1", "TV3"],
        ["Cockpit", "Roll Bar", "Chase"],
    ];

    public static IReadOnlyList<string> CameraGroups(ClipEvent e, int index, ClipSettings s)
    {
        // With variation off, every clip uses the same preferred list.
        if (!s.VaryCamera) return s.PreferredCameraGroups;
        return e.Type switch
        {
            "race_start" => ["TV1", "TV2", "TV3"],
            "battle" when index % 2 != 0 => ["Far Chase", "Chase", "TV1"],
            "battle" => ["TV1", "TV2", "TV3"],
            _ => Rotation[index % Rotation.Length],
        };
    }
}
