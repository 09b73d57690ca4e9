/*
 * Shows a list of drivers with the user's private note and rating, plus an editor for whichever
 * driver is selected. Update builds the rows from the live session's candidates when there are
 * any, otherwise from every saved note, and it runs again on the UI dispatcher whenever either
 * service raises a change. Picking a row loads that driver's note into the editor. Save and Delete
 * act on the selected id through the notes service. _selectedId and _selectedName are the state
 * that links the selection to the editor and its buttons.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvsaZo.Localization;
using EvsaZo.Services;

namespace EvsaZo.Views.Race
{
    // Notas privadas y valoración ⭐/⚠ de los pilotos.
    //
    // La lista de arriba son los pilotos de tu sesión en directo o, si no hay sesión,
    // tus notas guardadas. Con el piloto seleccionado, abajo, el editor.
    public partial class DriverNotesPanel : UserControl
    {
        /// <summary>Una fila de la lista, ya formateada.</summary>
        public record Row(int UserId, string Name, string Title, string Preview, bool IsSelected)
        {
            /// <summary>Hay texto que mostrar; si no, la línea de abajo queda sin pintar.</summary>
            public bool HasPreview => Preview.Length > 0;
        }

        private readonly DriverNotesService _notes = DriverNotesService.Instance;
        private readonly MvpVotingService _race = MvpVotingService.Instance;
        private int? _selectedId;
        private string _selectedName = "";

        public DriverNotesPanel()
        {
            InitializeComponent();
            // Both handlers marshal through Dispatcher.BeginInvoke because Update touches
            // controls, which may only be changed on the UI thread.
            _notes.Changed += () => Dispatcher.BeginInvoke(Update);
            _race.PropertyChanged += (_, _) => Dispatcher.BeginInvoke(Update);
            Update();
        }

        private void Update()
        {
            var candidates = _race.Candidates;
            // Session candidates take priority. The saved notes are listed only when the session
            // has no candidates.
            var rows = candidates.Count > 0
                ? candidates.Select(c => MakeRow(c.UserId, c.Name)).ToList()
                : _notes.All.Select(n => MakeRow(n.DriverId, n.DriverName)).ToList();

            ListTitle.Text = candidates.Count > 0 ? L.T("Pilotos de esta sesión") : L.T("Tus notas");
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ListBorder.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Row is a record, so SequenceEqual compares the rows by value. ItemsSource is
            // replaced only when something visible changed, which avoids rebuilding the item
            // containers on every service event.
            if (DriversList.ItemsSource is not List<Row> previous || !previous.SequenceEqual(rows))
            {
                DriversList.ItemsSource = rows;
            }

            ChooseText.Visibility = _selectedId == null ? Visibility.Visible : Visibility.Collapsed;
            EditorPanel.Visibility = _selectedId == null ? Visibility.Collapsed : Visibility.Visible;
            // Delete is offered only for a selected driver who already has a stored note.
            DeleteButton.Visibility = _selectedId != null && _notes.Get(_selectedId.Value) != null
                ? Visibility.Visible : Visibility.Collapsed;
            // Any error the notes service reports is shown in red on each Update, including one
            // left over from a failed save or delete.
            if (_notes.LastError != null)
            {
                ShowStatus(_notes.LastError, true);
            }
        }

        private Row MakeRow(int userId, string name)
        {
            var note = _notes.Get(userId);
            var title = note == null ? name : $"{DriverRatings.Icon(note.Rating)}  {name}";
            // With no note the preview is empty, so HasPreview is false. A note that has a rating
            // but blank text shows the placeholder. Newlines become spaces to keep the preview on
            // one line, so "a\nb" shows as "a b".
            var preview = note == null ? "" :
                string.IsNullOrWhiteSpace(note.Text) ? L.T("Solo valoración") : note.Text.Replace('\n', ' ');
            return new Row(userId, name, title, preview, userId == _selectedId);
        }

        private void Driver_Checked(object sender, RoutedEventArgs e)
        {
            // Rechecking the row that is already selected returns early, which keeps unsaved
            // editor text from being overwritten by the stored note.
            if (sender is not FrameworkElement { DataContext: Row row } || row.UserId == _selectedId)
            {
                return;
            }
            _selectedId = row.UserId;
            _selectedName = row.Name;
            var note = _notes.Get(row.UserId);

            DriverName.Text = row.Name;
            NoteBox.Text = note?.Text ?? "";
            // An empty rating or no note at all selects the "none" option. Any other value leaves
            // all three options matching only their exact string.
            RatingNone.IsChecked = note == null || note.Rating == "";
            RatingClean.IsChecked = note?.Rating == "clean";
            RatingCareful.IsChecked = note?.Rating == "careful";
            StatusText.Text = note == null ? "" : L.F("Última edición: {0:dd/MM/yyyy HH:mm}", note.UpdatedAt.ToLocalTime());
            StatusText.Foreground = (Brush)FindResource("SuccessGreenBrush");
            // Update runs again so that IsSelected moves to the new row and the delete button
            // reflects this driver.
            Update();
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedId is not int id)
            {
                return;
            }
            // If more than one box were checked, "clean" wins over "careful". With neither
            // checked, the rating is the empty string.
            var rating = RatingClean.IsChecked == true ? "clean"
                       : RatingCareful.IsChecked == true ? "careful"
                       : "";
            // Saving needs at least a rating or some non-blank text. Otherwise nothing is sent and
            // a red hint appears.
            if (rating == "" && string.IsNullOrWhiteSpace(NoteBox.Text))
            {
                ShowStatus(L.T("Escribe algo o elige una valoración."), true);
                return;
            }
            await _notes.SaveAsync(id, _selectedName, rating, NoteBox.Text);
            if (_notes.LastError == null)
            {
                ShowStatus(L.T("✔ Nota guardada"), false);
            }
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedId is not int id)
            {
                return;
            }
            await _notes.DeleteAsync(id);
            // The editor is reset locally whether or not the delete succeeded.
            NoteBox.Text = "";
            RatingNone.IsChecked = true;
            // As on save, a failure shows no success message and leaves the service's LastError.
            if (_notes.LastError == null)
            {
                ShowStatus(L.T("Nota borrada"), false);
            }
        }

        private void ShowStatus(string text, bool error)
        {
            StatusText.Text = text;
            StatusText.Foreground = error
                ? new SolidColorBrush(Color.FromRgb(255, 106, 106))
                : (Brush)FindResource("SuccessGreenBrush");
        }
    }
}
