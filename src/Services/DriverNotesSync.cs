using System.Linq;

namespace EvsaZo.Services;

/// <summary>
/// Junta las notas de aquí con las del servidor: de cada piloto gana la más reciente y se
/// devuelve también lo que hay que subir.
/// </summary>
public static class DriverNotesSync
{
    public static (List<DriverNote> Merged, List<DriverNote> Upload) Merge(
        IEnumerable<DriverNote> local, IEnumerable<DriverNote> server, IEnumerable<int> pendingDeletes)
    {
        // Server notes whose deletion is still pending are ignored so they do not come back before
        // the delete reaches the server.
        var deleted = pendingDeletes.ToHashSet();
        var byDriver = server
            .Where(n => !deleted.Contains(n.DriverId))
            .ToDictionary(n => n.DriverId, n =>
            {
                // Server copies are marked synced in place; a duplicate driver id in the server
                // list would throw.
                n.Synced = true;
                return n;
            });

        var upload = new List<DriverNote>();
        foreach (var note in local)
        {
            // Equal timestamps keep the server copy, so an unchanged note is never re-uploaded.
            if (byDriver.TryGetValue(note.DriverId, out var remote) && remote.UpdatedAt >= note.UpdatedAt)
            {
                continue;
            }
            // Ya subida y sin estar en el servidor: se borró desde otro sitio.
            if (remote is null && note.Synced)
            {
                continue;
            }
            // Everything kept from local is newer than the server or never uploaded, so it is
            // marked unsynced until the upload confirms it.
            note.Synced = false;
            byDriver[note.DriverId] = note;
            upload.Add(note);
        }

        var merged = byDriver.Values
            .OrderBy(n => n.DriverName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        return (merged, upload);
    }
}
