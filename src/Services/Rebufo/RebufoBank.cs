using System.Text.Json.Serialization;

namespace EvsaZo.Services.Rebufo;

/// <summary>Un clip del banco de voz. Sus WAV viven en la web.</summary>
public sealed class RebufoPiece
{
    [JsonPropertyName("archivo")]
    public string Archivo { get; set; } = "";

    [JsonPropertyName("texto")]
    public string Texto { get; set; } = "";

    /// <summary>
    /// Amplitude envelope of the clip, sampled at RebufoBank.EnvFps frames per second.
    /// </summary>
    [JsonPropertyName("env")]
    public string Env { get; set; } = "";

    [JsonPropertyName("dur")]
    public double Dur { get; set; }
}

/// <summary>
/// Índice del banco de voz (IxterelWeb/downloads/voz/bienvenida.json). A partir de la serie
/// y el circuito de la sesión dice qué clips de ese banco hay que locutar.
/// </summary>
public sealed class RebufoBank
{
    /// <summary>
    /// Keyed by clip key; every key that RebufoPlan.Keys returns is filtered against this map.
    /// </summary>
    [JsonPropertyName("piezas")]
    public Dictionary<string, RebufoPiece> Piezas { get; set; } = [];

    /// <summary>
    /// Series id as invariant text mapped to the clip key for that series.
    /// </summary>
    [JsonPropertyName("series")]
    public Dictionary<string, string> Series { get; set; } = [];

    [JsonPropertyName("circuitos")]
    public Dictionary<string, string> Circuitos { get; set; } = [];

    /// <summary>
    /// Fallback when the track id is not mapped, keyed by the name after RebufoPlan.BaseTrackName.
    /// </summary>
    [JsonPropertyName("circuitosPorNombre")]
    public Dictionary<string, string> CircuitosPorNombre { get; set; } = [];

    /// <summary>
    /// Lap counts that have a clip; RebufoPlan.Closest picks the nearest one.
    /// </summary>
    [JsonPropertyName("vueltas")]
    public List<int> Vueltas { get; set; } = [];

    [JsonPropertyName("minutos")]
    public List<int> Minutos { get; set; } = [];

    [JsonPropertyName("envFps")]
    public int EnvFps { get; set; } = 25;
}
