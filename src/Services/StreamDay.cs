using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace EvsaZo.Services
{
    /// <summary>
    /// El diario del día (hoy.json): las sesiones de hoy por clave y las medias de sus carreras.
    /// Sobrevive a un reinicio del programa mientras siga siendo el mismo día.
    /// </summary>
    public sealed class StreamDay
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
        };

        /// <summary>"yyyy-MM-dd".</summary>
        public string Date { get; set; } = "";

        public List<StreamSession> Sessions { get; set; } = new List<StreamSession>();

        /// <summary>Las medias de las carreras terminadas hoy.</summary>
        public StreamAverages Averages
        {
            get
            {
                List<StreamSession> races = Sessions.Where(s => s.IsRace && s.Finished).ToList();
                if (races.Count == 0)
                {
                    return new StreamAverages();
                }

                return new StreamAverages
                {
                    Races = races.Count,
                    AvgPosition = races.Average(s => s.ClassPosition > 0 ? s.ClassPosition : s.Position),
                    AvgIncidents = races.Average(s => s.Incidents),
                    IRatingChange = races.Sum(s => s.IRatingChange ?? 0),
                };
            }
        }

        /// <summary>El diario guardado si es del día de now; si no (o no lo hay), uno vacío de hoy.</summary>
        public static StreamDay LoadToday(string path, DateTime now)
        {
            string today = now.ToString("yyyy-MM-dd");
            if (File.Exists(path))
            {
                try
                {
                    StreamDay? saved = JsonSerializer.Deserialize<StreamDay>(File.ReadAllText(path), JsonOptions);
                    if (saved?.Date == today)
                    {
                        saved.Sessions ??= new List<StreamSession>();
                        return saved;
                    }
                }
                catch (JsonException ex)
                {
                    AppLogger.Log($"[Directo] hoy.json no se puede leer, se empieza el día de cero: {ex.Message}");
                }
            }

            return new StreamDay { Date = today };
        }

        /// <summary>La sesión de esa clave; si no está, la crea con create y la apunta.</summary>
        public StreamSession Get(string key, Func<StreamSession> create)
        {
            StreamSession? session = Sessions.FirstOrDefault(s => s.Key == key);
            if (session == null)
            {
                session = create();
                Sessions.Add(session);
            }

            return session;
        }

        /// <summary>El JSON de los ficheros del directo: camelCase e indentado.</summary>
        public static string ToJson(object value) => JsonSerializer.Serialize(value, JsonOptions);
    }

    /// <summary>Resumen de las carreras del día.</summary>
    public sealed class StreamAverages
    {
        public int Races { get; set; }
        public double AvgPosition { get; set; }
        public double AvgIncidents { get; set; }
        /// <summary>Suma de los cambios de iRating estimados.</summary>
        public int IRatingChange { get; set; }
    }
}
