/*
 * Tracks which main-window tab is open, with 0 meaning none. SelectTabCommand and
 * UpdateSelectedTab both set CurrentTab, whose setter shows the body only for a tab above 0 and
 * raises TabSelected only when the value really changes; the constructor also builds the settings
 * view model over a new SettingsService.
 */
using System;
using System.Windows;

namespace EvsaZo.ViewModels
{
    using EvsaZo.Services;
    using EvsaZo.Models;

    public class MainWindowViewModel : ViewModelBase
    {
        private int _currentTab;
        private Visibility _bodyVisibility = Visibility.Collapsed;

        public event Action<int> TabSelected;

        public SettingsViewModel Settings { get; }

        public int CurrentTab
        {
            get => _currentTab;
            set
            {
                if (SetProperty(ref _currentTab, value, nameof(CurrentTab)))
                {
                    BodyVisibility = value > 0 ? Visibility.Visible : Visibility.Collapsed;
                    TabSelected?.Invoke(value);
                }
            }
        }

        public Visibility BodyVisibility
        {
            get => _bodyVisibility;
            private set => SetProperty(ref _bodyVisibility, value, nameof(BodyVisibility));
        }

        public RelayCommand SelectTabCommand { get; }

        public MainWindowViewModel()
        {
            SettingsService settingsService = new SettingsService();
            Settings = new SettingsViewModel(settingsService);
            SelectTabCommand = new RelayCommand(SelectTab);
        }

        public void UpdateSelectedTab(int tabNumber)
        {
            // Choosing the open tab again closes it: with tab 2 open, 2 yields 0 and collapses the
            // body, while 3 switches to 3.
            CurrentTab = CurrentTab == tabNumber ? 0 : tabNumber;
        }

        private void SelectTab(object parameter)
        {
            if (parameter is TabType tabType)
            {
                UpdateSelectedTab((int)tabType);
                return;
            }

            // Parameters of any other type are ignored.
            if (parameter is int tabNumber)
            {
                UpdateSelectedTab(tabNumber);
            }
        }
    }
}
