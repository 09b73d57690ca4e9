namespace EvsaZo.Clips;

/// <summary>Where iRacing's replay tape starts and ends, in session times.</summary>
public class TapeBounds
{
    public int StartSession { get; set; }
    public double StartTime { get; set; }
    public int EndSession { get; set; }
    public double EndTime { get; set; }

    /// <summary>
    /// Both ends are inclusive; ordering is by session number first, then time within the session.
    /// </summary>
    public bool Contains(int session, double time) =>
        Compare(StartSession, StartTime, session, time) <= 0
        && Compare(session, time, EndSession, EndTime) <= 0;

    /// <summary>From the start of its session to the end of the tape, within it.</summary>
    public (double start, double? end) SessionLimits(int session) =>
        (session == StartSession ? StartTime : 0, session == EndSession ? EndTime : null);

    private static int Compare(int s1, double t1, int s2, double t2)
        => s1 != s2 ? s1.CompareTo(s2) : t1.CompareTo(t2);
}
