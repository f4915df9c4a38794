/*
 * Offers three random sources behind one API, chosen by RandomType: a System.Random per instance,
 * a System.Random per thread shared by every instance on that thread, or a 48-bit linear
 * congruential generator whose sequence repeats from a fixed seed. Changing RandomType recreates
 * or clears the per-instance generator and, in pseudo mode, resets the seed.
 */
using System;

namespace Obrinex.Chemometrics.Method.Optimization;

public class Randomize
{
    /// <summary>
    /// Each thread lazily gets its own Random, because System.Random is not safe for concurrent
    /// use; each seed mixes a value from the shared generator, read under a lock, with two GUID
    /// hashes so that threads started together get different sequences.
    /// </summary>
    static class ExtendedRandom
    {
        // Global seed source
        private static readonly Random _global;

        [ThreadStatic]
        private static Random _local;

        private static Random Instance
        {
            get
            {
                var inst = _local;
                if (inst == null)
                {
                    int seed;
                    lock (_global) seed = _global.Next();
                    _local = inst = new Random(Guid.NewGuid().GetHashCode() ^ seed ^ Guid.NewGuid().GetHashCode());
                }
                return inst;
            }
        }

        public static int NextInt(int fromInclusive, int toExclusive)
        {
            return Instance.Next(fromInclusive, toExclusive);
        }

        public static double NextDouble()
        {
            return Instance.NextDouble();
        }

        static ExtendedRandom()
        {
            _global = new Random(Guid.NewGuid().GetHashCode());
        }
    }


    RandomType random_type;
    Random standard_random;

    long pseudo_seed;

    public Randomize() : this(RandomType.StandardRandom)
    {
    }

    public Randomize(RandomType random_type)
    {
        this.standard_random = new Random(Guid.NewGuid().GetHashCode());

        this.RandomType = random_type;
    }

    /// <summary>
    /// Advances the 48-bit state and returns its top bits; bits 31 yields the state shifted right
    /// by 17, a value in [0, 2^31).
    /// </summary>
    private int NextPseudoRandom(int bits)
    {
        pseudo_seed = (pseudo_seed * 0x5DEECE66DL + 0xBL) & ((1L << 48) - 1);
        return (int)(pseudo_seed >> (48 - bits));
    }

    public int NextInt(int from_inclusive, int to_exclusive)
    {
        switch (RandomType)
        {
            case RandomType.StandardRandom:
                return standard_random.Next(from_inclusive, to_exclusive);
            case RandomType.ExtendedRandom:
                return ExtendedRandom.NextInt(from_inclusive, to_exclusive);
            case RandomType.PseudoRandom:
                // Passes on the range width to - from, which must be positive or NextInt throws.
                return this.NextInt(to_exclusive - from_inclusive) + from_inclusive;
            default:
                // Reached for a RandomType value outside the three handled cases.
                throw new Exception("RandomType not set");
        }
    }

    public int NextInt(int to_exclusive)
    {
        switch (RandomType)
        {
            case RandomType.StandardRandom:
                return standard_random.Next(to_exclusive);
            case RandomType.ExtendedRandom:
                return ExtendedRandom.NextInt(0, to_exclusive);
            case RandomType.PseudoRandom:

                int n = to_exclusive;

                if (n <= 0)
                    throw new ArgumentException("to_exclusive must be positive");

                // For powers of two, the high bits are scaled directly: n = 8 keeps the top 3 of
                // the 31 bits.
                if ((n & -n) == n)  // i.e., n is a power of 2
                    return (int)((n * (long)this.NextPseudoRandom(31)) >> 31);
                else
                {
                    // Rejects draws from the last incomplete block of size n, detected when the
                    // sum overflows to a negative value, so every residue is equally likely.
                    int bits, val;
                    do
                    {
                        bits = this.NextPseudoRandom(31);
                        val = bits % n;
                    } while (bits - val + (n - 1) < 0);
                    return val;
                }

            default:
                throw new Exception("RandomType not set");
        }
    }

    public double NextDouble()
    {
        switch (RandomType)
        {
            case RandomType.StandardRandom:
                return standard_random.NextDouble();
            case RandomType.ExtendedRandom:
                return ExtendedRandom.NextDouble();
            case RandomType.PseudoRandom:
                // 26 + 27 = 53 random bits divided by 2^53 give a double in [0, 1).
                return ((((long)NextPseudoRandom(26) << 27) + NextPseudoRandom(27)) / (double)(1L << 53));
            default:
                throw new Exception("RandomType not set");
        }
    }

    public RandomType RandomType
    {
        get { return random_type; }
        set
        {
            random_type = value;

            switch (random_type)
            {
                case RandomType.StandardRandom:
                    this.standard_random = new Random(Guid.NewGuid().GetHashCode());
                    break;
                case RandomType.ExtendedRandom:
                    this.standard_random = null;
                    break;
                case RandomType.PseudoRandom:
                    this.standard_random = null;
                    // Every switch to PseudoRandom resets the seed to the same constant, so set
                    // PseudoSeed after RandomType to get a different sequence.
                    this.PseudoSeed = 0x5DEECE66DL;
                    break;
            }
        }
    }

    public long PseudoSeed
    {
        get { return pseudo_seed; }
        set { pseudo_seed = value; }
    }
}
