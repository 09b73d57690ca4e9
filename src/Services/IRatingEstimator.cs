using System;
using System.Collections.Generic;
using System.Linq;

namespace EvsaZo.Services
{
    /// <summary>
    /// Estimación del cambio de iRating de una carrera: cada piloto gana o pierde según cuántos
    /// rivales batió frente a los que se esperaba que batiera por iRating. Los que no tomaron la
    /// salida pagan entre ellos lo que ganaron los demás.
    /// </summary>
    public static class IRatingEstimator
    {
        // Escala de iRating: 1600 / ln 2.
        private static readonly double Br1 = 1600 / Math.Log(2);

        /// <summary>El cambio de cada piloto, en el orden de entrada. Place va de 1 al número de pilotos.</summary>
        public static int[] Changes(IReadOnlyList<(int IRating, int Place, bool Started)> field)
        {
            int count = field.Count;
            int starters = field.Count(d => d.Started);
            // Rivales que se espera que bata cada uno (la suma incluye el duelo consigo mismo, 0,5).
            double[] expected = field.Select(d => field.Sum(o => Chance(d.IRating, o.IRating)) - 0.5).ToArray();

            double[] change = new double[count];
            for (int i = 0; i < count; i++)
            {
                if (field[i].Started)
                {
                    change[i] = (count - field[i].Place - expected[i]) * 200 / starters;
                }
            }

            List<int> nonStarters = Enumerable.Range(0, count).Where(i => !field[i].Started).ToList();
            if (nonStarters.Count > 0)
            {
                double gained = change.Sum();
                double averageExpected = nonStarters.Average(i => expected[i]);
                foreach (int i in nonStarters)
                {
                    change[i] = -gained / nonStarters.Count * expected[i] / averageExpected;
                }
            }

            return change.Select(c => (int)Math.Round(c)).ToArray();
        }

        // Probabilidad de que quien tiene a batir a quien tiene b.
        private static double Chance(double a, double b)
        {
            double ea = Math.Exp(-a / Br1);
            double eb = Math.Exp(-b / Br1);
            return (1 - ea) * eb / ((1 - eb) * ea + (1 - ea) * eb);
        }
    }
}
