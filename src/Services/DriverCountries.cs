using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;

namespace EvsaZo.Services;

/// <summary>
/// De qué país es cada piloto, para la bandera de los sitios donde se les identifica.
/// </summary>
public static class DriverCountries
{
    /// <summary>
    /// Larger sets are split into requests of at most this many ids.
    /// </summary>
    private const int Batch = 100;   // lo que acepta la API por consulta

    private static readonly ConcurrentDictionary<int, string?> Codes = new();
    private static readonly ConcurrentDictionary<int, byte> Requested = new();

    /// <summary>Se avisa cuando se tienen países nuevos, para que los carteles se redibujen.</summary>
    public static event Action? Updated;

    /// <summary>El código ISO de 2 letras en minúsculas, o null si aún no se ha consultado.</summary>
    public static string? CodeOf(int custId) =>
        Codes.TryGetValue(custId, out var code) && code?.Length == 2 ? code : null;

    /// <summary>Consulta en segundo plano los pilotos que aún no se han pedido.</summary>
    public static void Request(IxterelApiService? api, IEnumerable<int> custIds)
    {
        if (api is null)
        {
            return;
        }
        // TryAdd marks ids as requested before the fetch, so concurrent calls never query the same
        // driver twice; non-positive ids are skipped.
        var missing = custIds.Where(id => id > 0 && Requested.TryAdd(id, 0)).ToList();
        if (missing.Count == 0)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            var changed = false;
            foreach (var chunk in missing.Chunk(Batch))
            {
                try
                {
                    var json = await api.GetOrNullAsync(
                        "iracing/countries?custIds=" + string.Join(",", chunk));
                    foreach (var (id, code) in Parse(json))
                    {
                        // Only ids with a valid code are stored; drivers the server returns null
                        // for stay unrequested-looking to CodeOf but are not asked for again.
                        Codes[id] = code;
                        changed = true;
                    }
                }
                catch
                {
                    // Sin red o sin el servidor de Ixterel la bandera se queda sin pintar y listo.
                    // Se quitan del registro, que si no ya nadie volvería a pedirlos esta sesión.
                    foreach (var id in chunk)
                    {
                        Requested.TryRemove(id, out _);
                    }
                }
            }
            // Listeners are raised once after all chunks, and from the background thread, not the
            // UI thread.
            if (changed)
            {
                Updated?.Invoke();
            }
        });
    }

    /// <summary>Las respuestas de /iracing/countries?custIds=... — {"123": "es", "456": null}.</summary>
    public static IEnumerable<(int CustId, string Code)> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            yield break;
        }
        Dictionary<string, string?>? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<Dictionary<string, string?>>(json);
        }
        catch
        {
            yield break;
        }
        foreach (var (key, code) in parsed ?? [])
        {
            // Entries with a non-numeric key or a code that is not exactly two letters are
            // dropped; codes are lowercased, "ES" becomes "es".
            if (int.TryParse(key, out var id) && code is { Length: 2 } c && c.All(char.IsLetter))
            {
                yield return (id, c.ToLowerInvariant());
            }
        }
    }

    /// <summary>Para las pruebas: deja un país sin pasar por la red.</summary>
    internal static void Set(int custId, string? code) => Codes[custId] = code;
}
