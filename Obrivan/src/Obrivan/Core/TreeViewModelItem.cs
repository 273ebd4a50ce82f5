using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;

using System.Collections;
using System.Collections.Specialized;
using System.Threading;
using Obrivan.Utils;

namespace Obrivan.Core {
    /// <summary>
    /// Tree node whose children are built lazily from the Children delegate and whose expansion
    /// state can be saved and restored through IStatefulViewModelItem.
    /// </summary>
    public abstract class TreeViewModelItem:ViewModelItem,IStatefulViewModelItem {

        readonly ViewModelItemLazyCollection items;
        EventHandler<ChildrenUpdatedEventArgs> childrenUpdated;
        bool isExpanded;
        IEnumerable<WeakReference> weakDependencyReferences;
        IEnumerable<object> dependsOn;
        TreeViewModelItem parent;
        Func<object,IEnumerable<ViewModelItem>> children;
        Func<bool> areChildrenValid;
        Func<object, bool> _customDependency;

        /// <summary>
        /// Gets the default string representation of this object
        /// </summary>
        public abstract string Header
        {
            get;
        }

        protected TreeViewModelItem(object value) {
            
            // Notifications are off while the value and lazy collection are set up, so
            // construction raises no change events.
            using (IsNotificationEnabled.BeginValueScope(false) )
            {
                Value = value;

                //Create the ViewModelItemLazyCollection
                items = new ViewModelItemLazyCollection(CreateItems);
                // Every time the children are realized, ItemsCreated runs to set their Parent
                // before subscribers are told.
                items.ChildrenUpdated += ItemsCreated;
            }
        }

        /// <summary>
        /// Gets the viewmodel this instance belongs to, or null, if it does not belong to a viewmodel
        /// </summary>
        [AutoInvalidate(false)]
        public ITreeViewModel ViewModelOwner {
            get { 
                return (ITreeViewModel)base.ViewModelOwner;
            }
        }

        /// <summary>
        /// Gets/sets the parent TreeViewModelItem of this TreeViewModelItem
        /// </summary>
        [AutoInvalidate(false)]
        public TreeViewModelItem Parent {
            get {
                return parent;
            }
            protected set {
                parent = value;
            }
        }


        [AutoInvalidate(false)]
        public IEnumerable<TreeViewModelItem> Ancestors {
            get {
                var item = this.Parent;
                while (item != null) {
                    yield return item;
                    item = item.Parent;
                }

                yield break;
            }
        }

        /// <summary>
        /// Gets if the children for this object have been created
        /// </summary>
        public bool AreChildrenCreated {
            get { return this.items != null && items.AreItemsRealized; }
        }

        /// <summary>
        /// Gets the list of child ViewModelItems to display in the grid
        /// </summary>
        [AutoInvalidate(false)]
        public IEnumerable<ViewModelItem> Items {
            get {
                return this.items;
            }
        }

        void ItemsCreated(object sender, ChildrenUpdatedEventArgs args) {
            // Parent is assigned here, not when the child is built, so it is only set once the
            // collection is realized.
            foreach (var x in Items.OfType<TreeViewModelItem>()) {
                x.Parent = this;
            }

            if (childrenUpdated != null) {
                childrenUpdated(this, args);
            }
        }

        /// <summary>
        /// Any change to the source collection rebuilds the child items.
        /// </summary>
        protected internal void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            this.items.UpdateItems();
        }

        /// <summary>
        /// Invalidate the children collection, but don't update the UI items collection.
        /// The items collection will be recreated when requested by the gui
        /// </summary>
        public void InvalidateChildren() {

            // An owner implementing ISingleUpdateChildViewModel can veto this invalidation; other
            // owners never cancel it.
            if (ViewModelOwner.IfIs<ISingleUpdateChildViewModel,bool>(a=>a.CancelChildrenUpdate(this),false)) return;

            this.items.InvalidateChildren();
            this.RaisePropertyChanged(() => Items);
        }

        /// <summary>
        /// Invalidate the children and recursively calls DeepInvalidateChildren on children if they are a TreeViewModelItem
        /// </summary>
        public void DeepInvalidateChildren() {
            items.ResetItems();
        }


        /// <summary>
        /// The compare-exchange loop retries until no other thread changed the handler list between
        /// reading and writing it, so concurrent subscribers are not lost.
        /// </summary>
        public event EventHandler<ChildrenUpdatedEventArgs> ChildrenUpdated {
            add {
                EventHandler<ChildrenUpdatedEventArgs> initial;
                EventHandler<ChildrenUpdatedEventArgs> combined;

                do {
                    initial = this.childrenUpdated;
                    combined = (EventHandler<ChildrenUpdatedEventArgs>)Delegate.Combine(initial, value);
                } while (initial != Interlocked.CompareExchange(ref this.childrenUpdated, combined,
                                                                initial));
            }
            remove {
                EventHandler<ChildrenUpdatedEventArgs> initial;
                EventHandler<ChildrenUpdatedEventArgs> combined;

                do {
                    initial = this.childrenUpdated;
                    combined = (EventHandler<ChildrenUpdatedEventArgs>)Delegate.Remove(initial, value);
                } while (initial != Interlocked.CompareExchange(ref this.childrenUpdated, combined,
                                                                initial ) );
            }
        }

        protected virtual IEnumerable<ViewModelItem> CreateItems()
        {
            
            // With no Children delegate, or when AreChildrenValid exists and returns false, the
            // node has no children; a null AreChildrenValid counts as valid.
            return Children == null || AreChildrenValid!=null&&!AreChildrenValid() ?
                            Enumerable.Empty<ViewModelItem>() :
                            Children(this.Value);
        }

        /// <summary>
        /// Called when need to retreive the list of child nodes
        /// </summary>
        [AutoInvalidate(false)]
        public Func<object,IEnumerable<ViewModelItem>> Children {
            get {
                return children; 
            }
            set {
                children = value;
            }
        }

        public Func<bool> AreChildrenValid {
            get { return areChildrenValid; }
            set {
                areChildrenValid = value;
            }
        }


        public override string ToString()
        {
            return "TreeViewModel: " + Header;
        }

        /// <summary>
        /// Sets or gets if this item is expanded or not
        /// </summary>
        [AutoInvalidate(false)]
        public bool IsExpanded {
            get { return isExpanded; }
            set {
                // Returning early on an equal value avoids raising a change event when nothing
                // changed.
                if (isExpanded == value) return;
                isExpanded = value;
                this.RaisePropertyChanged(()=> IsExpanded );
            }
        }


        /// <summary>
        /// Gets or sets the dependency for this viewmodelitem
        /// </summary>
        [AutoInvalidate(false)]
        public IEnumerable<object> DependsOn {
            get {
                // While dependsOn is set, the strong list is returned; after it is cleared, the
                // weak copies are used and collected targets come back as null entries.
                return dependsOn ?? weakDependencyReferences.EmptyIfNull().Select(a=>a.Target);
            }
            set {
                dependsOn = value;
                // A null value throws here, because Select is called on it.
                weakDependencyReferences = value.Select(a => new WeakReference(a)).ToArray();
            }
        }

        /// <summary>
        /// Removes the strong references to the viewmodels dependencies list
        /// </summary>
        /// <param name="viewModel"></param>
        protected internal override void OnRemovedFromViewModel(object viewModel) {
            base.OnRemovedFromViewModel(viewModel);
            // Only the strong list is dropped; the weak references stay so the dependencies can
            // still be reached while they are alive.
            dependsOn = null;
        }

        /// <summary>
        /// Custom function for dependency management
        /// </summary>
        [AutoInvalidate(false)]
        public Func<object,bool> CustomDependency {
            get { return _customDependency; }
            set {
                _customDependency = value;
            }
        }


        public virtual void ApplyState( object state ) {
            // Only a bool state is applied; any other state leaves IsExpanded unchanged.
            this.IsExpanded = state.IfIs<bool, bool>(a => a, IsExpanded);
        }

        public virtual object GetState() {
            return this.IsExpanded;
        }

    }
}
