/*
 * Presents a SelectionCollection of TSource as an ICollection<TDestination> without copying it.
 * Every member forwards to the wrapped collection, so adds and removals go through its notifying
 * paths. Items are converted by casting through object, so TDestination values must really be
 * TSource instances.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obrivan.CAL.Selection
{
    /// <summary>
    /// Project a selection of T to a Collection of T2
    /// </summary>
    public class SelectionAdapterCollection<TSource, TDestination> : ICollection<TDestination>
    {
        private readonly SelectionBase<TSource>.SelectionCollection baseCollection;

        public SelectionAdapterCollection(SelectionBase<TSource>.SelectionCollection selectionCollection)
        {
            baseCollection = selectionCollection;
        }

        #region ICollection<TDestination> Members

        public void Add(TDestination item)
        {
            // Casting through object lets the two generic types differ at compile time. An item
            // that is not a TSource throws InvalidCastException.
            this.baseCollection.Add((TSource)(object)item);
        }

        public void Clear()
        {
            this.baseCollection.Clear();
        }

        public bool Contains(TDestination item)
        {
            return baseCollection.Contains((TSource)(object)item);
        }

        /// <summary>
        /// Always throws NotSupportedException, so the items can be read out only by enumerating.
        /// </summary>
        public void CopyTo(TDestination[] array, int arrayIndex)
        {
            throw new System.NotSupportedException();
        }

        public int Count
        {
            get { return baseCollection.Count; }
        }

        public bool IsReadOnly
        {
            // Forwards the wrapped flag, which SelectionCollection always reports as false.
            get { return this.baseCollection.IsReadOnly; }
        }

        public bool Remove(TDestination item)
        {
            return baseCollection.Remove((TSource)(object)item);
        }

        public System.Collections.Generic.IEnumerator<TDestination> GetEnumerator()
        {
            // Cast<TDestination> converts lazily as items are read, so an element that is not a
            // TDestination throws only when it is reached.
            return ((System.Collections.IEnumerable)baseCollection).Cast<TDestination>().GetEnumerator();
        }
        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((System.Collections.IEnumerable)baseCollection).GetEnumerator();
        }
        #endregion
    }
}
