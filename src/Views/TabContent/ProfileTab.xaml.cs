/*
 * Shows the loaded user's profile as a grid of label and editor rows and saves each edited field
 * back to the API. Initialize stores the API service and either fills the view at once or waits
 * for the UserService's OnUserLoaded event. SetUser rebuilds the rows on the dispatcher and then
 * starts loading the trophy and medal counts. Leaving an editor sends a one-field JSON PATCH to
 * users/{id}, and WarnIfNotSaved shows a warning when the reply starts with "Error:". Initialize
 * must run before any edit or image change, since the update and upload methods use the service it
 * stores with the null-forgiving operator.
 */
using EvsaZo.Localization;
using EvsaZo.Models;
using EvsaZo.Repositories;
using EvsaZo.Services;
using Microsoft.Win32;
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvsaZo.Views.TabContent
{
    /// <summary>
    /// Interaction logic for ProfileTab.xaml
    /// </summary>
    public partial class ProfileTab : UserControl
    {
        /// <summary>
        /// Set by Initialize; the update and upload methods read it with the null-forgiving
        /// operator, so calling them earlier throws.
        /// </summary>
        private IxterelApiService? _ixterelApiService;
        /// <summary>
        /// Profile record whose Id forms the PATCH and upload paths; while it is null the update
        /// paths end in "users/" with no id, and ChangeProfileImageAsync returns at once.
        /// </summary>
        private UserIxterel? user;
        private UserIracing? irUser;

        public ProfileTab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Created by Initialize, so a binding that reads it earlier finds null and has no command
        /// to run.
        /// </summary>
        public RelayCommand ChangeProfileImageCommand { get; private set; }

        /// <summary>
        /// Handles both loading orders: if the user data is already in, the view is filled now,
        /// otherwise SetUser runs when the service raises OnUserLoaded.
        /// </summary>
        public void Initialize(UserService userService)
        {
            _ixterelApiService = userService.ApiService;
            ChangeProfileImageCommand = new RelayCommand(ChangeProfileImage);
            
            if (userService.IsLoaded)
            {
                this.SetUser(userService.User!, userService.IracingUser!);
            }
            else
            {
                // The handler stays subscribed, so each later raise calls SetUser again; the row
                // clearing inside SetUser keeps those calls from duplicating fields.
                userService.OnUserLoaded += (ixterelUser, iracingUser) =>
                {
                    SetUser(ixterelUser, iracingUser);
                };
            }
        }

        /// <summary>
        /// Stores both records before building the view so the update methods use the new id; the
        /// view is built in Dispatcher.Invoke so the controls are touched on the UI thread
        /// whichever thread calls this.
        /// </summary>
        public void SetUser(UserIxterel user, UserIracing irUser)
        {
            this.user = user;
            this.irUser = irUser;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Datos del usuario
                var lblUser = (TextBlock)this.FindName("lblUser");
                // An Id of 123 shows as "#123 - " followed by the display name.
                lblUser.Text = $"#{irUser.Id} - {irUser.DisplayName}";
                var lblClubUser = (TextBlock)this.FindName("lblClubUser");
                lblClubUser.Text = $"[{irUser.ClubShortName}] - {irUser.ClubName}";
                var lblClanUser = (TextBlock)this.FindName("lblClanUser");
                lblClanUser.Text = irUser.ClanName ?? L.T("Sin equipo");
                // The rows of a previous SetUser are cleared first, so a new load replaces the
                // fields instead of adding them again.
                GridDatos.RowDefinitions.Clear();
                GridDatos.Children.Clear();
                // With no profile Id only the name, club and team lines are filled and the grid
                // stays empty; this return leaves only the Invoke lambda, so the counts load still
                // starts.
                if (user.Id == null)
                    return;
                // Imagen del usuario
                var img = (Image)this.FindName("ImgProfile");
                // The profile keeps only the picture's file name, which is appended to the
                // pictures path; with no picture the previous Source stays.
                if (user.PicUrl is not null)
                    img.Source = new BitmapImage(new Uri($"https://api.racing-community.example/pics/{user.PicUrl}"));

                // Datos del perfil
                SetDatos(L.T("Miembro desde"), new TextBlock { Text = irUser.MemberSince.ToString("dd/MM/yyyy") });
                // Each editor row passes a lost-focus callback that sends the current text, so
                // leaving a field saves it even when nothing changed; the member-since row above
                // passes none and stays read-only.
                SetDatos("City", new TextBox { Text = user.City ?? string.Empty }, control => { WarnIfNotSaved(UpdateCityDriver((control as TextBox)!.Text)); });
                // The stored date must be in dd/MM/yyyy form, since ParseExact throws on any
                // other; with no stored date no birth date row is added, so it cannot be set from
                // here.
                if (user.BirthDate != null)
                    SetDatos("BirthDate", new DatePicker { SelectedDate = DateTime.ParseExact(user.BirthDate, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), Margin = new Thickness(5, 2, 5, 2) }, control => 
                    { if (control is DatePicker datePicker && datePicker.SelectedDate.HasValue) WarnIfNotSaved(UpdateBirthDateDriver((datePicker.SelectedDate.Value))); });
                // Saving shows the mail icon whatever text was sent, while on load the icon
                // appears only for a non-empty address; the social rows below follow the same
                // pattern.
                SetDatos(L.T("Correo"), new TextBox { Text = user.Email ?? string.Empty }, control => { WarnIfNotSaved(UpdateCorreoDriver((control as TextBox)!.Text)); ImgCorreo.Visibility = Visibility.Visible; });
                if (user.Email != null && user.Email != string.Empty)
                    ImgCorreo.Visibility = Visibility.Visible;
                SetDatos("Discord", new TextBox { Text = user.Discord ?? string.Empty }, control => { WarnIfNotSaved(UpdateDiscordDriver((control as TextBox)!.Text)); ImgDiscord.Visibility = Visibility.Visible; });
                if (user.Discord != null && user.Discord != string.Empty)
                    ImgDiscord.Visibility = Visibility.Visible;
                SetDatos("Twitch", new TextBox { Text = user.Twitch ?? string.Empty }, control => { WarnIfNotSaved(UpdateTwitchDriver((control as TextBox)!.Text)); ImgTwitch.Visibility = Visibility.Visible; });
                if (user.Twitch != null && user.Twitch != string.Empty)
                    ImgTwitch.Visibility = Visibility.Visible;
                SetDatos("Youtube", new TextBox { Text = user.Youtube ?? string.Empty }, control => { WarnIfNotSaved(UpdateYoutubeDriver((control as TextBox)!.Text)); ImgYoutube.Visibility = Visibility.Visible; });
                if (user.Youtube != null && user.Youtube != string.Empty)
                    ImgYoutube.Visibility = Visibility.Visible;
                SetDatos("Instagram", new TextBox { Text = user.Instagram ?? string.Empty }, control => { WarnIfNotSaved(UpdateInstagramDriver((control as TextBox)!.Text)); ImgInstagram.Visibility = Visibility.Visible; });
                if (user.Instagram != null && user.Instagram != string.Empty)
                    ImgInstagram.Visibility = Visibility.Visible;
                SetDatos("X", new TextBox { Text = user.X ?? string.Empty }, control => { WarnIfNotSaved(UpdateXDriver((control as TextBox)!.Text)); ImgX.Visibility = Visibility.Visible; });
                if (user.X != null && user.X != string.Empty)
                    ImgX.Visibility = Visibility.Visible;
                SetDatos("Facebook", new TextBox { Text = user.Facebook ?? string.Empty }, control => { WarnIfNotSaved(UpdateFacebookDriver((control as TextBox)!.Text)); ImgFacebook.Visibility = Visibility.Visible; });
                if (user.Facebook != null && user.Facebook != string.Empty)
                    ImgFacebook.Visibility = Visibility.Visible;
                SetDatos("Tiktok", new TextBox { Text = user.Tiktok ?? string.Empty }, control => { WarnIfNotSaved(UpdateTiktokDriver((control as TextBox)!.Text)); ImgTikTok.Visibility = Visibility.Visible; });
                if (user.Tiktok != null && user.Tiktok != string.Empty)
                    ImgTikTok.Visibility = Visibility.Visible;
            });
            // Starts the counts request for the same Id shown in the header, after the rows have
            // been built.
            LoadVitrineAsync(irUser.Id);
        }

        /// <summary>
        /// Appends one row with the label in column 0 and the value control in column 1, so the
        /// order of the calls fixes the display order.
        /// </summary>
        private void SetDatos(string dato, FrameworkElement controlValor, Action<object>? onLostFocus = null)
        {
            var grid = (Grid)this.FindName("GridDatos");
            // The row count before adding is the index of the new row: with three rows present the
            // new pair goes in row 3.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TextBlock textBlockLabel = new TextBlock
            {
                Text = $"{dato}",
                Style = (Style)Application.Current.FindResource("ProfileDataLabelStyle")
            };
            Grid.SetRow(textBlockLabel, row);
            Grid.SetColumn(textBlockLabel, 0);
            grid.Children.Add(textBlockLabel);

            // Editors take their styles from application resources, and FindResource throws if a
            // key is missing; a TextBlock is styled inline as a read-only value.
            switch (controlValor)
            {
                case TextBox tb:
                    tb.Style = (Style)Application.Current.FindResource("ProfileDataTextBoxStyle");
                    break;
                case DatePicker dp:
                    dp.Style = (Style)Application.Current.FindResource("ProfileDataDatePickerStyle");
                    break;
                case TextBlock td:
                    td.Foreground = Brushes.White;
                    td.FontSize = 12;
                    td.VerticalAlignment = VerticalAlignment.Center;
                    td.Margin = new Thickness(0, 0, 0, 8);
                    break;
            }

            // The handler is wired even without a callback, in which case the null-conditional
            // call does nothing; the control itself is passed, so the callback reads its current
            // value.
            controlValor.LostFocus += (s, e) => onLostFocus?.Invoke(controlValor);

            Grid.SetRow(controlValor, row);
            Grid.SetColumn(controlValor, 1);
            grid.Children.Add(controlValor);
        }

        /// <summary>
        /// Builds a repository over the same API service on each call; when counts come back, the
        /// six showcase blocks are filled on the UI thread, and a null result leaves the previous
        /// numbers.
        /// </summary>
        private async Task LoadVitrineAsync(int custId)
        {
            var iRacingRepository = new IracingRepository(_ixterelApiService);
            var counts = await iRacingRepository.GetAchievementCounts(custId);

            if (counts is not null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    SetVitrinaText("TxtGoldCup", counts.TrophyGold);
                    SetVitrinaText("TxtGoldMedal", counts.Gold);
                    SetVitrinaText("TxtSilverCup", counts.TrophySilver);
                    SetVitrinaText("TxtSilverMedal", counts.Silver);
                    SetVitrinaText("TxtBronzeCup", counts.TrophyBronze);
                    SetVitrinaText("TxtBronzeMedal", counts.Bronze);
                });
            }
        }

        /// <summary>
        /// Does nothing when the name is missing or does not belong to a TextBlock.
        /// </summary>
        private void SetVitrinaText(string name, int value)
        {
            if (this.FindName(name) is TextBlock tb)
                tb.Text = value.ToString();
        }

        /// <summary>
        /// Métodos que guardan los cambios del driver
        /// </summary>
        private static string ProfilePayload(string field, string value)
            => System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string> { [field] = value });
 
        /// <summary>
        /// Awaits an update started by a lost-focus handler or the image upload and warns when the
        /// server did not take the change (the API reports failures as "Error: ...").
        /// </summary>
        private async void WarnIfNotSaved(Task<string> update)
        {
            // The check is case-sensitive and looks only at the start, so a reply such as "error:
            // x" raises no warning.
            if ((await update).StartsWith("Error:"))
                MessageBox.Show(L.T("No se pudo guardar el cambio. Inténtalo más tarde."), L.T("Perfil"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Each Update*Driver sends a single-key JSON object, for example {"city":"Madrid"}, as a
        /// PATCH to users/{id} and returns the raw reply text that WarnIfNotSaved inspects.
        /// </summary>
        public async Task<string> UpdateCityDriver(string city)
        {
            var payload = new StringContent(ProfilePayload("city", city), Encoding.UTF8, "application/json");
            return await _ixterelApiService!.PatchAsync($"users/{user?.Id}", payload);
        }

        public async Task<string> UpdateBirthDateDriver(DateTime birthdate)
        {
            // Uses the same dd/MM/yyyy form that SetUser parses, with the invariant culture so the
            // separator is always '/': 5 March 1990 is sent as "05/03/1990".
            var payload = new StringContent(ProfilePayload("birthdate", birthdate.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)), Encoding.UTF8, "application/json");
            return await _ixterelApiService!.PatchAsync($"users/{user?.Id}", payload);
        }
        
        public async Task<string> UpdateCorreoDriver(string email)
        {
            var payload = new StringContent(ProfilePayload("email", email), Encoding.UTF8, "application/json");
            return await _ixterelApiService!.PatchAsync($"users/{user?.Id}", payload);
        }
        
        public async Task<string> UpdateDiscordDriver(string discord)
        {
            var payload = new StringContent(ProfilePayload("discord", discord), Encoding.UTF8, "application/json");
            return await _ixterelApiService!.PatchAsync($"users/{user?.Id}", payload);
        }

        public async Task<string> UpdateTwitchDriver(string twitch)
        {
            var payload = new StringContent(ProfilePayload("twitch", twitch), Encoding.UTF8, "application/json");
            return await _ixterelApiService!.PatchAsync($"users/{user?.Id}", payload);
        }
        
        public async Task<string> UpdateYoutubeDriver(string youtube)
        {
            var payload = new StringContent(ProfilePayload("youtube", youtube), Encoding.UTF8, "application/json");
            return await _ixterelApiService!.PatchAsync($"users/{user?.Id}", payload);
        }
        
        public async Task<string> UpdateInstagramDriver(string instagram)
        {
            var payload = new StringContent(ProfilePayload("instagram", instagram), Encoding.UTF8, "application/json");
            return await _ixterelApiService!.PatchAsync($"users/{user?.Id}", payload);
        }
        
        /// <summary>
        /// The JSON key here is the single letter "x", matching the profile's X field.
        /// </summary>
        public async Task<string> UpdateXDriver(string x)
        {
            var payload = new StringContent(ProfilePayload("x", x), Encoding.UTF8, "application/json");
            return await _ixterelApiService!.PatchAsync($"users/{user?.Id}", payload);
        }

        public async Task<string> UpdateFacebookDriver(string facebook)
        {
            var payload = new StringContent(ProfilePayload("facebook", facebook), Encoding.UTF8, "application/json");
            return await _ixterelApiService!.PatchAsync($"users/{user?.Id}", payload);
        }
        
        public async Task<string> UpdateTiktokDriver(string tiktok)
        {
            var payload = new StringContent(ProfilePayload("tiktok", tiktok), Encoding.UTF8, "application/json");
            return await _ixterelApiService!.PatchAsync($"users/{user?.Id}", payload);
        }

        /// <summary>
        /// The async void wrapper lets an ICommand action start the upload; its exceptions are
        /// caught here and shown, so none escapes to the UI thread.
        /// </summary>
        private async void ChangeProfileImage(object parameter)
        {
            try
            {
                await ChangeProfileImageAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(L.F("No se pudo cambiar la imagen: {0}", ex.Message), L.T("Perfil"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Asks for a file, rejects it above 2 MB, shows it locally and then uploads it as
        /// multipart form data; cancelling the dialog ends the method without changes.
        /// </summary>
        private async Task ChangeProfileImageAsync()
        {
            if (user == null)
                return;

            var img = (Image)this.FindName("ImgProfile");

            // Seleccionar archivo
            var openFileDialog = new OpenFileDialog
            {
                Filter = L.T("Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif")
            };

            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                // Validar tamaño máximo (ej: 2 MB)
                FileInfo fi = new FileInfo(openFileDialog.FileName);
                // The limit is 2 * 1024 * 1024 = 2,097,152 bytes; a file of exactly that size
                // passes.
                if (fi.Length > 2 * 1024 * 1024)
                {
                    MessageBox.Show(L.T("La imagen no puede superar los 2 MB."), L.T("Archivo demasiado grande"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Mostrar en el control de forma local
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(openFileDialog.FileName);
                // OnLoad reads the whole file at EndInit, so the preview does not keep the file
                // open and the OpenRead below can read it.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                // The preview appears before the upload and stays even if the server rejects the
                // image.
                img.Source = bitmap;

                // The stream and the multipart content are disposed when the method ends, which is
                // after the awaited upload, so the request can still read them.
                using var fileStream = File.OpenRead(openFileDialog.FileName);

                // Construir multipart
                using var content = new MultipartFormDataContent();

                // Extensión y MIME type
                string ext = Path.GetExtension(openFileDialog.FileName).ToLower();
                // Picked from the lowercased extension, so "Photo.JPG" is sent as image/jpeg; any
                // other extension is sent as application/octet-stream.
                string mimeType = ext switch
                {
                    ".png" => "image/png",
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".bmp" => "image/bmp",
                    ".gif" => "image/gif",
                    _ => "application/octet-stream"
                };

                using var fileContent = new StreamContent(fileStream);
                fileContent.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue(mimeType);

                // "image" es el nombre que usará el backend
                content.Add(fileContent, "image", Path.GetFileName(openFileDialog.FileName));

                // Ruta en el backend
                string uploadPath = $"users/image/{user.Id}";

                // The same task goes to WarnIfNotSaved for the reply check and is awaited here, so
                // a failing request throws into the catch in ChangeProfileImage.
                var upload = _ixterelApiService!.PostAsync(uploadPath, content);
                WarnIfNotSaved(upload);
                await upload;
            }
        }
    }
}
