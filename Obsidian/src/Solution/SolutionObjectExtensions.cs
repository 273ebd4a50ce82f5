/*
 * Walks the Parent chain upward, yielding the start object first and stopping at a null parent.
 * GetAncestor returns the nearest match of type T, possibly the start object itself, or default
 * when nothing matches.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obsidian.Solution
{
    public static class SolutionObjectExtensions
    {
        public static IEnumerable<ISolutionObject> GetAncestorsAndSelf(this ISolutionObject @this)
        {
            while (@this != null)
            {
                yield return @this;
                @this = @this.Parent;
            }
        }

        public static T GetAncestor<T>(this ISolutionObject @this)
            where T : ISolutionObject
        {
            return @this.GetAncestorsAndSelf().OfType<T>().FirstOrDefault();
        }
    }
}
