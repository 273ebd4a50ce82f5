using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrivan.CAL.Services
{
    /// <summary>
    /// Tracks objects by hash code through weak references, so being tracked never keeps an object
    /// alive.
    /// </summary>
    class InitializedObjectsDictionary
    {
        private Dictionary<long, List<WeakReference>> internalDic = new Dictionary<long, List<WeakReference>>();

        private int objectCount;

        private int lastPruneCount;

        /// <summary>
        /// Returns true only the first time a live instance is added. Matching is by reference, so
        /// equal but distinct objects are each added.
        /// </summary>
        public bool Add(object obj)
        {
            List<WeakReference> weakRefs;
            long hashCode;
            lock (internalDic)
            {
                // This is where the prunning/clean up is done. It's not really O(1) as any dictionary usually
                // but depends on the object count that is not bound. Even if the object count is bound it
                // may have a negative effect on performance. Prunning here at least allows some form of bounding.
                if (objectCount - lastPruneCount > 100)
                    PruneDictionary();

                // Objects with equal hash codes share one list, and the reference check below
                // tells them apart.
                hashCode = obj.GetHashCode();
                if (!internalDic.TryGetValue(hashCode, out weakRefs))
                {
                    weakRefs = new List<WeakReference>();
                    internalDic[hashCode] = weakRefs;
                }

                // Just double check that our weak ref isn't already in the list, if so then don't add it again.
                if (weakRefs.All(w => w.Target != obj))
                {
                    weakRefs.Add(new WeakReference(obj));
                    objectCount++;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Drops dead weak references, and drops keys whose lists end up empty.
        /// </summary>
        private void PruneDictionary()
        {
            objectCount = 0;

            internalDic = (from kv in internalDic
                           let newList = kv.Value.Where(v => v.IsAlive).ToList()
                           where newList.Count > 0
                           select new { kv, newList })
                           .ToDictionary(a => a.kv.Key, a => { objectCount = a.newList.Count; return a.newList; });

            lastPruneCount = objectCount;
        }
    }
}
