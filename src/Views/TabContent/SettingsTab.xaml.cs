/*
 * Backs a settings view bound to a SettingsViewModel and keeps its rival picker filled with three
 * dynamic targets followed by race drivers sorted by user name. Initialize has to run before
 * session updates reach the tab. After that, a change of series or subsession rebuilds the list,
 * and RefreshDrivers restores the dynamic targets and rebuilds too. Choosing a rival stores its
 * user id and raises DriverChanged. Each rebuild reselects that id if it is still listed. The
 * arrow buttons nudge the overlay position by one unit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvsaZo.ViewModels;
using EvsaZo.Providers;
using EvsaZo.Localization;
using EvsaZo.Views.Widgets;
using HerboldRacing;

namespace EvsaZo.Views.TabContent;

public partial class SettingsTab : UserControl
{
    public SettingsViewModel ViewModel { get; }
    private IRacingSession _iRacingProvider;

    private RaceDriver _selectedDriver;
    public RaceDriver SelectedDriver => _selectedDriver;

    /// <summary>
    /// Starts at the class-leader target, so the first rebuild selects that entry. Only the combo
    /// handler changes it, and SetDrivers reads it to restore the selection.
    /// </summary>
    private int _sessionRivalUserId = RivalTarget.ClassLeader;

    private int _userId = 0;
    /// <summary>
    /// OnSessionUpdated compares against these ids, so the driver list is rebuilt only when the
    /// series or subsession differs from the last one handled.
    /// </summary>
    private int _serieId = 0;
    private int _subsessionId = 0;

    private void cmbRival_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, such as while Drivers is being cleared, is ignored. This keeps the
        // stored id and stops DriverChanged firing without a driver.
        if (cmbRival.SelectedItem is not RaceDriver selectedDriver) return;
        _selectedDriver = selectedDriver;
        _sessionRivalUserId = selectedDriver.UserId;
        OnDriverChanged(selectedDriver.UserId);
    }

    public ObservableCollection<RaceDriver> Drivers { get; set; } = new();

    public SettingsTab(SettingsViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
        DataContext = ViewModel;
    }

    /// <summary>
    /// Until this subscription exists, the tab gets no session updates and the list is filled only
    /// through RefreshDrivers.
    /// </summary>
    public void Initialize(IRacingSession iRacingProvider)
    {
        _iRacingProvider = iRacingProvider;
        _iRacingProvider.OnSessionUpdated += OnSessionUpdated;
    }

    public void RefreshDrivers(IRacingSdkSessionInfo sessionInfo)
    {
        // Comprobar si alguno de los 3 rivales dinámicos ha cambiado
        bool isDynamicStale = Drivers.Take(DynamicRivals().Count).Select(d => d.UserId)
                                     .SequenceEqual(DynamicRivals().Select(d => d.UserId)) == false;

        // The first three user ids must match the dynamic ids in order. For an empty list, Take
        // gives nothing, SequenceEqual is false, and the targets get inserted.
        if (isDynamicStale)
        {
            // Solo refrescar los rivales dinámicos sin tocar la lista de pilotos
            Dispatcher.Invoke(() =>
            {
                var rivals = DynamicRivals();
                // ToList snapshots the matches so removing them does not change the collection
                // being enumerated. Inserting at indexes 0 to 2 then puts the targets back on top
                // in fixed order.
                foreach (var r in Drivers.Where(x => RivalTarget.IsDynamic(x.UserId)).ToList())
                    Drivers.Remove(r);
                for (int i = 0; i < rivals.Count; i++)
                    Drivers.Insert(i, rivals[i]);
                // Drivers[0] exists here because three entries were just inserted.
                if (cmbRival.SelectedItem == null)
                    cmbRival.SelectedItem = Drivers[0];
            });
        }

        if (sessionInfo?.DriverInfo?.Drivers == null) return;
        // Only an event type equal to RACE, ignoring case, leads to a rebuild.
        SetDrivers(sessionInfo.DriverInfo.Drivers, sessionInfo.WeekendInfo.EventType.ToUpper() == "RACE");
    }

    /// <summary>
    /// Builds a new list with localized names on each call. Comparisons elsewhere use only the user
    /// ids.
    /// </summary>
    private static List<RaceDriver> DynamicRivals() => new()
    {
        new RaceDriver { UserId = RivalTarget.ClassLeader, Name = L.T("🏎️  Líder de clase") },
        new RaceDriver { UserId = RivalTarget.CarAhead, Name = L.T("⬆️  Piloto de delante") },
        new RaceDriver { UserId = RivalTarget.CarBehind, Name = L.T("⬇️  Piloto de detrás") },
    };

    private void OnSessionUpdated(IRacingSdkSessionInfo sessionInfo)
    {
        if (_serieId != sessionInfo.WeekendInfo.SeriesID ||
            _subsessionId != sessionInfo.WeekendInfo.SubSessionID)
        {
            _userId = sessionInfo.DriverInfo.DriverUserID;
            _serieId = sessionInfo.WeekendInfo.SeriesID;
            _subsessionId = sessionInfo.WeekendInfo.SubSessionID;

            SetDrivers(sessionInfo.DriverInfo.Drivers,
                       sessionInfo.WeekendInfo.EventType.ToUpper() == "RACE");
        }
    }

    private void SetDrivers(List<IRacingSdkSessionInfo.DriverInfoModel.DriverModel> drivers, bool isRace)
    {
        if (!isRace) return;

        Dispatcher.Invoke(() =>
        {
            // Captured before clearing. The emptied combo's null selection leaves this field
            // alone, but reading it first keeps the order explicit.
            int prevUserId = _sessionRivalUserId;
            Drivers.Clear();

            // Objetivos dinámicos primero
            foreach (var objetivo in DynamicRivals())
                Drivers.Add(objetivo);

            foreach (var driver in drivers.OrderBy(o => o.UserName))
            {
                // Drivers with no user name are left out. IsConnected is true only when
                // IsSpectator is 0.
                if (!string.IsNullOrEmpty(driver.UserName))
                {
                    Drivers.Add(new RaceDriver
                    {
                        UserId = driver.UserID,
                        Name = driver.UserName,
                        IsConnected = driver.IsSpectator == 0
                    });
                }
            }

            // Restaurar selección previa si el piloto sigue en la sesión
            var target = Drivers.FirstOrDefault(d => d.UserId == prevUserId)
                      ?? Drivers.FirstOrDefault();
            // Queued at Loaded priority, so the assignment runs after the rebuild finishes. The
            // selection handler then raises DriverChanged with the target's id.
            Dispatcher.BeginInvoke(() => cmbRival.SelectedItem = target, DispatcherPriority.Loaded);
        });
    }

    /// <summary>
    /// Each click moves the overlay by exactly one unit, and nothing here limits the value.
    /// </summary>
    private void TopUp_Click(object sender, RoutedEventArgs e) => ViewModel.OverlayTop += 1;
    private void TopDown_Click(object sender, RoutedEventArgs e) => ViewModel.OverlayTop -= 1;
    private void LeftUp_Click(object sender, RoutedEventArgs e) => ViewModel.OverlayLeft += 1;
    private void LeftDown_Click(object sender, RoutedEventArgs e) => ViewModel.OverlayLeft -= 1;

    /// <summary>
    /// The id passed may be a dynamic target id rather than a real driver's user id.
    /// </summary>
    public event EventHandler<int> DriverChanged;

    private void OnDriverChanged(int userId) => DriverChanged?.Invoke(this, userId);
}
