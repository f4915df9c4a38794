/*
 * Holds one named result with its unit, a concentration and a rank, and orders instances by
 * concentration alone, ascending, with any instance sorting after null. Name and unit are fixed at
 * construction, while ranking and concentration can be changed only from within this assembly.
 */
using System;

namespace Obrinex.PlsnLib
{
    public class PlsConcentration : IComparable<PlsConcentration>
    {
        public PlsConcentration(string name, string unit, double concentration)
        {
            Name = name;
            Unit = unit;
            Concentration = concentration;
        }

        public string Name { get; }
        public string Unit { get; }
        public int Ranking { get; private set; }
        public double Concentration { get; private set; }

        public int CompareTo(PlsConcentration concentration)
        {
            if (concentration is null)
            {
                return 1;
            }

            return Concentration.CompareTo(concentration.Concentration);
        }

        internal void SetRanking(int ranking)
        {
            Ranking = ranking;
        }

        internal void SetConcentration(double concentration)
        {
            Concentration = concentration;
        }
    }
}
