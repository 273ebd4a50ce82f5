/*
 * ObservableCollection that suppresses per-item change events and raises one combined event
 * instead. While the scoped flag is true, OnCollectionChanged drops events. AddRange and Reset
 * therefore add items silently and then raise a single Add or Replace event. ClearItems reports a
 * Replace of the old items with an empty list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Obrivan.Utils;

namespace Obrivan.Core
{
    public class ExtObservableCollection<T> : ObservableCollection<T>
    {
        private ScopedValue<bool> disableNotifications = new ScopedValue<bool>(false);

        public ExtObservableCollection() { }

        public ExtObservableCollection(IEnumerable<T> values)
            : base(values)
        {
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (false == disableNotifications.Value)
                base.OnCollectionChanged(e);
        }

        protected override void ClearItems()
        {
            // The old items are copied before clearing so the event can report what was removed.
            List<T> oldItems = this.ToList();
            var empty = new T[] { };
            using (disableNotifications.BeginValueScope(true))
                base.ClearItems();
            var change = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, empty, oldItems);
            // A Replace with an empty new list carries the removed items to handlers, which a
            // Reset action cannot.
            OnCollectionChanged(change);
        }

        public void Reset(IEnumerable<T> items)
        {
            List<T> oldItems = this.ToList();
            // The new items are copied first, so the event lists exactly what was added even if
            // items is this collection or a lazy sequence.
            List<T> newItems = items.ToList();

            using (disableNotifications.BeginValueScope(true))
            {
                ClearItems();
                foreach (var item in newItems)
                    Add(item);
            }

            var change = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newItems, oldItems);
            OnCollectionChanged(change);
        }

        public void AddRange(IEnumerable<T> items)
        {
            items = items.AssertParameterNotNull("items");
            using (disableNotifications.BeginValueScope(true))
            {
                foreach (var item in items)
                    Add(item);
            }
            // A single Add event with the whole batch replaces one event per item.
            var change = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items.ToList());
            OnCollectionChanged(change);
        }
    }
}
