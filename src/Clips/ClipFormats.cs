namespace EvsaZo.Clips;

/// <summary>
/// Export formats.
/// </summary>
public static class ClipFormats
{
    // name, description, output width, output height (0 = recording size)
    public const string Vertical = "vertical";
    public const string Instagram = "instagram";
    public const string Square = "square";
    public const string Pc = "pc";

    /// <summary>
    /// Width and height of 0 mean the recording is kept at its own size and not cropped.
    /// </summary>
    public static readonly (string Name, string Label, int Width, int Height)[] All =
    [
        (Vertical, "Vertical 9:16 (TikTok, Instagram Reels, Shorts)", 1080, 1920),
        (Instagram, "Instagram publicación 4:5", 1080, 1350),
        (Square, "Cuadrado 1:1", 1080, 1080),
        (Pc, "PC 16:9 (sin recortar)", 0, 0),
    ];

    /// <summary>Keeps known formats, in the order given, without repetitions.</summary>
    public static List<string> Normalize(IEnumerable<string> names)
    {
        var result = new List<string>();
        foreach (var raw in names ?? Array.Empty<string>())
        {
            // Trimming and lower-casing let "Vertical " and "vertical" match the same format.
            var name = raw.Trim().ToLowerInvariant();
            if (name == "horizontal") name = Pc;        // the old name
            // Unknown names are dropped silently, so an input with none known yields an empty
            // list.
            if (!All.Any(f => f.Name == name) || result.Contains(name)) continue;
            result.Add(name);
        }
        return result;
    }
}
