using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EvsaZo.Services
{
    /// <summary>La hora real de salida de la carrera, a partir de los tiempos de las sesiones del evento.</summary>
    public static class StreamSchedule
    {
        /// <summary>
        /// En la carrera, la hora a la que empezó su sesión; antes, lo que queda de la sesión actual
        /// más lo que duran las que faltan hasta la carrera. null sin carrera por delante o con una
        /// sesión de duración ilimitada en medio.
        /// </summary>
        /// <param name="sessions">Número, tipo y duración ("600.0000 sec") de cada sesión.</param>
        public static DateTime? RaceStart(DateTime now, int sessionNum, double sessionTime, double sessionTimeRemain,
            IEnumerable<(int Num, string Type, string Time)> sessions)
        {
            List<(int Num, string Type, string Time)> list = sessions.OrderBy(s => s.Num).ToList();
            int race = list.FindIndex(s => s.Num >= sessionNum && s.Type.Contains("race", StringComparison.OrdinalIgnoreCase));
            if (race < 0)
            {
                return null;
            }

            if (list[race].Num == sessionNum)
            {
                return now - TimeSpan.FromSeconds(sessionTime);
            }

            double seconds = sessionTimeRemain;
            foreach ((int num, string _, string time) in list.Where(s => s.Num >= sessionNum && s.Num < list[race].Num))
            {
                if (!TryParseSeconds(time, out double length))
                {
                    return null;
                }

                // La sesión actual cuenta solo por lo que le queda.
                if (num > sessionNum)
                {
                    seconds += length;
                }
            }

            return now + TimeSpan.FromSeconds(seconds);
        }

        // "600.0000 sec" → 600; "unlimited" no se lee.
        private static bool TryParseSeconds(string time, out double seconds) =>
            double.TryParse(time.Split(' ')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
    }
}
