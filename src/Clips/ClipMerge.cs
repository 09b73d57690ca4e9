namespace EvsaZo.Clips;

/// <summary>Inserts recorded events into the live feed without creating the same clip twice.</summary>
public static class ClipMerge
{
    /// <summary>
    /// Events of the same type and cars closer than this many seconds count as one moment; exactly
    /// six seconds apart counts as two.
    /// </summary>
    public const double SameMomentSeconds = 6;

    /// <summary>Adds recorded events that the live feed missed. Returns what was added.</summary>
    public static List<ClipEvent> AddMissing(List<ClipEvent> events, IEnumerable<ClipEvent> recorded)
    {
        var added = new List<ClipEvent>();
        // Added events join the list at once, so two near-equal recordings yield only the first.
        foreach (var recording in recorded)
        {
            // There is only one start in a replay; a detection may have timed it
            // a second or two off.
            var known = recording.Type == "race_start"
                ? events.Any(e => e.Type == "race_start")
                : events.Any(e => e.Type == recording.Type &&
                                  Math.Abs(e.Time - recording.Time) < SameMomentSeconds && SameCars(e, recording));
            if (!known)
            {
                // Appended at the end; the list is not re-sorted by time.
                events.Add(recording);
                added.Add(recording);
            }
        }
        return added;
    }

    /// <summary>Same focus car, or enough cars in common.</summary>
    private static bool SameCars(ClipEvent a, ClipEvent b) =>
        a.FocusCar == b.FocusCar
        || (a.Cars.Count > 0 && b.Cars.Count > 0 && a.Cars.Intersect(b.Cars).Count() >= Math.Min(2, Math.Min(a.Cars.Count, b.Cars.Count)));
}
