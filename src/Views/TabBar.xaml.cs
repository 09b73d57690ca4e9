/*
 * Builds the overlay's row of tab buttons and swaps the matching content into the main window when
 * a tab is chosen. Initialize must run first: it stores the services, builds the buttons, and
 * subscribes to user, session, update and MVP-voting events. Each button's checked state is bound
 * to the view model's CurrentTab and its click runs SelectTabCommand. The view model's TabSelected
 * event then reaches DisplayTab, which creates each content view on first use and reuses it
 * afterwards. Session events relabel the Times tab, update checks and MVP voting light dots on the
 * Ixterel and Race buttons, and TimerTick hides the bar outside the pre-race overlay.
 */
using EvsaZo.Localization;
using EvsaZo.Models;
using EvsaZo.Providers;
using EvsaZo.Services;
using EvsaZo.ViewModels;
using EvsaZo.Views.TabContent;
using HerboldRacing;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace EvsaZo.Views
{
	/// <summary>
	/// Marks a tab button checked when the bound CurrentTab equals the tab number passed as the
	/// converter parameter. Both values must be boxed ints, and anything else yields false.
	/// </summary>
	public class TabSelectedConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is int tabNumber && parameter is int targetTab)
			{
				return tabNumber == targetTab;
			}
			return false;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Binding.DoNothing keeps a click on the toggle button from writing its checked state
			// back to CurrentTab, so the selection only changes through SelectTabCommand.
			return Binding.DoNothing;
		}
	}

	public partial class TabBar : UserControl
	{
		/// <summary>
		/// Sets how often the Ixterel update check is repeated after the first check in Initialize.
		/// </summary>
		private static readonly TimeSpan _updateCheckInterval = TimeSpan.FromHours(1);

		// Service references
		private MainWindow _mainWindow;
		private MainWindowViewModel _mainWindowViewModel;
		private IRacingSession _iracingSession;
		private IxterelApiService _ixterelApiService;
		private UserService _userService;
		// Ixterel tab button (for dot indicator)
		private ToggleButton _ixterelButton;

		// Update dot (created in CreateTabButton)
		private Border _updateDot;
		// MVP-available dot for the Race tab (created in CreateTabButton)
		private Border _mvpDot;

		// Cached tab content
		private ProfileTab _profileTab;
		private IxterelTab _ixterelTab;
		private TimesTab _timesTab;
		private LeagueTab _leagueTab;
		private ChallengesTab _challengesTab;
		private CommunityTab _communityTab;
		private StatsTab _statsTab;
		private RankingTab _rankingTab;
		private EventsTab _eventsTab;
		private RaceTab _raceTab;
		private SettingsTab _settingsTab;
		private TvTab _tvTab;

		// Dynamic tab (names depend on the current session type)
		private ToggleButton _timesButton;
		private TextBlock _timesIcon;
		private TextBlock _timesLabel;

		// State
		private int _seriesId;
		/// <summary>
		/// Passed to ChallengesTab.Show and StatsTab.Show. OnSessionUpdated resets it to "true"
		/// whenever the series ID changes.
		/// </summary>
		private string HasSeriesChallenges = "true";
		/// <summary>
		/// Stays null until a session update with WeekendInfo arrives. LeagueTab creation and
		/// SettingsTab.RefreshDrivers read it.
		/// </summary>
		private IRacingSdkSessionInfo _lastSessionInfo;
		private DispatcherTimer _updateCheckTimer;

		public TabBar()
		{
			InitializeComponent();
		}

		// ====================================================================
		// INITIALIZATION
		// ====================================================================

		private void InitializeTabButtons()
		{
			// Array order sets the left-to-right button order. Tabs with an empty label are drawn
			// icon-only at width 40, and labelled tabs get width 120. The Ixterel tab is the
			// exception: it shows the logo image instead of its icon.
			var tabs = new[]
			{
				new TabDefinition(TabType.Ixterel, "", "📦", 40),
				new TabDefinition(TabType.Profile, "", "👤", 40),
				new TabDefinition(TabType.Community, "", "🌐", 40),
				new TabDefinition(TabType.Times,     L.T("Serie"),   "🏆", 120),
				new TabDefinition(TabType.Challenges, L.T("Desafíos"), "🎯", 120),
				new TabDefinition(TabType.Events,    L.T("Eventos"), "📆", 120),
				new TabDefinition(TabType.Ranking,    L.T("Ranking"), "🏅", 120),
				new TabDefinition(TabType.Race,      L.T("Carrera"), "🏁", 120),
				new TabDefinition(TabType.TV,			"",		"📺", 40),
				new TabDefinition(TabType.Stats,     "", "📊", 40),
				new TabDefinition(TabType.Settings,  "", "⚙", 40),
			};
			foreach (var tab in tabs)
			{
				var tabButton = CreateTabButton(tab);
				TabsPanel.Children.Add(tabButton);
			}
		}

		/// <summary>
		/// Looks the button up by the TabType stored in its Tag. It returns null if no matching
		/// button is found, which is always the case before Initialize has built the buttons.
		/// </summary>
		public FrameworkElement TabButton(TabType type)
		{
			return TabsPanel.Children.OfType<ToggleButton>()
							.FirstOrDefault(b => b.Tag is TabType t && t == type);
		}

		private ToggleButton CreateTabButton(TabDefinition tab)
		{
			// TabIndex reuses the enum's numeric value, which is the same number used as
			// CurrentTab and as the converter parameter.
			var button = new ToggleButton
			{
				Width = tab.Width,
				Style = (Style)Application.Current.Resources["TabToggleButtonStyle"],
				Tag = tab.Type,
				TabIndex = (int)tab.Type
			};

			// Accessibility
			System.Windows.Automation.AutomationProperties.SetName(button, GetTabName(tab.Type));
			System.Windows.Automation.AutomationProperties.SetHelpText(button, GetTabDescription(tab.Type));
			ToolTipService.SetToolTip(button, GetTabDescription(tab.Type));

			// Binding for selection state
			var binding = new Binding("CurrentTab")
			{
				Source = _mainWindowViewModel,
				Converter = new TabSelectedConverter(),
				ConverterParameter = (int)tab.Type
			};
			// The binding and command read _mainWindowViewModel at creation time, which is why
			// Initialize assigns the fields before calling InitializeTabButtons.
			button.SetBinding(ToggleButton.IsCheckedProperty, binding);

			// Command for navigation
			button.Command = _mainWindowViewModel?.SelectTabCommand;
			button.CommandParameter = tab.Type;

			// Special handling for Ixterel tab with logo
			if (tab.Type == TabType.Ixterel)
			{
				var logoImage = new Image
				{
					Source = new BitmapImage(new Uri("pack://application:,,,/Images/logo.png")),
					Width = 20,
					Height = 20,
					VerticalAlignment = VerticalAlignment.Center,
					HorizontalAlignment = HorizontalAlignment.Center,
				};
				// Starts collapsed and only becomes visible in OnUpdateAvailable. The negative top
				// and right margins push it past the logo's upper-right corner.
				var updateDot = new Border
				{
					Width = 9,
					Height = 9,
					Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x6A, 0x00)),
					CornerRadius = new CornerRadius(5),
					HorizontalAlignment = HorizontalAlignment.Right,
					VerticalAlignment = VerticalAlignment.Top,
					Margin = new Thickness(0, -3, -3, 0),
					Visibility = Visibility.Collapsed
				};
				// The logo and the dot share the grid's single cell, so the dot is drawn over the
				// logo.
				var grid = new Grid { Width = 26, Height = 24 };
				grid.Children.Add(logoImage);
				grid.Children.Add(updateDot);
				button.Content = grid;

				// Only one Ixterel tab exists, so a single field holds its dot and button.
				_updateDot = updateDot;
				_ixterelButton = button;
			}
			// Regular tab with just icon
			else if (string.IsNullOrEmpty(tab.Label))
			{
				button.Content = new TextBlock
				{
					Text = tab.Icon,
					FontSize = 15,
					VerticalAlignment = VerticalAlignment.Center,
					HorizontalAlignment = HorizontalAlignment.Center,
				};
			}
			// Regular tab with icon and label
			else
			{
				var stackPanel = new StackPanel
				{
					Orientation = Orientation.Horizontal,
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center,
				};

				var iconText = new TextBlock
				{
					Text = tab.Icon,
					FontSize = 14,
					Margin = new Thickness(0, 0, 4, 0)
				};

				var labelText = new TextBlock
				{
					Text = tab.Label,
					FontWeight = FontWeights.Bold,
					FontSize = 12
				};

				stackPanel.Children.Add(iconText);
				stackPanel.Children.Add(labelText);

				// The Times button's icon and label blocks are kept so OnSessionKindChanged can
				// retitle the tab to Liga, Sesión or Serie without rebuilding the button.
				if (tab.Type == TabType.Times)
				{
					_timesButton = button;
					_timesIcon = iconText;
					_timesLabel = labelText;
				}

				if (tab.Type == TabType.Race)
				{
					// Stays hidden until OnMvpVotingOpened. Its wider right margin than the update
					// dot's moves it further out past the label text.
					var mvpDot = new Border
					{
						Width = 9,
						Height = 9,
						Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x6A, 0x00)),
						CornerRadius = new CornerRadius(5),
						HorizontalAlignment = HorizontalAlignment.Right,
						VerticalAlignment = VerticalAlignment.Top,
						Margin = new Thickness(0, -3, -10, 0),
						Visibility = Visibility.Collapsed
					};
					var raceGrid = new Grid();
					raceGrid.Children.Add(stackPanel);
					raceGrid.Children.Add(mvpDot);
					button.Content = raceGrid;
					_mvpDot = mvpDot;
				}
				else
				{
					button.Content = stackPanel;
				}
			}

			return button;
		}

		/// <summary>
		/// Supplies the automation name for screen readers. Only "Ixterel" is returned without
		/// passing through L.T.
		/// </summary>
		private string GetTabName(TabType tabType)
		{
			switch (tabType)
			{
				case TabType.Ixterel: return "Ixterel";
				case TabType.Profile: return L.T("Perfil");
				case TabType.Community: return L.T("Comunidad");
				case TabType.Times: return L.T("Serie");
				case TabType.Challenges: return L.T("Desafíos");
				case TabType.Events: return L.T("Eventos");
				case TabType.Ranking: return L.T("Ranking");
				case TabType.Race: return L.T("Carrera");
				case TabType.TV: return L.T("Televisión");
				case TabType.Stats: return L.T("Estadísticas");
				case TabType.Settings: return L.T("Configuración");
				default: return "Tab";
			}
		}

		/// <summary>
		/// Used as both tooltip and automation help text. The Times entry matches the default case
		/// of GetTimesDescription and is replaced once the session kind is known.
		/// </summary>
		private string GetTabDescription(TabType tabType)
		{
			switch (tabType)
			{
				case TabType.Ixterel: return L.T("Accede a la plataforma Ixterel para gestionar tu cuenta y contenido");
				case TabType.Profile: return L.T("Ve y edita tu perfil de usuario");
				case TabType.Community: return L.T("Explora la comunidad y conecta con otros usuarios");
				case TabType.Times: return L.T("Tiempos, limpieza, adelantamientos e iRating de tu serie activa");
				case TabType.Challenges: return L.T("Participa en desafíos y competiciones");
				case TabType.Events: return L.T("Ve los próximos eventos y carreras programadas");
				case TabType.Ranking: return L.T("Consulta las clasificaciones y posiciones");
				case TabType.Race: return L.T("Información en tiempo real de la carrera actual");
				case TabType.TV: return L.T("Contenido multimedia y transmisiones");
				case TabType.Stats: return L.T("Estadísticas detalladas de rendimiento");
				case TabType.Settings: return L.T("Configura la aplicación y preferencias");
				default: return L.T("Cambia a esta pestaña");
			}
		}

		// ====================================================================
		// INITIALIZATION (called from MainWindow)
		// ====================================================================

		public void Initialize(MainWindow mainWindow, MainWindowViewModel mainWindowViewModel,
							   IRacingSession iracingSession, IxterelApiService ixterelApiService,
							   UserService userService)
		{
			// Fields are assigned before InitializeTabButtons because button creation binds to the
			// view model.
			_mainWindow = mainWindow;
			_mainWindowViewModel = mainWindowViewModel;
			_iracingSession = iracingSession;
			_ixterelApiService = ixterelApiService;
			_userService = userService;

			_userService.OnUserLoaded += OnUserLoaded;

			_mainWindowViewModel.TabSelected += DisplayTab;

			InitializeTabButtons();

			// Ixterel tab
			_ixterelTab = new IxterelTab();
			_ixterelTab.UpdateAvailable += OnUpdateAvailable;
			// The first update check starts immediately and is not awaited. If no iRacing user is
			// loaded yet, the id sent is 0, and OnUserLoaded repeats the check with the real id.
			_ = _ixterelTab.CheckForUpdatesAsync(_userService.IracingUser?.Id ?? 0);

			_updateCheckTimer = new DispatcherTimer { Interval = _updateCheckInterval };
			// A DispatcherTimer ticks on the UI thread, so the check can touch the Ixterel tab. It
			// repeats every hour until stopped.
			_updateCheckTimer.Tick += async (_, _) => await _ixterelTab.CheckForUpdatesAsync(_userService.IracingUser?.Id ?? 0);
			_updateCheckTimer.Start();

			// Series tab + Race tab: track the active session type while we're connected.
			_iracingSession.OnSessionUpdated += OnSessionUpdated;
			// Session-kind changes are queued onto the UI thread because the handler edits
			// TextBlocks and tooltips. OnSessionUpdated is attached directly, and it only stores
			// fields.
			_iracingSession.OnSessionKindChanged += kind => Dispatcher.BeginInvoke(() => OnSessionKindChanged(kind));

			// MVP voting: watch for the "race finished" window.
			Services.MvpVotingService.Instance.Initialize(_iracingSession);
			var ownerIr = _userService.IracingUser;
			// The notes owner is set here only when an iRacing user with a positive id is already
			// loaded.
			if (ownerIr != null && ownerIr.Id > 0) Services.DriverNotesService.Instance.SetOwner(ownerIr.Id);
			Services.MvpVotingService.Instance.VotingOpened += OnMvpVotingOpened;
			Services.MvpVotingService.Instance.PropertyChanged += (_, _) =>
			{
				// If the notes service still has no owner, the voter id is used once it becomes
				// positive. The Race dot is hidden as soon as the user has voted or voting is no
				// longer open.
				if (Services.DriverNotesService.Instance.OwnerId <= 0 && Services.MvpVotingService.Instance.VoterId > 0)
					Services.DriverNotesService.Instance.SetOwner(Services.MvpVotingService.Instance.VoterId);
				if (Services.MvpVotingService.Instance.HasVoted || !Services.MvpVotingService.Instance.IsOpen)
					SetMvpDot(false);
			};
		}

		private void OnMvpVotingOpened()
		{
			// The dot is shown before the notification. The notification is skipped if the
			// application is not of type App.
			SetMvpDot(true);

			(System.Windows.Application.Current as App)?.ShowNotification(
				L.T("🏆 Votación MVP abierta"),
				L.T("La carrera ha terminado: vota al mejor piloto y deja tu declaración en la pestaña Carrera de Ixterel."));
		}

		/// <summary>
		/// The null check covers calls made before the Race button has been built.
		/// </summary>
		private void SetMvpDot(bool visible)
		{
			if (_mvpDot != null) _mvpDot.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
		}

		public void TimerTick(bool iRacingInForeground)
		{
			// The bar counts as being on the overlay only when connected with a session, not on
			// track, and with the garage screen closed.
			bool onOverlay = _iracingSession.IsConnected && _iracingSession.HasSession && !_iracingSession.IsOnTrack && !_iracingSession.IsGarageVisible;

			// Example: out on track, onOverlay is false, so the bar is hidden and CurrentTab is
			// reset to 0, unless clips are running. On the overlay with iRacing in the background,
			// the bar is hidden but the selected tab is kept. Hidden rather than Collapsed keeps
			// the bar's layout space.
			if (!iRacingInForeground || !onOverlay)
			{
				// Leaving the pre-race overlay: clear the selected tab.
				if (!onOverlay && _mainWindowViewModel.CurrentTab != 0 && !EvsaZo.Clips.ClipsService.Instance.IsRunning)
					_mainWindowViewModel.CurrentTab = 0;

				Visibility = Visibility.Hidden;
			}
			else
			{
				Visibility = Visibility.Visible;
			}
		}
		private void OnSessionUpdated(IRacingSdkSessionInfo sessionInfo)
		{
			// Session info without WeekendInfo is ignored, so _lastSessionInfo keeps the previous
			// value.
			if (sessionInfo?.WeekendInfo == null) return;

			_lastSessionInfo = sessionInfo;

			// Example: moving from series 123 to 456 stores 456 and resets the challenges flag. A
			// repeat update for 456 changes nothing.
			if (_seriesId != sessionInfo.WeekendInfo.SeriesID)
			{
				_seriesId = sessionInfo.WeekendInfo.SeriesID;
				HasSeriesChallenges = "true";
			}
		}
		/// <summary>
		/// Both hosted and league sessions are routed to the league tab instead of the series tab.
		/// </summary>
		private static bool IsPrivateSession(SessionKind kind) => kind is SessionKind.Hosted or SessionKind.League;

		private void OnSessionKindChanged(SessionKind kind)
		{
			// League and series share the trophy icon, and hosted sessions use the flag.
			if (_timesIcon != null && _timesLabel != null)
			{
				(_timesIcon.Text, _timesLabel.Text) = kind switch
				{
					SessionKind.League => ("🏆", L.T("Liga")),
					SessionKind.Hosted => ("🏁", L.T("Sesión")),
					_ => ("🏆", L.T("Serie")),
				};
			}
			// The automation name falls back to "Serie" only if the label block is missing.
			if (_timesButton != null)
			{
				string tip = GetTimesDescription(kind);
				ToolTipService.SetToolTip(_timesButton, tip);
				System.Windows.Automation.AutomationProperties.SetHelpText(_timesButton, tip);
				System.Windows.Automation.AutomationProperties.SetName(_timesButton, _timesLabel?.Text ?? L.T("Serie"));
			}
			// If that tab is currently on screen, rebuild its content for the new session type.
			if (_mainWindowViewModel.CurrentTab == (int)TabType.Times) ShowTimes();
		}

		/// <summary>
		/// The default case covers every kind other than league or hosted.
		/// </summary>
		private static string GetTimesDescription(SessionKind kind) => kind switch
		{
			SessionKind.League => L.T("Clasificación, calendario y rivales de tu campeonato"),
			SessionKind.Hosted => L.T("Qué sabemos de cada piloto de la sesión en este circuito"),
			_ => L.T("Tiempos, limpieza, adelantamientos e iRating de tu serie activa"),
		};
		/// <summary>
		/// Dispatcher.Invoke runs the body on the UI thread and blocks the raising thread until it
		/// finishes.
		/// </summary>
		private void OnUpdateAvailable(object sender, EventArgs e)
		{
			// Show update dot on Ixterel tab
			Dispatcher.Invoke(() =>
			{
				if (_updateDot != null)
					_updateDot.Visibility = Visibility.Visible;

				// A dark orange background stays on the Ixterel button after the dot appears.
				if (_ixterelButton != null)
					_ixterelButton.Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x3A, 0x1C, 0x00));

				// Jumps straight to the Ixterel tab so the update is seen, which replaces any tab
				// that was open.
				_mainWindowViewModel.CurrentTab = (int)TabType.Ixterel;
			});
		}
		/// <summary>
		/// Numbers with no matching case, such as the 0 set by TimerTick, fall through without
		/// changing the content.
		/// </summary>
		public void DisplayTab(int tabNumber)
		{
			switch (tabNumber)
			{
				case (int)TabType.Ixterel: ShowIxterel(); break;
				case (int)TabType.Profile: ShowProfile(); break;
				case (int)TabType.Times: ShowTimes(); break;
				case (int)TabType.Challenges: ShowChallenges(); break;
				case (int)TabType.Events: ShowEvents(); break;
				case (int)TabType.Ranking: ShowRanking(); break;
				case (int)TabType.Race: ShowRace(); break;
				case (int)TabType.Community: ShowCommunity(); break;
				case (int)TabType.Stats: ShowStats(); break;
				case (int)TabType.Settings: ShowConfig(); break;
				case (int)TabType.TV: ShowTV(); break;
			}
		}

		/// <summary>
		/// No lazy creation is needed because Initialize creates the Ixterel tab.
		/// </summary>
		private void ShowIxterel()
		{
			_mainWindow.SetTabContent(_ixterelTab);
		}
		private void ShowProfile()
		{
			if (_profileTab == null)
			{
				_profileTab = new ProfileTab();
				_profileTab.Initialize(_userService);
			}
			_mainWindow.SetTabContent(_profileTab);
		}
		/// <summary>
		/// The session kind is checked on each display, so the same button shows either the series
		/// view or the league view.
		/// </summary>
		private void ShowTimes()
		{
			// Private session (hosted or league): show the league tab instead of the series tab.
			if (IsPrivateSession(_iracingSession.Kind))
			{
				ShowLeague();
				return;
			}

			if (_timesTab == null)
			{
				_timesTab = new TimesTab();
				_timesTab.Initialize(_iracingSession);
			}

			// Each display passes the latest user once one is loaded. Otherwise the tab keeps
			// whatever user it had.
			if (_userService.User != null)
			{
				_timesTab.SetUser(_userService.User, _userService.IracingUser);
			}

			_mainWindow.SetTabContent(_timesTab);
		}

		/// <summary>
		/// The tab is initialized once with the session info known at its first display. Later
		/// displays call only OnShown.
		/// </summary>
		private void ShowLeague()
		{
			if (_leagueTab == null)
			{
				_leagueTab = new LeagueTab();
				_leagueTab.SetUser(_userService.IracingUser);
				_leagueTab.Initialize(_iracingSession, _lastSessionInfo);
			}

			_mainWindow.SetTabContent(_leagueTab);
			_leagueTab.OnShown();
		}
		private void ShowChallenges()
		{
			if (_challengesTab == null)
			{
				_challengesTab = new ChallengesTab();
			}
			_mainWindow.SetTabContent(_challengesTab);
			// The id is 0 while no Ixterel user is loaded.
			_challengesTab.Show(HasSeriesChallenges, _userService.User?.IracingId ?? 0);
		}
		private void ShowEvents()
		{
			if (_eventsTab == null)
			{
				_eventsTab = new EventsTab();
			}

			_mainWindow.SetTabContent(_eventsTab);
			
			// The id is 0 when no iRacing user is loaded. Events are requested again on every
			// display.
			var iracingUserId = _userService.IracingUser?.Id ?? 0;
			_eventsTab.GetEvents(iracingUserId);
		}

		private void ShowRanking()
		{
			if (_rankingTab == null)
			{
				_rankingTab = new RankingTab();
			}

			if (_userService.User != null)
			{
				_rankingTab.SetUser(_userService.User, _userService.IracingUser);
			}

			// The ranking is requested again on every display, before the tab is placed on screen.
			_rankingTab.GetRanking();

			_mainWindow.SetTabContent(_rankingTab);
		}
		private void ShowRace()
		{
			if (_raceTab == null)
			{
				_raceTab = new RaceTab();
				_raceTab.Initialize(_iracingSession);
			}
			// Opening the Race tab counts as having seen the MVP notice, so its dot is cleared.
			SetMvpDot(false);
			_mainWindow.SetTabContent(_raceTab);
		}
		private void ShowCommunity()
		{
			if (_communityTab == null)
			{
				_communityTab = new CommunityTab();
				_communityTab.Initialize(_userService);
			}
			_mainWindow.SetTabContent(_communityTab);
			// The refresh is started without awaiting, so the tab appears before its data arrives.
			_ = _communityTab.RefreshAsync();
		}
		private void ShowStats()
		{

			if (_statsTab == null)
			{
				_statsTab = new StatsTab();
			}
			_mainWindow.SetTabContent(_statsTab);
			_statsTab.Show(_seriesId, HasSeriesChallenges);
		}
		private void ShowConfig()
		{
			if (_settingsTab == null)
			{
				// The DriverChanged handler is attached inside the creation branch, so it is
				// subscribed once. It forwards the chosen driver's id to the rival widget.
				_settingsTab = new SettingsTab(_mainWindowViewModel.Settings);
				_settingsTab.Initialize(_iracingSession);
				_settingsTab.DriverChanged += (_, userId) =>
				{
					_mainWindow.RivalWidgetControl.SetRival(userId);
				};
			}
			_mainWindow.SetTabContent(_settingsTab);
			// The driver list is refreshed on every display from the latest session info, which
			// may still be null.
			_settingsTab.RefreshDrivers(_lastSessionInfo);
		}
		private void ShowTV()
		{
			if (_tvTab == null)
			{
				_tvTab = new TvTab();
			}
			_mainWindow.SetTabContent(_tvTab);
		}
		/// <summary>
		/// Tabs not created yet are skipped here. They pick up the user when first shown, or
		/// through Initialize(_userService) for the profile and community tabs.
		/// </summary>
		private void OnUserLoaded(UserIxterel user, UserIracing irUser)
		{
			// The owner is set straight away on the calling thread; the update check is queued to
			// the UI thread because the Ixterel tab is UI.
			DriverNotesService.Instance.SetOwner(irUser.Id);
			// The update check is queued to the UI thread and is skipped if the Ixterel tab does
			// not exist yet.
			Dispatcher.BeginInvoke(async () =>
			{
				if (_ixterelTab != null)
				{
					await _ixterelTab.CheckForUpdatesAsync(irUser.Id);
				}
			});

			// Update tab contents with new user data
			_profileTab?.SetUser(user, irUser);
			
			// An existing ranking tab is refreshed immediately so it reflects the newly loaded
			// user.
			if (_rankingTab != null)
			{
				_rankingTab.SetUser(user, irUser);
				_rankingTab.GetRanking();
			}

			_timesTab?.SetUser(user, irUser);
			_leagueTab?.SetUser(irUser);

			GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized);
		}
	}
}
