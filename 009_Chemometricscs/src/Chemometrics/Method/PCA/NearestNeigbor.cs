/*
 * Holds one neighbor's name, distance and weight. Sorting uses distance alone, while equality and
 * hashing use only the hash code given to the constructor. Two neighbors at equal distance
 * therefore compare as 0 yet may be unequal, and neighbors with the same hash code are equal
 * whatever their names.
 */
using System;

namespace Obrinex.Chemometrics.Method.PCA
{
    public class NearestNeighbor : IComparable<NearestNeighbor>
    {
        public NearestNeighbor(string name, int hash_code, double distance, double weight)
        {
            this.Name = name;
            this.hash_code = hash_code;
            this.Distance = distance;
            this.Weight = weight;
        }

        public int CompareTo(NearestNeighbor nn)
        {
            return Distance.CompareTo(nn.Distance);
        }

        public static bool operator==(NearestNeighbor lhs, NearestNeighbor rhs)
        {
            // A null left side equals only a null right side, so Equals is never called on null.
            if (ReferenceEquals(lhs, null))
                return ReferenceEquals(rhs, null);
            return lhs.Equals(rhs);
        }

        public static bool operator!=(NearestNeighbor lhs, NearestNeighbor rhs)
        {
            return !(lhs == rhs);
        }

        public override bool Equals(object obj)
        {
            // A null argument, or one of another type, makes the member access or the cast throw;
            // the catch turns that into not equal.
            try
            {
                return hash_code == ((NearestNeighbor)obj).hash_code;
            }
            catch
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return hash_code;
        }

        public string   Name     { get; }
        public double   Distance { get; }
        public double   Weight   { get; }

        private readonly int hash_code;
    }
}
