/*
 * Builds the caption text burned into clips. Each public method makes a main line from an L.F or
 * L.T template, and Lines puts a detail line from Detail under it. When the detail is empty, the
 * caption is a single line.
 */
using EvsaZo.Localization;

namespace EvsaZo.Clips;

/// <summary>
/// Burned-in captions for clips. Two lines:
/// what happened, then lap and position.
/// </summary>
public static class Captions
{
    /// <summary>
    /// Laps and positions that are null, zero or negative are dropped. For example, lap 3 and
    /// position 5 give the lap text, then " · ", then "P5". Position 2 with no lap gives just "P2".
    /// With neither, the result is an empty string.
    /// </summary>
    private static string Detail(int? lap, int? position)
        => string.Join(" · ", new[]
        {
            lap is > 0 ? L.F("V{0}", lap.Value) : null,
            position is > 0 ? $"P{position}" : null,
        }.Where(s => s != null));

    private static string Lines(string main, string detail)
        => string.IsNullOrEmpty(detail) ? main : main + "\n" + detail;

    public static string Overtake(string passer, string passed, int? lap, int? position)
        => Lines(L.F("{0} adelanta a {1}", passer, passed), Detail(lap, position));

    /// <summary>
    /// A positive position already appears in the main line, so Detail gets only the lap.
    /// </summary>
    public static string Battle(string behind, string ahead, int? lap, int? position)
        => Lines(position is > 0 ? L.F("Lucha por P{0}: {1} y {2}", position, behind, ahead)
                                  : L.F("Lucha: {0} y {1}", behind, ahead),
                 Detail(lap, null));

    public static string OffTrack(string car, int? lap)
        => Lines(L.F("Salida de pista de {0}", car), Detail(lap, null));

    public static string Contact(string behind, string ahead, int? lap)
        => Lines(L.F("Toque entre {0} y {1}", behind, ahead), Detail(lap, null));

    /// <summary>
    /// The session label itself is the second line and is left off when null or empty.
    /// </summary>
    public static string RaceStart(string sessionLabel)
        => Lines(L.T("¡Salida!"), sessionLabel);
}
