using System;
using System.Collections.Generic;

namespace EvsaZo.Services
{
    /// <summary>Un vecino de clase en el directo: su nombre y la distancia en segundos.</summary>
    public sealed class StreamNeighbour
    {
        public string Name { get; set; } = "";
        public double Gap { get; set; }
    }

    /// <summary>
    /// El de delante y el de detrás en la clase (una posición arriba y abajo), con la distancia
    /// sacada de CarIdxF2Time, el tiempo de cada coche tras el líder.
    /// </summary>
    public static class StreamGaps
    {
        /// <param name="names">Los coches de la clase del piloto por CarIdx, con su nombre.</param>
        public static (StreamNeighbour? Ahead, StreamNeighbour? Behind) Compute(
            int myIdx, int[] classPositions, float[] f2Times, Dictionary<int, string> names,
            StreamNeighbour? ahead, StreamNeighbour? behind)
        {
            // Sin posición propia (la telemetría da 0 hasta saberla) se quedan los de la muestra anterior.
            int mine = myIdx >= 0 && myIdx < classPositions.Length ? classPositions[myIdx] : 0;
            if (mine <= 0)
            {
                return (ahead, behind);
            }

            return (Neighbour(mine - 1, f => f2Times[myIdx] - f), Neighbour(mine + 1, f => f - f2Times[myIdx]));

            StreamNeighbour? Neighbour(int position, Func<float, float> gap)
            {
                foreach ((int idx, string name) in names)
                {
                    if (position > 0 && idx >= 0 && idx < classPositions.Length && classPositions[idx] == position)
                    {
                        return new StreamNeighbour { Name = name, Gap = Math.Round(gap(f2Times[idx]), 3) };
                    }
                }

                return null;
            }
        }
    }
}
