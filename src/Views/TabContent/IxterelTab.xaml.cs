using EvsaZo.Localization;
using EvsaZo.Models;
using EvsaZo.Services;
using EvsaZo.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvsaZo.Views.TabContent
{
    public partial class IxterelTab : UserControl
    {
        private string currentVersion =
            System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString()
            ?? "0.0.0.0";

        private readonly string copyright =
            System.Reflection.Assembly.GetExecutingAssembly()
                .GetCustomAttribute<System.Reflection.AssemblyCopyrightAttribute>()?.Copyright;

        public event EventHandler UpdateAvailable;
        /// <summary>
        /// Replaced by every successful check, even when the version is not newer; the install
        /// handler takes its Url.
        /// </summary>
        private UpdateInfo latestClient;
        /// <summary>
        /// Last version already announced, so repeated checks for the same release neither reopen
        /// the panel nor raise UpdateAvailable again.
        /// </summary>
        private string _notifiedVersion;

        public IxterelTab()
        {
            InitializeComponent();

            lblVersion.Text = L.F("Versión: {0} - {1}", currentVersion, copyright);
            // The quick buttons only exist in the visual tree once the control is loaded.
            Loaded += (s, e) => AttachQuickButtonHandlers();

            btnInstallUpdate.Click += async (s, e) =>
            {
                if (latestClient == null) return;
                if (MessageBox.Show(L.T("¿Deseas actualizar a la última versión?"),
                                    L.T("Actualización"),
                                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    await DownloadAndInstallAsync(latestClient.Url);
                }
            };

            // Only swaps the panels back; _notifiedVersion keeps its value, so later checks for
            // the same version leave the panel hidden.
            lnkDismissUpdate.MouseDown += (s, e) =>
            {
                updatePanel.Visibility = Visibility.Collapsed;
                normalPanel.Visibility = Visibility.Visible;
            };
        }

        private void AttachQuickButtonHandlers()
        {
            // Botones rápidos del dashboard: navegan a otras pestañas sin
            // duplicar la lógica ya existente en MainWindow.
            var buttons = FindVisualChildren<Button>(this);
            foreach (var b in buttons)
            {
                if (b.Tag == null) continue;
                b.Click -= QuickButton_Click; // Loaded fires each time the tab is shown
                b.Click += QuickButton_Click;
            }
        }

        private void QuickButton_Click(object sender, RoutedEventArgs e)
        {
            // Buttons without a string Tag are ignored, and tags other than the three cases fall
            // through the switch with no effect.
            if (sender is not Button btn || btn.Tag is not string target) return;
            var parent = Window.GetWindow(this) as MainWindow;
            // When the control is not hosted in a MainWindow whose DataContext is
            // MainWindowViewModel, the click does nothing.
            var vm = parent?.DataContext as MainWindowViewModel;
            if (vm == null) return;
            switch (target)
            {
                case "Profile":   vm.SelectTabCommand.Execute(TabType.Profile);   break;
                case "Community": vm.SelectTabCommand.Execute(TabType.Community); break;
                case "Settings":  vm.SelectTabCommand.Execute(TabType.Settings);  break;
            }
        }

        public async Task CheckForUpdatesAsync(int custId = 0)
        {
            var api = new IxterelApiService();
            // Network, JSON or version-parse failures are swallowed by the catch below, leaving
            // both panels as they were.
            try
            {
                // For example, custId 42 gives "softclient/latestversion?custId=42"; zero or a
                // negative id sends no query.
                string suffix = custId > 0 ? $"?custId={custId}" : "";
                var response = await api.GetAsync($"softclient/latestversion{suffix}");

                latestClient = JsonConvert.DeserializeObject<UpdateInfo>(response);

                if (latestClient != null && new Version(latestClient.Version) > new Version(currentVersion))
                {
                    lblCurrentVersionUpdate.Text = "v" + currentVersion;
                    lblNewVersionUpdate.Text = latestClient.IsBeta
                        ? (string.IsNullOrWhiteSpace(latestClient.Label)
                            ? "v" + latestClient.Version + " BETA"
                            : "v" + latestClient.Label)
                        : "v" + latestClient.Version;
                    lblChangelog.Text = string.IsNullOrWhiteSpace(latestClient.Changelog)
                        ? L.T("Sin notas de cambios disponibles.")
                        : latestClient.Changelog;
                    lblReleaseDateUpdate.Text = L.F("Publicado el {0:dd/MM/yyyy}", latestClient.ReleaseDate);
                    if (_notifiedVersion != latestClient.Version)
                    {
                        _notifiedVersion = latestClient.Version;
                        normalPanel.Visibility = Visibility.Collapsed;
                        updatePanel.Visibility = Visibility.Visible;
                        UpdateAvailable?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task DownloadAndInstallAsync(string downloadUrl)
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // The extension comes from the absolute URL's path, so "/files/setup.msi?x=1" yields
            // ".msi"; with none it defaults to ".exe".
            string ext = Path.GetExtension(IxterelApiService.Absolute(downloadUrl).AbsolutePath);
            if (string.IsNullOrEmpty(ext)) ext = ".exe";
            // A fixed file name, so each download overwrites the one before.
            string tempFile = Path.Combine(folder, "EvsaZoUpdate" + ext);

            var api = new IxterelApiService();
            byte[] data = await api.GetBytesAsync(downloadUrl);

            if (data == null || data.Length == 0)
            {
                MessageBox.Show(L.T("No se pudo descargar la actualización. Inténtalo más tarde."),
                                L.T("Actualización"),
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            File.WriteAllBytes(tempFile, data);

            // Shell execution lets the OS open the file by its extension; the process then exits
            // at once without waiting for it.
            Process.Start(new ProcessStartInfo(tempFile) { UseShellExecute = true });
            Environment.Exit(0);
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// Depth-first walk that yields each matching node before its descendants and still
        /// descends into matches, so nested buttons are found too.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject obj) where T : DependencyObject
        {
            if (obj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
                {
                    var child = VisualTreeHelper.GetChild(obj, i);
                    if (child != null && child is T t)
                        yield return t;

                    foreach (var descendant in FindVisualChildren<T>(child))
                        yield return descendant;
                }
            }
        }
    }

    /// <summary>
    /// Built by Newtonsoft from the update endpoint's JSON; properties the response omits keep
    /// these defaults.
    /// </summary>
    public class UpdateInfo
    {
        public string Version { get; set; } = string.Empty;
        public DateTime ReleaseDate { get; set; }
        public string Changelog { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string Channel { get; set; } = "stable";
        /// <summary>
        /// Only "beta", in any casing, counts as beta; any other channel is shown as a regular
        /// release.
        /// </summary>
        public bool IsBeta => string.Equals(Channel, "beta", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Left null by default and read only for beta releases, where it replaces the version in
        /// the display.
        /// </summary>
        public string Label { get; set; }
    }
}
