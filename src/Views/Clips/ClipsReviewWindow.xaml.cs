using System.Globalization;
using System.Windows;
using EvsaZo.Clips;

namespace EvsaZo.Views.Clips
{
    /// <summary>Revisión antes de grabar: qué momentos, si hay resumen y con qué título.</summary>
    public partial class ClipsReviewWindow : Window
    {
        private readonly List<Row> _rows;

        private ClipsReviewWindow(ClipReviewRequest request)
        {
            InitializeComponent();
            // A row starts ticked only when its event is among the preselected ones.
            _rows = request.Candidates.Select(e => new Row(e, request.Preselected.Contains(e))).ToList();
            CandidatesList.ItemsSource = _rows;
            SummaryCheck.IsChecked = request.CreateSummary;
            TitleBox.Text = string.Join(Environment.NewLine, request.TitleLines);
        }

        /// <summary>Muestra la revisión y espera; null si se cancela.</summary>
        public static ClipReviewResult? Ask(ClipReviewRequest request)
        {
            var window = new ClipsReviewWindow(request);
            // Closing the window without OK leaves ShowDialog false, so it counts as a cancel and
            // gives null.
            if (window.ShowDialog() != true) return null;
            // Splitting on '\n' and trimming also drops the '\r' that Environment.NewLine adds on
            // Windows. Blank lines are dropped, so an empty box gives an empty list.
            var lines = window.TitleBox.Text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            return new ClipReviewResult(window._rows.Where(r => r.IsChecked).Select(r => r.Event).ToList(),
                window.SummaryCheck.IsChecked == true, lines);
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>Un momento candidato con su casilla.</summary>
        private sealed class Row
        {
            public Row(ClipEvent e, bool isChecked)
            {
                Event = e;
                IsChecked = isChecked;
            }

            public ClipEvent Event { get; }
            public bool IsChecked { get; set; }
            /// <summary>
            /// F0 rounds the time, e.g. 83.6 shows as "84s". Invariant culture keeps the text the
            /// same in any locale.
            /// </summary>
            public string Text => string.Format(CultureInfo.InvariantCulture, "{0} · {1:F0}s · {2}",
                Event.SessionLabel, Event.Time, Event.Description);
        }
    }
}
