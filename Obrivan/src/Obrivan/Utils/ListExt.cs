/*
 * Binary search helpers for lists sorted in ascending order by a key that getKey takes from each
 * element. Each step compares targetKey with the key of the middle element and halves the range
 * until they match, then returns the element or its index. BinaryFind returns default(T) when
 * nothing matches, and BinaryFindIndex returns -1. When keys repeat, either method returns
 * whichever match the halving reaches first.
 */
namespace Obrivan.Utils
{
    using System;
    using System.Collections.Generic;

    public static class ListExt
    {
        // http://en.wikipedia.org/wiki/Binary_search_algorithm
        // http://en.wikipedia.org/wiki/Binary_search_tree
        public static T BinaryFind<T, TKey>(this IList<T> list, Func<T, TKey> getKey, TKey targetKey)
            where TKey : IComparable
        {
            // This uses the key's own IComparable order, so the list must be sorted by that order.
            return BinaryFind(list, getKey, targetKey, (x, y) => x.CompareTo(y));
        }

        public static T BinaryFind<T, TKey>(this IList<T> list, Func<T, TKey> getKey, TKey targetKey, Comparison<TKey> comparison)
        {
            list = list.AssertParameterNotNull("list");
            getKey = getKey.AssertParameterNotNull("getKey");
            comparison = comparison.AssertParameterNotNull("comparison");

            int min = 0;
            int max = list.Count - 1;

            while(min <= max)
            {
                int mid = (min + max) / 2;
                var x = list[mid];
                // targetKey is passed first, so a negative result means the target lies left of
                // mid; for example, searching for 7 in keys {1,4,7,9} gives 4 at mid 1, so min
                // becomes 2, and then mid 2 gives 7, which matches.
                int cr = comparison(targetKey, getKey(x));
                if(cr == 0)
                    return x;
                else if(cr < 0)
                    max = mid - 1;
                else
                    min = mid + 1;
            }

            return default(T);
        }

        public static int BinaryFindIndex<T, TKey>(this IList<T> list, Func<T, TKey> getKey, TKey targetKey, Comparison<TKey> comparison)
        {
            list = list.AssertParameterNotNull("list");
            getKey = getKey.AssertParameterNotNull("getKey");
            comparison = comparison.AssertParameterNotNull("comparison");

            int min = 0;
            int max = list.Count - 1;

            while (min <= max)
            {
                int mid = (min + max) / 2;
                var x = list[mid];
                int cr = comparison(targetKey, getKey(x));
                if (cr == 0)
                    return mid;
                else if (cr < 0)
                    max = mid - 1;
                else
                    min = mid + 1;
            }

            return -1;
        }
    }
}
