namespace EvsaZo.Views.Widgets;

/// <summary>
/// A quién se compara el coche en el GAP.
///
/// RivalUserId <= 0 no es un usuario sino un objetivo que cambia solo:
///
///   0  el líder de la categoría
///  -1  el coche de delante  (posición de clase − 1)
///  -2  el coche de detrás   (posición de clase + 1)
/// </summary>
public static class RivalTarget
{
    public const int ClassLeader = 0;
    public const int CarAhead = -1;
    public const int CarBehind = -2;

    public static bool IsDynamic(int rivalUserId) => rivalUserId <= 0;

    /// <summary>
    /// Qué coche de la pista es el objetivo según las posiciones de clase;
    /// -1 si todavía no se sabe.
    /// </summary>
    public static int Pick(int mode, int myCarIdx, IReadOnlyDictionary<int, int> classPositions)
    {
        if (mode == ClassLeader)
        {
            // Only positive positions count, and your own car is left out, so when you lead the
            // class the target is the car in second.
            var candidates = classPositions.Where(c => c.Key != myCarIdx && c.Value > 0).ToList();
            // CarAhead (-1) also serves as the "not known yet" result.
            if (candidates.Count == 0) return CarAhead;
            return candidates.OrderBy(c => c.Value).First().Key;
        }

        // The relative modes need a known position of your own car greater than 0.
        if (!classPositions.TryGetValue(myCarIdx, out var myPos) || myPos <= 0) return CarAhead;

        return mode switch
        {
            CarBehind => CarIdxAt(myPos + 1),
            CarAhead => myPos > 1 ? CarIdxAt(myPos - 1) : CarAhead,
            _ => CarAhead
        };

        // When no car holds that position, FirstOrDefault gives Value 0, which fails the > 0 test,
        // so the result is -1.
        int CarIdxAt(int position) =>
            classPositions.FirstOrDefault(c => c.Value == position && c.Key != myCarIdx).Value is > 0
                ? classPositions.First(c => c.Value == position && c.Key != myCarIdx).Key
                : CarAhead;
    }
}
