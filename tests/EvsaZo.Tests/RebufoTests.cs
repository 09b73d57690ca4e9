/*
 * Tests RebufoPlan, which lists the bank's audio piece keys to speak for a race: intro, series,
 * circuit, format, laps or minutes, field size, track state and temperature. Any key that the bank
 * lacks is skipped. The circuit is found by id or else by track name. The format comes from the
 * estimated minutes when given, else from the lap count.
 */
using EvsaZo.Services.Rebufo;

namespace EvsaZo.Tests;

public class RebufoTests
{
    /// <summary>
    /// Series 123 and circuit 18 are known by id and Road America by name, and laps and minutes
    /// have three steps each.
    /// </summary>
    private static RebufoBank Bank(params string[] pieces) => new()
    {
        Piezas = pieces.ToDictionary(p => p, p => new RebufoPiece { Archivo = p + ".wav" }),
        Series = { ["123"] = "serie-gt3" },
        Circuitos = { ["18"] = "circuito-spa" },
        CircuitosPorNombre = { ["Road America"] = "circuito-road-america" },
        Vueltas = { 10, 20, 30 },
        Minutos = { 30, 45, 60 },
    };

    [Fact]
    public void ThePlanSpeaksTheBanksPiecesForTheRaceInOrder()
    {
        var bank = Bank("intro", "serie-gt3", "circuito-spa", "formato-sprint", "vueltas-20",
            "pilotos-24", "pista-seca", "temp-22");
        var race = new RebufoRace(123, 0, 18, "Spa", 18, null, 28.5, 24, false, 21.6);

        // 18 laps speak the 20-lap piece, 24 drivers the 24-driver piece and 21.6 degrees temp-22.
        Assert.Equal(new[] { "intro", "serie-gt3", "circuito-spa", "formato-sprint", "vueltas-20",
            "pilotos-24", "pista-seca", "temp-22" }, RebufoPlan.Keys(bank, race));
    }

    [Fact]
    public void LeaguesTrackNamesTimedRacesAndMissingPiecesFollowTheirRules()
    {
        var bank = Bank("intro", "serie-liga", "circuito-road-america", "formato-resistencia",
            "minutos-60", "pista-mojada");
        // A league id of 77 gives serie-liga, and circuit 999 is unknown, so the bracketed and
        // dated name has to match Road America. 4000 s is about 67 minutes, which speaks
        // minutos-60 and the endurance format, and "10 %" reads as wet.
        var race = new RebufoRace(123, 77, 999, "[Legacy] Road America - 2009", null,
            RebufoPlan.ParseMinutes("4000.0000 sec"), null, 1, RebufoPlan.IsWet("10 %", 0),
            RebufoPlan.ParseTemp("-8.4 C"));

        // One driver has no field-size piece, and "temp--5" is not in the bank.
        Assert.Equal(new[] { "intro", "serie-liga", "circuito-road-america", "formato-resistencia",
            "minutos-60", "pista-mojada" }, RebufoPlan.Keys(bank, race));
    }

    [Fact]
    public void WithoutLapsOrMinutesNoFormatIsSpoken()
    {
        var bank = Bank("intro", "serie-generica", "formato-sprint", "formato-resistencia", "vueltas-10");
        // Series 5 is not in the bank, so the generic piece is spoken. "unlimited" gives no lap
        // count and there are no minutes, so neither format nor count is spoken.
        var race = new RebufoRace(5, 0, 1, "Nowhere", RebufoPlan.ParseLaps("unlimited"), null, 30, 0, false, null);

        Assert.Equal(new[] { "intro", "serie-generica" }, RebufoPlan.Keys(bank, race));
        // Exactly 40 laps is still a sprint and 41 endurance, unless an estimated time decides.
        Assert.Contains("formato-sprint", RebufoPlan.Keys(bank, race with { Laps = 40, EstimatedMinutes = null }));
        Assert.Contains("formato-resistencia", RebufoPlan.Keys(bank, race with { Laps = 41, EstimatedMinutes = null }));
        // Here the race's own 30 estimated minutes stay, and they make 41 laps a sprint.
        Assert.Contains("formato-sprint", RebufoPlan.Keys(bank, race with { Laps = 41 }));
    }
}
