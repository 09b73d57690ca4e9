/*
 * Keeps the voice-bank index and its clip files under the user's AppData folder, refreshing them
 * from the web. LoadAsync caches the parsed index in memory for 12 hours. It downloads only when
 * the disk copy is missing or older than that, and otherwise uses the disk copy. EnsureAsync
 * downloads any missing WAVs for a list of keys. Those keys must exist in the bank that is passed
 * in.
 */
using System.IO;
using System.Text.Json;

namespace EvsaZo.Services.Rebufo;

/// <summary>
/// El banco de voz publicado en la web (IxterelWeb/downloads/voz/bienvenida), con una copia
/// local en disco.
/// </summary>
public sealed class RebufoVoiceBank
{
    private const string RemoteFolder = "downloads/voz/";
    private const string IndexName = "bienvenida.json";
    private static readonly TimeSpan IndexMaxAge = TimeSpan.FromHours(12);

    private readonly IxterelApiService _api;
    private RebufoBank? _bank;
    private DateTime _loadedAt;

    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "EvsaZo", "voz");

    public RebufoVoiceBank(IxterelApiService api)
    {
        _api = api;
    }

    /// <summary>El índice se revisa a lo sumo cada 12 horas; el resto vive en el disco.</summary>
    public async Task<RebufoBank?> LoadAsync()
    {
        // A null _bank is never served from memory, so a failed load is retried on the next call.
        if (_bank != null && DateTime.Now - _loadedAt < IndexMaxAge)
        {
            return _bank;
        }

        var local = Path.Combine(Folder, IndexName);
        string? json = null;

        // Age comes from the file's write time, so every successful download restarts the 12
        // hours.
        if (!File.Exists(local) || DateTime.Now - File.GetLastWriteTime(local) > IndexMaxAge)
        {
            var fresh = await _api.GetOrNullSafeAsync(RemoteFolder + IndexName);
            // A download is saved only if it parses with at least one piece, so a bad reply never
            // overwrites the last good copy.
            if (fresh != null && TryParse(fresh) != null)
            {
                Directory.CreateDirectory(Folder);
                await File.WriteAllTextAsync(local, fresh);
                json = fresh;
            }
        }

        // If the download failed, the disk copy is used even when it is older than 12 hours.
        json ??= File.Exists(local) ? await File.ReadAllTextAsync(local) : null;
        _bank = json == null ? null : TryParse(json);
        // The timestamp is set even when no bank could be loaded.
        _loadedAt = DateTime.Now;
        return _bank;
    }

    /// <summary>Baja los clips que falten y devuelve las claves de los que hay en disco.</summary>
    public async Task<List<string>> EnsureAsync(RebufoBank bank, IEnumerable<string> keys)
    {
        var ok = new List<string>();
        foreach (var key in keys)
        {
            // The indexer throws KeyNotFoundException for a key that is not in the bank.
            var piece = bank.Piezas[key];
            var file = LocalFile(piece);
            // Example: an Archivo value of "../x.wav" resolves outside the folder and is skipped.
            if (!IsInPiecesFolder(file))
            {
                AppLogger.Log("[Rebufo] Clip con ruta fuera del banco: " + piece.Archivo);
                continue;
            }

            if (!File.Exists(file))
            {
                // The name is escaped as a single URL segment, so any slash inside Archivo becomes
                // %2F.
                var data = await _api.GetBytesAsync(RemoteFolder + "bienvenida/" + Uri.EscapeDataString(piece.Archivo));
                // A null or empty download skips the key without writing a file, so the next call
                // tries it again.
                if (data is not { Length: > 0 })
                {
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                await File.WriteAllBytesAsync(file, data);
            }

            // The result keeps the input order and lists only keys whose file was already on disk
            // or was just saved.
            ok.Add(key);
        }

        return ok;
    }

    public static string LocalFile(RebufoPiece piece) => Path.Combine(Folder, "bienvenida", piece.Archivo);

    private static bool IsInPiecesFolder(string file)
    {
        // The trailing separator stops a sibling folder such as "bienvenida2" from passing the
        // prefix test.
        var root = Path.GetFullPath(Path.Combine(Folder, "bienvenida")) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private static RebufoBank? TryParse(string json)
    {
        try
        {
            var bank = JsonSerializer.Deserialize<RebufoBank>(json);
            // An index with no pieces counts as invalid, the same as malformed JSON. Only a
            // JsonException is caught here.
            return bank is { Piezas.Count: > 0 } ? bank : null;
        }
        catch (JsonException ex)
        {
            AppLogger.Log("[Rebufo] Banco de voz no válido: " + ex.Message);
            return null;
        }
    }
}
