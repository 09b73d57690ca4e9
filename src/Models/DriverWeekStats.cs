/*
 * Models a driver's weekly stats from JSON, where any metric may be absent and most pair with a
 * WeekRank giving a position out of a group size. Items turns the metrics that are present into
 * localized label, value and rank triples for a card list, in a fixed order, skipping missing
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using EvsaZo.Localization;

namespace EvsaZo.Models;

public record WeekRank(
    [property: JsonPropertyName("rank")] int Rank,
    [property: JsonPropertyName("of")]   int Of);

public class DriverWeekStats
{
    [JsonPropertyName("races")]
    public int? Races { get; set; }

    [JsonPropertyName("avgIncidents")]
    public double? AvgIncidents { get; set; }

    [JsonPropertyName("cleanRank")]
    public WeekRank? CleanRank { get; set; }

    [JsonPropertyName("avgIratingGain")]
    public double? AvgIratingGain { get; set; }

    [JsonPropertyName("iratingRank")]
    public WeekRank? IratingRank { get; set; }

    [JsonPropertyName("overtakes")]
    public double? Overtakes { get; set; }

    [JsonPropertyName("overtakesRank")]
    public WeekRank? OvertakesRank { get; set; }

    [JsonPropertyName("bestLap")]
    public string? BestLap { get; set; }

    [JsonPropertyName("speedRank")]
    public WeekRank? SpeedRank { get; set; }

    /// <summary>
    /// True only when all five metric values are null; the rank fields are not checked.
    /// </summary>
    public bool IsEmpty => Races == null && AvgIncidents == null && AvgIratingGain == null && Overtakes == null && BestLap == null;

    /// <summary>Tarjetas del desplegable "Mi semana". El ranking (P1/P2...) se anida dentro de cada tarjeta.</summary>
    public List<(string Label, string Value, string Rank)> Items()
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var items = new List<(string, string, string)>();
        // Races appear only when above zero, so a count of 0 or null is skipped, and the card has
        // no rank.
        if (Races is > 0) items.Add((L.T("Carreras"), Races.Value.ToString(ci), ""));
        if (!string.IsNullOrEmpty(BestLap)) items.Add((L.T("V. rápida"), BestLap, RankStr(SpeedRank)));
        if (AvgIncidents is { } a) items.Add((L.T("Inc./carrera"), a.ToString("0.0", ci), RankStr(CleanRank)));
        if (AvgIratingGain is { } g) items.Add((L.T("iR medio"), (g >= 0 ? "+" : "−") + Math.Abs(g).ToString("0", ci), RankStr(IratingRank)));
        if (Overtakes is { } o) items.Add((L.T("Adelantam."), o.ToString("0", ci), RankStr(OvertakesRank)));
        return items;
    }

    /// <summary>
    /// Rank 3 of 20 gives "P3"; a null rank or a rank of 0 or below gives an empty string, and Of
    /// is never used.
    /// </summary>
    internal static string RankStr(WeekRank? r) => r is { Rank: > 0 } ? $"P{r.Rank}" : "";
}
