/*
 * Backs the Clips panel: it copies ClipSettings into bindable text and bool properties, checks
 * them and turns them back into settings, and starts and tracks the clip run through the shared
 * ClipsService. The Host, Port, Secret and RecorderPath fields serve both Streamlabs and OBS. When
 * RecorderType changes, StoreRecorderFields saves them into _settings under the old program and
 * LoadRecorderFields fills them from the new one. BuildSettings checks the whole form and returns
 * a copy that SaveSettings stores and TestConnectionAsync uses. The status text and the Generate
 * and Cancel commands are refreshed on each service StateChanged event and once a second by a
 * timer.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using EvsaZo.Clips;
using EvsaZo.Localization;
using EvsaZo.Providers;
using EvsaZo.Views.Clips;

namespace EvsaZo.ViewModels;

/// <summary>
/// Panel «Clips»: genera vídeos de los momentos de la repetición de iRacing
/// grabándolos con OBS o Streamlabs.
/// </summary>
public class ClipsViewModel : ViewModelBase
{
    /// <summary>
    /// The service is a singleton. Steps, IsRunning and the StateChanged and Progress events below
    /// all come from this one instance.
    /// </summary>
    private readonly ClipsService _service = ClipsService.Instance;
    /// <summary>
    /// Read by CanGenerate and RefreshState, which need it to be connected, to have a session and
    /// to be off track.
    /// </summary>
    private readonly IRacingSession _iracing;
    private readonly DispatcherTimer _statusTimer;
    /// <summary>
    /// Holds the last loaded or saved settings. StoreRecorderFields also writes into it when the
    /// recorder type changes, so values typed for the other program survive the switch until a save
    /// or reload.
    /// </summary>
    private ClipSettings _settings;

    /// <summary>
    /// Order matters: the fields are filled from settings before the commands exist, and
    /// RefreshState runs last because it calls RaiseCanExecuteChanged on GenerateCommand and
    /// CancelCommand, which would still be null earlier.
    /// </summary>
    public ClipsViewModel(IRacingSession iracing)
    {
        _iracing = iracing;
        _settings = _service.SettingsService.Load();
        LoadFromSettings();

        // CanExecute reads CanGenerate, whose inputs change outside this class, so RefreshState
        // raises RaiseCanExecuteChanged for it on each service state change and timer tick.
        GenerateCommand = new RelayCommand(async _ => await GenerateAsync(), _ => CanGenerate);
        CancelCommand = new RelayCommand(_ => _service.Cancel(), _ => IsRunning);
        TestConnectionCommand = new RelayCommand(async _ => await TestConnectionAsync());
        OpenFolderCommand = new RelayCommand(_ => OpenFolder());
        OpenMusicFolderCommand = new RelayCommand(_ => OpenMusicFolder());

        // Dispatcher.Invoke moves RefreshState onto the UI thread before it touches bound
        // properties. The null-conditional skips the call when Application.Current is null.
        _service.StateChanged += () => Application.Current?.Dispatcher.Invoke(RefreshState);
        _service.Progress += OnProgress;

        // El estado de iRacing (sesión cargada, coche en pista) puede cambiar
        // sin que lo avisemos nosotros: se comprueba cada segundo.
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // DispatcherTimer ticks on the UI thread, so RefreshState can be called directly here.
        _statusTimer.Tick += (_, _) => RefreshState();
        _statusTimer.Start();

        // Run once now so the status text and command states are right before the first tick, one
        // second later.
        RefreshState();
    }

    /// <summary>Escenas que ha contado el programa de grabación.</summary>
    public ObservableCollection<string> Scenes { get; } = [];
    /// <summary>
    /// Exposes the service's own collection, so steps added by the service show up without copying.
    /// </summary>
    public ObservableCollection<ClipProgress> Steps => _service.Steps;

    private string _statusText = "";
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    private bool _statusOk;
    public bool StatusOk { get => _statusOk; private set => SetProperty(ref _statusOk, value); }
    public bool IsRunning => _service.IsRunning;
    /// <summary>
    /// Also true after a run ends while steps remain, so the last run's steps stay visible.
    /// </summary>
    public bool ShowProgress => _service.IsRunning || _service.Steps.Count > 0;
    /// <summary>
    /// Same conditions as the RefreshState branches, so the status text explains why Generate is
    /// disabled.
    /// </summary>
    public bool CanGenerate => !_service.IsRunning && _iracing.IsConnected && _iracing.HasSession && !_iracing.IsOnTrack;

    private double _progressValue;
    public double ProgressValue { get => _progressValue; private set => SetProperty(ref _progressValue, value); }
    /// <summary>
    /// Starts at 1 and is reset to 1 by GenerateAsync. OnProgress replaces it with the clip total.
    /// </summary>
    private double _progressMax = 1;
    public double ProgressMax { get => _progressMax; private set => SetProperty(ref _progressMax, value); }
    private string _message = "";
    /// <summary>
    /// Unlike the other messages, this one has a public setter.
    /// </summary>
    public string Message { get => _message; set => SetProperty(ref _message, value); }
    private string _connectionMessage = "";
    public string ConnectionMessage { get => _connectionMessage; private set => SetProperty(ref _connectionMessage, value); }
    private bool _connectionOk;
    public bool ConnectionOk { get => _connectionOk; private set => SetProperty(ref _connectionOk, value); }
    private string _settingsMessage = "";
    public string SettingsMessage { get => _settingsMessage; private set => SetProperty(ref _settingsMessage, value); }

    public RelayCommand GenerateCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand TestConnectionCommand { get; }
    public RelayCommand OpenFolderCommand { get; }
    public RelayCommand OpenMusicFolderCommand { get; }

    /// <summary>Se lanza al recargar el secreto del programa elegido.</summary>
    public event Action<string>? SecretReloaded;

    /// <summary>
    /// The branches are checked in order, so a running service wins over every iRacing condition.
    /// The computed properties have no setters of their own, so their change notifications and
    /// command re-queries are raised here.
    /// </summary>
    private void RefreshState()
    {
        if (_service.IsRunning)
        {
            StatusText = L.T("Generando clips: no toques iRacing hasta que termine");
            StatusOk = true;
        }
        else if (!_iracing.IsConnected || !_iracing.HasSession)
        {
            StatusText = L.T("iRacing cerrado o sin sesión cargada");
            StatusOk = false;
        }
        else if (_iracing.IsOnTrack)
        {
            StatusText = L.T("Estás en pista: sal del coche para generar clips");
            StatusOk = false;
        }
        else
        {
            StatusText = L.T("Sesión cargada: listo para generar clips de la repetición");
            StatusOk = true;
        }
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(ShowProgress));
        OnPropertyChanged(nameof(CanGenerate));
        GenerateCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Only clip-level steps with a positive Total move the bar, and clip_failed counts as finished
    /// just like clip_done. Example with Total 5: clip_start at Index 3 shows 2 of 5 (two clips
    /// finished), then clip_done or clip_failed at Index 3 shows 3 of 5.
    /// </summary>
    private void OnProgress(ClipProgress p)
    {
        if (p.Total > 0 && p.Step is "clip_start" or "clip_done" or "clip_failed")
        {
            ProgressMax = p.Total;
            ProgressValue = p.Index - (p.Step == "clip_start" ? 1 : 0);
        }
    }

    /// <summary>
    /// Clears the progress and message, then runs the service with a review callback. The callback
    /// opens ClipsReviewWindow and wraps its answer in an already completed task. The form is
    /// neither checked nor saved here.
    /// </summary>
    private async System.Threading.Tasks.Task GenerateAsync()
    {
        ProgressValue = 0;
        ProgressMax = 1;
        Message = "";
        var recorded = await _service.RunAsync(request =>
            System.Threading.Tasks.Task.FromResult(ClipsReviewWindow.Ask(request)));

        // If nothing was recorded, the bar keeps its last value and Message stays empty.
        if (recorded.Count > 0)
        {
            ProgressValue = ProgressMax;
            Message = L.F("{0} vídeos generados", recorded.Count);
        }
    }

    // ----------------- Propiedades de los controles --------------------------
    private string _recorderType = "streamlabs";
    /// <summary>
    /// Switching programs swaps the shared connection fields.
    /// </summary>
    public string RecorderType
    {
        get => _recorderType;
        set
        {
            // Setting the same value returns early, so no swap takes place.
            if (_recorderType == value) return;
            // Must run before _recorderType changes: at this point IsStreamlabs still names the
            // old program, so the typed values go into its slots. Swapping the order would write
            // the old program's values into the new one's slots.
            StoreRecorderFields();
            _recorderType = value;
            OnPropertyChanged(nameof(RecorderType));
            OnPropertyChanged(nameof(IsStreamlabs));
            OnPropertyChanged(nameof(IsObs));
            // Runs after the change, so the fields are filled from the new program's slots and
            // SecretReloaded fires.
            LoadRecorderFields();
        }
    }
    /// <summary>
    /// Radio-button pair: a false assignment is ignored, because the button being checked sets the
    /// new type by itself.
    /// </summary>
    public bool IsStreamlabs { get => RecorderType == "streamlabs"; set { if (value) RecorderType = "streamlabs"; } }
    public bool IsObs { get => RecorderType == "obs"; set { if (value) RecorderType = "obs"; } }

    private string _host = "";
    public string Host { get => _host; set => SetProperty(ref _host, value); }
    private string _port = "";
    public string Port { get => _port; set => SetProperty(ref _port, value); }
    private string _secret = "";
    public string Secret { get => _secret; set => SetProperty(ref _secret, value); }
    private string _recorderPath = "";
    public string RecorderPath { get => _recorderPath; set => SetProperty(ref _recorderPath, value); }
    private string _recorderScene = "";
    /// <summary>
    /// A null from the binding is stored as "", which BuildSettings then trims.
    /// </summary>
    public string RecorderScene { get => _recorderScene; set => SetProperty(ref _recorderScene, value ?? ""); }
    private string _recordDir = "";
    public string RecordDir { get => _recordDir; set => SetProperty(ref _recordDir, value); }

    private bool _mainRace;
    public bool MainRace { get => _mainRace; set => SetProperty(ref _mainRace, value); }
    private bool _otherRaces;
    public bool OtherRaces { get => _otherRaces; set => SetProperty(ref _otherRaces, value); }
    private bool _qualify;
    public bool Qualify { get => _qualify; set => SetProperty(ref _qualify, value); }
    private bool _practice;
    public bool Practice { get => _practice; set => SetProperty(ref _practice, value); }

    private bool _includeRaceStart;
    public bool IncludeRaceStart { get => _includeRaceStart; set => SetProperty(ref _includeRaceStart, value); }
    private bool _includeOvertakes;
    public bool IncludeOvertakes { get => _includeOvertakes; set => SetProperty(ref _includeOvertakes, value); }
    private bool _includeBattles;
    public bool IncludeBattles { get => _includeBattles; set => SetProperty(ref _includeBattles, value); }
    private bool _includeOffTracks;
    public bool IncludeOffTracks { get => _includeOffTracks; set => SetProperty(ref _includeOffTracks, value); }
    private bool _includeContacts;
    public bool IncludeContacts { get => _includeContacts; set => SetProperty(ref _includeContacts, value); }
    private bool _includeIRacingIncidents;
    public bool IncludeIRacingIncidents { get => _includeIRacingIncidents; set => SetProperty(ref _includeIRacingIncidents, value); }

    /// <summary>
    /// Numbers are kept as text so that any input can be typed and BuildSettings can report it,
    /// instead of the binding rejecting it.
    /// </summary>
    private string _battleMaxGap = "";
    public string BattleMaxGap { get => _battleMaxGap; set => SetProperty(ref _battleMaxGap, value); }
    private string _battleMinSeconds = "";
    public string BattleMinSeconds { get => _battleMinSeconds; set => SetProperty(ref _battleMinSeconds, value); }

    /// <summary>
    /// One string backs three radio bools. SetScope raises all three because checking one changes
    /// the others.
    /// </summary>
    private string _clipScope = "all";
    public bool ScopeAll { get => _clipScope == "all"; set { if (value) SetScope("all"); } }
    public bool ScopeMine { get => _clipScope == "mine"; set { if (value) SetScope("mine"); } }
    public bool ScopeClass { get => _clipScope == "class"; set { if (value) SetScope("class"); } }
    private void SetScope(string scope)
    {
        _clipScope = scope;
        OnPropertyChanged(nameof(ScopeAll));
        OnPropertyChanged(nameof(ScopeMine));
        OnPropertyChanged(nameof(ScopeClass));
    }

    /// <summary>
    /// Same pattern as the scope: one string value behind three radio bools.
    /// </summary>
    private string _overtakeRole = "both";
    public bool RoleBoth { get => _overtakeRole == "both"; set { if (value) SetRole("both"); } }
    public bool RoleMade { get => _overtakeRole == "made"; set { if (value) SetRole("made"); } }
    public bool RoleReceived { get => _overtakeRole == "received"; set { if (value) SetRole("received"); } }
    private void SetRole(string role)
    {
        _overtakeRole = role;
        OnPropertyChanged(nameof(RoleBoth));
        OnPropertyChanged(nameof(RoleMade));
        OnPropertyChanged(nameof(RoleReceived));
    }

    private string _outputDir = "";
    public string OutputDir { get => _outputDir; set => SetProperty(ref _outputDir, value); }
    private string _ffmpegPath = "";
    public string FfmpegPath { get => _ffmpegPath; set => SetProperty(ref _ffmpegPath, value); }
    private string _maxClips = "";
    public string MaxClips { get => _maxClips; set => SetProperty(ref _maxClips, value); }
    private string _cameraGroups = "";
    public string CameraGroups { get => _cameraGroups; set => SetProperty(ref _cameraGroups, value); }
    private string _durationRaceStart = "";
    public string DurationRaceStart { get => _durationRaceStart; set => SetProperty(ref _durationRaceStart, value); }
    private string _durationOvertake = "";
    public string DurationOvertake { get => _durationOvertake; set => SetProperty(ref _durationOvertake, value); }
    private string _durationOffTrack = "";
    public string DurationOffTrack { get => _durationOffTrack; set => SetProperty(ref _durationOffTrack, value); }
    private string _battleMaxDuration = "";
    public string BattleMaxDuration { get => _battleMaxDuration; set => SetProperty(ref _battleMaxDuration, value); }

    private bool _burnCaptions;
    public bool BurnCaptions { get => _burnCaptions; set => SetProperty(ref _burnCaptions, value); }
    private bool _varyCamera;
    public bool VaryCamera { get => _varyCamera; set => SetProperty(ref _varyCamera, value); }
    private bool _reviewBeforeRecording;
    public bool ReviewBeforeRecording { get => _reviewBeforeRecording; set => SetProperty(ref _reviewBeforeRecording, value); }
    private bool _createSummary;
    public bool CreateSummary { get => _createSummary; set => SetProperty(ref _createSummary, value); }
    private bool _coverFromRace;
    public bool CoverFromRace { get => _coverFromRace; set => SetProperty(ref _coverFromRace, value); }
    private bool _streamSummary;
    public bool StreamSummary { get => _streamSummary; set => SetProperty(ref _streamSummary, value); }

    /// <summary>
    /// The audio mode uses the same pattern. LoadFromSettings passes the saved value to SetAudio
    /// without checking it against the three options.
    /// </summary>
    private string _audio = "music";
    public bool AudioMusic { get => _audio == "music"; set { if (value) SetAudio("music"); } }
    public bool AudioGame { get => _audio == "game"; set { if (value) SetAudio("game"); } }
    public bool AudioNone { get => _audio == "none"; set { if (value) SetAudio("none"); } }
    private void SetAudio(string audio)
    {
        _audio = audio;
        OnPropertyChanged(nameof(AudioMusic));
        OnPropertyChanged(nameof(AudioGame));
        OnPropertyChanged(nameof(AudioNone));
    }

    private string _musicDir = "";
    public string MusicDir
    {
        get => _musicDir;
        set
        {
            // MusicStatus is raised only when SetProperty reports a real change.
            if (SetProperty(ref _musicDir, value)) OnPropertyChanged(nameof(MusicStatus));
        }
    }

    /// <summary>
    /// Computed again on each read by counting VideoExporter.MusicTracks. A blank folder is passed
    /// as null. Example: 0 tracks gives the silent-clips text, 1 gives the singular text, 7 gives
    /// "7 canciones".
    /// </summary>
    public string MusicStatus
    {
        get
        {
            var count = VideoExporter.MusicTracks(string.IsNullOrWhiteSpace(MusicDir) ? null : MusicDir.Trim()).Count;
            return count switch
            {
                0 => L.T("sin canciones: irán sin sonido"),
                1 => L.T("1 canción"),
                _ => L.F("{0} canciones", count),
            };
        }
    }

    private bool _watermark;
    public bool Watermark { get => _watermark; set => SetProperty(ref _watermark, value); }

    /// <summary>
    /// Caption position, quality and encoder each use the same pattern: one string backing three
    /// radio bools, all raised together by their setter.
    /// </summary>
    private string _captionPosition = "top";
    public bool CaptionTop { get => _captionPosition == "top"; set { if (value) SetCaptionPosition("top"); } }
    public bool CaptionBottom { get => _captionPosition == "bottom"; set { if (value) SetCaptionPosition("bottom"); } }
    public bool CaptionMiddle { get => _captionPosition == "middle"; set { if (value) SetCaptionPosition("middle"); } }
    private void SetCaptionPosition(string position)
    {
        _captionPosition = position;
        OnPropertyChanged(nameof(CaptionTop));
        OnPropertyChanged(nameof(CaptionBottom));
        OnPropertyChanged(nameof(CaptionMiddle));
    }

    private string _captionMargin = "";
    public string CaptionMargin { get => _captionMargin; set => SetProperty(ref _captionMargin, value); }

    private string _videoEncoder = "auto";
    public bool EncoderAuto { get => _videoEncoder == "auto"; set { if (value) SetEncoder("auto"); } }
    public bool EncoderGpu { get => _videoEncoder == "gpu"; set { if (value) SetEncoder("gpu"); } }
    public bool EncoderCpu { get => _videoEncoder == "cpu"; set { if (value) SetEncoder("cpu"); } }
    private void SetEncoder(string encoder)
    {
        _videoEncoder = encoder;
        OnPropertyChanged(nameof(EncoderAuto));
        OnPropertyChanged(nameof(EncoderGpu));
        OnPropertyChanged(nameof(EncoderCpu));
    }

    private bool _formatVertical;
    public bool FormatVertical { get => _formatVertical; set => SetProperty(ref _formatVertical, value); }
    private bool _formatInstagram;
    public bool FormatInstagram { get => _formatInstagram; set => SetProperty(ref _formatInstagram, value); }
    private bool _formatSquare;
    public bool FormatSquare { get => _formatSquare; set => SetProperty(ref _formatSquare, value); }
    private bool _formatPc;
    public bool FormatPc { get => _formatPc; set => SetProperty(ref _formatPc, value); }
    private bool _deleteRaw;
    public bool DeleteRawRecording { get => _deleteRaw; set => SetProperty(ref _deleteRaw, value); }
    private bool _hideUi;
    public bool HideIRacingUi { get => _hideUi; set => SetProperty(ref _hideUi, value); }

    private string _quality = "high";
    public bool QualityNormal { get => _quality == "normal"; set { if (value) SetQuality("normal"); } }
    public bool QualityHigh { get => _quality == "high"; set { if (value) SetQuality("high"); } }
    public bool QualityMax { get => _quality == "max"; set { if (value) SetQuality("max"); } }
    private void SetQuality(string quality)
    {
        _quality = quality;
        OnPropertyChanged(nameof(QualityNormal));
        OnPropertyChanged(nameof(QualityHigh));
        OnPropertyChanged(nameof(QualityMax));
    }

    /// <summary>
    /// Searched again on each read. The change notification is raised only after SaveSettings and
    /// ReloadSettings, not while FfmpegPath is being typed.
    /// </summary>
    public string FfmpegStatus
    {
        get
        {
            var path = VideoExporter.FindFfmpeg(FfmpegPath);
            if (path is null) return L.T("ffmpeg no encontrado: sin él solo se exporta el formato PC");
            return L.F("ffmpeg encontrado: {0}", path);
        }
    }

    // ----------------- Ajustes ↔ controles --------------------------------
    private void LoadFromSettings()
    {
        var s = _settings;
        _recorderType = s.IsStreamlabs ? "streamlabs" : "obs";
        LoadRecorderFields();
        RecorderScene = s.RecorderScene;
        RecordDir = s.RecordDir;
        // The saved scene is added only when it is non-empty and not already listed, so repeated
        // reloads add no duplicates. It can then show as selected before any connection test.
        if (s.RecorderScene.Length > 0 && !Scenes.Contains(s.RecorderScene)) Scenes.Add(s.RecorderScene);

        MainRace = s.ClipSessions.Contains("main_race");
        OtherRaces = s.ClipSessions.Contains("other_races");
        Qualify = s.ClipSessions.Contains("qualify");
        Practice = s.ClipSessions.Contains("practice");

        IncludeRaceStart = s.IncludeRaceStart;
        IncludeOvertakes = s.IncludeOvertakes;
        IncludeBattles = s.IncludeBattles;
        IncludeOffTracks = s.IncludeOffTracks;
        IncludeContacts = s.IncludeContacts;
        IncludeIRacingIncidents = s.IncludeIRacingIncidents;
        BattleMaxGap = $"{s.BattleMaxGap}";
        BattleMinSeconds = $"{s.BattleMinSeconds}";
        // The choice settings are normalized: any value outside the known options falls back to
        // the default ("all" here, and "both", "high", "top" and "auto" below).
        SetScope(s.ClipScope is "mine" or "class" ? s.ClipScope : "all");
        SetRole(s.OvertakeRole is "made" or "received" ? s.OvertakeRole : "both");

        OutputDir = s.OutputDir;
        // Normalize runs before the four checkboxes are set from the list.
        var formats = ClipFormats.Normalize(s.OutputFormats);
        FormatVertical = formats.Contains("vertical");
        FormatInstagram = formats.Contains("instagram");
        FormatSquare = formats.Contains("square");
        FormatPc = formats.Contains("pc");
        SetQuality(s.ExportQuality is "normal" or "max" ? s.ExportQuality : "high");
        // Durations, port and maximum are written with invariant culture, while CaptionMargin
        // below uses the current culture. TryNumber later accepts either a comma or a dot.
        DurationRaceStart = s.DurationRaceStart.ToString(CultureInfo.InvariantCulture);
        DurationOvertake = s.DurationOvertake.ToString(CultureInfo.InvariantCulture);
        DurationOffTrack = s.DurationOffTrack.ToString(CultureInfo.InvariantCulture);
        BattleMaxDuration = s.BattleMaxDuration.ToString(CultureInfo.InvariantCulture);
        BurnCaptions = s.BurnCaptions;
        VaryCamera = s.VaryCamera;
        ReviewBeforeRecording = s.ReviewBeforeRecording;
        CreateSummary = s.CreateSummary;
        CoverFromRace = s.CoverFromRace;
        StreamSummary = s.StreamSummary;
        SetAudio(s.Audio);
        // SeedMusic is called before MusicDir is set, so the MusicStatus notification raised by
        // the setter comes after it.
        VideoExporter.SeedMusic(s.MusicDir);
        MusicDir = s.MusicDir;
        Watermark = s.Watermark;
        SetCaptionPosition(s.CaptionPosition is "bottom" or "middle" ? s.CaptionPosition : "top");
        CaptionMargin = s.CaptionMargin.ToString(CultureInfo.CurrentCulture);
        SetEncoder(s.VideoEncoder is "gpu" or "cpu" ? s.VideoEncoder : "auto");
        MaxClips = s.MaxClips.ToString(CultureInfo.InvariantCulture);
        DeleteRawRecording = s.DeleteRawRecording;
        FfmpegPath = s.FfmpegPath;
        // Joined with ", ". BuildSettings splits on commas and trims, so the list round-trips.
        CameraGroups = string.Join(", ", s.PreferredCameraGroups);
        HideIRacingUi = s.HideIRacingUi;

        OnPropertyChanged(nameof(RecorderType));
        OnPropertyChanged(nameof(IsStreamlabs));
        OnPropertyChanged(nameof(IsObs));
    }

    /// <summary>Host/puerto/secreto/ruta del programa elegido → los campos genéricos.</summary>
    private void LoadRecorderFields()
    {
        // Reads IsStreamlabs, so it fills the fields for whatever _recorderType holds at the time
        // of the call.
        var s = _settings;
        Host = IsStreamlabs ? s.StreamlabsHost : s.ObsHost;
        Port = (IsStreamlabs ? s.StreamlabsPort : s.ObsPort).ToString(CultureInfo.InvariantCulture);
        Secret = IsStreamlabs ? s.StreamlabsApiToken : s.ObsPassword;
        RecorderPath = IsStreamlabs ? s.StreamlabsPath : s.ObsPath;
        SecretReloaded?.Invoke(Secret);
    }

    /// <summary>Campos genéricos → host/puerto/secreto/ruta del programa elegido.</summary>
    private void StoreRecorderFields()
    {
        // If parsing fails, p stays 0, and the p > 0 checks below keep the previously stored port.
        int.TryParse(Port, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p);
        if (IsStreamlabs)
        {
            _settings.StreamlabsHost = Host.Trim();
            if (p > 0) _settings.StreamlabsPort = p;
            _settings.StreamlabsApiToken = Secret.Trim();
            _settings.StreamlabsPath = RecorderPath.Trim();
        }
        else
        {
            _settings.ObsHost = Host.Trim();
            if (p > 0) _settings.ObsPort = p;
            // The OBS password is stored as typed, while the Streamlabs token above is trimmed.
            _settings.ObsPassword = Secret;
            _settings.ObsPath = RecorderPath.Trim();
        }
    }

    /// <summary>
    /// The comma becomes a dot before an invariant parse, so "2,5" and "2.5" both give 2.5.
    /// </summary>
    private static bool TryNumber(string text, out double value)
        => double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>Pasa la configuración de los campos al modelo. Valida lo imprescindible.</summary>
    private ClipSettings? BuildSettings(out string error)
    {
        error = "";
        StoreRecorderFields();
        var s = _settings.Clone();

        // Fails on empty, non-numeric, zero or negative input.
        if (!int.TryParse(Port, out var port) || port <= 0)
        {
            error = L.T("El puerto tiene que ser un número");
            return null;
        }

        s.RecorderType = RecorderType;
        s.RecorderScene = RecorderScene.Trim();
        s.RecordDir = RecordDir.Trim();
        s.ClipSessions = [];
        if (MainRace) s.ClipSessions.Add("main_race");
        if (OtherRaces) s.ClipSessions.Add("other_races");
        if (Qualify) s.ClipSessions.Add("qualify");
        if (Practice) s.ClipSessions.Add("practice");
        if (s.ClipSessions.Count == 0)
        {
            error = L.T("Marca al menos una sesión de la que grabar clips");
            return null;
        }

        s.IncludeRaceStart = IncludeRaceStart;
        s.IncludeOvertakes = IncludeOvertakes;
        s.IncludeBattles = IncludeBattles;
        s.IncludeOffTracks = IncludeOffTracks;
        s.IncludeContacts = IncludeContacts;
        s.IncludeIRacingIncidents = IncludeIRacingIncidents;
        // Percentage from 0 to 45 inclusive: "45" passes, "45,5" and "-1" fail.
        if (!TryNumber(CaptionMargin, out var cMargin) || cMargin is < 0 or > 45)
        {
            error = L.T("El margen del rótulo tiene que ser un porcentaje entre 0 y 45");
            return null;
        }
        s.CaptionMargin = cMargin;
        // Both values must be positive. Because of short-circuiting, minSec is not parsed when gap
        // already fails.
        if (!TryNumber(BattleMaxGap, out var gap) || gap <= 0 || !TryNumber(BattleMinSeconds, out var minSec) || minSec <= 0)
        {
            error = L.T("La distancia y la duración de las luchas tienen que ser números mayores que cero");
            return null;
        }
        s.BattleMaxGap = gap;
        s.BattleMinSeconds = minSec;
        s.ClipScope = _clipScope;
        s.OvertakeRole = _overtakeRole;

        // A blank folder gets the default. LoadFromSettings then shows that default on the next
        // reload.
        s.OutputDir = string.IsNullOrWhiteSpace(OutputDir) ? ClipSettings.DefaultOutputDir : OutputDir.Trim();
        s.OutputFormats = [];
        if (FormatVertical) s.OutputFormats.Add("vertical");
        if (FormatInstagram) s.OutputFormats.Add("instagram");
        if (FormatSquare) s.OutputFormats.Add("square");
        if (FormatPc) s.OutputFormats.Add("pc");
        if (s.OutputFormats.Count == 0)
        {
            error = L.T("Marca al menos un formato de salida");
            return null;
        }
        s.ExportQuality = _quality;
        // All four durations must be whole seconds accepted by TryDuration, and one shared message
        // covers any of them.
        if (!TryDuration(DurationRaceStart, out var startDur) || !TryDuration(DurationOvertake, out var overtakeDur) || !TryDuration(DurationOffTrack, out var offTrackDur) || !TryDuration(BattleMaxDuration, out var battleMax))
        {
            error = L.T("Las duraciones van de 5 a 120 s");
            return null;
        }
        // Whole number from 1 to 50 inclusive.
        if (!int.TryParse(MaxClips, out var maxClips) || maxClips is < 1 or > 50)
        {
            error = L.T("El máximo de clips va de 1 a 50");
            return null;
        }
        s.DurationRaceStart = startDur;
        s.DurationOvertake = overtakeDur;
        s.DurationOffTrack = offTrackDur;
        s.BattleMaxDuration = battleMax;
        s.MaxClips = maxClips;
        s.VideoEncoder = _videoEncoder;
        s.BurnCaptions = BurnCaptions;
        s.VaryCamera = VaryCamera;
        s.ReviewBeforeRecording = ReviewBeforeRecording;
        s.CreateSummary = CreateSummary;
        s.CoverFromRace = CoverFromRace;
        s.StreamSummary = StreamSummary;
        s.Audio = _audio;
        s.MusicDir = string.IsNullOrWhiteSpace(MusicDir) ? ClipSettings.DefaultMusicDir : MusicDir.Trim();
        s.Watermark = Watermark;
        s.CaptionPosition = _captionPosition;
        s.DeleteRawRecording = DeleteRawRecording;
        s.FfmpegPath = FfmpegPath.Trim();
        // Example: "a, , b ," becomes ["a", "b"], because empty entries are dropped after
        // trimming.
        s.PreferredCameraGroups =
            CameraGroups.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        s.HideIRacingUi = HideIRacingUi;
        return s;
    }

    /// <summary>
    /// Example: "4" gives false, "5" and "120" give true, and "7.5" gives false because it is not
    /// an integer.
    /// </summary>
    internal static bool TryDuration(string text, out int value) =>
        int.TryParse(text, out value) && value is >= 5 and <= 120;

    /// <summary>
    /// On failure the error goes to SettingsMessage and nothing is stored. On success the copy is
    /// saved and becomes _settings, and the result is returned to the caller.
    /// </summary>
    public bool SaveSettings()
    {
        var s = BuildSettings(out var error);
        if (s is null)
        {
            SettingsMessage = error;
            return false;
        }
        _service.SettingsService.Save(s);
        _settings = s;
        OnPropertyChanged(nameof(FfmpegStatus));
        Message = L.T("Configuración de clips guardada");
        return true;
    }

    /// <summary>
    /// Drops unsaved edits, including values stashed for the other recorder in _settings, and
    /// clears both messages.
    /// </summary>
    public void ReloadSettings()
    {
        _settings = _service.SettingsService.Load();
        LoadFromSettings();
        SettingsMessage = "";
        ConnectionMessage = "";
        OnPropertyChanged(nameof(FfmpegStatus));
    }

    /// <summary>
    /// Checks the whole form just as saving does, so any invalid field blocks the test. The built
    /// settings are used only to create the recorder and are not saved.
    /// </summary>
    private async System.Threading.Tasks.Task TestConnectionAsync()
    {
        var settings = BuildSettings(out var error);
        ConnectionOk = false;
        if (settings is null)
        {
            ConnectionMessage = error;
            return;
        }
        ConnectionMessage = L.T("Conectando...");
        // The recorder is disposed when the method returns, on every path.
        using var recorder = RecorderFactory.Create(settings);
        try
        {
            // A single 15-second limit covers the connection and both scene queries together.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
            // A false result gets its own message. Thrown errors, including cancellation at the
            // time limit, go to the catch below.
            if (!await recorder.ConnectAsync(cts.Token))
            {
                ConnectionMessage = L.F("✖ No conecta con {0}: ¿está abierto, con el control remoto activado y el token o la contraseña correctos?", recorder.Name);
                return;
            }
            var scenes = await recorder.ListScenesAsync(cts.Token);
            var current = await recorder.CurrentSceneAsync(cts.Token);
            // Captured before Clear, since clearing the list the selection is bound to may push a
            // new value into RecorderScene.
            var chosen = RecorderScene;
            Scenes.Clear();
            foreach (var s in scenes) Scenes.Add(s);
            RecorderScene = chosen; // se conserva la escena elegida
            ConnectionOk = true;
            ConnectionMessage = L.F("✔ Conectado con {0}. Escena activa: {1}. Elige la escena de clips en la lista.", recorder.Name, current ?? "?");
        }
        catch (Exception ex)
        {
            // Any failure, including the time limit running out, is reported only through
            // ConnectionMessage. ConnectionOk stays false.
            ConnectionMessage = L.F("✖ Error al conectar: {0}", ex.Message);
        }
    }

    /// <summary>
    /// The folder is created first so the shell has something to open. OutputDir is used as typed,
    /// and any error, such as an empty path, is shown in Message.
    /// </summary>
    private void OpenFolder()
    {
        try
        {
            Directory.CreateDirectory(OutputDir);
            Process.Start(new ProcessStartInfo(OutputDir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Message = L.F("No se puede abrir la carpeta: {0}", ex.Message);
        }
    }

    /// <summary>Abre la carpeta de música de los clips.</summary>
    private void OpenMusicFolder()
    {
        try
        {
            // A blank field falls back to the default folder, just as BuildSettings does.
            var dir = string.IsNullOrWhiteSpace(MusicDir) ? ClipSettings.DefaultMusicDir : MusicDir.Trim();
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Message = L.F("No se puede abrir la carpeta: {0}", ex.Message);
        }
    }
}
