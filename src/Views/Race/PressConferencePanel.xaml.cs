/*
 * Shows press-room statements on the race tab. It combines the press service, which holds
 * statements and write permission, with the voting service, used only for its HasRace flag.
 * Changes from either service, and typing in the box, rerun Update on the UI thread. Update picks
 * the hint, syncs the text box with the user's published statement, sets the publish and delete
 * buttons, and calls UpdateRefresh. UpdateRefresh polls every 20 seconds only while the panel is
 * visible and the press room is open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvsaZo.Localization;
using EvsaZo.Services;

namespace EvsaZo.Views.Race
{
    /// <summary>Panel de declaraciones de la sala de prensa (pestaña "Carrera").</summary>
    public partial class PressConferencePanel : UserControl
    {
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(20);

        private readonly PressConferenceService _press = PressConferenceService.Instance;
        private readonly MvpVotingService _race = MvpVotingService.Instance;
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// The last published text copied into the box. The box is overwritten only when the
        /// service's statement changes, so unsaved edits survive unrelated updates.
        /// </summary>
        private string? _loadedMine;

        public PressConferencePanel()
        {
            InitializeComponent();

            _refreshTimer = new DispatcherTimer { Interval = RefreshInterval };
            _refreshTimer.Tick += async (_, _) => await _press.RefreshAsync();

            _press.PropertyChanged += OnChanged;
            _race.PropertyChanged += OnChanged;
            IsVisibleChanged += (_, _) => UpdateRefresh();
            Update();
        }

        /// <summary>
        /// Both services share this handler, since either can change what the panel shows.
        /// </summary>
        private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (Dispatcher.CheckAccess()) Update();
            else Dispatcher.BeginInvoke((Action)Update);
        }

        private void UpdateRefresh()
        {
            if (IsVisible && _press.IsOpen)
            {
                if (!_refreshTimer.IsEnabled)
                {
                    _refreshTimer.Start();
                    _ = _press.RefreshAsync();
                }
            }
            else _refreshTimer.Stop();
        }

        private void Update()
        {
            bool open = _press.IsOpen;
            // The checks run in order: no race first, then closed, then write permission. So the
            // spectator text appears only when a race exists, the room is open and CanWrite is
            // false.
            HintText.Text = !_race.HasRace
                ? L.T("Las declaraciones se abren en las sesiones de carrera.")
                : !open
                    ? L.T("Al ver la bandera a cuadros, los pilotos podrán dejar aquí su declaración para la comunidad.")
                    : _press.CanWrite
                        ? L.T("¿Qué tal la carrera? Deja tu declaración (máx. 280 caracteres).")
                        : L.T("Como espectador puedes leer lo que dicen los pilotos.");

            WritePanel.Visibility = _press.CanWrite ? Visibility.Visible : Visibility.Collapsed;

            var mine = _press.Mine?.Text;
            if (mine != _loadedMine)
            {
                // The field is set before the box because assigning Text raises TextChanged, which
                // re-enters Update. That nested call then sees no change and does not reset the
                // box again.
                _loadedMine = mine;
                StatementBox.Text = mine ?? "";
            }
            PublishButton.Content = _press.IsBusy ? L.T("Publicando...")
                : mine == null ? L.T("🎤  Publicar") : L.T("🎤  Actualizar");
            // The box text is trimmed but the published text is not. For example, with "Hola"
            // published, typing "Hola " leaves the button disabled.
            PublishButton.IsEnabled = !_press.IsBusy && StatementBox.Text.Trim().Length > 0
                && StatementBox.Text.Trim() != (mine ?? "");
            DeleteButton.Visibility = mine == null ? Visibility.Collapsed : Visibility.Visible;
            DeleteButton.IsEnabled = !_press.IsBusy;
            // The counter shows the untrimmed length against the service's maximum.
            CounterText.Text = $"{StatementBox.Text.Length}/{PressConferenceService.MaxLength}";

            MessageText.Text = _press.Message;
            MessageText.Visibility = string.IsNullOrEmpty(_press.Message)
                ? Visibility.Collapsed : Visibility.Visible;

            // Missing results become an empty list, so the bindings and counts still work. When
            // the room is open, the empty text then shows.
            var statements = _press.Results?.Statements ?? new System.Collections.Generic.List<PressStatement>();
            StatementsList.ItemsSource = statements;
            StatementsList.Visibility = open && statements.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyText.Visibility = open && statements.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateRefresh();
        }

        /// <summary>
        /// Each keystroke reruns the full Update to refresh the counter and the publish button.
        /// </summary>
        private void StatementBox_TextChanged(object sender, TextChangedEventArgs e) => Update();

        private async void Publish_Click(object sender, RoutedEventArgs e)
            => await _press.PublishAsync(StatementBox.Text);

        private async void Delete_Click(object sender, RoutedEventArgs e)
            => await _press.DeleteAsync();
    }
}
