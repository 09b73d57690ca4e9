using EvsaZo.Localization;

namespace EvsaZo.Models
{
    /// <summary>
    /// Las medallas de iRacing (las de cada licencia): nombre e icono de la medalla de una licencia a otra.
    /// </summary>
    public static class Medals
    {
        /// <summary>
        /// Trophy variants share one icon regardless of metal; any unknown or null key falls to the
        /// dash.
        /// </summary>
        public static string Icon(string? medal) => medal switch
        {
            "trophy_gold" or "trophy_silver" or "trophy_bronze" => "🏆",
            "gold"   => "🥇",
            "silver" => "🥈",
            "bronze" => "🥉",
            _        => "—",   // aún no tiene medalla
        };

        /// <summary>
        /// Unknown or null keys give an empty name rather than throwing, so callers must handle a
        /// blank label.
        /// </summary>
        public static string Name(string? medal) => medal switch
        {
            "trophy_gold" => L.T("trofeo de oro"),
            "trophy_silver" => L.T("trofeo de plata"),
            "trophy_bronze" => L.T("trofeo de bronce"),
            "gold"   => L.T("oro"),
            "silver" => L.T("plata"),
            "bronze" => L.T("bronce"),
            _        => "",
        };

        /// <summary>En mayúsculas, para una frase.</summary>
        public static string Short(string? medal) => medal switch
        {
            "gold" or "trophy_gold"     => L.T("ORO"),
            "silver" or "trophy_silver" => L.T("PLATA"),
            "bronze" or "trophy_bronze" => L.T("BRONCE"),
            _                           => "",
        };

        /// <summary>
        /// Null-safe: a null medal compares as null, not true, so it counts as no trophy.
        /// </summary>
        public static bool IsTrophy(string? medal) => medal?.StartsWith("trophy_") == true;

        /// <summary>Color de cada medalla, para teñir la insignia.</summary>
        public static (byte R, byte G, byte B)? Color(string? medal) => medal switch
        {
            "gold" or "trophy_gold"     => (255, 200, 60),
            "silver" or "trophy_silver" => (198, 206, 220),
            "bronze" or "trophy_bronze" => (208, 138, 74),
            _                           => null,
        };

        /// <summary>La medalla que corresponde a un valor (en iRating o en SR).</summary>
        public static string? MedalFor(MedalProgress p, double value, bool higherIsBetter) =>
            p.Tiers.FirstOrDefault(t => higherIsBetter ? value >= (t.Value ?? double.NaN) : value <= (t.Value ?? double.NaN))?.Medal;

        /// <summary>Si una medalla concreta mejora la que tiene ahora.</summary>
        public static bool Improves(MedalProgress p, string? medal)
        {
            // No target means nothing to improve on.
            if (medal is null) return false;
            // Tiers are ordered best first, so a lower index means a better medal; -1 means the
            // current medal is not in the list.
            var actual   = p.Tiers.FindIndex(t => t.Medal == p.Medal);
            var objetivo = p.Tiers.FindIndex(t => t.Medal == medal);
            // Any listed target beats having no listed medal; an unlisted target never counts as
            // an improvement.
            return objetivo >= 0 && (actual < 0 || objetivo < actual);
        }

        /// <summary>
        /// Count still needed to reach the next tier after this race, one past the gap. Example:
        /// target 50, value 45, thisRace 3 gives 50-45-3+1 = 3. Never negative.
        /// </summary>
        public static int? OvertakesNeeded(MedalProgress? p, int thisRace)
        {
            // Null when there is no next tier or it has no value.
            if (p?.Next?.Value is not { } objetivo) return null;
            return Math.Max(0, (int)Math.Round(objetivo) - (int)Math.Round(p.Value ?? 0) - thisRace + 1);
        }
    }
}
