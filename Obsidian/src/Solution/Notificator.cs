/*
 * Keeps property-changed and collection-changed handler lists for an owner object and raises them:
 * property notifications name the owner as sender, while collection notifications pass the
 * original sender through. Handlers are added and removed with compare-and-swap loops, so two
 * threads subscribing at once cannot overwrite each other. WatchCollection hooks a collection's
 * change event so its changes are re-raised to this object's CollectionChanged subscribers. Each
 * Watch should be paired with an UnWatch, because the subscription keeps this instance reachable
 * from the collection.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Obrivan.Utils;

namespace Obsidian.Solution
{
    public class Notificator : INotificator
    {
        /// <summary>
        /// Null while nobody is subscribed. It is only replaced as a whole, never changed in place,
        /// because delegates are immutable.
        /// </summary>
        private PropertyChangedEventHandler _propertyChanged;
        private NotifyCollectionChangedEventHandler _collectionChanged;
        private object _owner;

        public Notificator(object owner)
        {
            Owner = owner;
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler original;
                PropertyChangedEventHandler newAdd;
                do
                {
                    // Read a snapshot and build the combined list. CompareExchange stores it only
                    // if the field still equals the snapshot; if another thread got in first, loop
                    // and rebuild from the new value.
                    original = _propertyChanged;
                    newAdd = (PropertyChangedEventHandler)System.Delegate.Combine(original, value);
                } while (System.Threading.Interlocked.CompareExchange(ref _propertyChanged, newAdd, original) != original);
            }
            remove
            {
                PropertyChangedEventHandler original;
                PropertyChangedEventHandler newRemove;
                do
                {
                    original = _propertyChanged;
                    // Remove drops the last matching handler and yields null once the list is
                    // empty, which is how RaisePropertyChanged detects no subscribers.
                    newRemove = (PropertyChangedEventHandler)System.Delegate.Remove(original, value);
                } while (System.Threading.Interlocked.CompareExchange(ref _propertyChanged, newRemove, original) != original);
            }
        }

        public object Owner
        {
            get
            {
                return _owner;
            }
            private set
            {
                _owner = value;
                return;
            }
        }

        public void RaisePropertyChanged(PropertyChangedEventArgsExt propArgs)
        {
            if (_propertyChanged == null) return;
            // The sender is Owner rather than this notificator, so listeners see the object whose
            // property changed.
            _propertyChanged(Owner, propArgs);
        }

        public void RaiseCollectionChanged(object sender, NotifyCollectionChangedEventArgs collectionArgs)
        {
            // The sender is forwarded unchanged, so for watched collections it is the collection
            // itself, not Owner.
            _collectionChanged.IfNotNull(h => h(sender, collectionArgs));
        }

        public void WatchCollection(INotifyCollectionChanged collection)
        {
            // The same instance method is the handler for every watched collection, so one
            // notificator can forward several collections.
            collection.IfNotNull(c => c.CollectionChanged += collection_CollectionChanged);
        }

        public void UnWatchCollection(INotifyCollectionChanged collection)
        {
            // Each call removes one subscription, so a collection watched twice needs two unwatch
            // calls.
            collection.IfNotNull(c => c.CollectionChanged -= collection_CollectionChanged);
        }

        void collection_CollectionChanged(object sender,
                                          NotifyCollectionChangedEventArgs e)
        {
            RaiseCollectionChanged(sender, e);
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add
            {
                NotifyCollectionChangedEventHandler original;
                NotifyCollectionChangedEventHandler newAdd;
                do
                {
                    original = _collectionChanged;
                    newAdd = (NotifyCollectionChangedEventHandler)System.Delegate.Combine(original, value);
                } while (System.Threading.Interlocked.CompareExchange(ref _collectionChanged, newAdd, original) != original);
            }
            remove
            {
                NotifyCollectionChangedEventHandler original;
                NotifyCollectionChangedEventHandler newRemove;
                do
                {
                    original = _collectionChanged;
                    newRemove = (NotifyCollectionChangedEventHandler)System.Delegate.Remove(original, value);
                } while (System.Threading.Interlocked.CompareExchange(ref _collectionChanged, newRemove, original) != original);
            }
        }
    }
}
