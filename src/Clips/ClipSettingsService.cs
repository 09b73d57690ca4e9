/*
 * Maps the clip settings in the [Clips] section of an INI file to and from a ClipSettings object.
 * Load starts from a freshly built ClipSettings as the defaults, then reads each key through a
 * typed helper. The helper keeps the default when the key is absent or, for numbers and booleans,
 * when the text does not parse. Load then applies one version migration. Save writes every field
 * plus settings_version, using invariant-culture numbers and comma-joined lists that the matching
 * readers parse back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvsaZo.Models;
using EvsaZo.Services;

namespace EvsaZo.Clips;

/// <summary>Ajustes de la función de clips persistidos en <see cref="SettingsService.IniPath"/>, sección [Clips].</summary>
public class ClipSettingsService
{
    private const string Section = "Clips";
    /// <summary>
    /// Every Read and Write goes through this one IniFile, always under Section.
    /// </summary>
    private readonly IniFile _ini;

    /// <summary>
    /// Uses the same INI path as SettingsService, so clip keys sit beside the other application
    /// settings in one file.
    /// </summary>
    public ClipSettingsService() : this(SettingsService.IniPath) { }
    public ClipSettingsService(string iniPath) => _ini = new IniFile(iniPath);

    /// <summary>Carga los ajustes. Los que no esten guardados toman el valor predeterminado de <see cref="ClipSettings"/>.</summary>
    public ClipSettings Load()
    {
        var d = new ClipSettings();
        // The defaults object d is passed in so each missing key falls back to the value a new
        // ClipSettings carries.
        var s = Read(d);
        // A missing or unparseable settings_version counts as 1. For example, an old file with
        // duration_overtake=12 gets the default overtake duration. An old file with 15 keeps 15,
        // and a file saved at version 2 keeps 12.
        if (Int("settings_version", 1) < Version && s.DurationOvertake == OldDurationOvertake)
            s.DurationOvertake = d.DurationOvertake;
        return s;
    }

    /// <summary>
    /// Each property is read independently, so one bad value only resets that property to its
    /// default.
    /// </summary>
    private ClipSettings Read(ClipSettings d) => new()
    {
        RecorderType = Str("recorder_type", d.RecorderType),
        StreamlabsHost = Str("streamlabs_host", d.StreamlabsHost),
        StreamlabsPort = Int("streamlabs_port", d.StreamlabsPort),
        StreamlabsApiToken = Str("streamlabs_api_token", d.StreamlabsApiToken),
        StreamlabsPath = Str("streamlabs_path", d.StreamlabsPath),

        ObsHost = Str("obs_host", d.ObsHost),
        ObsPort = Int("obs_port", d.ObsPort),
        ObsPassword = Str("obs_password", d.ObsPassword),
        ObsPath = Str("obs_path", d.ObsPath),
        RecorderScene = Str("recorder_scene", d.RecorderScene),
        RecordDir = Str("record_dir", d.RecordDir),

        ClipSessions = List("clip_sessions", d.ClipSessions),
        ClipScope = Str("clip_scope", d.ClipScope),
        OvertakeRole = Str("overtake_role", d.OvertakeRole),
        IncludeRaceStart = Bool("include_race_start", d.IncludeRaceStart),
        IncludeOvertakes = Bool("include_overtakes", d.IncludeOvertakes),
        IncludeBattles = Bool("include_battles", d.IncludeBattles),
        BattleMaxGap = Dbl("battle_max_gap", d.BattleMaxGap),
        BattleMinSeconds = Dbl("battle_min_seconds", d.BattleMinSeconds),
        IncludeOffTracks = Bool("include_off_tracks", d.IncludeOffTracks),
        IncludeContacts = Bool("include_contacts", d.IncludeContacts),
        IncludeIRacingIncidents = Bool("include_iracing_incidents", d.IncludeIRacingIncidents),

        OutputDir = Str("output_dir", d.OutputDir),
        OutputFormats = List("output_formats", d.OutputFormats),
        ExportQuality = Str("export_quality", d.ExportQuality),
        VideoEncoder = Str("video_encoder", d.VideoEncoder),
        BurnCaptions = Bool("burn_captions", d.BurnCaptions),
        CaptionPosition = Str("caption_position", d.CaptionPosition),
        Watermark = Bool("watermark", d.Watermark),
        CaptionMargin = Dbl("caption_margin", d.CaptionMargin),
        MaxClips = Int("max_clips", d.MaxClips),
        DurationRaceStart = Int("duration_race_start", d.DurationRaceStart),
        DurationOvertake = Int("duration_overtake", d.DurationOvertake),
        DurationOffTrack = Int("duration_off_track", d.DurationOffTrack),
        BattleMaxDuration = Int("battle_max_duration", d.BattleMaxDuration),
        ReviewBeforeRecording = Bool("review_before_recording", d.ReviewBeforeRecording),
        CreateSummary = Bool("create_summary", d.CreateSummary),
        CoverFromRace = Bool("cover_from_race", d.CoverFromRace),
        StreamSummary = Bool("stream_summary", d.StreamSummary),
        Audio = Str("audio", d.Audio) is "game" or "none" ? Str("audio", d.Audio) : "music",
        MusicDir = Str("music_dir", d.MusicDir) is { Length: > 0 } md ? md : d.MusicDir,
        VaryCamera = Bool("vary_camera", d.VaryCamera),
        DeleteRawRecording = Bool("delete_raw_recording", d.DeleteRawRecording),
        FfmpegPath = Str("ffmpeg_path", d.FfmpegPath),
        PreferredCameraGroups = List("preferred_camera_groups", d.PreferredCameraGroups, allowEmpty: true),
        HideIRacingUi = Bool("hide_iracing_ui", d.HideIRacingUi),
    };

    public void Save(ClipSettings s)
    {
        // The current Version is written so the next Load no longer treats this file as
        // pre-version-2 and skips the overtake-duration reset.
        Write("settings_version", Version.ToString(CultureInfo.InvariantCulture));
        Write("recorder_type", s.RecorderType);
        Write("streamlabs_host", s.StreamlabsHost);
        Write("streamlabs_port", s.StreamlabsPort.ToString(CultureInfo.InvariantCulture));
        Write("streamlabs_api_token", s.StreamlabsApiToken);
        Write("streamlabs_path", s.StreamlabsPath);
        Write("obs_host", s.ObsHost);
        Write("obs_port", s.ObsPort.ToString(CultureInfo.InvariantCulture));
        Write("obs_password", s.ObsPassword);
        Write("obs_path", s.ObsPath);
        Write("recorder_scene", s.RecorderScene);
        Write("record_dir", s.RecordDir);
        // Lists are stored comma-joined. An empty list is written as an empty value, which List
        // turns back into the default unless allowEmpty is set.
        Write("clip_sessions", string.Join(",", s.ClipSessions));
        Write("clip_scope", s.ClipScope);
        Write("overtake_role", s.OvertakeRole);
        // bool.ToString gives "True"/"False", which bool.TryParse in Bool reads back regardless of
        // case.
        Write("include_race_start", s.IncludeRaceStart.ToString());
        Write("include_overtakes", s.IncludeOvertakes.ToString());
        Write("include_battles", s.IncludeBattles.ToString());
        // Invariant culture keeps the decimal point as "." so Dbl can parse the value under any
        // system locale.
        Write("battle_max_gap", s.BattleMaxGap.ToString(CultureInfo.InvariantCulture));
        Write("battle_min_seconds", s.BattleMinSeconds.ToString(CultureInfo.InvariantCulture));
        Write("include_off_tracks", s.IncludeOffTracks.ToString());
        Write("include_contacts", s.IncludeContacts.ToString());
        Write("include_iracing_incidents", s.IncludeIRacingIncidents.ToString());
        Write("output_dir", s.OutputDir);
        Write("output_formats", string.Join(",", s.OutputFormats));
        Write("export_quality", s.ExportQuality);
        Write("video_encoder", s.VideoEncoder);
        Write("burn_captions", s.BurnCaptions.ToString());
        Write("caption_position", s.CaptionPosition);
        Write("watermark", s.Watermark.ToString());
        Write("caption_margin", s.CaptionMargin.ToString(CultureInfo.InvariantCulture));
        Write("max_clips", s.MaxClips.ToString(CultureInfo.InvariantCulture));
        Write("duration_race_start", s.DurationRaceStart.ToString(CultureInfo.InvariantCulture));
        Write("duration_overtake", s.DurationOvertake.ToString(CultureInfo.InvariantCulture));
        Write("duration_off_track", s.DurationOffTrack.ToString(CultureInfo.InvariantCulture));
        Write("battle_max_duration", s.BattleMaxDuration.ToString(CultureInfo.InvariantCulture));
        Write("review_before_recording", s.ReviewBeforeRecording.ToString());
        Write("create_summary", s.CreateSummary.ToString());
        Write("cover_from_race", s.CoverFromRace.ToString());
        Write("stream_summary", s.StreamSummary.ToString());
        Write("audio", s.Audio);
        Write("music_dir", s.MusicDir);
        Write("vary_camera", s.VaryCamera.ToString());
        Write("delete_raw_recording", s.DeleteRawRecording.ToString());
        Write("ffmpeg_path", s.FfmpegPath);
        Write("preferred_camera_groups", string.Join(",", s.PreferredCameraGroups));
        Write("hide_iracing_ui", s.HideIRacingUi.ToString());
    }

    /// <summary>
    /// A null value is stored as an empty string, which Str later returns as "" rather than the
    /// default.
    /// </summary>
    private void Write(string key, string value) => _ini.Write(Section, key, value ?? "");

    /// <summary>
    /// Compared against the stored settings_version in Load and written by Save.
    /// </summary>
    private const int Version = 2;
    // Los ficheros anteriores a la versión 2 guardaron 12 s como duración de adelantamiento sin que se eligiera; al cargarlos, ese valor vuelve al predeterminado.
    private const int OldDurationOvertake = 12;

    // Valor distinto de cualquier dato real para distinguir "no guardado"; no puede ser la cadena vacía porque hay opciones (host, token) que se guardan vacías a propósito.
    private const string Missing = "\u0001";

    /// <summary>
    /// The Missing sentinel separates an absent key from one saved empty, so an empty host or token
    /// survives a reload.
    /// </summary>
    private string Str(string key, string fallback) { var v = _ini.Read(Section, key, Missing); return v == Missing ? fallback : v; }
    /// <summary>
    /// An absent key reads as "", which fails to parse and yields the fallback; a value like "abc"
    /// falls back the same way.
    /// </summary>
    private int Int(string key, int fallback) => int.TryParse(_ini.Read(Section, key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    /// <summary>
    /// NumberStyles.Float with invariant culture accepts "1.5" or "2e3" but not "1,5".
    /// </summary>
    private double Dbl(string key, double fallback) => double.TryParse(_ini.Read(Section, key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    private bool Bool(string key, bool fallback) => bool.TryParse(_ini.Read(Section, key, ""), out var v) ? v : fallback;

    /// <summary>Lee una lista separada por comas. Sin allowEmpty, una lista guardada vacía se sustituye por la predeterminada.</summary>
    private List<string> List(string key, List<string> fallback, bool allowEmpty = false)
    {
        var raw = _ini.Read(Section, key, Missing);
        // Returns a new list built from the fallback rather than the fallback instance itself.
        if (raw == Missing) return new List<string>(fallback);
        // Blank entries and surrounding spaces are dropped, so " a, ,b " becomes ["a","b"].
        var list = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // A stored value that yields no entries, such as "" or " , ", counts as unset unless
        // allowEmpty is true.
        return list.Count == 0 && !allowEmpty ? new List<string>(fallback) : list;
    }
}
