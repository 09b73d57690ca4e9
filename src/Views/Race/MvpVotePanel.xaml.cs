/*
 * Shows MVP voting for the race tab, driven by the shared voting service. Every property change
 * from that service reruns Update, moved onto the UI thread when needed. Update rebuilds all
 * visible state from the service plus the locally selected candidate. It ends by calling
 * UpdateRefresh, which runs a 20-second polling timer only while the panel is visible and voting
 * is open. Picking a candidate re-evaluates the vote button, and voting hands the selection to the
 * service, whose resulting changes come back through Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EvsaZo.Localization;
using EvsaZo.Services;

namespace EvsaZo.Views.Race
{
    /// <summary>Panel de votación del piloto MVP (pestaña "Carrera") + resultados en directo.</summary>
    public partial class MvpVotePanel : UserControl
    {
        /// <summary>
        /// Only this many leading entries of the results' vote list are bound to the results list.
        /// </summary>
        private const int ShownResults = 5;
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Orange border for the card while voting is open and the user has not voted yet.
        /// </summary>
        private static readonly Brush PendingBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x6A, 0x00));

        private readonly MvpVotingService _voting = MvpVotingService.Instance;
        private readonly DispatcherTimer _refreshTimer;
        private MvpCandidate? _selected;
        /// <summary>
        /// The candidate list last bound, compared by reference, so only a new list instance resets
        /// the selection.
        /// </summary>
        private IReadOnlyList<MvpCandidate> _shownCandidates;

        public MvpVotePanel()
        {
            InitializeComponent();

            _refreshTimer = new DispatcherTimer { Interval = RefreshInterval };
            // Each tick awaits a refresh; the property changes that follow drive Update.
            _refreshTimer.Tick += async (_, _) => await _voting.RefreshAsync();

            _voting.PropertyChanged += Voting_PropertyChanged;
            IsVisibleChanged += (_, _) => UpdateRefresh();
            Update();
        }

        private void Voting_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Update touches UI elements, so calls arriving off the dispatcher thread are queued
            // with BeginInvoke rather than run directly.
            if (Dispatcher.CheckAccess()) Update();
            else Dispatcher.BeginInvoke((Action)Update);
        }

        private void UpdateRefresh()
        {
            if (IsVisible && _voting.IsOpen)
            {
                // Update calls this on every change, so the guard stops the timer from restarting
                // and an extra fetch from firing each time. On start, one refresh runs without
                // awaiting, so data arrives without waiting the first 20 seconds.
                if (!_refreshTimer.IsEnabled)
                {
                    _refreshTimer.Start();
                    _ = _voting.RefreshAsync();
                }
            }
            else _refreshTimer.Stop();
        }

        private void Update()
        {
            bool open = _voting.IsOpen;
            WaitingText.Text = _voting.HasRace
                ? L.T("Se abrirá al ver la bandera a cuadros. Podrán votar todos, también los espectadores.")
                : L.T("La votación se abre en las sesiones de carrera.");
            WaitingText.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
            VotePanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;

            // A new list instance may not contain the old pick, so the selection is cleared and
            // the list rebound. The same instance leaves the user's choice intact.
            if (!ReferenceEquals(_shownCandidates, _voting.Candidates))
            {
                _shownCandidates = _voting.Candidates;
                _selected = null;
                CandidatesList.ItemsSource = _voting.Candidates;
            }

            var mine = _voting.Results?.MyVote;
            /* Aviso de "todavía no has votado", visible hasta el cierre */
            if (open && mine == null)
            {
                Card.BorderBrush = PendingBrush;
                Card.BorderThickness = new Thickness(2);
            }
            else
            {
                // ClearValue drops the local values, so the border falls back to its style or
                // default instead of a fixed value.
                Card.ClearValue(Border.BorderBrushProperty);
                Card.ClearValue(Border.BorderThicknessProperty);
            }
            MyVoteText.Text = mine is null ? "" : L.F("✔ Tu voto: {0}", mine.DriverName);
            MyVoteText.Visibility = mine is null ? Visibility.Collapsed : Visibility.Visible;
            ChooseText.Text = mine is null
                ? L.T("Elige al mejor piloto de la carrera")
                : L.T("¿Cambias tu voto?");
            VoteButton.Content = _voting.IsBusy ? L.T("Enviando...")
                : mine is null ? L.T("🗳  Votar") : L.T("🗳  Cambiar voto");
            // The button is enabled only when the service is idle, a candidate is chosen and that
            // candidate differs from the current vote. For example, with a vote for driver 7 and
            // driver 7 selected, it stays disabled.
            VoteButton.IsEnabled = !_voting.IsBusy
                && _selected != null && _selected.UserId != mine?.DriverId;

            MessageText.Text = _voting.Message;
            MessageText.Visibility = string.IsNullOrEmpty(_voting.Message)
                ? Visibility.Collapsed : Visibility.Visible;

            var results = _voting.Results;
            // The panel is hidden when voting is closed, results are missing or there are zero
            // votes. The total text and the list still update whenever results exist.
            ResultsPanel.Visibility = open && results != null && results.TotalVotes > 0
                ? Visibility.Visible : Visibility.Collapsed;
            if (results != null)
            {
                // Exactly one vote uses the singular text; 0 or 2 or more use the plural format.
                TotalText.Text = results.TotalVotes == 1
                    ? L.T("1 voto hasta ahora")
                    : L.F("{0} votos hasta ahora", results.TotalVotes);
                ResultsList.ItemsSource = results.Votes.Take(ShownResults).ToList();
            }
            UpdateRefresh();
        }

        private void Candidate_Checked(object sender, RoutedEventArgs e)
        {
            // The candidate comes from the checked element's DataContext. Anything else yields
            // null, which disables the vote button.
            _selected = (sender as FrameworkElement)?.DataContext as MvpCandidate;
            Update();
        }

        private async void Vote_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected the click does nothing.
            if (_selected != null) await _voting.VoteAsync(_selected);
        }
    }
}
