/*
 * Shows a card for each community streamer who is live on Twitch right now. The list refreshes
 * every 60 seconds while the tab is visible and also on demand. RefreshAsync fetches
 * "communities/live", parses it into LiveStreams and passes the result to Show. Show clears the
 * panel, then either writes a single status message (failed query, server not configured, or
 * nobody live) or builds one card per stream. Each card has a thumbnail with a live badge and a
 * viewer-count badge, the name, the title and a details line, and a click opens the channel. A
 * _loading flag keeps refreshes from overlapping.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EvsaZo.Localization;
using EvsaZo.Models;
using EvsaZo.Services;

namespace EvsaZo.Views.TabContent
{
    // Pestaña "TV": los pilotos de la comunidad que están en directo en Twitch ahora
    // mismo, para apoyarles desde la propia app.
    public partial class TvTab : UserControl
    {
        /// <summary>
        /// These static brushes are shared by every card instead of being allocated per card.
        /// </summary>
        private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(128, 144, 170));
        private static readonly Brush Live = new SolidColorBrush(Color.FromRgb(233, 25, 22));
        private static readonly Brush Twitch = new SolidColorBrush(Color.FromRgb(145, 70, 255));

        private readonly IxterelApiService _api = new();
        /// <summary>
        /// The 60-second interval matches the minute granularity of the thumbnail cache key built
        /// in Card.
        /// </summary>
        private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(60) };
        private bool _loading;

        public TvTab()
        {
            InitializeComponent();
            _refresh.Tick += async (_, _) => await RefreshAsync();
            // Polling runs only while the tab is visible. Becoming visible triggers an immediate
            // refresh without waiting for the first tick, and hiding the tab stops the timer.
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible)
                {
                    _ = RefreshAsync();
                    _refresh.Start();
                }
                else
                {
                    _refresh.Stop();
                }
            };
        }

        /// <summary>Consulta los directos de la comunidad y pinta las tarjetas.</summary>
        public async Task RefreshAsync()
        {
            // The timer tick, the visibility change and the Refresh button can all call this
            // method. A call made while a fetch is still pending returns without doing anything.
            // The flag is read and written on the UI thread because the await resumes there.
            if (_loading)
            {
                return;
            }
            _loading = true;

            try
            {
                var raw = await _api.GetOrNullSafeAsync("communities/live");
                LiveStreams? live = null;
                // A null or empty response, or one starting with "Error:", is left as null. Show
                // then reports it as a failed query.
                if (!string.IsNullOrEmpty(raw) && !raw.StartsWith("Error:"))
                {
                    try
                    {
                        live = System.Text.Json.JsonSerializer.Deserialize<LiveStreams>(raw);
                    }
                    catch (System.Text.Json.JsonException)
                    {
                        // Si no se puede leer la respuesta, se pinta como "no se ha podido
                        // consultar" en vez de fingir que no hay nadie en directo.
                    }
                }
                Show(live);
            }
            finally
            {
                // The flag is cleared in finally so that an exception thrown in the fetch or in
                // Show does not block every later refresh.
                _loading = false;
            }
        }

        private void Show(LiveStreams? live)
        {
            // The panel is cleared before every branch so that cards from an earlier refresh never
            // stay beside a status message.
            StreamsPanel.Children.Clear();

            if (live == null)
            {
                SetStatus(L.T("No se ha podido consultar quién está en directo. Se volverá a intentar en un minuto."));
                return;
            }
            if (!live.Configured)
            {
                SetStatus(L.T("Los directos de Twitch todavía no están activados en el servidor de Ixterel."));
                return;
            }
            if (live.Streams.Count == 0)
            {
                SetStatus(L.T("Ahora mismo no hay nadie de la comunidad en directo. Pon tu canal de Twitch en tu perfil para salir aquí cuando emitas."));
                return;
            }

            StatusText.Visibility = Visibility.Collapsed;
            // One stream gets the singular text, and any other count goes through the formatted
            // plural, for example "3 en directo".
            LiveCount.Text = live.Streams.Count == 1
                ? L.T("1 en directo")
                : L.F("{0} en directo", live.Streams.Count);
            foreach (var stream in live.Streams)
            {
                StreamsPanel.Children.Add(Card(stream));
            }
        }

        private void SetStatus(string text)
        {
            LiveCount.Text = "";
            StatusText.Text = text;
            StatusText.Visibility = Visibility.Visible;
        }

        private FrameworkElement Card(LiveStream s)
        {
            var card = new Border
            {
                Width = 300,
                Margin = new Thickness(0, 0, 14, 14),
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x10, 0x14, 0x22)),
                BorderBrush = s.IRacing ? Twitch : new SolidColorBrush(Color.FromArgb(0x40, 0x29, 0x8D, 0xEF)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = L.F("Abrir {0} en Twitch", s.Url),
            };
            // The click passes the stream's Url to Open, which ignores anything that is not a
            // Twitch address.
            card.MouseLeftButtonUp += (_, _) => Open(s.Url);

            var panel = new StackPanel();

            // A height of 169 at a width of 300 gives roughly a 16:9 frame (300 × 9 / 16 =
            // 168.75). The dark border underneath shows whenever no image loads.
            var thumb = new Grid { Height = 169 };
            thumb.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(11, 16, 32)),
                CornerRadius = new CornerRadius(8, 8, 0, 0),
            });
            // A missing or relative thumbnail URL skips the image entirely and leaves just the
            // dark placeholder.
            if (Uri.TryCreate(s.Thumbnail, UriKind.Absolute, out var thumbUri))
            {
                try
                {
                    // Sin caché: cada minuto se pide con un valor distinto al anterior.
                    // Si no, WPF no re-descarga nunca la miniatura aunque Twitch ya
                    // tenga una nueva.
                    var img = new BitmapImage();
                    img.BeginInit();
                    // The key is the whole number of minutes in UtcNow.Ticks, so it changes once
                    // per minute. It is added with "&" when the URL already has a query and with
                    // "?" otherwise, so "…/a.jpg" becomes "…/a.jpg?t=N".
                    img.UriSource = new Uri(thumbUri + (thumbUri.Query.Length > 0 ? "&" : "?")
                        + "t=" + (DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute));
                    img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    img.EndInit();
                    thumb.Children.Add(new Image
                    {
                        Source = img,
                        Stretch = System.Windows.Media.Stretch.UniformToFill,
                    });
                }
                catch
                {
                    // Una miniatura que no carga no tumba la tarjeta.
                }
            }
            // The badges share the Grid cell with the image and are added after it, so they draw
            // on top. Left and right alignment put them in opposite top corners.
            thumb.Children.Add(Badge(L.T("● EN DIRECTO"), Live, HorizontalAlignment.Left));
            // The viewer count always uses es-ES grouping regardless of the UI culture, so 12345
            // shows as "12.345".
            thumb.Children.Add(Badge(L.F("👁 {0}", s.Viewers.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("es-ES"))),
                new SolidColorBrush(Color.FromArgb(0xB0, 0, 0, 0)), HorizontalAlignment.Right));
            panel.Children.Add(thumb);

            var body = new StackPanel { Margin = new Thickness(12, 10, 12, 12) };
            var nameLine = new StackPanel { Orientation = Orientation.Horizontal };
            nameLine.Children.Add(new TextBlock
            {
                Text = s.Name,
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
            });
            if (s.IsCommunity)
            {
                nameLine.Children.Add(new TextBlock
                {
                    Text = L.T("  · comunidad"),
                    Foreground = Muted,
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
            body.Children.Add(nameLine);
            body.Children.Add(new TextBlock
            {
                Text = s.Title,
                Foreground = new SolidColorBrush(Color.FromRgb(201, 209, 223)),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 3, 0, 0),
                ToolTip = s.Title,
            });
            // Uptime is computed once against the current UTC time when the card is built, so it
            // only advances when the next refresh rebuilds the cards.
            var uptime = LiveStream.Uptime(s.StartedAt, DateTime.UtcNow);
            body.Children.Add(new TextBlock
            {
                Text = string.Join("  ·  ", new[] { s.Game, uptime, "twitch.tv/" + s.Login }.Where(x => !string.IsNullOrEmpty(x))),
                Foreground = s.IRacing ? Twitch : Muted,
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            panel.Children.Add(body);
            card.Child = panel;
            return card;
        }

        /// <summary>
        /// Badges are aligned to the top and given an 8-unit margin so they sit inside the
        /// thumbnail corners.
        /// </summary>
        private static Border Badge(string text, Brush background, HorizontalAlignment align)
        {
            return new Border
            {
                Background = background,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(8),
                HorizontalAlignment = align,
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = text,
                    Foreground = Brushes.White,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                },
            };
        }

        /// <summary>Abre el canal en el navegador. Solo direcciones de Twitch.</summary>
        private static void Open(string url)
        {
            if (!url.StartsWith("https://twitch.tv/", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            try
            {
                // UseShellExecute is needed on .NET Core and later so that the URL goes to the
                // default browser rather than being run as an executable path.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // Sin navegador o URL raro: silencio.
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // This shares the _loading guard, so a click during a timed refresh does nothing.
            await RefreshAsync();
        }
    }
}
