namespace EvsaZo.Clips;

/// <summary>
/// Reports what recording and exporting clips is doing, as a readable line
/// for the user.
/// </summary>
public record ClipProgress(
    string Step,
    string Message,
    int Index = 0,
    int Total = 0,
    int Percent = -1,
    IReadOnlyList<string> Paths = null)
{
    /// <summary>
    /// Unknown steps get a plain bullet, so new step names still render.
    /// </summary>
    public string Icon => Step switch
    {
        "done" or "clip_done" => "✔",
        "error" or "clip_failed" => "✖",
        "warning" => "⚠",
        "clip_start" => "▶",
        "recording" => "●",
        _ => "•",
    };

    public string Line => Icon + "  " + Message;
}
