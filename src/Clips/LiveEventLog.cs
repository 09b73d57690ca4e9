using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvsaZo.Localization;

namespace EvsaZo.Clips;

/// <summary>Registro de eventos en vivo, en %APPDATA%/EvsaZo/live_events/&lt;subSessionId&gt;.json (uno por sesión).</summary>
public class LiveEventLog
{
    public int SubSessionId { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<RecordedSession> Sessions { get; set; } = new();

    /// <summary>
    /// Returns the first session with that number; GetOrAddSession keeps numbers unique.
    /// </summary>
    public RecordedSession? Session(int num) => Sessions.FirstOrDefault(s => s.Num == num);

    public RecordedSession GetOrAddSession(int num, bool isRace)
    {
        var s = Session(num);
        if (s == null) { s = new RecordedSession { Num = num, IsRace = isRace }; Sessions.Add(s); }
        return s;
    }

    public static string DefaultFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsaZo", "live_events");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    public static string PathFor(int subSessionId, string? folder = null)
        => Path.Combine(folder ?? DefaultFolder, $"{subSessionId}.json");

    /// <summary>Actualiza UpdatedAt y guarda a través de un fichero temporal que luego sustituye al definitivo.</summary>
    public void Save(string? folder = null)
    {
        var path = PathFor(SubSessionId, folder);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        UpdatedAt = DateTime.UtcNow;
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, JsonOptions));
        // Writing to .tmp and then moving it over the target means a crash mid-write leaves the
        // previous log whole.
        File.Move(temp, path, overwrite: true);
    }

    public static LiveEventLog? Load(int subSessionId, string? folder = null)
    {
        try
        {
            var path = PathFor(subSessionId, folder);
            // A missing, unreadable or corrupt file gives null, the same as no log.
            return File.Exists(path) ? JsonSerializer.Deserialize<LiveEventLog>(File.ReadAllText(path)) : null;
        }
        catch { return null; }
    }

    /// <summary>Borrar registros con más de X días sin actualizarse (carpeta de usuario, no caducan solos).</summary>
    public static void Prune(int days = 30, string? folder = null)
    {
        try
        {
            var dir = new DirectoryInfo(folder ?? DefaultFolder);
            if (!dir.Exists) return;
            // Age is taken from the file write time, which Save renews on each write.
            foreach (var file in dir.GetFiles("*.json").Where(f => f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-days))) file.Delete();
        }
        catch { /* no esencial */ }
    }
}

/// <summary>Una sesión del registro con su salida y sus eventos.</summary>
public class RecordedSession
{
    public int Num { get; set; }
    public bool IsRace { get; set; }
    public double? Green { get; set; }
    public int? GreenLeader { get; set; }
    public double? From { get; set; }
    public double? To { get; set; }

    /// <summary>Eventos detectados en esta sesión.</summary>
    public List<ClipEvent> Events { get; set; } = new();

    /// <summary>Salida de cada clase en esta grilla (Green/GreenLeader es la de la general). Vacía en registros antiguos: entonces se usa Green/GreenLeader.</summary>
    public List<ClassStart> ClassStarts { get; set; } = new();

    /// <summary>Eventos de esta sesión dentro de la grabación, listos para la marcha. Con myClass (clase del jugador), la salida de esa clase en vez de la general.</summary>
    public List<ClipEvent> ToClipEvents(ClipSettings settings, string sessionLabel, double tapeStart,
        double? tapeEnd, int? myClass = null)
    {
        var list = new List<ClipEvent>();

        // With no entry for the player's class, the overall start in Green/GreenLeader is used.
        var ownStart = myClass is int mine ? ClassStarts.FirstOrDefault(s => s.Class == mine) : null;
        double? green = ownStart?.Time ?? Green;
        int? greenLeader = ownStart?.Car ?? GreenLeader;

        // A start clip needs a race session and a green time inside the recording; a null tapeEnd
        // means the recording has no end limit.
        if (IsRace && settings.IncludeRaceStart && green is double g
            && g >= tapeStart && (tapeEnd == null || g <= tapeEnd))
        {
            list.Add(new ClipEvent { Time = g, Type = "race_start", FocusCar = greenLeader,
                Description = L.F("Salida de {0}", sessionLabel),
                Caption = Captions.RaceStart(sessionLabel) });
        }

        foreach (var e in Events.Where(e => e.Time >= tapeStart && (tapeEnd == null || e.Time <= tapeEnd)))
        {
            // Overtakes and battles count only in races; off-tracks and contacts in any session;
            // any other type is dropped.
            bool keep = e.Type switch
            {
                "overtake" => IsRace && settings.IncludeOvertakes,
                "battle" => IsRace && settings.IncludeBattles,
                "off_track" => settings.IncludeOffTracks,
                "contact" => settings.IncludeContacts,
                _ => false,
            };
            // Clones are returned, so later changes such as FocusCar or merging leave the stored
            // log as it was.
            if (keep) list.Add(e.Clone());
        }
        return list;
    }
}

public class ClassStart
{
    public int Class { get; set; }
    public double Time { get; set; }
    public int Car { get; set; }
}
