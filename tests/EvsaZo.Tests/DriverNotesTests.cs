using System.Text.Json;
using EvsaZo.Services;
using EvsaZo.Tests.Support;

namespace EvsaZo.Tests;

public class DriverNotesTests
{
    /// <summary>
    /// A fixed UTC base, so every UpdatedAt comparison depends only on the minute offsets the tests
    /// pass.
    /// </summary>
    private static readonly DateTime Noon = new(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The minutes are an offset from Noon, so a larger value is a newer note.
    /// </summary>
    private static DriverNote Note(int driverId, string name, int minutes, string text, bool synced = false) =>
        new() { DriverId = driverId, DriverName = name, UpdatedAt = Noon.AddMinutes(minutes), Text = text, Synced = synced };

    [Fact]
    public void SyncKeepsTheNewestNoteOfEachDriverAndUploadsTheLocalWinners()
    {
        // Driver 1 is newer locally (10 against 5 minutes) and driver 2 is newer on the server (20
        // against 0).
        var local = new[] { Note(1, "Bea", 10, "local nueva"), Note(2, "Ana", 0, "local vieja", synced: true) };
        var server = new[] { Note(1, "Bea", 5, "servidor vieja"), Note(2, "Ana", 20, "servidor nueva") };

        // The third argument holds the driver ids with a pending delete, and it is empty here.
        var (merged, upload) = DriverNotesSync.Merge(local, server, []);

        // Each driver keeps only its newer text, and the expected order puts Ana's note before
        // Bea's.
        Assert.Equal(new[] { "servidor nueva", "local nueva" }, merged.Select(n => n.Text));
        // Only driver 1's local winner goes up, and it is still unsynced; the server's winner
        // comes back marked synced.
        Assert.Equal(new[] { 1 }, upload.Select(n => n.DriverId));
        Assert.False(upload[0].Synced);
        Assert.True(merged[0].Synced);
    }

    [Fact]
    public void EqualTimesKeepTheServerCopyAndDeletesWinOverBothSides()
    {
        var local = new[]
        {
            Note(1, "Bea", 0, "igual"),
            Note(2, "Ana", 0, "borrada en otro sitio", synced: true),
            Note(3, "Eva", 0, "nunca subida"),
        };
        var server = new[] { Note(1, "Bea", 0, "igual servidor"), Note(4, "Luz", 0, "borrado pendiente") };

        // Driver 1 ties, so the server copy wins. Driver 2 is synced but missing on the server, so
        // it goes. Driver 3 was never uploaded, so it stays and is sent. Driver 4's server note
        // loses to the pending delete of id 4.
        var (merged, upload) = DriverNotesSync.Merge(local, server, new[] { 4 });

        Assert.Equal(new[] { "igual servidor", "nunca subida" }, merged.Select(n => n.Text));
        Assert.Equal(new[] { 3 }, upload.Select(n => n.DriverId));
    }

    /// <summary>A PC of the owner: its own notes folder, signed in, its first sync done.</summary>
    private static DriverNotesService Pc(int owner)
    {
        var pc = new DriverNotesService(Directory.CreateTempSubdirectory("evsazo-notes-").FullName, new IxterelApiService());
        var changes = 0;
        // Interlocked keeps the count exact if Changed is raised from more than one thread while
        // Wait.Until reads it.
        pc.Changed += () => Interlocked.Increment(ref changes);
        pc.SetOwner(owner);
        Assert.True(Wait.Until(() => changes >= 2));   // SetOwner's own, then the sync's
        return pc;
    }

    [Fact]
    public async Task ANoteSavedOnOnePcShowsOnTheOtherAfterSyncAndADeleteReachesTheServer()
    {
        // Both PCs use one owner, so they read and write the same server list at
        // iracing/notes/{owner}.
        const int owner = 4401;
        var desk = Pc(owner);
        var laptop = Pc(owner);

        await desk.SaveAsync(12, "Bea", DriverRatings.Careful, "frena tarde");
        // The second save replaces the first, so the laptop must see only the latest text and
        // rating.
        await desk.SaveAsync(12, "Bea", DriverRatings.Clean, "limpia");
        await laptop.SyncAsync();
        // A null LastError shows that the laptop's sync finished without an error.
        Assert.Equal(("limpia", DriverRatings.Clean, null), (laptop.Get(12)!.Text, laptop.Get(12)!.Rating, laptop.LastError));

        await laptop.DeleteAsync(12);
        await desk.SyncAsync();
        Assert.Empty(desk.All);
        // The delete made on the laptop removes the desk's copy and leaves the server list as an
        // empty JSON array.
        Assert.Equal("[]", Backend.Server.Get($"iracing/notes/{owner}"));
    }

    [Fact]
    public void ASwitchToAnotherProfileWhileASyncSendsItsDeletesKeepsTheTwoProfilesApart()
    {
        const int first = 4402, second = 4403;
        Backend.Server.Add($"iracing/notes/{first}",
            $$$"""{"viewer_id":{{{first}}},"driver_id":7,"driver_name":"Eva","text":"del primer perfil","updated_at":"2026-12-01T12:00:00Z"}""");
        var folder = Directory.CreateTempSubdirectory("evsazo-notes-").FullName;
        // The first profile's file holds no notes and 200 pending deletes, ids 100 to 299, which
        // keeps the sync busy long enough for the switch.
        File.WriteAllText(Path.Combine(folder, $"driver_notes_{first}.json"),
            JsonSerializer.Serialize(new { notes = Array.Empty<DriverNote>(), pending_deletes = Enumerable.Range(100, 200) }));
        var pc = new DriverNotesService(folder, new IxterelApiService());
        int Deletes() => Backend.Server.Requests.Count(r => r.StartsWith($"DELETE iracing/notes/{first}/"));

        pc.SetOwner(first);
        // The switch happens only once at least one DELETE for the first profile has gone out.
        Assert.True(Wait.Until(() => Deletes() > 0));
        pc.SetOwner(second);

        // All 200 deletes still reach the first profile's path, with a 10-second limit.
        Assert.True(Wait.Until(() => Deletes() == 200, 10000));
        // For a whole second the second profile never shows the first profile's note for driver 7.
        Assert.False(Wait.Until(() => pc.All.Count > 0, 1000));
    }
}
