namespace EvsaZo.Clips;

/// <summary>
/// One clip-worthy moment, positioned in the race by session time.
/// </summary>
public class ClipEvent
{
    public string Type { get; set; } = "incident";      // race_start | overtake | battle | off_track | contact | incident
    public double Time { get; set; }                    // when it started
    public double? EndTime { get; set; }
    public System.Collections.Generic.List<int> Cars { get; set; } = new();  // car indexes in the clip
    public int? Lap { get; set; }
    public int? Position { get; set; }
    public int? FocusCar { get; set; }
    public int SessionNum { get; set; }
    public string Description { get; set; } = "";
    public string Caption { get; set; } = "";

    // Where the moment sits in the tape that is playing.
    public string SessionLabel { get; set; } = "";
    /// <summary>
    /// Tape positions stay null until known; the clip window is then limited only by the session.
    /// </summary>
    public double? TapeStart { get; set; }
    public double? TapeEnd { get; set; }

    public ClipEvent Clone()
    {
        // The shallow copy shares nothing mutable but Cars, which gets its own list so edits to
        // one clone's cars leave the other alone.
        var copy = (ClipEvent)MemberwiseClone();
        copy.Cars = [.. Cars];
        return copy;
    }

    public override string ToString() => $"{Time:F1}s {Type} {Description}";
}
