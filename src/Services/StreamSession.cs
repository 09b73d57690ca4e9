using System;
using System.Globalization;

namespace EvsaZo.Services
{
    /// <summary>
    /// Una sesión del día tal como la lee la plantilla OBS: se serializa entera en directo.json y en
    /// hoy.json. Key, Time, Type, Name, IsRace y Event quedan fijos desde la primera muestra; el
    /// resto se refresca en cada muestra.
    /// </summary>
    public sealed class StreamSession
    {
        /// <summary>SubSessionID y número de sesión, p. ej. "12345-2".</summary>
        public string Key { get; set; } = "";
        /// <summary>Hora local ("HH:mm") de la primera muestra.</summary>
        public string Time { get; set; } = "";
        public string Type { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsRace { get; set; }
        /// <summary>"Oficial", "Liga", "Hosted", "Test" o vacío.</summary>
        public string Event { get; set; } = "";

        public string Series { get; set; } = "";
        public string SeriesLogo { get; set; } = "";
        public string Track { get; set; } = "";
        public string TrackLogo { get; set; } = "";
        public string TrackMap { get; set; } = "";
        public string Car { get; set; } = "";
        public string CarLogo { get; set; } = "";
        public string CarClass { get; set; } = "";

        public int IRating { get; set; }
        /// <summary>Cambio estimado de iRating al acabar una carrera oficial; null sin estimación.</summary>
        public int? IRatingChange { get; set; }

        /// <summary>Vueltas de la sesión tal como las da el simulador ("20", "unlimited").</summary>
        public string TotalLaps { get; set; } = "";
        /// <summary>Hora de salida de la carrera ("HH:mm"); vacío mientras no se conoce.</summary>
        public string RaceStart { get; set; } = "";

        public int Drivers { get; set; }
        public int ClassDrivers { get; set; }
        public int Position { get; set; }
        public int ClassPosition { get; set; }
        public int Laps { get; set; }
        /// <summary>Segundos; 0 sin vuelta.</summary>
        public double BestLap { get; set; }
        public double LastLap { get; set; }
        public int Incidents { get; set; }
        /// <summary>Límite de incidentes; vacío sin límite.</summary>
        public string IncidentLimit { get; set; } = "";
        public bool Finished { get; set; }

        /// <summary>El de delante y el de detrás en la clase, con la distancia; null sin él.</summary>
        public StreamNeighbour? Ahead { get; set; }
        public StreamNeighbour? Behind { get; set; }

        public string BestLapText => LapText(BestLap);
        public string LastLapText => LapText(LastLap);

        // "1:23.456", redondeado al milisegundo; vacío sin vuelta.
        private static string LapText(double seconds) => seconds <= 0
            ? ""
            : TimeSpan.FromMilliseconds(Math.Round(seconds * 1000)).ToString(@"m\:ss\.fff", CultureInfo.InvariantCulture);
    }
}
