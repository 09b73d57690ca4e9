/*
 * Shows the public list of communities returned by CommunityService as cards built in code, and
 * uses Community.Builtin() when the fetch gives null or an empty list. Any user can open a request
 * form, pick a logo of at most CommunityService.MaxLogoBytes and send it. After a successful send
 * the form is cleared and the user's own requests reload. Admins, as reported by the UserService
 * user, see a requests button. Once an admin key is stored, they get a pending list where each
 * request can be approved or rejected, and while that panel is open each listed card also gets a
 * remove link. RefreshAsync redraws the list and then calls RefreshAdminAsync, and approve, reject
 * and remove all end in RefreshAsync so the cards and the pending count match the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvsaZo.Localization;
using EvsaZo.Services;
using Microsoft.Win32;

namespace EvsaZo.Views.TabContent
{
    // Comunidades (1.8.0): listado público que se sirve desde el backend.
    // Lo ve todo el mundo: cards con logo, descripción y redes. Cualquiera puede pedir
    // estar en el listado (formulario + logo de hasta 1 MB); los administradores ven y
    // resuelven las solicitudes pendientes. Si no llega nada, se muestra el que viene de serie.
    public partial class CommunityTab : UserControl
    {
        /// <summary>
        /// Shared by SetMessage and the remove link: red for failures, green for success or
        /// progress text.
        /// </summary>
        static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(255, 106, 106));
        static readonly Brush OkBrush = new SolidColorBrush(Color.FromRgb(0, 200, 100));

        readonly CommunityService _communities = new CommunityService();
        UserService _userService;
        string _logoPath;
        /// <summary>
        /// Last count given to SetAdminButton, or -1 when there is no admin key or the pending
        /// fetch failed.
        /// </summary>
        int _pending;

        public CommunityTab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Until this runs, _userService is null, so IsAdmin is false, UserId is 0 and UserName is
        /// empty.
        /// </summary>
        public void Initialize(UserService userService)
        {
            _userService = userService;
            // Queues RefreshAdminAsync on the control's dispatcher when the user loads, so the
            // admin button and panel change on the UI thread; the returned Task is not awaited.
            _userService.OnUserLoaded += (_, _) =>
                Dispatcher.BeginInvoke(new Func<System.Threading.Tasks.Task>(RefreshAdminAsync));
        }

        /// <summary>
        /// Null-safe at every step: with no service or no user loaded, these yield false, 0 and "".
        /// </summary>
        bool IsAdmin => _userService?.User?.IsAdmin ?? false;
        int UserId => _userService?.User?.IracingId ?? 0;
        string UserName => _userService?.IracingUser?.DisplayName ?? "";

        // ─────────────────────────────────── Listado ───────────────────────────────────

        public async System.Threading.Tasks.Task RefreshAsync()
        {
            // The list pattern is false for both null and Count 0, so a failed fetch and an empty
            // server list both show the builtin entries.
            List<Community> list = await _communities.GetCommunitiesAsync();

            // Sin red (o vacío): lo que viene de serie.
            List<Community> shown = list is { Count: > 0 } ? list : Community.Builtin();
            ShowCommunities(shown);

            // Runs after the cards are drawn. The admin state can change the button and pending
            // panel, but not the cards already built in this pass.
            await RefreshAdminAsync();
        }

        void ShowCommunities(List<Community> communities)
        {
            // The whole panel is rebuilt on every call, so earlier cards and their handlers are
            // dropped.
            CommunityCardsPanel.Children.Clear();

            for (int i = 0; i < communities.Count; i++)
            {
                Community c = communities[i];
                // Cards stack as one table: no top border, alternating backgrounds by even or odd
                // index, and only the last card gets rounded bottom corners.
                bool last = i == communities.Count - 1;
                var card = new Border
                {
                    Background = i % 2 == 0
                        ? new SolidColorBrush(Color.FromArgb(255, 16, 20, 34))
                        : new SolidColorBrush(Color.FromArgb(255, 20, 24, 40)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(64, 41, 141, 239)),
                    BorderThickness = new Thickness(1, 0, 1, 1),
                    CornerRadius = last ? new CornerRadius(0, 0, 8, 8) : new CornerRadius(0),
                    Padding = new Thickness(20, 14, 20, 14)
                };

                // Column 0 (64) holds the logo, column 1 takes the remaining width for the text,
                // and columns 2 to 5 (72 each) hold Discord, Twitch, YouTube and website.
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                for (int k = 0; k < 4; k++)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });

                FrameworkElement logo = Logo(c, 48);
                Grid.SetColumn(logo, 0);
                grid.Children.Add(logo);

                var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
                left.Children.Add(new TextBlock
                {
                    Text = c.Name, Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.Bold
                });
                if (!string.IsNullOrEmpty(c.Description))
                {
                    left.Children.Add(new TextBlock
                    {
                        Text = c.Description, Foreground = new SolidColorBrush(Color.FromRgb(128, 144, 170)),
                        FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
                    });
                }
                // The remove link appears only for admins with the requests panel open, and only
                // for entries with an Id. AdminButton_Click redraws the cards so this test is run
                // again when the panel toggles.
                if (IsAdmin && AdminPanel.Visibility == Visibility.Visible && !string.IsNullOrEmpty(c.Id))
                {
                    TextBlock remove = new TextBlock
                    {
                        Text = "✕ " + L.T("Quitar del listado"), FontSize = 11, Cursor = System.Windows.Input.Cursors.Hand,
                        Foreground = ErrorBrush, HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 4, 0, 0)
                    };
                    // c is declared inside the loop, so each handler captures its own community.
                    remove.MouseLeftButtonUp += async (_, _) => await RemoveAsync(c);
                    left.Children.Add(remove);
                }
                Grid.SetColumn(left, 1);
                grid.Children.Add(left);

                AddLink(grid, 2, c.Discord, "../../Images/discord_logo.png",
                        Color.FromRgb(88, 101, 242));
                AddLink(grid, 3, c.Twitch, "../../Images/twitch_logo.png",
                        Color.FromRgb(145, 70, 255));
                AddLink(grid, 4, c.Youtube, "../../Images/youtube_logo.png",
                        Color.FromRgb(255, 0, 0));
                // A null image path makes CreateSocialLink draw a globe emoji instead of a logo
                // image.
                AddLink(grid, 5, c.Website, null, Color.FromRgb(45, 137, 239));

                card.Child = grid;
                CommunityCardsPanel.Children.Add(card);
            }
        }

        /// <summary>
        /// Returns a sized image when the community has a LogoUri, or a round disc with the first
        /// letter of the name otherwise.
        /// </summary>
        static FrameworkElement Logo(Community c, double size)
        {
            Uri uri = c.LogoUri;
            if (uri != null)
            {
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = uri;
                    // Decodes at twice the display size for sharpness on high-DPI screens, for
                    // example 96 px wide for a 48 px card logo.
                    bmp.DecodePixelWidth = (int)(size * 2);
                    bmp.EndInit();
                    return new Image { Source = bmp, Width = size, Height = size,
                                       VerticalAlignment = VerticalAlignment.Center };
                }
                catch (Exception) { /* imagen corrupta: iniciales */ }
            }
            // Sin logo: un disco con los iniciales.
            return new Border
            {
                Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
                Background = new SolidColorBrush(Color.FromArgb(51, 45, 137, 239)),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = c.Name.Length > 0 ? c.Name.Substring(0, 1).ToUpperInvariant() : "?",
                    Foreground = Brushes.White, FontSize = size / 2.4, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
        }

        /// <summary>
        /// An empty or null url adds nothing, so that column stays blank instead of showing a dead
        /// button.
        /// </summary>
        static void AddLink(Grid grid, int column, string url, string imagePath, Color accent)
        {
            if (string.IsNullOrEmpty(url)) return;
            var link = CreateSocialLink(imagePath, url, accent);
            Grid.SetColumn(link, column);
            grid.Children.Add(link);
        }

        /// <summary>
        /// Wraps the icon in a 44x44 tile tinted with the accent colour. The background uses alpha
        /// 34 and the border uses alpha 85 of that colour. The url is shown as the tooltip.
        /// </summary>
        static Border CreateSocialLink(string imagePath, string url, Color accentColor)
        {
            FrameworkElement element;
            if (imagePath == null)
            {
                var tb = new TextBlock();
                tb.Text = "🌐";
                tb.FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji");
                tb.FontSize = 20;
                tb.HorizontalAlignment = HorizontalAlignment.Center;
                tb.VerticalAlignment = VerticalAlignment.Center;
                element = tb;
            }
            else
            {
                var img = new Image();
                img.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri(imagePath, UriKind.Relative));
                img.Width = 26;
                img.Height = 26;
                img.HorizontalAlignment = HorizontalAlignment.Center;
                img.VerticalAlignment = VerticalAlignment.Center;
                element = img;
            }

            var border = new Border()
            {
                Background = new SolidColorBrush(Color.FromArgb(34, accentColor.R, accentColor.G, accentColor.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(85, accentColor.R, accentColor.G, accentColor.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Width = 44,
                Height = 44,
                Child = element,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = url
            };

            border.MouseLeftButtonUp += (s, e) =>
            {
                // Opens only absolute http or https URLs; anything else, such as a bare name or
                // another scheme, does nothing on click.
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri target) &&
                    (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                {
                    // UseShellExecute hands the URL to the shell so the default browser opens it
                    // instead of trying to run it as a program.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
                }
            };

            return border;
        }

        // ─────────────────────────────────── Solicitud ───────────────────────────────────

        private async void RequestButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the form, and loads the user's own requests only when opening it.
            bool open = RequestPanel.Visibility != Visibility.Visible;
            RequestPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            if (open) await RefreshMyRequestsAsync();
        }

        private void ChooseLogo_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = L.T("Imágenes") + " (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp" };
            if (dialog.ShowDialog() != true) return;

            // Checks the size before accepting the file. A file that is too large leaves the
            // previously chosen _logoPath in place.
            if (new System.IO.FileInfo(dialog.FileName).Length > CommunityService.MaxLogoBytes)
            {
                SetMessage(RequestMessage, L.T("El logo tiene que ser una imagen de hasta 1 MB."), ok: false);
                return;
            }

            _logoPath = dialog.FileName;
            LogoName.Text = System.IO.Path.GetFileName(_logoPath);
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(_logoPath);
                bmp.DecodePixelWidth = 80;
                // OnLoad reads the whole image during EndInit, so the file is not held open
                // afterwards. The preview is decoded at 80 px wide.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                LogoPreview.Source = bmp;
            }
            catch (Exception) { LogoPreview.Source = null; }
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled until the service answers, which blocks double submits
            // while the request is in flight.
            SendButton.IsEnabled = false;
            SetMessage(RequestMessage, L.T("Enviando..."), ok: true);

            // The fields go to the service as typed; checking them is left to SendRequestAsync,
            // whose message is shown for both outcomes.
            var form = new CommunityRequestForm(
                NameBox.Text, DescriptionBox.Text, DiscordBox.Text, TwitchBox.Text,
                YoutubeBox.Text, WebsiteBox.Text, ContactBox.Text, _logoPath);

            CommunityResult result = await _communities.SendRequestAsync(form, UserId, UserName);

            SendButton.IsEnabled = true;
            SetMessage(RequestMessage, result.Message, result.Ok);
            // On failure the form keeps its contents so the user can correct them and send again.
            if (!result.Ok) return;

            foreach (TextBox tb in new[] { NameBox, DescriptionBox, DiscordBox, TwitchBox, YoutubeBox, WebsiteBox, ContactBox })
                tb.Text = "";
            _logoPath = null;
            LogoName.Text = "";
            LogoPreview.Source = null;
            await RefreshMyRequestsAsync();
            // Also refreshes admin state, so an admin who sends a request sees it in the pending
            // count.
            await RefreshAdminAsync();
        }

        async System.Threading.Tasks.Task RefreshMyRequestsAsync()
        {
            List<Community> mine = await _communities.GetMyRequestsAsync(UserId);
            MyRequestsList.ItemsSource = mine;
            // The "my requests" section is hidden when the user has none.
            MyRequestsPanel.Visibility = mine.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ─────────────────────────────────── Administración ───────────────────────────────────

        async System.Threading.Tasks.Task RefreshAdminAsync()
        {
            // Three outcomes: non-admins see no admin UI; admins without a stored key get the key
            // entry; admins with a key get the pending fetch.
            AdminButton.Visibility = IsAdmin ? Visibility.Visible : Visibility.Collapsed;
            if (!IsAdmin)
            {
                AdminPanel.Visibility = Visibility.Collapsed;
                return;
            }

            KeyPanel.Visibility = CommunityService.HasAdminKey ? Visibility.Collapsed : Visibility.Visible;
            ForgetKeyButton.Visibility = CommunityService.HasAdminKey ? Visibility.Visible : Visibility.Collapsed;
            if (!CommunityService.HasAdminKey)
            {
                // -1 gives the plain button label, and the list and message are cleared so nothing
                // stale is shown without a key.
                SetAdminButton(-1);
                PendingList.Items.Clear();
                AdminMessage.Text = "";
                return;
            }

            var (pending, result) = await _communities.GetPendingAsync();
            if (!result.Ok)
            {
                SetMessage(AdminMessage, result.Message, ok: false);
                // On an unauthorized reply the key panel reopens while the key stays stored, so
                // the forget button remains visible alongside it.
                if (result.Unauthorized) KeyPanel.Visibility = Visibility.Visible;
                SetAdminButton(-1);
                return;
            }

            SetAdminButton(pending.Count);
            // An empty message for a non-empty list clears any earlier error.
            SetMessage(AdminMessage, pending.Count == 0 ? L.T("No hay solicitudes pendientes.") : "", ok: true);
            PendingList.Items.Clear();
            foreach (Community r in pending)
                PendingList.Items.Add(PendingCard(r));
        }

        void SetAdminButton(int pending)
        {
            _pending = pending;
            // For example, 3 gives "🛡 Solicitudes (3)"; 0 and -1 both give the label without a
            // count.
            AdminButton.Content = pending > 0
                ? L.F("🛡 Solicitudes ({0})", pending)
                : L.T("🛡 Solicitudes");
        }

        private async void AdminButton_Click(object sender, RoutedEventArgs e)
        {
            bool open = AdminPanel.Visibility != Visibility.Visible;
            AdminPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            // ShowCommunities reads AdminPanel visibility to decide on remove links, so the cards
            // are redrawn after toggling; this also reruns RefreshAdminAsync.
            await RefreshAsync();   // la lista se refresca para que el botón "Quitar" salga o no
        }

        private async void SaveKey_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace key is ignored. The box is cleared after saving so the key
            // does not stay in the control.
            if (string.IsNullOrWhiteSpace(AdminKeyBox.Password)) return;
            CommunityService.SaveAdminKey(AdminKeyBox.Password);
            AdminKeyBox.Clear();
            await RefreshAdminAsync();
        }

        private async void ForgetKey_Click(object sender, RoutedEventArgs e)
        {
            CommunityService.ForgetAdminKey();
            await RefreshAdminAsync();
        }

        /// <summary>
        /// Builds one pending request: logo in column 0, and details plus approve, reject and
        /// reason controls in column 1.
        /// </summary>
        Border PendingCard(Community r)
        {
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            FrameworkElement logo = Logo(r, 44);
            logo.VerticalAlignment = VerticalAlignment.Top;
            grid.Children.Add(logo);

            var info = new StackPanel();
            Grid.SetColumn(info, 1);
            info.Children.Add(new TextBlock
            {
                Text = r.Name, Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.Bold
            });
            var gray = new SolidColorBrush(Color.FromRgb(204, 204, 204));
            // Skips empty text, so missing fields add no blank rows. The links line is omitted
            // when all four links are empty, and the requester line is always added.
            void AddLine(string text)
            {
                if (string.IsNullOrEmpty(text)) return;
                info.Children.Add(new TextBlock { Text = text, Foreground = gray, FontSize = 12,
                                                  TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            }
            AddLine(r.Description);
            AddLine(string.Join("   ", new[] { r.Discord, r.Twitch, r.Youtube, r.Website }.Where(s => !string.IsNullOrEmpty(s))));
            AddLine(L.F("Pedida por {0} ({1})", r.RequesterName, r.RequesterId));
            if (!string.IsNullOrEmpty(r.Contact)) AddLine(L.F("Contacto: {0}", r.Contact));

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            var approve = new Button { Content = L.T("Aprobar"), Style = (Style)FindResource("ClipsPrimaryButton") };
            var reason = new TextBox
            {
                Style = (Style)FindResource("ClipsSmallInput"), Width = 260, MaxLength = 200,
                ToolTip = L.T("Motivo del rechazo (opcional, lo verá quien la pidió)")
            };
            var reject = new Button { Content = L.T("Rechazar"), Style = (Style)FindResource("ClipsButton") };
            // Approve sends an empty reason. Reject reads this card's own reason box when clicked,
            // not when the card is built.
            approve.Click += async (a, b) => await ReviewAsync(r, approve: true, "");
            reject.Click += async (a, b) => await ReviewAsync(r, approve: false, reason.Text);
            actions.Children.Add(approve);
            actions.Children.Add(reject);
            actions.Children.Add(new TextBlock
            {
                Text = L.T("Motivo:"), Foreground = gray, FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 6, 0)
            });
            actions.Children.Add(reason);
            info.Children.Add(actions);

            grid.Children.Add(info);

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Sends the approval or rejection for the request's Id; on failure the pending list is
        /// left as it was and only the error is shown.
        /// </summary>
        async System.Threading.Tasks.Task ReviewAsync(Community r, bool approve, string reason)
        {
            CommunityResult result = approve
                ? await _communities.ApproveAsync(r.Id)
                : await _communities.RejectAsync(r.Id, reason);

            if (!result.Ok)
            {
                SetMessage(AdminMessage, result.Message, ok: false);
                return;
            }

            // The success message is set after this refresh because RefreshAdminAsync overwrites
            // AdminMessage, and setting it earlier would lose it.
            await RefreshAsync();   // lista y pendientes con todo eso ya hecho en el servidor
            SetMessage(AdminMessage, approve
                ? L.F("«{0}» ya sale en el listado.", r.Name)
                : L.F("«{0}» rechazada.", r.Name), ok: true);
        }

        async System.Threading.Tasks.Task RemoveAsync(Community c)
        {
            // Any answer other than Yes cancels without calling the server.
            if (MessageBox.Show(L.F("¿Quitar «{0}» del listado?", c.Name), L.T("Comunidades"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            CommunityResult result = await _communities.RemoveAsync(c.Id);
            if (!result.Ok)
            {
                // The error is written to AdminMessage inside the admin panel, so the panel is
                // opened to make it visible.
                AdminPanel.Visibility = Visibility.Visible;
                SetMessage(AdminMessage, result.Message, ok: false);
                return;
            }
            await RefreshAsync();
        }

        /// <summary>
        /// ok chooses green over red for the text colour.
        /// </summary>
        static void SetMessage(TextBlock target, string text, bool ok)
        {
            target.Text = text;
            target.Foreground = ok ? OkBrush : ErrorBrush;
        }
    }
}
