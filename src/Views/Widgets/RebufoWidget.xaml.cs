using EvsaZo.Providers;
using EvsaZo.Services;
using EvsaZo.Services.Rebufo;
using HerboldRacing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace EvsaZo.Views.Widgets;

/// <summary>
/// Bienvenida al arrancar la carrera: el anfitrión saluda con clips de voz
/// encadenados. Es el mismo diseño que la indicación de pits —un círculo oscuro
/// con el logo dentro y un aro que late con la voz—, y las ondas salen de la
/// envolvente de cada clip, así que los clips se abren por adelantado y suenan
/// seguidos.
/// </summary>
public partial class RebufoWidget : UserControl, IPlacementPreview
{
    // Estados de SessionState en los que se saluda: desde que se sube al coche
    // hasta las vueltas de formación, antes de la bandera verde.
    private const int StateGetInCar   = 1;  // subiéndose al coche
    private const int StateParadeLaps = 3;  // vueltas de formación

    // Igual que las pit calls: los clips de voz tienen su silencio al final y se
    // dispara la siguiente pieza con este margen.
    private const double Lead = 0.03;

    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(1);

    private MainWindow? _mainWindow;
    private IRacingSession? _session;
    private RebufoVoiceBank? _voice;
    private readonly HashSet<string> _spoken = [];   // una bienvenida por carrera y por sesión

    private IRacingSdkSessionInfo? _info;
    private DateTime _lastSample;
    private bool _busy;
    private bool _previewing;
    private readonly DispatcherTimer _blink = new() { Interval = TimeSpan.FromSeconds(0.5) };
    private DispatcherTimer? _previewTimer;

    public RebufoWidget()
    {
        InitializeComponent();
        _blink.Tick += (_, _) => LiveDot.Opacity = LiveDot.Opacity > 0.5 ? 0.2 : 1.0;
    }

    /// <summary>
    /// Guarda la última SessionInfo que llega y escucha la telemetría, que es la
    /// que dispara la bienvenida.
    /// </summary>
    public void Initialize(MainWindow mainWindow, IRacingSession session, IxterelApiService api)
    {
        _mainWindow = mainWindow;
        _session = session;
        _voice = new RebufoVoiceBank(api);
        session.OnSessionUpdated += info => _info = info;
        session.OnTelemetryUpdated += OnTelemetryUpdated;
    }

    [System.Diagnostics.Conditional("DEBUG")]
    private static void DemoLog(string message)
    {
        if (Environment.GetEnvironmentVariable("IXTEREL_REBUFO_DEMO") != "1") return;
        File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rebufo-demo.log"),
            $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
    }

    /// <summary>
    /// Runs on the telemetry thread at the telemetry rate; every early return here is cheap so most
    /// ticks cost only a few comparisons.
    /// </summary>
    private void OnTelemetryUpdated(IRacingSdkData data)
    {
        // El widget puede estar quitado en los ajustes: entonces no se mira siquiera.
        if (_busy || _previewing || _mainWindow?.ViewModel.Settings.ShowRebufoWidget != true) return;

        // 60 veces por segundo sobran: se deja respirar al equipo y al overlay.
        if (DateTime.Now - _lastSample < SampleInterval) return;
        // The timestamp is taken before the checks, so a rejected sample still waits a full second
        // before the next try.
        _lastSample = DateTime.Now;

        try
        {
            var race = RaceFromTelemetry(data);
            if (race is null) return;

            // Set before dispatching, so later telemetry ticks are ignored until the greeting has
            // finished or failed; the finally below always clears it.
            _busy = true;
            // El evento viene por el hilo de telemetría, y la animación y el audio
            // piden el de la interfaz.
            _ = Dispatcher.BeginInvoke(async () =>
            {
                try { await SpeakAsync(race); }
                catch (Exception ex) { AppLogger.LogError("Rebufo", ex); }
                finally { _busy = false; }
            });
        }
        catch (Exception ex)
        {
            // Only the preparation step is caught here; errors during playback are logged inside
            // the dispatched block.
            AppLogger.Log($"[Rebufo] Error preparando la bienvenida: {ex.Message}");
        }
    }

    // ----------------------- De la telemetría a la bienvenida -----------------------

    private RebufoRace? RaceFromTelemetry(IRacingSdkData data)
    {
        // The session info carried by the sample wins, and the last one received by the session
        // event is the fallback.
        var info = data.SessionInfo ?? _info;
        var weekend = info?.WeekendInfo;
        if (weekend is null || info?.DriverInfo?.Drivers is null) return null;
        if (_session!.IsReplayPlaying || !_session.IsOnTrack) return null;
        if (string.Equals(weekend.SimMode, "replay", StringComparison.OrdinalIgnoreCase)) return null;

        // Solo antes de la bandera verde: subiéndose al coche hasta las vueltas de formación.
        int state = data.GetInt("SessionState", 0);
        // Only states 1 to 3 pass; any other state, including the default 0 when the variable is
        // missing, means no greeting.
        if (state is < StateGetInCar or > StateParadeLaps) return null;

        int sessionNum = data.GetInt("SessionNum", 0);
        var session = info?.SessionInfo?.Sessions?.FirstOrDefault(s => s.SessionNum == sessionNum);
        if (session?.SessionType?.Contains("race", StringComparison.OrdinalIgnoreCase) != true) return null;

        // Una vez por sesión: si se vuelve a pista no saluda otra vez.
        if (!_spoken.Add($"{weekend.SubSessionID}-{sessionNum}")) return null;

        var me = info!.DriverInfo!.Drivers!.FirstOrDefault(d => d.CarIdx == info.DriverInfo.DriverCarIdx);
        if (me is null || me.IsSpectator != 0) return null;

        // The pace car, spectators and negative car indexes are excluded from the driver count.
        int drivers = info!.DriverInfo!.Drivers!.Count(d => d.CarIsPaceCar == 0 && d.IsSpectator == 0 && d.CarIdx >= 0);
        int? laps = RebufoPlan.ParseLaps(session.SessionLaps);
        // The time limit is only parsed when no lap count is found, so at most one of laps and
        // minutes is set.
        int? minutes = laps is null ? RebufoPlan.ParseMinutes(session.SessionTime) : null;
        // For example, 20 laps at an estimated 95 s per lap gives 20 * 95 / 60 = 31.7 minutes.
        double? estimate = laps is > 0 && me.CarClassEstLapTime > 0
            ? laps.Value * me.CarClassEstLapTime / 60.0
            : null;

        int trackWetness = 0;
        // A failed read counts as a dry track (0).
        try { trackWetness = data.GetInt("TrackWetness", 0); } catch { }

        AppLogger.Log($"[Rebufo] Bienvenida de la carrera {weekend.SubSessionID} (sesión {sessionNum}, estado {state})");
        return new RebufoRace(
            weekend.SeriesID,
            _session.Kind == SessionKind.League ? _session.LeagueId : 0,
            weekend.TrackID,
            weekend.TrackDisplayName ?? "",
            laps,
            minutes,
            estimate,
            drivers,
            RebufoPlan.IsWet(weekend.TrackPrecipitation, trackWetness),
            RebufoPlan.ParseTemp(weekend.TrackAirTemp));
    }

    // ------------------------------ Las voces ------------------------------

    /// <summary>
    /// Lo de cada clip es lo mismo que en las advertencias de pits:
    /// ahí el widget representa al ingeniero de boxes, aquí al anfitrión de la
    /// carrera — por eso el widget es el de la indicación de pits
    /// y el audio el de las voces de la bienvenida.
    /// </summary>
    private async Task SpeakAsync(RebufoRace race)
    {
        var bank = await _voice!.LoadAsync();
        if (bank is null) { AppLogger.Log("[Rebufo] Sin banco de voz (sin conexión y sin copia guardada)"); return; }

        var keys = await _voice.EnsureAsync(bank, RebufoPlan.Keys(bank, race));
        // Fewer than two available clips means nothing is shown or played.
        if (keys.Count < 2) return;

        // The keys come back from the voice bank, and each one is used as a key into Piezas here.
        var pieces = keys.Select(k => bank.Piezas[k]).ToList();
        // Los reproductores se abren todos antes de empezar; cada pieza se mide por
        // su "dur" del manifiesto y la duración del reproductor queda de reserva.
        var players = await PreloadAsync(pieces);

        // The circle is only shown after every player has opened or the preload wait has run out.
        Show(true);                       // el círculo crece y el anfitrión empieza
        await Task.Delay(600);            // deja que el círculo termine de abrirse

        try
        {
            for (int i = 0; i < pieces.Count; i++)
                await PlayAsync(players[i], pieces[i], bank.EnvFps);
            await Task.Delay(700);        // pausa antes de cerrar
        }
        finally
        {
            // Runs even if playback throws, so the ring is reset, every player is released and the
            // widget is hidden.
            Level(0);
            foreach (var p in players) p.Close();
            Show(false);
            AppLogger.Log($"[Rebufo] Bienvenida: {string.Join(", ", keys)}");
        }
    }

    private static async Task<List<MediaPlayer>> PreloadAsync(List<RebufoPiece> pieces)
    {
        // Players are added in the same order as the pieces, so players[i] always plays pieces[i].
        var players = new List<MediaPlayer>();
        var opened  = new List<Task>();
        foreach (var piece in pieces)
        {
            var player = new MediaPlayer { Volume = 1 };
            var tcs = new TaskCompletionSource();
            player.MediaOpened += (_, _) => tcs.TrySetResult();
            player.MediaFailed += (_, e) =>
            {
                AppLogger.Log($"[Rebufo] No se pudo abrir {piece.Archivo}: {e.ErrorException?.Message}");
                // A failed open also completes the task, so one bad file does not hold up the
                // rest; that clip then plays nothing.
                tcs.TrySetResult();
            };
            player.Open(new Uri(RebufoVoiceBank.LocalFile(piece)));
            players.Add(player);
            opened.Add(tcs.Task);
        }
        // Waits at most 5 seconds; players that have not opened by then are still returned and
        // used.
        await Task.WhenAny(Task.WhenAll(opened), Task.Delay(TimeSpan.FromSeconds(5)));
        return players;
    }

    /// <summary>
    /// Cada clip lleva su propia curva de volumen, muestreada a fps fotogramas por
    /// segundo. La onda se mide por la posición del reproductor y no por un reloj,
    /// para que vaya donde va el audio. La pieza termina con MediaEnded, al
    /// acercarse el final si no cierra frase o, en último caso, dos segundos
    /// después de su duración.
    /// </summary>
    private Task PlayAsync(MediaPlayer player, RebufoPiece piece, int fps)
    {
        var endsSentence = piece.Texto.EndsWith('.') || piece.Texto.EndsWith('!');
        // A clip that ends a sentence gets 0.24 s of silence after it, and any other clip gets
        // 0.05 s.
        double pause = endsSentence ? 0.24 : 0.05;
        // The manifest duration wins; otherwise the player's duration is used, and 3 s is the last
        // fallback.
        double duration = piece.Dur > 0 ? piece.Dur
            : (player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan.TotalSeconds : 3.0);

        var done = new TaskCompletionSource();
        var timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
        var started = DateTime.Now;
        timer.Tick += (_, _) =>
        {
            double t = player.Position.TotalSeconds;
            // For example, at 20 fps and a position of 1.25 s the envelope index is 25.
            int env = (int)(t * fps);
            // Each envelope character is a digit from '0' to '9' mapped onto 0 to 1 ('9' is 1.0,
            // '3' is 0.33); an index outside the curve gives silence.
            Level(env >= 0 && env < piece.Env.Length ? (piece.Env[env] - '0') / 9.0 : 0.0);

            // Se da paso a la siguiente pieza al acercarse el final sin cierre de frase,
            // o a los dos segundos de más si el clip no avisa.
            double remaining = duration - t;
            // A clip that does not end a sentence hands over 30 ms before its end; every clip is
            // cut off 2 s past its duration.
            if ((!endsSentence && remaining <= Lead) || (DateTime.Now - started).TotalSeconds > duration + 2.0)
            {
                timer.Stop();
                done.TrySetResult();
            }
        };
        player.MediaEnded += (_, _) => { timer.Stop(); done.TrySetResult(); };

        player.Play();
        timer.Start();
        // The continuation runs on the UI context, which PlayAsync is called from, so the pause
        // happens between clips on the interface thread.
        return done.Task.ContinueWith(async _ =>
        {
            if (endsSentence)
            {
                // Al cerrar frase la onda baja a cero y se deja una pausa.
                await Dispatcher.InvokeAsync(() => Level(0));
                await Task.Delay(TimeSpan.FromSeconds(pause));
            }
        }, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
    }

    /// <summary>Lo mismo que en pits: el logo y el anillo reaccionan al audio.</summary>
    private void Level(double v)
    {
        // Full level (1) makes the logo 12% larger and the ring 35% larger; the ring's opacity
        // already saturates at about 0.71.
        v = Math.Clamp(v, 0, 1);
        LogoScale.ScaleX = LogoScale.ScaleY = 1.0 + v * 0.12;
        Wave.Opacity = Math.Min(1.0, v * 1.4);
        WaveScale.ScaleX = WaveScale.ScaleY = 1.0 + v * 0.35;
    }

    private void Show(bool on)
    {
        // The widget is made visible before the animations start.
        if (on) Visibility = Visibility.Visible;     // hay que estar antes de animarlo

        // Al entrar con un pequeño rebote; al salir, con prisa.
        IEasingFunction ease = on
            ? new BackEase { Amplitude = 0.5, EasingMode = EasingMode.EaseOut }
            : new QuadraticEase { EasingMode = EasingMode.EaseIn };

        var span = TimeSpan.FromMilliseconds(on ? 450 : 300);
        var scale = new DoubleAnimation(on ? 1 : 0, span) { EasingFunction = ease };
        CircleScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
        CircleScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
        Circle.BeginAnimation(OpacityProperty,
            new DoubleAnimation(on ? 1 : 0, TimeSpan.FromMilliseconds(250)));

        var fade = new DoubleAnimation(on ? 1 : 0, TimeSpan.FromMilliseconds(300))
        {
            BeginTime = on ? TimeSpan.FromMilliseconds(250) : TimeSpan.Zero
        };
        Label.BeginAnimation(OpacityProperty, fade);
        LabelShift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
            new DoubleAnimation(on ? 0 : 14, TimeSpan.FromMilliseconds(300)) { BeginTime = fade.BeginTime });

        if (on) _blink.Start();
        else
        {
            _blink.Stop();
            // Waits 320 ms, just past the 300 ms fade, before collapsing. It skips this if a
            // preview or a greeting started again in the meantime.
            var hide = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
            hide.Tick += (_, _) =>
            {
                hide.Stop();
                if (!_previewing && !_busy) Visibility = Visibility.Collapsed;
            };
            hide.Start();
        }
    }

    // --------------------------- Posición (mover) ---------------------------

    public void PreviewPosition()
    {
        // A placement preview never interrupts a greeting that is playing.
        if (_busy) return;
        BeginPlacementPreview();
        // Any previous preview timer is stopped, so repeated calls extend the preview instead of
        // ending it early.
        _previewTimer?.Stop();
        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _previewTimer.Tick += (_, _) => { _previewTimer?.Stop(); EndPlacementPreview(); };
        _previewTimer.Start();
    }

    public void BeginPlacementPreview()
    {
        _previewing = true;
        Show(true);
    }

    public void EndPlacementPreview()
    {
        _previewing = false;
        // If a greeting is playing, the widget stays visible and the greeting hides it when it
        // ends.
        if (!_busy) Show(false);
    }
}
