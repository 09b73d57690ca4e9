using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using EvsaZo.Localization;

namespace EvsaZo.Services;

/// <summary>
/// Notas de los pilotos: se guardan en el perfil del miembro y se sincronizan al abrir la app.
///
/// Funciona sin red: mientras no se confirme la subida se guarda aquí y se manda al sincronizar.
/// Los borrados también se conservan pendientes, que si no una nota borrada sin conexión
/// resucitaría desde el servidor al volver a entrar.
/// </summary>
public sealed class DriverNotesService
{
    private const string Endpoint = "iracing/notes";

    public static DriverNotesService Instance { get; } = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsaZo"),
        new IxterelApiService());

    private readonly string _folder;
    private readonly IxterelApiService _api;

    public DriverNotesService(string folder, IxterelApiService api)
    {
        _folder = folder;
        _api = api;
    }

    /// <summary>Se avisa cuando cambian, para que la pantalla de solo lectura se redibuje.</summary>
    public event Action? Changed;

    public int OwnerId { get; private set; }
    public string? LastError { get; private set; }

    private LocalFile _data = new();

    public IReadOnlyList<DriverNote> All => _data.Notes;

    public DriverNote? Get(int driverId) => _data.Notes.FirstOrDefault(n => n.DriverId == driverId);

    /// <summary>El perfil del miembro con sesión: a quien se le guardan las notas.</summary>
    public void SetOwner(int ownerId)
    {
        if (ownerId <= 0 || ownerId == OwnerId)
        {
            return;
        }
        OwnerId = ownerId;
        _data = Load();
        RaiseChanged();
        _ = SyncAsync();
    }

    /// <summary>Se lleva al servidor lo de aquí y el servidor manda, lo más reciente de cada nota.</summary>
    public async Task SyncAsync()
    {
        var owner = OwnerId;
        var data = _data;
        if (owner <= 0)
        {
            return;
        }
        var json = await _api.GetAsync($"{Endpoint}/{owner}");
        // If the owner changed while waiting, this response belongs to another profile and is
        // discarded like an offline failure.
        if (owner != OwnerId || json.StartsWith("Error:"))
        {
            LastError = L.T("Sin conexión con Ixterel: las notas se guardan en este PC y se subirán más tarde.");
            RaiseChanged();
            return;
        }
        var server = Deserialize<List<DriverNote>>(json) ?? [];

        // Deletes go first; only those confirmed are removed, and the rest still mask server
        // copies in the merge.
        foreach (var driverId in data.PendingDeletes.ToList())
        {
            if (await DeleteRemoteAsync(owner, driverId))
            {
                data.PendingDeletes.Remove(driverId);
            }
        }

        var (merged, upload) = DriverNotesSync.Merge(data.Notes, server, data.PendingDeletes);
        data.Notes = merged;

        foreach (var note in upload)
        {
            note.Synced = await UploadAsync(owner, note);
        }
        // A profile switched while deleting or uploading has loaded its own notes: this merge is
        // left out of its file, and the next sync of this owner repeats what did not stick.
        if (data != _data)
        {
            return;
        }
        // A fully successful upload clears the error; a partial failure keeps whatever message was
        // already there.
        LastError = upload.All(n => n.Synced) ? null : LastError;
        Store();
        RaiseChanged();
    }

    /// <summary>Guarda o actualiza la nota de un piloto. Aquí primero y se manda en segundo plano.</summary>
    public async Task SaveAsync(int driverId, string driverName, string rating, string text)
    {
        var note = Get(driverId);
        if (note is null)
        {
            note = new DriverNote { DriverId = driverId };
            _data.Notes.Add(note);
        }
        note.DriverName = driverName;
        note.Rating = rating;
        note.Text = text.Trim();
        note.UpdatedAt = DateTime.UtcNow;
        // The note is saved locally as unsynced before uploading, so a crash or failure leaves it
        // queued for the next sync.
        note.Synced = false;
        // Saving again after a delete cancels that pending delete.
        _data.PendingDeletes.Remove(driverId);
        Store();
        RaiseChanged();

        if (OwnerId > 0)
        {
            note.Synced = await UploadAsync(OwnerId, note);
            LastError = note.Synced ? null : L.T("No se ha podido subir la nota: está guardada en este PC y se subirá más tarde.");
            Store();
            RaiseChanged();
        }
    }

    public async Task DeleteAsync(int driverId)
    {
        _data.Notes.RemoveAll(n => n.DriverId == driverId);
        // The id is queued even while logged out, so the delete is sent on the next sync.
        if (!_data.PendingDeletes.Contains(driverId))
        {
            _data.PendingDeletes.Add(driverId);
        }
        Store();
        RaiseChanged();

        if (OwnerId > 0 && await DeleteRemoteAsync(OwnerId, driverId))
        {
            _data.PendingDeletes.Remove(driverId);
            Store();
        }
    }

    private async Task<bool> UploadAsync(int owner, DriverNote note)
    {
        var body = JsonSerializer.Serialize(new
        {
            viewer_id = owner,
            driver_id = note.DriverId,
            driver_name = note.DriverName,
            rating = note.Rating,
            text = note.Text,
            updated_at = note.UpdatedAt,
        });
        var result = await _api.PostAsync(Endpoint, new StringContent(body, Encoding.UTF8, "application/json"));
        // The API signals failure with an "Error:" prefixed string instead of throwing.
        return !result.StartsWith("Error:");
    }

    private async Task<bool> DeleteRemoteAsync(int owner, int driverId)
    {
        var result = await _api.DeleteAsync($"{Endpoint}/{owner}/{driverId}");
        return !result.StartsWith("Error:");
    }

    /// <summary>
    /// One file per owner, so switching profiles never mixes notes.
    /// </summary>
    private string FilePath => Path.Combine(_folder, $"driver_notes_{OwnerId}.json");

    private LocalFile Load()
    {
        try
        {
            return File.Exists(FilePath) ? Deserialize<LocalFile>(File.ReadAllText(FilePath)) ?? new LocalFile() : new LocalFile();
        }
        catch (Exception ex)
        {
            AppLogger.Log("[Notas] No se han podido leer las notas locales: " + ex.Message);
            return new LocalFile();
        }
    }

    private void Store()
    {
        try
        {
            Directory.CreateDirectory(_folder);
            // Writing to a temp file then moving it over means a failed write never leaves a
            // half-written notes file.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            AppLogger.Log("[Notas] No se han podido guardar las notas locales: " + ex.Message);
        }
    }

    private static T? Deserialize<T>(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private void RaiseChanged()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Changed is always raised on the UI thread when an application exists; without one it is
        // raised directly.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Changed?.Invoke();
        }
        else
        {
            dispatcher.BeginInvoke(new Action(() => Changed?.Invoke()));
        }
    }

    private class LocalFile
    {
        [JsonPropertyName("notes")]
        public List<DriverNote> Notes { get; set; } = [];

        [JsonPropertyName("pending_deletes")]
        public List<int> PendingDeletes { get; set; } = [];
    }
}
