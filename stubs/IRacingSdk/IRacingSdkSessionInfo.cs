// Replacement for the iRacing SDK's session info model (not served by any registry here): the
// classes that the session YAML is parsed into, with the properties the project reads or sets.
// Property names are the YAML keys.
using System.Collections.Generic;

namespace HerboldRacing
{
    public class IRacingSdkSessionInfo
    {
        public WeekendInfoModel? WeekendInfo { get; set; }
        public SessionInfoModel? SessionInfo { get; set; }
        public QualifyResultsInfoModel? QualifyResultsInfo { get; set; }
        public CameraInfoModel? CameraInfo { get; set; }
        public DriverInfoModel? DriverInfo { get; set; }
        public SplitTimeInfoModel? SplitTimeInfo { get; set; }

        public class WeekendInfoModel
        {
            public string? TrackName { get; set; }
            public int TrackID { get; set; }
            public string? TrackLength { get; set; }
            public string? TrackDisplayName { get; set; }
            public string? TrackConfigName { get; set; }
            public int SeriesID { get; set; }
            public int SeasonID { get; set; }
            public int SessionID { get; set; }
            public int SubSessionID { get; set; }
            public int LeagueID { get; set; }
            public int Official { get; set; }
            public int RaceWeek { get; set; }
            public string? EventType { get; set; }
            public string? Category { get; set; }
            public string? SimMode { get; set; }
            public int TeamRacing { get; set; }
            public int NumCarClasses { get; set; }
            public string? TrackAirTemp { get; set; }
            public string? TrackPrecipitation { get; set; }
            public WeekendOptionsModel? WeekendOptions { get; set; }

            public class WeekendOptionsModel
            {
                public string? Date { get; set; }
                public string? IncidentLimit { get; set; }
            }
        }

        public class SessionInfoModel
        {
            public List<SessionModel>? Sessions { get; set; }

            public class SessionModel
            {
                public int SessionNum { get; set; }
                public string? SessionLaps { get; set; }
                public string? SessionTime { get; set; }
                public string? SessionType { get; set; }
                public string? SessionName { get; set; }
                public List<PositionModel>? ResultsPositions { get; set; }
                public int ResultsLapsComplete { get; set; }

                public class PositionModel
                {
                    public int Position { get; set; }
                    public int ClassPosition { get; set; }
                    public int CarIdx { get; set; }
                    public int Lap { get; set; }
                    public float Time { get; set; }
                    public int FastestLap { get; set; }
                    public float FastestTime { get; set; }
                    public float LastTime { get; set; }
                    public int LapsLed { get; set; }
                    public int LapsComplete { get; set; }
                    public int Incidents { get; set; }
                    public int ReasonOutId { get; set; }
                    public string? ReasonOutStr { get; set; }
                }
            }
        }

        public class QualifyResultsInfoModel
        {
            public List<ResultModel>? Results { get; set; }

            public class ResultModel
            {
                public int Position { get; set; }
                public int ClassPosition { get; set; }
                public int CarIdx { get; set; }
                public int FastestLap { get; set; }
                public float FastestTime { get; set; }
            }
        }

        public class CameraInfoModel
        {
            public List<GroupModel>? Groups { get; set; }

            public class GroupModel
            {
                public int GroupNum { get; set; }
                public string? GroupName { get; set; }
            }
        }

        public class DriverInfoModel
        {
            public int DriverCarIdx { get; set; }
            public int DriverUserID { get; set; }
            public float DriverCarEstLapTime { get; set; }
            public List<DriverModel>? Drivers { get; set; }

            public class DriverModel
            {
                public int CarIdx { get; set; }
                public string? UserName { get; set; }
                public string? AbbrevName { get; set; }
                public string? Initials { get; set; }
                public int UserID { get; set; }
                public int TeamID { get; set; }
                public string? TeamName { get; set; }
                public string? CarNumber { get; set; }
                public int CarNumberRaw { get; set; }
                public string? CarPath { get; set; }
                public int CarClassID { get; set; }
                public int CarID { get; set; }
                public string? CarScreenName { get; set; }
                public string? CarScreenNameShort { get; set; }
                public string? CarClassShortName { get; set; }
                public string? CarClassColor { get; set; }
                public float CarClassEstLapTime { get; set; }
                public int IRating { get; set; }
                public string? LicString { get; set; }
                public string? LicColor { get; set; }
                public int LicLevel { get; set; }
                public int LicSubLevel { get; set; }
                public int IsSpectator { get; set; }
                public int CarIsPaceCar { get; set; }
                public int CurDriverIncidentCount { get; set; }
                public int TeamIncidentCount { get; set; }
                public string? ClubName { get; set; }
                public string? DivisionName { get; set; }
                public string? FlairName { get; set; }
            }
        }

        public class SplitTimeInfoModel
        {
            public List<SectorModel>? Sectors { get; set; }

            public class SectorModel
            {
                public int SectorNum { get; set; }
                public float SectorStartPct { get; set; }
            }
        }
    }
}
