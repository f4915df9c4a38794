/*
 * Returns the elements found in exactly one of the two sequences, without duplicates; {1,2,2,3}
 * and {3,4} give 1, 2, 4.
 */
using System.Collections.Generic;
using System.Linq;


namespace Obrinex.Common.Linq
{
    public static class IEnumerableExtension
    {
        public static IEnumerable<T> xSymmetricDifference<T> (this IEnumerable<T> obj1, IEnumerable<T> obj2)
        {
            return (obj1.Union (obj2)).Except (obj1.Intersect (obj2));
        }
    }
}
