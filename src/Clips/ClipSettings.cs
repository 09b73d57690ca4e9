/*
 * Holds the user's clip-generation options as mutable properties with defaults. They cover the
 * recorder connection, which sessions and event kinds to clip, export formats and captions, and
 * clip durations and cameras. Static properties compute per-user folders under application data
 * and the videos folder.
 */
namespace EvsaZo.Clips;

/// <summary>
/// Settings for generating clips.
/// </summary>
public class ClipSettings
{
    public string RecorderType { get; set; } = "streamlabs";
    public string StreamlabsHost { get; set; } = "127.0.0.1";   // Streamlabs OBS uses 59650
    public int StreamlabsPort { get; set; } = 59650;
    public string StreamlabsApiToken { get; set; } = "";
    public string StreamlabsPath { get; set; } = @"C:\Program Files\Streamlabs OBS\Streamlabs OBS.exe";
    public string ObsHost { get; set; } = "localhost";
    public int ObsPort { get; set; } = 4455;
    public string ObsPassword { get; set; } = "";
    public string ObsPath { get; set; } = @"C:\Program Files\obs-studio\bin\64bit\obs64.exe";
    public string RecorderScene { get; set; } = "";
    public string RecordDir { get; set; } = "";

    public List<string> ClipSessions { get; set; } = new() { "main_race" };
    public bool IncludeIRacingIncidents { get; set; } = false;

    public string ClipScope { get; set; } = "class";   // all | class | mine
    public string OvertakeRole { get; set; } = "both"; // made | received | both

    public bool IncludeRaceStart { get; set; } = true;
    public bool IncludeOvertakes { get; set; } = true;
    public bool IncludeBattles { get; set; } = true;
    public double BattleMaxGap { get; set; } = 0.20;
    public double BattleMinSeconds { get; set; } = 5;
    public bool IncludeOffTracks { get; set; } = true;
    public bool IncludeContacts { get; set; } = true;

    public string OutputDir { get; set; } = DefaultOutputDir;
    /// <summary>
    /// ClipFormats.Normalize can reduce a list like this to known format names, mapping
    /// "horizontal" to "pc".
    /// </summary>
    public List<string> OutputFormats { get; set; } = new() { "vertical" };
    public string ExportQuality { get; set; } = "high";
    public string VideoEncoder { get; set; } = "auto";
    public bool BurnCaptions { get; set; } = true;
    public string CaptionPosition { get; set; } = "top";
    public bool Watermark { get; set; } = true;
    public double CaptionMargin { get; set; } = 8.5;
    public int MaxClips { get; set; } = 5;
    /// <summary>
    /// ClipPlanning uses this for race_start clips and places the moment a third of the way in: 20
    /// s asks for about 6.7 s before it.
    /// </summary>
    public int DurationRaceStart { get; set; } = 20;
    /// <summary>
    /// ClipPlanning.DurationFor also uses this for contacts, for unknown types and as the floor for
    /// battles. An overtake clip lasts this long plus the event's own span, capped at the larger of
    /// this and BattleMaxDuration.
    /// </summary>
    public int DurationOvertake { get; set; } = 20;
    /// <summary>
    /// Used for off_track and incident clips, which are centred on the moment: 12 s puts it 6 s in.
    /// </summary>
    public int DurationOffTrack { get; set; } = 12;
    /// <summary>
    /// Caps battle clips, which are the battle's span plus 6 s. For example, a 50 s battle gives 56
    /// s, which is cut to 40.
    /// </summary>
    public int BattleMaxDuration { get; set; } = 40;

    public bool ReviewBeforeRecording { get; set; } = true;
    public bool CreateSummary { get; set; } = true;
    public bool CoverFromRace { get; set; } = true;
    public bool StreamSummary { get; set; } = true;
    public bool DeleteRawRecording { get; set; } = false;

    public string Audio { get; set; } = "music";         // music | game | none
    public static string DefaultMusicDir => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsaZo", "musica");
    public static string StreamSummaryPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsaZo", "directo", "resumen.mp4");
    public static string StreamClipsDir => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsaZo", "directo", "resumen_clips", "pc");
    public string MusicDir { get; set; } = DefaultMusicDir;
    public string FfmpegPath { get; set; } = "";
    /// <summary>
    /// ClipPlanning.CameraGroups returns this list as-is only when VaryCamera is false. Otherwise a
    /// fixed set chosen by event type and clip index is used instead.
    /// </summary>
    public List<string> PreferredCameraGroups { get; set; } = new() { "TV1", "TV2", "TV3", "Chase" };
    public bool VaryCamera { get; set; } = true;
    public bool HideIRacingUi { get; set; } = true;
    public int ScanSpeed { get; set; } = 16;
    public int MaxIncidents { get; set; } = 300;
    public double MinClipDuration { get; set; } = 5;

    // Where clips are saved by default.
    public static string DefaultOutputDir => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Ixterel Clips");

    public ClipSettings Clone()
    {
        // MemberwiseClone shares the list references, so each list is rebuilt below to keep edits
        // to a clone's lists out of the original. Strings are immutable and need no copy.
        var copy = (ClipSettings)MemberwiseClone();
        copy.ClipSessions = [.. ClipSessions];
        copy.OutputFormats = [.. OutputFormats];
        copy.PreferredCameraGroups = [.. PreferredCameraGroups];
        return copy;
    }

    /// <summary>
    /// True for "streamlabs" or "slobs" in any letter case. Any other value gives false.
    /// </summary>
    public bool IsStreamlabs => RecorderType.Equals("streamlabs", StringComparison.OrdinalIgnoreCase)
                                || RecorderType.Equals("slobs", StringComparison.OrdinalIgnoreCase);
}
