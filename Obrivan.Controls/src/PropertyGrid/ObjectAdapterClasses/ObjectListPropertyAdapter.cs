/*
 * Presents a list-valued property of one or more selected objects as a grid row whose children are
 * one item adapter per list index. UpdateValue reads the lists from every selected object and
 * resolves collection type info from the first non-null list. It then grows, shrinks or refreshes
 * the children to the shortest list's length. When the descriptor asks for clone-on-set, item
 * edits are intercepted: each object's list is cloned, the new item value is written into the
 * clone, and a wider value-changing event carrying the cloned lists is raised from this adapter.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Obrivan.Core;
using Obrivan.Utils;

#endregion

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public class ObjectListPropertyAdapter : ObjectPropertyAdapter
    {
        /// <summary>
        /// Descriptor that created this adapter; it supplies the clone-on-set flag and holds the
        /// expanded state.
        /// </summary>
        private readonly ObjectListPropertyDescriptor descriptor;
        /// <summary>
        /// One item adapter per index, sized to the shortest selected list; it is null until the
        /// first UpdateValue, which the constructor runs.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<IItemAdapter> children;
        private ObjectCollectionTypeInfo _CollectionTypeInfo;

        public ObjectListPropertyAdapter(ObjectAdapter adapter, ObjectListPropertyDescriptor propDesc)
            : base(adapter, propDesc)
        {
            descriptor = propDesc;
            UpdateValue();
        }

        public override System.Collections.Generic.IEnumerable<IItemAdapter> Children
        {
            get
            {
                return children;
            }
        }
        protected virtual ObjectListItemAdapter CreateItemAdapter(int index)
        {
            return new ObjectListItemAdapter(ObjectAdapter, index, this);
        }

        /// <summary>
        /// Every child is created through here, so with clone-on-set enabled its edits reach
        /// ItemValueChanging before they reach the item.
        /// </summary>
        private ObjectListItemAdapter CreateItemAdapterInternal(int index)
        {
            var adapter = CreateItemAdapter(index);
            if (descriptor.CloneListOnItemSet)
            {
                adapter.ValueChanging += ItemValueChanging;
            }
            return adapter;
        }


        /// <summary>
        /// Clone-on-set makes the property writable even where the base rules would not, because an
        /// item edit is turned into a replacement of the whole list.
        /// </summary>
        protected override bool CanSetValue()
        {
            return base.CanSetValue() || descriptor.CloneListOnItemSet;
        }


        protected virtual void ItemValueChanging(object sender, AdapterValueChangingArgs e)
        {
            // Without type info there is no index setter, so the item change goes through
            // uncancelled.
            if (CollectionTypeInfo == null)
            {
                return;
            }
            // cancel the event, and raise another that includes the entire collection
            e.Cancel = true;
            // The first adapter in the event chain is the list item being changed; its Index picks
            // the slot to overwrite in each clone.
            var itemAdapter = e.ItemAdapters.FirstOrDefault().SafeCast<ObjectListItemAdapter>("Value Changing event must come from a {0}");
            // NewValues holds one value per selected object, in the same order as the lists below,
            // so the two are stepped together: the value at position N goes into the clone of the
            // Nth object's list.
            var itemValues = e.NewValues.GetEnumerator();
            var clonedList = new List<object>();
            foreach (var list in GetAllValues(ObjectAdapter.Objects))
            {
                // The original list is not written to; a list that does not implement ICloneable
                // makes this cast throw InvalidCastException.
                var clonedObject = ((ICloneable)list).Clone();
                clonedList.Add(clonedObject);
                itemValues.MoveNext();
                CollectionTypeInfo.AtIndexSetter(clonedObject, itemAdapter.Index, itemValues.Current);
            }
            // This adapter is placed in front of the item chain, so listeners see the path from
            // the list property down to the item.
            var propertyChangingArgs = new AdapterValueChangingArgs
            {
                ItemAdapters = new[] { this }.Concat(e.ItemAdapters),
                NewValues = clonedList
            };
            RaiseValueChanging(propertyChangingArgs);
            // If no listener cancels the wider event, a NotSupportedException is thrown.
            if (!propertyChangingArgs.Cancel)
            {
                throw new NotSupportedException();
            }
        }

        public ObjectCollectionTypeInfo CollectionTypeInfo
        {
            get
            {
                return _CollectionTypeInfo;
            }
            private set
            {
                _CollectionTypeInfo = value;
            }
        }

        protected override void UpdateValue()
        {
            var allValues = GetAllValues(ObjectAdapter.Objects);
            // The first non-null list decides the type info, which is looked up again only when
            // that list's runtime type differs from the cached one.
            var firstCollection = allValues.FirstOrDefault(o => o != null);
            if ( firstCollection != null && (CollectionTypeInfo == null || CollectionTypeInfo.Type != firstCollection.GetType()))
            {
                CollectionTypeInfo =(ObjectCollectionTypeInfo)ObjectAdapter.TypeAdapter.GetTypeInfo(firstCollection.GetType());
            }


            // Only indices present in every list are shown: lists of 3 and 5 items give minSize 3,
            // and a null list counts as 0, which leaves no items. Without type info the size is 0.
            var minSize = CollectionTypeInfo == null? 0 :allValues.Select(v => v == null?0 : CollectionTypeInfo.CountGetter(v)).Min();
            if (children == null)
            {
                // On the first run, adapters for indices 0 to minSize-1 are created in one pass.
                children = new System.Collections.ObjectModel.ObservableCollection<IItemAdapter>(Enumerable.Range(0, minSize).Select(CreateItemAdapterInternal));
                RaisePropertyChanged(new PropertyChangedEventArgs("Children"));
            }
            else
            {
                // update the items with the new child objects
                for (var i = 0; i < Math.Min(minSize, children.Count); i++)
                {
                    var complex = (ObjectListItemAdapter)children[i];
                    if (complex.UpdateTypeInformation())
                    {
                        // the value changed, replace the item
                        children[i] = CreateItemAdapterInternal(i);

                    }
                    complex.InvalidateValue();
                }
                // add any new items if the values are bigger than our current list
                if (minSize > children.Count)
                {
                    for (var i = children.Count; i < minSize; i++)
                    {
                        children.Add(CreateItemAdapterInternal(i));
                    }
                }
                else if (minSize < children.Count)
                {
                    // something has been deleted
                    for (var i = children.Count - 1; i >= minSize; i--)
                    {
                        children[i].IfIs<IDisposable>(a => a.Dispose());
                        children.RemoveAt(i);
                    }
                }
            }

            RaisePropertyChanged(new PropertyChangedEventArgs("Children"));
            base.UpdateValue();

            // An empty list, or a collection whose type could not be resolved, hides the row.
            if(children.Count == 0)
            {
                IsVisible = false;
            }


            // Clone-on-set edits write only to clones, so the row stays editable whatever
            // base.UpdateValue decided.
            if (descriptor.CloneListOnItemSet)
            {
                IsReadOnly = false;
            }
        }

        public virtual ICommand AppendItemCommand
        {
            get
            {
                // Without a command manager, appending is a no-op command.
                return CommandManager == null ? EmptyCommand.Instance : CommandManager.GetListAppendCommand(this);
            }
        }

        /// <summary>
        /// A new command is built on each read; it expands every child present at execution time.
        /// </summary>
        public virtual ICommand ExpandAllCommand
        {
            get
            {
                return new PropertyCommand
                {
                    ExecuteHandler = o =>
                    {
                        foreach (var child in children)
                        {
                            ((ObjectListItemAdapter)child).IsExpanded = true;
                        }
                    }
                };
            }
        }
        /// <summary>
        /// Mirror of ExpandAllCommand that collapses every current child.
        /// </summary>
        public virtual ICommand ColapseAllAllCommand
        {
            get
            {
                return new PropertyCommand
                {
                    ExecuteHandler = o =>
                    {
                        foreach (var child in children)
                        {
                            ((ObjectListItemAdapter)child).IsExpanded = false;

                        }
                    }
                };
            }
        }

        /// <summary>
        /// Kept on the descriptor, so every adapter created from the same descriptor sees the same
        /// state.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return descriptor.IsExpanded;
            }
            set
            {
                descriptor.IsExpanded = value;
            }
        }
    }
}
