using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvsaZo.Views.Widgets
{
    /// <summary>
    /// Base of the timing table's rows: the grid and the record strip bind to these properties and
    /// redraw when one of them changes.
    /// </summary>
    public abstract class TimingRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>Una fila de la tabla de tiempos: un piloto de la sesión.</summary>
    public class DriverTiming : TimingRow
    {
        private string _driverName = "";
        private string _status = "";
        private int _position;
        private int _classPosition;
        private string _stringPosition = "";
        private int _qualyPosition;
        private int _lapsCompleted;
        private int _lapsLed;
        private int _incidents;
        private int _currentLap;
        private int _lapsDown;
        private TimeSpan _gapLeader;
        private TimeSpan _interval;
        private TimeSpan _bestLapTime;
        private TimeSpan _lastLapTime;
        private TimeSpan _currentLapTime;
        private bool _isFastestLap;
        private string? _countryCode;

        public int CarIdx { get; set; }
        public int DriverUserId { get; set; }
        public string? CarName { get; set; }
        public string? TeamName { get; set; }
        public string? CarClassName { get; set; }
        public string? CarNumber { get; set; }
        public int IRating { get; set; }
        public string? LicString { get; set; }
        public string? LicColor { get; set; }
        public string? ClubName { get; set; }
        public int BestLapNumber { get; set; }

        /// <summary>One cell per track sector, in order (S1, S2, ...).</summary>
        public ObservableCollection<SectorTiming> Sectors { get; } = new ObservableCollection<SectorTiming>();

        public string DriverName { get => _driverName; set => Set(ref _driverName, value); }
        /// <summary>"En pista", "Fuera de pista", "En box", "Moviendose en box" or "Retirado".</summary>
        public string Status { get => _status; set => Set(ref _status, value); }
        public int Position { get => _position; set => Set(ref _position, value); }
        public int ClassPosition { get => _classPosition; set => Set(ref _classPosition, value); }
        public string StringPosition { get => _stringPosition; set => Set(ref _stringPosition, value); }
        public int QualyPosition { get => _qualyPosition; set => Set(ref _qualyPosition, value); }
        public int LapsCompleted { get => _lapsCompleted; set => Set(ref _lapsCompleted, value); }
        public int LapsLed { get => _lapsLed; set => Set(ref _lapsLed, value); }
        public int Incidents { get => _incidents; set => Set(ref _incidents, value); }
        public int CurrentLap { get => _currentLap; set => Set(ref _currentLap, value); }
        public int LapsDown { get => _lapsDown; set => Set(ref _lapsDown, value); }
        public TimeSpan GapLeader { get => _gapLeader; set => Set(ref _gapLeader, value); }
        /// <summary>Gap to the car just above in the same class.</summary>
        public TimeSpan Interval { get => _interval; set => Set(ref _interval, value); }
        public TimeSpan BestLapTime { get => _bestLapTime; set => Set(ref _bestLapTime, value); }
        public TimeSpan LastLapTime { get => _lastLapTime; set => Set(ref _lastLapTime, value); }
        public TimeSpan CurrentLapTime { get => _currentLapTime; set => Set(ref _currentLapTime, value); }
        /// <summary>Holds the fastest lap of its class.</summary>
        public bool IsFastestLap { get => _isFastestLap; set => Set(ref _isFastestLap, value); }
        public string? CountryCode { get => _countryCode; set => Set(ref _countryCode, value); }
    }

    /// <summary>Una celda de sector de un piloto.</summary>
    public class SectorTiming : TimingRow
    {
        private TimeSpan _time;
        private string _sectorStatus = "none";
        private bool _isFastestSector;

        /// <summary>1-based sector number.</summary>
        public int Index { get; set; }
        public TimeSpan Time { get => _time; set => Set(ref _time, value); }
        /// <summary>"none", "invalid", "slower" or "fastest" (personal best).</summary>
        public string SectorStatus { get => _sectorStatus; set => Set(ref _sectorStatus, value); }
        /// <summary>The best time of the driver's class in this sector.</summary>
        public bool IsFastestSector { get => _isFastestSector; set => Set(ref _isFastestSector, value); }
    }

    /// <summary>Sector timing state of one driver, kept by car index.</summary>
    public class DriverSectorTiming
    {
    }

    /// <summary>Una fila de récords de sector: la de una clase o la personal del usuario.</summary>
    public class SectorRecordRow : TimingRow
    {
        private string _className = "";

        public string ClassName { get => _className; set => Set(ref _className, value); }
        public bool IsPersonal { get; set; }
        /// <summary>One cell per sector and a last one with the theoretical lap.</summary>
        public ObservableCollection<SessionSectorRecord> Records { get; } = new ObservableCollection<SessionSectorRecord>();
    }

    /// <summary>Una celda de récord: el mejor tiempo de un sector (o la vuelta teórica) y de quién es.</summary>
    public class SessionSectorRecord : TimingRow
    {
        private string _label = "";
        private string _timeText = "--";
        private string _driverName = "";
        private bool _isTheoretical;

        public string Label { get => _label; set => Set(ref _label, value); }
        public string TimeText { get => _timeText; set => Set(ref _timeText, value); }
        public string DriverName { get => _driverName; set => Set(ref _driverName, value); }
        public bool IsTheoretical { get => _isTheoretical; set => Set(ref _isTheoretical, value); }
    }
}
