/*
 * Fetches three JSON lists from a web API (all leagues, upcoming events and, when a customer id is
 * given, that user's league results) and shows each as a code-built table in one of three toggled
 * panels. GetEvents starts the requests together, refuses overlapping runs through _isLoading, and
 * for each usable response replaces the cached list and calls the matching Populate method. Each
 * Populate method clears its grid, then adds one Auto-height row per item and puts cells into
 * fixed column indexes through Place. The static helpers supply brushes, centered text, images
 * loaded from URLs, a car-name summary and clickable link glyphs that open http or https addresses
 * in the shell's default handler.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using EvsaZo.Models;
using EvsaZo.Services;
using EvsaZo.Localization;

namespace EvsaZo.Views.TabContent
{
    public partial class EventsTab : UserControl
    {
        /// <summary>
        /// One instance serves all three GETs; its string results count as failures when empty or
        /// prefixed with "Error:".
        /// </summary>
        private readonly IxterelApiService _ixterelApiService = new();
        /// <summary>
        /// Case-insensitive matching lets a JSON key like "leagueName" fill LeagueName.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// The three cached lists are replaced whole on each good response and read only by their
        /// Populate methods, so a failed refresh leaves the last shown data in place.
        /// </summary>
        private List<LeagueSummary> _leagues = new();
        private List<UpcomingEvent> _upcomingEvents = new();
        private List<UserLeagueParticipation> _myLeagues = new();
        /// <summary>
        /// Set and cleared only by GetEvents; the check and set run before the first await, so two
        /// calls from the same thread cannot both pass it.
        /// </summary>
        private bool _isLoading;

        public EventsTab() => InitializeComponent();

        /// <summary>
        /// A call made while another is still running returns at once and is not queued. A custId
        /// of 0 or less skips the user request and leaves My Leagues untouched. The Populate calls
        /// build WPF elements, so this is meant to be awaited on the UI thread, where the awaits
        /// resume.
        /// </summary>
        public async Task GetEvents(int custId = 0)
        {
            if (_isLoading) return;
            _isLoading = true;
            try
            {
                var leaguesTask = _ixterelApiService.GetAsync("iracing/leagues");
                var eventsTask  = _ixterelApiService.GetAsync("iracing/upcoming-events");
                // With no user, an already completed empty-string task keeps the Task.WhenAll call
                // uniform; its result is never read because of the custId check further down.
                var myLeaguesTask = custId > 0
                    ? _ixterelApiService.GetAsync($"iracing/leagues/user/{custId}")
                    : Task.FromResult(string.Empty);

                // If any request faults, this await throws into the outer catch, so no table is
                // updated in that run even when the other two requests succeeded; past this point
                // every .Result is already complete and does not block.
                await Task.WhenAll(leaguesTask, eventsTask, myLeaguesTask);

                // Each result is checked on its own, so one failed endpoint does not blank the
                // other tables. An empty body, one starting with "Error:" or malformed JSON keeps
                // the previous list and grid. A JSON null deserializes to an empty list and clears
                // that table.
                var leaguesResult = leaguesTask.Result;
                if (!string.IsNullOrEmpty(leaguesResult) && !leaguesResult.StartsWith("Error:"))
                {
                    try
                    {
                        _leagues = JsonSerializer.Deserialize<List<LeagueSummary>>(leaguesResult, _jsonOptions) ?? new();
                        PopulateLeagues();
                    }
                    catch (JsonException e)
                    {
                        AppLogger.Log("[EventsTab] Respuesta de ligas no válida: " + e.Message);
                    }
                }

                var eventsResult = eventsTask.Result;
                if (!string.IsNullOrEmpty(eventsResult) && !eventsResult.StartsWith("Error:"))
                {
                    try
                    {
                        _upcomingEvents = JsonSerializer.Deserialize<List<UpcomingEvent>>(eventsResult, _jsonOptions) ?? new();
                        PopulateUpcomingEvents();
                    }
                    catch (JsonException e)
                    {
                        AppLogger.Log("[EventsTab] Respuesta de eventos no válida: " + e.Message);
                    }
                }

                // Without a user id the My Leagues list and grid keep whatever an earlier call
                // with an id produced.
                if (custId > 0)
                {
                    var myLeaguesResult = myLeaguesTask.Result;
                    if (!string.IsNullOrEmpty(myLeaguesResult) && !myLeaguesResult.StartsWith("Error:"))
                    {
                        try
                        {
                            _myLeagues = JsonSerializer.Deserialize<List<UserLeagueParticipation>>(myLeaguesResult, _jsonOptions) ?? new();
                            PopulateMyLeagues();
                        }
                        catch (JsonException e)
                        {
                            AppLogger.Log("[EventsTab] Respuesta de mis ligas no válida: " + e.Message);
                        }
                    }
                }
            }
            catch (Exception) { }
            finally { _isLoading = false; }
        }

        // ── Tab navigation ────────────────────────────────────────────

        private void BtnTabLeagues_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can be raised while the XAML is still loading, before the panel fields are
            // assigned, so the handler does nothing until they exist.
            if (PanelLeagues == null) return;
            PanelLeagues.Visibility  = Visibility.Visible;
            PanelEvents.Visibility   = Visibility.Collapsed;
            PanelMyLeagues.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Same panel switch as the leagues handler, showing only the events panel.
        /// </summary>
        private void BtnTabEvents_Checked(object sender, RoutedEventArgs e)
        {
            if (PanelEvents == null) return;
            PanelLeagues.Visibility  = Visibility.Collapsed;
            PanelEvents.Visibility   = Visibility.Visible;
            PanelMyLeagues.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Same panel switch, showing only the user's leagues panel.
        /// </summary>
        private void BtnTabMyLeagues_Checked(object sender, RoutedEventArgs e)
        {
            if (PanelMyLeagues == null) return;
            PanelLeagues.Visibility  = Visibility.Collapsed;
            PanelEvents.Visibility   = Visibility.Collapsed;
            PanelMyLeagues.Visibility = Visibility.Visible;
        }

        // ── Populate Leagues ──────────────────────────────────────────

        private void PopulateLeagues()
        {
            // Clearing rows and children together makes every call a full rebuild; an empty or
            // null list ends with an empty grid. Column definitions are left as they are, and
            // cells address columns 0 to 4 by index.
            GridLeagues.RowDefinitions.Clear();
            GridLeagues.Children.Clear();
            if (_leagues == null || _leagues.Count == 0) return;

            var white  = Brushes.White;
            var muted  = Muted();
            var green  = Green();
            // r is the row index of the current item and always equals the number of rows added so
            // far.
            int r = 0;

            foreach (var league in _leagues)
            {
                // The row is added before any cell is placed so Place always targets an existing
                // row.
                GridLeagues.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // Col 0: logo
                if (!string.IsNullOrEmpty(league.SmallLogo))
                    TryAddImage(GridLeagues, league.SmallLogo, 28, r, 0, new Thickness(0, 6, 0, 6));

                // Col 1: name + season
                var namePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 8, 6) };
                namePanel.Children.Add(new TextBlock
                {
                    Text = league.LeagueName, Foreground = white,
                    FontSize = 13, FontWeight = FontWeights.SemiBold
                });
                if (!string.IsNullOrEmpty(league.SeasonName))
                    namePanel.Children.Add(new TextBlock
                    {
                        Text = league.SeasonName, Foreground = muted, FontSize = 11
                    });
                Place(GridLeagues, namePanel, r, 1);

                // Col 2: roster count
                Place(GridLeagues, CenteredText(league.RosterCount.ToString(), white, 13, FontWeights.Bold), r, 2);

                // Col 3: open/closed badge
                var open = league.Recruiting;
                // Alpha 26 of 255 is about 10% opacity for the open badge; 15 is about 6% for the
                // closed one.
                var openBg = open
                    ? new SolidColorBrush(Color.FromArgb(26, 76, 175, 80))   // 10% green
                    : new SolidColorBrush(Color.FromArgb(15, 128, 144, 170)); // dim
                var badge = new Border
                {
                    Background = openBg,
                    CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 3, 8, 3),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                badge.Child = new TextBlock
                {
                    Text = open ? L.T("ABIERTA") : L.T("CERRADA"), FontSize = 11, FontWeight = FontWeights.Bold,
                    Foreground = open ? green : muted
                };
                Place(GridLeagues, badge, r, 3);

                // Col 4: web links
                var linksPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Either link may be missing; the panel is placed even when empty so the column
                // layout stays the same.
                if (!string.IsNullOrEmpty(league.LeagueUrl))
                    linksPanel.Children.Add(WebLink("\uE8A7", league.LeagueUrl, L.T("Ver en iRacing")));
                if (!string.IsNullOrEmpty(league.Url))
                    linksPanel.Children.Add(WebLink("\uE946", league.Url, L.T("Web oficial")));
                Place(GridLeagues, linksPanel, r, 4);

                r++;
            }
        }

        // ── Populate Upcoming Events ──────────────────────────────────

        private void PopulateUpcomingEvents()
        {
            GridEvents.RowDefinitions.Clear();
            GridEvents.Children.Clear();
            if (_upcomingEvents == null || _upcomingEvents.Count == 0) return;

            var white  = Brushes.White;
            var muted  = Muted();
            var blue   = Blue();
            var green  = Green();
            // Orange is built once per call and shared by every "today" row; the purple status
            // brushes are created per row.
            var orange = new SolidColorBrush(Color.FromRgb(0xFF, 0xA0, 0x00));
            int r = 0;

            foreach (var ev in _upcomingEvents)
            {
                GridEvents.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // Only a status equal to "hoy", ignoring case, counts as today; every other value,
                // including null, gets the purple styling.
                bool isToday   = string.Equals(ev.Status, "hoy", StringComparison.OrdinalIgnoreCase);
                var  statusColor = isToday ? orange : new SolidColorBrush(Color.FromRgb(0xBA, 0x68, 0xC8));
                var  statusBg    = isToday
                    ? new SolidColorBrush(Color.FromArgb(51, 0xFF, 0xA0, 0x00))
                    : new SolidColorBrush(Color.FromArgb(34, 0xBA, 0x68, 0xC8));

                DateTime? launchLocal = null;
                // RoundtripKind keeps the kind from the string: a value ending in Z parses as UTC
                // and ToLocalTime shifts it, so 18:00Z shows as 20:00 on a UTC+2 machine, while a
                // value with no zone is also treated as UTC by ToLocalTime. An unparseable value
                // leaves launchLocal null.
                if (!string.IsNullOrEmpty(ev.LaunchAt) &&
                    DateTime.TryParse(ev.LaunchAt, null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var utc))
                    launchLocal = utc.ToLocalTime();

                // Col 0: status badge + time
                var timePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 8, 6) };
                timePanel.Children.Add(new Border
                {
                    Background = statusBg,
                    CornerRadius = new CornerRadius(3), Padding = new Thickness(5, 2, 5, 2),
                    HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 3),
                    Child = new TextBlock
                    {
                        Text = (isToday ? L.T("hoy") : ev.Status is null || string.Equals(ev.Status, "próximo", StringComparison.OrdinalIgnoreCase) ? L.T("próximo") : ev.Status).ToUpper(),
                        FontSize = 10, FontWeight = FontWeights.Bold, Foreground = statusColor
                    }
                });
                // Today rows show the relative label; other rows prefer the parsed launch time as
                // day/month and 24-hour time, then fall back to the relative label and finally to
                // an empty string.
                var timeStr = isToday ? (ev.TimeUntilLabel ?? "") : launchLocal?.ToString("dd/MM · HH:mm") ?? ev.TimeUntilLabel ?? "";
                timePanel.Children.Add(new TextBlock
                {
                    Text = timeStr,
                    Foreground = isToday ? statusColor : white,
                    FontSize = 11,
                    FontWeight = isToday ? FontWeights.Bold : FontWeights.Normal
                });
                Place(GridEvents, timePanel, r, 0);

                // Col 1: event name + season
                var namePanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 6, 8, 6)
                };
                // The logo is added before the name stack so it sits to the left of the event name
                // in the horizontal panel.
                if (!string.IsNullOrEmpty(ev.LeagueLogo))
                    TryAddToPanel(namePanel, ev.LeagueLogo, 22, new Thickness(0, 0, 8, 0));
                var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                nameStack.Children.Add(new TextBlock
                {
                    Text = ev.EventName, Foreground = white, FontSize = 13, FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                });
                if (!string.IsNullOrEmpty(ev.SeasonName))
                    nameStack.Children.Add(new TextBlock { Text = ev.SeasonName, Foreground = muted, FontSize = 11 });
                namePanel.Children.Add(nameStack);
                Place(GridEvents, namePanel, r, 1);

                // Col 2: circuit
                var circuitPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                circuitPanel.Children.Add(new TextBlock
                {
                    Text = ev.TrackName ?? "", Foreground = white, FontSize = 11,
                    TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap
                });
                if (!string.IsNullOrEmpty(ev.TrackConfig))
                    circuitPanel.Children.Add(new TextBlock { Text = ev.TrackConfig, Foreground = muted, FontSize = 10, TextAlignment = TextAlignment.Center });
                Place(GridEvents, circuitPanel, r, 2);

                // Col 3: cars
                var carsStr = FormatCarNames(ev.CarNames);
                Place(GridEvents, new TextBlock
                {
                    Text = carsStr, ToolTip = ev.CarNames, Foreground = muted,
                    VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = 11, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
                }, r, 3);

                // Col 4: drivers
                int? drivers = ev.RosterCount;
                // RosterCount is preferred; without it the comma-separated AllMembers entries that
                // are not blank are counted, so "a, b,,c" gives 3. When neither is present the
                // cell shows a muted "-".
                if (drivers == null && !string.IsNullOrEmpty(ev.AllMembers))
                    drivers = ev.AllMembers.Split(',').Count(n => !string.IsNullOrWhiteSpace(n));
                Place(GridEvents, CenteredText(drivers.HasValue ? drivers.Value.ToString() : "-", drivers.HasValue ? white : muted, 13, FontWeights.Bold), r, 4);

                // Col 5: lock icon
                Place(GridEvents, new TextBlock
                {
                    Text = ev.PasswordProtected ? "🔒" : "🔓",
                    Foreground = ev.PasswordProtected ? muted : green,
                    VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = 16
                }, r, 5);

                r++;
            }
        }

        // ── Populate My Leagues ───────────────────────────────────────

        private void PopulateMyLeagues()
        {
            GridMyLeagues.RowDefinitions.Clear();
            GridMyLeagues.Children.Clear();
            // Same full rebuild as the other grids; an empty or null list leaves the grid empty.
            if (_myLeagues == null || _myLeagues.Count == 0) return;

            var white  = Brushes.White;
            var muted  = Muted();
            var blue   = Blue();
            var green  = Green();
            // Gold marks first place and any podiums, and red marks high incidents and falling
            // iRating.
            var gold   = new SolidColorBrush(Color.FromRgb(0xFF, 0xD7, 0x00));
            var red    = new SolidColorBrush(Color.FromRgb(0xFF, 0x52, 0x52));
            int r = 0;

            foreach (var m in _myLeagues)
            {
                GridMyLeagues.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // Col 0: league info
                var infoPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 8, 6) };
                var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
                nameRow.Children.Add(new TextBlock
                {
                    Text = m.LeagueName, Foreground = white, FontSize = 13, FontWeight = FontWeights.SemiBold
                });
                // A small muted "FIN" badge follows the league name only when the season is not
                // active.
                if (!m.SeasonActive)
                    nameRow.Children.Add(new Border
                    {
                        Margin = new Thickness(6, 0, 0, 0),
                        Background = new SolidColorBrush(Color.FromArgb(26, 128, 144, 170)),
                        CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 1, 4, 1),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock { Text = L.T("FIN"), FontSize = 9, FontWeight = FontWeights.Bold, Foreground = muted }
                    });
                infoPanel.Children.Add(nameRow);
                infoPanel.Children.Add(new TextBlock { Text = m.SeasonName, Foreground = muted, FontSize = 11 });
                Place(GridMyLeagues, infoPanel, r, 0);

                // Col 1: position
                Place(GridMyLeagues, CenteredText(
                    m.ChampionshipPosition.HasValue ? $"#{m.ChampionshipPosition}" : "-",
                    m.ChampionshipPosition == 1 ? gold : white, 13, FontWeights.Bold), r, 1);

                // Col 2: points
                Place(GridMyLeagues, CenteredText(m.TotalPoints.ToString(), blue, 13, FontWeights.Bold), r, 2);

                // Col 3: races
                Place(GridMyLeagues, CenteredText(m.Races.ToString(), white, 12, FontWeights.Normal), r, 3);

                // Col 4: podiums
                bool hasPodiums = m.Podiums.HasValue && m.Podiums.Value > 0;
                Place(GridMyLeagues, CenteredText(
                    m.Podiums.HasValue ? m.Podiums.Value.ToString() : "-",
                    hasPodiums ? gold : muted, 12, FontWeights.Normal), r, 4);

                // Col 5: avg finish
                Place(GridMyLeagues, CenteredText(
                    m.AvgFinish.HasValue ? m.AvgFinish.Value.ToString("F1") : "-",
                    muted, 12, FontWeights.Normal), r, 5);

                // Col 6: avg incidents
                bool highInc = m.AvgIncidents.HasValue && m.AvgIncidents.Value > 5;
                Place(GridMyLeagues, CenteredText(
                    m.AvgIncidents.HasValue ? m.AvgIncidents.Value.ToString("F1") : "-",
                    highInc ? red : muted, 12, FontWeights.Normal), r, 6);

                // Col 7: iRating delta
                if (m.LastIrating.HasValue)
                {
                    var delta = m.IratingDelta;
                    var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                    col.Children.Add(new TextBlock
                    {
                        Text = m.LastIrating.Value.ToString(), Foreground = white,
                        FontSize = 12, FontWeight = FontWeights.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center
                    });
                    if (delta.HasValue && delta.Value != 0)
                    {
                        bool up = delta.Value > 0;
                        col.Children.Add(new TextBlock
                        {
                            Text = (up ? "+" : "") + delta.Value.ToString(),
                            Foreground = up ? green : red, FontSize = 10,
                            HorizontalAlignment = HorizontalAlignment.Center
                        });
                    }
                    Place(GridMyLeagues, col, r, 7);
                }
                else
                {
                    Place(GridMyLeagues, CenteredText("-", muted, 12, FontWeights.Normal), r, 7);
                }

                r++;
            }
        }

        // ── Helpers ───────────────────────────────────────────────────

        private static SolidColorBrush Muted() => new(Color.FromRgb(0x80, 0x90, 0xAA));
        private static SolidColorBrush Blue()  => new(Color.FromRgb(0x2D, 0x89, 0xEF));
        private static SolidColorBrush Green() => new(Color.FromRgb(0x4C, 0xAF, 0x50));

        /// <summary>
        /// The row and column attached properties are set before the element joins the grid; the
        /// caller must already have added the row it targets.
        /// </summary>
        private static void Place(Grid grid, UIElement el, int row, int col)
        {
            Grid.SetRow(el, row);
            Grid.SetColumn(el, col);
            grid.Children.Add(el);
        }

        /// <summary>
        /// Used for the single-value numeric cells, centered both ways in their grid cell.
        /// </summary>
        private static TextBlock CenteredText(string text, Brush fg, double size, FontWeight weight) => new()
        {
            Text = text, Foreground = fg,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = size, FontWeight = weight
        };

        /// <summary>
        /// Only errors raised while building the element are caught here, such as a relative or
        /// malformed URL rejected by new Uri, in which case no image is added.
        /// </summary>
        private static void TryAddImage(Grid grid, string url, int size, int row, int col, Thickness margin)
        {
            try
            {
                var img = new Image
                {
                    Source = new BitmapImage(new Uri(url)),
                    Width = size, Height = size,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = margin
                };
                Place(grid, img, row, col);
            }
            catch { }
        }

        /// <summary>
        /// Same as TryAddImage but appends to a panel, so the image's position comes from the order
        /// it is added.
        /// </summary>
        private static void TryAddToPanel(Panel panel, string url, int size, Thickness margin)
        {
            try
            {
                panel.Children.Add(new Image
                {
                    Source = new BitmapImage(new Uri(url)),
                    Width = size, Height = size,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = margin
                });
            }
            catch { }
        }

        /// <summary>
        /// Expects a bracketed list of quoted names. "['Car A', 'Car B']" loses its brackets,
        /// splits on "', '" into "'Car A" and "Car B'", and the Trim removes the leftover quotes
        /// and spaces, giving two names. A single name is returned as is; any other count,
        /// including 0 for "[]", is passed to L.F with "{0} coches". Unquoted text like "A, B" is
        /// not split and comes back as one name.
        /// </summary>
        private static string FormatCarNames(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // Inner items are joined with "', '" — split the full string directly
            var cars = raw.Trim()
                .TrimStart('[').TrimEnd(']')
                .Split(new[] { "', '" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim('\'', ' '))
                .Where(c => !string.IsNullOrEmpty(c))
                .ToList();
            return cars.Count == 1 ? cars[0] : L.F("{0} coches", cars.Count);
        }

        /// <summary>
        /// The glyph is drawn with the Segoe MDL2 Assets icon font; hover lowers opacity to 0.65
        /// and restores it on leave as a click cue.
        /// </summary>
        private static TextBlock WebLink(string glyph, string url, string tooltip)
        {
            var tb = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = Blue(),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = tooltip,
                Margin = new Thickness(4, 0, 4, 0)
            };
            tb.MouseEnter += (_, _) => tb.Opacity = 0.65;
            tb.MouseLeave += (_, _) => tb.Opacity = 1.0;
            tb.MouseLeftButtonUp += (_, _) =>
            {
                // Only absolute http or https URLs are opened, through the shell's default
                // handler; relative, malformed or other-scheme values such as file: make the click
                // do nothing.
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            };
            return tb;
        }
    }
}
