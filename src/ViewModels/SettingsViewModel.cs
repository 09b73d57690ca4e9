/*
 * Holds the overlay's settings for binding, loading them once from SettingsService in the
 * constructor. Each widget has a Show flag and a Left/Top pair, reached by string key through
 * GetPosition and SaveWidgetPosition; EnsureLayout and SetLayoutArea loop over LayoutKeys to fill
 * missing positions or shift them all. Positions, scales, the layout area, the tour flag and the
 * timing widget flag are written through at once, race feed options go to RaceFeedService on each
 * change, and the rest reach disk only through SaveSettings. Several commands only raise events
 * for the view to handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using EvsaZo.Services;
using EvsaZo.Models;
using EvsaZo.Views;
using EvsaZo.Localization;
using L = EvsaZo.Localization.L;

namespace EvsaZo.ViewModels
{
    /// <summary>
    /// Settings menu
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplies the one load in the constructor and receives every later write, both the
        /// immediate ones and the full snapshot from SaveSettings.
        /// </summary>
        private readonly SettingsService _settingsService;

        private double _overlayTop;
        private double _overlayLeft;

        private bool _showTimingWidget;
        private bool _showRivalWidget;
        private bool _startWithWindows;

        /// <summary>
        /// An empty string hides the confirmation; see IsSaveSettingsMessageVisible.
        /// </summary>
        private string _saveSettingsMessage = string.Empty;

        // Positions of individual widgets
        private double _timingWidgetLeft;
        private double _timingWidgetTop;
        private double _rivalWidgetLeft;
        private double _rivalWidgetTop;
        private bool _enableLogging;

        private bool _showUndercutWidget;
        private double _undercutWidgetLeft;
        private double _undercutWidgetTop;

        private bool _showDuelWidget;
        private bool _showMedalWidget;

        // The area the widgets were adjusted to
        private Rect? _layoutArea;

        private double _raceFeedWidgetLeft;
        private double _raceFeedWidgetTop;

        /// <summary>
        /// NaN means no position yet; EnsureLayout gives any widget with a NaN coordinate a
        /// default, and SetLayoutArea leaves such widgets unshifted. The constructor overwrites
        /// these starting values with the loaded ones.
        /// </summary>
        private double _duelWidgetLeft = double.NaN;
        private double _duelWidgetTop = double.NaN;
        private double _medalWidgetLeft = double.NaN;
        private double _medalWidgetTop = double.NaN;

        private bool _showRebufoWidget = true;
        private double _rebufoWidgetLeft = double.NaN;
        private double _rebufoWidgetTop = double.NaN;

        // Saved scale of each widget
        private readonly Dictionary<string, double> _scales = new();

        private bool _isTimingWidgetVisible;
        private int _languageIndex;
        /// <summary>
        /// Language code as last loaded or saved; SaveSettings compares against it to decide
        /// whether to recheck RestartNeeded.
        /// </summary>
        private string _savedLanguage = "auto";
        private bool _restartNeeded;

        // Race Feed
        private string _raceFeedMode = "important";
        /// <summary>
        /// True only while LoadRaceFeed copies the service's settings into the properties, so their
        /// setters don't push half-loaded values back through ApplyRaceFeed.
        /// </summary>
        private bool _loadingFeed;

        private bool _raceFeedEnabled;
        private bool _raceFeedSound;
        private bool _raceFeedMyClassOnly;
        private int _raceFeedSeconds;

        /// <summary>
        /// Keys shared by GetPosition, SaveWidgetPosition, EnsureLayout and SetLayoutArea; a widget
        /// missing here is never defaulted or shifted, and one missing from either switch reads as
        /// NaN or is not saved.
        /// </summary>
        private static readonly string[] LayoutKeys = { "Overlay", "TimingWidget", "RivalWidget", "UndercutWidget", "RaceFeedWidget", "DuelWidget", "MedalWidget", "RebufoWidget" };
        /// <summary>
        /// LanguageIndex is a position in this array, so reordering it changes which code a given
        /// index saves.
        /// </summary>
        private static readonly string[] Languages = { "auto", "es", "en" };

        public SettingsViewModel(SettingsService settingsService)
        {
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            OverlaySettings settings = _settingsService.Load();

            OverlayTop = settings.OverlayTop;
            OverlayLeft = settings.OverlayLeft;
            ShowTour = settings.ShowTour;
            // The setter writes through on change, so a loaded true also calls
            // SaveShowTimingWidget(true) once.
            ShowTimingWidget = settings.ShowTimingWidget;
            ShowRivalWidget = settings.ShowRivalWidget;
            StartWithWindows = settings.StartWithWindows;
            _savedLanguage = settings.Language;
            // An unknown code makes IndexOf return -1, which the LanguageIndex setter clamps to 0
            // (auto); saving then stores auto, which differs from the stored code, so the restart
            // check runs.
            LanguageIndex = Array.IndexOf(Languages, settings.Language);
            TimingWidgetLeft = settings.TimingWidgetLeft;
            TimingWidgetTop = settings.TimingWidgetTop;
            RivalWidgetLeft = settings.RivalWidgetLeft;
            RivalWidgetTop = settings.RivalWidgetTop;
            // Through its setter this also turns AppLogger on when the loaded value is true; a
            // loaded false leaves AppLogger as it was.
            EnableLogging = settings.EnableLogging;
            ShowUndercutWidget = settings.ShowUndercutWidget;
            UndercutWidgetLeft = settings.UndercutWidgetLeft;
            UndercutWidgetTop = settings.UndercutWidgetTop;
            ShowDuelWidget = settings.ShowDuelWidget;
            DuelWidgetLeft = settings.DuelWidgetLeft;
            DuelWidgetTop = settings.DuelWidgetTop;
            ShowMedalWidget = settings.ShowMedalWidget;
            MedalWidgetLeft = settings.MedalWidgetLeft;
            MedalWidgetTop = settings.MedalWidgetTop;
            ShowRebufoWidget = settings.ShowRebufoWidget;
            // The area is restored only when LayoutLeft and LayoutWidth are numbers and the width
            // is positive; a width of 0 leaves LayoutArea null. Top and height are taken as
            // stored.
            _layoutArea = !double.IsNaN(settings.LayoutLeft) && !double.IsNaN(settings.LayoutWidth) && settings.LayoutWidth > 0
                ? new Rect(settings.LayoutLeft, settings.LayoutTop, settings.LayoutWidth, settings.LayoutHeight) : null;
            RebufoWidgetLeft = settings.RebufoWidgetLeft;
            RebufoWidgetTop = settings.RebufoWidgetTop;
            RaceFeedWidgetLeft = settings.RaceFeedWidgetLeft;
            RaceFeedWidgetTop = settings.RaceFeedWidgetTop;

            // Race feed options come from the service's live settings, not from the loaded
            // OverlaySettings.
            LoadRaceFeed(RaceFeedService.Instance.Settings);

            // The commands ignore their parameter; the last three only raise events and do nothing
            // if the view has not subscribed.
            SaveSettingsCommand = new RelayCommand(_ => SaveSettings());
            CloseApplicationCommand = new RelayCommand(_ => Application.Current.Shutdown());
            RestartApplicationCommand = new RelayCommand(_ => RestartApplication());
            ToggleTimingWidgetVisibilityCommand = new RelayCommand(_ => ToggleTimingWidgetVisibilityRequested?.Invoke());
            PlaceWidgetsCommand = new RelayCommand(_ => PlaceWidgetsRequested?.Invoke());
            ShowTourCommand = new RelayCommand(_ => TourRequested?.Invoke());
        }

        public double OverlayTop
        {
            get => _overlayTop;
            set => SetProperty(ref _overlayTop, value, nameof(OverlayTop));
        }

        public double OverlayLeft
        {
            get => _overlayLeft;
            set => SetProperty(ref _overlayLeft, value, nameof(OverlayLeft));
        }

        /// <summary>
        /// Set only at load and by CompleteTour, without a change notification.
        /// </summary>
        public bool ShowTour { get; private set; }

        public void CompleteTour()
        {
            ShowTour = false;
            // Persisted at once, since SaveSettings does not carry the tour flag.
            _settingsService.SaveShowTour(false);
        }

        /// <summary>
        /// Saved scale of a widget.
        /// </summary>
        public double GetWidgetScale(string key)
        {
            // Scales are cached per key: the first request reads the stored value, clamps it and
            // keeps it, and later requests skip the service.
            if (!_scales.TryGetValue(key, out double value))
            {
                _scales[key] = value = OverlayLayout.ClampScale(_settingsService.ReadWidgetScale(key));
            }
            return value;
        }

        public double SetWidgetScale(string key, double scale)
        {
            // Clamped before caching and saving, and the clamped value is returned so the caller
            // can apply what was actually stored.
            scale = OverlayLayout.ClampScale(scale);
            _scales[key] = scale;
            _settingsService.SaveWidgetScale(key, scale);
            return scale;
        }

        /// <summary>
        /// Area the widgets are adjusted to (width/height), if known.
        /// </summary>
        public Rect? LayoutArea => _layoutArea;

        /// <summary>
        /// Sets the area the widgets are adjusted to. If it had a previous area,
        /// repositions them to follow it.
        /// </summary>
        public void SetLayoutArea(Rect area, Rect? previous)
        {
            // Only a nonzero offset moves anything. Each widget with both coordinates set is
            // shifted and saved through SaveWidgetPosition, which rounds: (100, 50) with an offset
            // of (20.4, 0) becomes (120, 50).
            Vector delta = OverlayLayout.RebaseOffset(previous, area);
            if (delta.X != 0 || delta.Y != 0)
            {
                foreach (string key in LayoutKeys)
                {
                    Point position = GetPosition(key);
                    if (!double.IsNaN(position.X) && !double.IsNaN(position.Y))
                    {
                        SaveWidgetPosition(key, position.X + delta.X, position.Y + delta.Y);
                    }
                }
            }

            // The new area is kept and saved even when no widget moved.
            _layoutArea = area;
            _settingsService.SaveLayoutArea(area);
        }

        /// <summary>
        /// Sets a default position for widgets without one.
        /// </summary>
        public void EnsureLayout(Size screen)
        {
            // Each key with a NaN in either coordinate is given OverlayLayout.Default for this
            // screen size and saved; widgets already placed are left alone.
            foreach (string key in LayoutKeys)
            {
                Point position = GetPosition(key);
                if (double.IsNaN(position.X) || double.IsNaN(position.Y))
                {
                    Point d = OverlayLayout.Default(key, screen);
                    SaveWidgetPosition(key, d.X, d.Y);
                }
            }
        }

        /// <summary>
        /// Unknown keys give (NaN, NaN), which callers read as having no position.
        /// </summary>
        public Point GetPosition(string key) => key switch
        {
            "Overlay"         => new Point(OverlayLeft, OverlayTop),
            "TimingWidget"    => new Point(TimingWidgetLeft, TimingWidgetTop),
            "RivalWidget"     => new Point(RivalWidgetLeft, RivalWidgetTop),
            "UndercutWidget"  => new Point(UndercutWidgetLeft, UndercutWidgetTop),
            "DuelWidget"      => new Point(DuelWidgetLeft, DuelWidgetTop),
            "MedalWidget"     => new Point(MedalWidgetLeft, MedalWidgetTop),
            "RebufoWidget"    => new Point(RebufoWidgetLeft, RebufoWidgetTop),
            "RaceFeedWidget"  => new Point(RaceFeedWidgetLeft, RaceFeedWidgetTop),
            _ => new Point(double.NaN, double.NaN)
        };

        public bool ShowTimingWidget
        {
            get => _showTimingWidget;
            set
            {
                // Unlike the other Show flags, this one is written to settings as soon as it
                // changes, not only by SaveSettings.
                if (SetProperty(ref _showTimingWidget, value, nameof(ShowTimingWidget)))
                {
                    _settingsService.SaveShowTimingWidget(value);
                }
            }
        }

        public bool ShowRivalWidget
        {
            get => _showRivalWidget;
            set => SetProperty(ref _showRivalWidget, value, nameof(ShowRivalWidget));
        }

        // Whether the timing widget is currently shown
        public bool IsTimingWidgetVisible { get => _isTimingWidgetVisible; set => SetProperty(ref _isTimingWidgetVisible, value, nameof(IsTimingWidgetVisible)); }

        // Language: index in the Languages array (auto/es/en)
        public int LanguageIndex
        {
            get => _languageIndex;
            // Out-of-range values are clamped before comparison: -1 becomes 0 (auto) and 5 becomes
            // 2, so the index always addresses Languages.
            set => SetProperty(ref _languageIndex, Math.Clamp(value, 0, Languages.Length - 1), nameof(LanguageIndex));
        }

        // Whether we need to restart to apply the language
        public bool RestartNeeded { get => _restartNeeded; set => SetProperty(ref _restartNeeded, value, nameof(RestartNeeded)); }

        public bool StartWithWindows
        {
            get => _startWithWindows;
            set => SetProperty(ref _startWithWindows, value, nameof(StartWithWindows));
        }

        public bool EnableLogging
        {
            get => _enableLogging;
            set
            {
                // Logging is switched on or off for the whole app at once, but the choice reaches
                // disk only through SaveSettings.
                if (SetProperty(ref _enableLogging, value, nameof(EnableLogging)))
                {
                    AppLogger.Enabled = value;
                }
            }
        }

        public string SaveSettingsMessage
        {
            get => _saveSettingsMessage;
            set
            {
                if (SetProperty(ref _saveSettingsMessage, value, nameof(SaveSettingsMessage)))
                {
                    // IsSaveSettingsMessageVisible is derived from this message, so its binding is
                    // told to refresh too.
                    OnPropertyChanged(nameof(IsSaveSettingsMessageVisible));
                }
            }
        }

        public double TimingWidgetLeft
        {
            get => _timingWidgetLeft;
            set => SetProperty(ref _timingWidgetLeft, value, nameof(TimingWidgetLeft));
        }

        public double TimingWidgetTop
        {
            get => _timingWidgetTop;
            set => SetProperty(ref _timingWidgetTop, value, nameof(TimingWidgetTop));
        }

        public double RivalWidgetLeft
        {
            get => _rivalWidgetLeft;
            set => SetProperty(ref _rivalWidgetLeft, value, nameof(RivalWidgetLeft));
        }

        public double RivalWidgetTop
        {
            get => _rivalWidgetTop;
            set => SetProperty(ref _rivalWidgetTop, value, nameof(RivalWidgetTop));
        }

        public bool ShowUndercutWidget
        {
            get => _showUndercutWidget;
            set => SetProperty(ref _showUndercutWidget, value, nameof(ShowUndercutWidget));
        }

        public bool ShowDuelWidget
        {
            get => _showDuelWidget;
            set => SetProperty(ref _showDuelWidget, value, nameof(ShowDuelWidget));
        }

        public double DuelWidgetLeft
        {
            get => _duelWidgetLeft;
            set => SetProperty(ref _duelWidgetLeft, value, nameof(DuelWidgetLeft));
        }

        public double DuelWidgetTop
        {
            get => _duelWidgetTop;
            set => SetProperty(ref _duelWidgetTop, value, nameof(DuelWidgetTop));
        }

        public bool ShowMedalWidget
        {
            get => _showMedalWidget;
            set => SetProperty(ref _showMedalWidget, value, nameof(ShowMedalWidget));
        }

        public double MedalWidgetLeft
        {
            get => _medalWidgetLeft;
            set => SetProperty(ref _medalWidgetLeft, value, nameof(MedalWidgetLeft));
        }

        public double MedalWidgetTop
        {
            get => _medalWidgetTop;
            set => SetProperty(ref _medalWidgetTop, value, nameof(MedalWidgetTop));
        }

        public bool ShowRebufoWidget { get => _showRebufoWidget; set => SetProperty(ref _showRebufoWidget, value, nameof(ShowRebufoWidget)); }
        public double RebufoWidgetLeft { get => _rebufoWidgetLeft; set => SetProperty(ref _rebufoWidgetLeft, value, nameof(RebufoWidgetLeft)); }
        public double RebufoWidgetTop { get => _rebufoWidgetTop; set => SetProperty(ref _rebufoWidgetTop, value, nameof(RebufoWidgetTop)); }

        public double UndercutWidgetLeft
        {
            get => _undercutWidgetLeft;
            set => SetProperty(ref _undercutWidgetLeft, value, nameof(UndercutWidgetLeft));
        }

        public double UndercutWidgetTop
        {
            get => _undercutWidgetTop;
            set => SetProperty(ref _undercutWidgetTop, value, nameof(UndercutWidgetTop));
        }

        public double RaceFeedWidgetLeft { get => _raceFeedWidgetLeft; set => SetProperty(ref _raceFeedWidgetLeft, value, nameof(RaceFeedWidgetLeft)); }
        public double RaceFeedWidgetTop { get => _raceFeedWidgetTop; set => SetProperty(ref _raceFeedWidgetTop, value, nameof(RaceFeedWidgetTop)); }

        #region Race Feed

        /// <summary>
        /// Sets the properties with _loadingFeed raised so none of their setters calls
        /// ApplyRaceFeed. A stored Seconds of 60 becomes 30 here through the setter's clamp, while
        /// the service keeps 60 until the next change applies.
        /// </summary>
        private void LoadRaceFeed(RaceFeedSettings s)
        {
            _loadingFeed = true;
            RaceFeedEnabled = s.Enabled;
            RaceFeedSound = s.Sound;
            RaceFeedSeconds = s.Seconds;
            RaceFeedMyClassOnly = s.MyClassOnly;
            SetRaceFeedMode(s.Mode);
            _loadingFeed = false;
        }

        /// <summary>
        /// Builds a complete settings object from the properties, carrying Volume and MaxMessages
        /// over from the service's current settings because this view model has no properties for
        /// them.
        /// </summary>
        private void ApplyRaceFeed()
        {
            if (_loadingFeed)
            {
                return;
            }
            RaceFeedSettings current = RaceFeedService.Instance.Settings;
            RaceFeedService.Instance.Apply(new RaceFeedSettings
            {
                Enabled = RaceFeedEnabled,
                Mode = _raceFeedMode,
                MyClassOnly = RaceFeedMyClassOnly,
                Sound = RaceFeedSound,
                Volume = current.Volume,
                Seconds = RaceFeedSeconds,
                MaxMessages = current.MaxMessages
            });
        }

        public bool RaceFeedEnabled
        {
            get => _raceFeedEnabled;
            set { if (SetProperty(ref _raceFeedEnabled, value, nameof(RaceFeedEnabled))) ApplyRaceFeed(); }
        }

        public bool RaceFeedMyClassOnly
        {
            get => _raceFeedMyClassOnly;
            set
            {
                if (SetProperty(ref _raceFeedMyClassOnly, value, nameof(RaceFeedMyClassOnly)))
                {
                    // RaceFeedAllClasses is the inverse of this flag, so it is notified before the
                    // change is applied.
                    OnPropertyChanged(nameof(RaceFeedAllClasses));
                    ApplyRaceFeed();
                }
            }
        }

        /// <summary>
        /// Inverse of <see cref="RaceFeedMyClassOnly"/> for the two radio buttons.
        /// </summary>
        public bool RaceFeedAllClasses
        {
            get => !_raceFeedMyClassOnly;
            set
            {
                // Only true is acted on: when a radio button is unchecked and writes false,
                // nothing changes.
                if (value)
                {
                    RaceFeedMyClassOnly = false;
                }
            }
        }

        public bool DiscordPresence
        {
            // No backing field: the value lives on the DiscordPresence service, and this setter
            // raises the notification only when it changes the value itself.
            get => Services.DiscordPresence.Instance.Enabled;
            set { if (Services.DiscordPresence.Instance.Enabled != value) { Services.DiscordPresence.Instance.Enabled = value; OnPropertyChanged(nameof(DiscordPresence)); } }
        }

        public bool RaceFeedSound
        {
            get => _raceFeedSound;
            set { if (SetProperty(ref _raceFeedSound, value, nameof(RaceFeedSound))) ApplyRaceFeed(); }
        }

        public int RaceFeedSeconds
        {
            get => _raceFeedSeconds;
            // The clamp runs before comparison, keeping seconds in 3 to 30: 1 becomes 3 and 45
            // becomes 30.
            set { if (SetProperty(ref _raceFeedSeconds, Math.Clamp(value, 3, 30), nameof(RaceFeedSeconds))) ApplyRaceFeed(); }
        }

        // Level
        public bool RaceFeedImportant { get => _raceFeedMode == "important"; set { if (value) SetRaceFeedMode("important"); } }
        /// <summary>
        /// The three mode flags are all read from _raceFeedMode; assigning false to any of them is
        /// ignored.
        /// </summary>
        public bool RaceFeedAll { get => _raceFeedMode == "all"; set { if (value) SetRaceFeedMode("all"); } }
        public bool RaceFeedMine { get => _raceFeedMode == "mine"; set { if (value) SetRaceFeedMode("mine"); } }

        /// <summary>
        /// No equality check: the mode is stored as given, all three flags are notified, and the
        /// feed is reapplied even when the mode is unchanged. A mode other than the three names
        /// leaves all flags false.
        /// </summary>
        private void SetRaceFeedMode(string mode)
        {
            _raceFeedMode = mode;
            OnPropertyChanged(nameof(RaceFeedImportant));
            OnPropertyChanged(nameof(RaceFeedAll));
            OnPropertyChanged(nameof(RaceFeedMine));
            ApplyRaceFeed();
        }

        #endregion Race Feed

        public bool IsSaveSettingsMessageVisible => !string.IsNullOrEmpty(SaveSettingsMessage);

        public RelayCommand SaveSettingsCommand { get; }
        public RelayCommand CloseApplicationCommand { get; }
        public RelayCommand RestartApplicationCommand { get; }
        public RelayCommand ToggleTimingWidgetVisibilityCommand { get; }
        /// <summary>
        /// Raised only by the matching commands created in the constructor.
        /// </summary>
        public event Action ToggleTimingWidgetVisibilityRequested;
        public event Action PlaceWidgetsRequested;
        public RelayCommand PlaceWidgetsCommand { get; }
        public event Action TourRequested;
        public RelayCommand ShowTourCommand { get; }

        /// <summary>
        /// Same effect as SaveWidgetPosition("TimingWidget", left, top): both values are rounded,
        /// set and saved.
        /// </summary>
        public void SaveTimingWidgetPosition(double left, double top)
        {
            TimingWidgetLeft = Math.Round(left);
            TimingWidgetTop = Math.Round(top);
            _settingsService.SaveWidgetPosition("TimingWidget", TimingWidgetLeft, TimingWidgetTop);
        }

        /// <summary>
        /// Saves the position of a widget by key, so each driver can order them their own way.
        /// </summary>
        public void SaveWidgetPosition(string widget, double left, double top)
        {
            // Positions are stored whole. Math.Round rounds halves to even, so 12.5 becomes 12 and
            // 13.5 becomes 14.
            left = Math.Round(left);
            top = Math.Round(top);

            switch (widget)
            {
                case "Overlay":         OverlayLeft = left; OverlayTop = top; break;
                case "TimingWidget":    TimingWidgetLeft = left; TimingWidgetTop = top; break;
                case "RivalWidget":     RivalWidgetLeft = left; RivalWidgetTop = top; break;
                case "UndercutWidget":  UndercutWidgetLeft = left; UndercutWidgetTop = top; break;
                case "DuelWidget":      DuelWidgetLeft = left; DuelWidgetTop = top; break;
                case "MedalWidget":     MedalWidgetLeft = left; MedalWidgetTop = top; break;
                case "RebufoWidget":    RebufoWidgetLeft = left; RebufoWidgetTop = top; break;
                case "RaceFeedWidget":  RaceFeedWidgetLeft = left; RaceFeedWidgetTop = top; break;
                // An unknown key changes nothing and is not saved.
                default: return;
            }

            _settingsService.SaveWidgetPosition(widget, left, top);
        }

        /// <summary>
        /// Writes one snapshot of the properties. It holds no tour flag, scales, layout area or
        /// race feed options; those are saved by their own calls.
        /// </summary>
        public void SaveSettings()
        {
            OverlaySettings settings = new OverlaySettings
            {
                OverlayTop = OverlayTop,
                OverlayLeft = OverlayLeft,
                ShowTimingWidget = ShowTimingWidget,
                ShowRivalWidget = ShowRivalWidget,
                StartWithWindows = StartWithWindows,
                TimingWidgetLeft = TimingWidgetLeft,
                TimingWidgetTop = TimingWidgetTop,
                RivalWidgetLeft = RivalWidgetLeft,
                RivalWidgetTop = RivalWidgetTop,
                EnableLogging = EnableLogging,
                ShowUndercutWidget = ShowUndercutWidget,
                UndercutWidgetLeft = UndercutWidgetLeft,
                UndercutWidgetTop = UndercutWidgetTop,
                ShowDuelWidget = ShowDuelWidget,
                DuelWidgetLeft = DuelWidgetLeft,
                DuelWidgetTop = DuelWidgetTop,
                ShowMedalWidget = ShowMedalWidget,
                MedalWidgetLeft = MedalWidgetLeft,
                MedalWidgetTop = MedalWidgetTop,
                ShowRebufoWidget = ShowRebufoWidget,
                RebufoWidgetLeft = RebufoWidgetLeft,
                RebufoWidgetTop = RebufoWidgetTop,
                RaceFeedWidgetLeft = RaceFeedWidgetLeft,
                RaceFeedWidgetTop = RaceFeedWidgetTop,
                Language = Languages[LanguageIndex]
            };

            _settingsService.Save(settings);

            // The restart check runs only when the language code differs from the last loaded or
            // saved one; RestartNeeded then turns true only if the resolved language differs from
            // the one running. Saving again without a change keeps its previous value.
            if (settings.Language != _savedLanguage)
            {
                _savedLanguage = settings.Language;
                RestartNeeded = L.Resolve(settings.Language) != L.Language;
            }

            // The confirmation text depends on RestartNeeded and is passed through L.T.
            SaveSettingsMessage = RestartNeeded ? L.T("Configuración guardada. Reinicia el overlay para cambiar el idioma.") : L.T("Configuración guardada correctamente.");
        }

        private static void RestartApplication()
        {
            // With no known executable path the restart is skipped and the app keeps running.
            string path = Environment.ProcessPath;
            if (string.IsNullOrEmpty(path)) return;
            // The new process is launched before shutdown, so the restart happens while this
            // instance still exists to start it.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
    }
}
