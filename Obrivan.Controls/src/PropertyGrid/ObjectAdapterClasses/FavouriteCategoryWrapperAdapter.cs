/*
 * Gives a favourites-only view of a property-grid adapter by wrapping a base adapter and exposing
 * only the base children that their object adapter reports as favourites. Categories and similar
 * nested adapters are wrapped in further instances, so the filter applies at each level. The
 * filtered list is built lazily and cached, and is discarded when the base children collection or
 * the favourites manager raises a change; visibility is then recomputed and a Children change is
 * raised.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Obrivan.Utils;
using System.Linq.Expressions;
using System.Windows;
using Obrivan.Metadata.PropertyGrid;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public class FavouriteCategoryWrapperAdapter : ObjectItemAdapterBase, IDisposable
    {
        /// <summary>
        /// Cached projected children; null means the list is rebuilt on the next read of Children.
        /// </summary>
        IEnumerable<IItemAdapter> children;
        ObjectItemAdapterBase baseItemAdapter;
        /// <summary>
        /// Shared by all instances and keyed by adapter type, so the base-type and
        /// generic-definition walk runs once per type.
        /// </summary>
        private static readonly Dictionary<Type, bool> isDynamicPropertyCache = new Dictionary<Type, bool>();

        public ObjectItemAdapterBase BaseAdapter
        {
            get { return baseItemAdapter; }
            private set { baseItemAdapter = value; }
        }
        public FavouriteCategoryWrapperAdapter(ObjectAdapter objAdapter, ObjectItemAdapterBase baseAdapter, FavouriteCategoryWrapperDescriptor desc = null) : base(objAdapter)
        {
            bool isRoot = desc != null;
            Descriptor = desc;
            BaseAdapter = baseAdapter;
            BaseAdapter.PropertyChanged += BaseAdapter_PropertyChanged;
            BaseAdapter.Children.IfIs((INotifyCollectionChanged a) => a.CollectionChanged += FavouriteCategoryWrapperAdapter_CollectionChanged);
            // Reading Children here builds the cached list, so BaseAdapter must be assigned before
            // this call.
            UpdateVisibility();
            IsRoot = isRoot;
            IsExpanded = true;
            if (isRoot)
            {
                if (ObjectAdapter.FavouritesManager != null)
                {
                    var favManager = ObjectAdapter.FavouritesManager;
                    // Only the root listens, because rebuilding its list recreates the nested
                    // wrappers; the handler reaches the adapter through x instead of capturing
                    // this.
                    WeakEventListener.Add<FavouriteCategoryWrapperAdapter, object, EventArgs>(this,
                        (x, s, a) => x.FavouritesManager_FavouritesChanged(),
                        a => favManager.FavouritesChanged += a.Handler,
                        a => favManager.FavouritesChanged -= a.Handler);
                }
            }
        }

        private void FavouritesManager_FavouritesChanged()
        {
            children = null;
            UpdateVisibility();
            RaisePropertyChanged(new PropertyChangedEventArgs("Children"));
        }

        #region IDisposable
        public void Dispose()
        {
        }
        #endregion
        void FavouriteCategoryWrapperAdapter_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            children = null;
            UpdateVisibility();
            RaisePropertyChanged(new PropertyChangedEventArgs("Children"));
        }
        void BaseAdapter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            
            // Only a change to the base adapter's IsVisible re-runs the visibility check.
            if (e.Is<ObjectItemAdapterBase, bool>(a => a.IsVisible))
            {
                UpdateVisibility();
            }
        }
        public void UpdateVisibility()
        {
            // A visible base whose favourite children are all hidden, or that has none, gives
            // false.
            IsVisible = BaseAdapter.IsVisible && Children.OfType<ObjectItemAdapterBase>().Any(c => c.IsVisible);
        }
        public override string Name
        {
            get { return "FAVS"; }
           
        }
        public override object StyleKey
        {
            get { return IsRoot ? null : "NoValuePropDescriptor"; }
            
        }
        public override IEnumerable<IItemAdapter> Children
        {
            get
            {
                if (children == null)
                {
                    // Each child is tested against its own ObjectAdapter, and the list is
                    // materialised so repeated reads return the same wrapper instances until the
                    // cache is cleared.
                    children = BaseAdapter.Children.OfType<ObjectItemAdapterBase>().Where(c => c.ObjectAdapter.IsFavouriteAdapter(c)).Select(c => ProjectItemAdapter(c)).ToList();
                }
                return children;
            }
        }
        protected bool IsDynamicPropertyAdapter(Type type)
        {
            if (type == null) return false;
            bool result;
            // The target is the open type ObjectDynamicPropertyListAdapter<,>, so the check walks
            // base types and closed generic definitions; a subclass of
            // ObjectDynamicPropertyListAdapter<A,B> recurses to that closed base, whose definition
            // matches, and a null base type ends the walk with false.
            if (!isDynamicPropertyCache.TryGetValue(type, out result))
            {
                if (type == typeof(ObjectDynamicPropertyListAdapter<,>)) result = true;
                result = result || IsDynamicPropertyAdapter(type.BaseType);
                if (type.IsGenericType && !type.IsGenericTypeDefinition)
                {
                    result = result || IsDynamicPropertyAdapter(type.GetGenericTypeDefinition());
                }
                isDynamicPropertyCache[type] = result;
            }
            return result;
            
        }
        protected virtual IItemAdapter ProjectItemAdapter(ObjectItemAdapterBase child)
        {
            // A category is wrapped first, then passes through the remaining checks under its
            // wrapper type.
            if (child is ObjectCategoryAdapter)
            {
                child = new FavouriteCategoryWrapperAdapter(child.ObjectAdapter, child);
            }
            var complexAdapter = child as ObjectComplexPropertyAdapterBase;
            if (complexAdapter != null && !complexAdapter.HasValue)
            {
                return new FavouriteCategoryWrapperAdapter(child.ObjectAdapter, child);
            }
            if (IsDynamicPropertyAdapter(child.GetType()))
            {
                return new FavouriteCategoryWrapperAdapter(child.ObjectAdapter, child);
            }
            return child;
        }
        public bool IsRoot { get; set; }
        public bool IsExpanded { get; set; }
        public override string ToString()
        {
            return base.ToString() + " " + BaseAdapter.Name;
        }
    }
}
