/*
 * Hosts the clips panel: Initialize builds the view model from an iRacing session and binds it as
 * DataContext. The step log scrolls to its end whenever steps are added or replaced. The settings
 * button reloads the settings, then opens a modal settings window owned by the panel's window.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using EvsaZo.Providers;
using EvsaZo.ViewModels;

namespace EvsaZo.Views.Clips
{
    /// <summary>Panel de clips: estado, ajustes y log de pasos.</summary>
    public partial class ClipsPanel : UserControl
    {
        public ClipsViewModel ViewModel { get; private set; }

        public ClipsPanel()
        {
            InitializeComponent();
        }

        /// <summary>Crea el ViewModel (solo la primera vez).</summary>
        public void Initialize(IRacingSession iracingSession)
        {
            // Repeated calls keep the first view model, so a session passed later is ignored and
            // the scroll handler is never subscribed twice.
            if (ViewModel != null) return;
            ViewModel = new ClipsViewModel(iracingSession);
            DataContext = ViewModel;
            /* Autoscroll del log a la última línea */
            ViewModel.Steps.CollectionChanged += (_, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add ||
                    e.Action == NotifyCollectionChangedAction.Replace)
                    StepsScroll.ScrollToEnd();
            };
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // Before Initialize there is no view model, so the button does nothing.
            if (ViewModel == null) return;
            ViewModel.ReloadSettings();
            new ClipsSettingsWindow(ViewModel) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
    }
}
