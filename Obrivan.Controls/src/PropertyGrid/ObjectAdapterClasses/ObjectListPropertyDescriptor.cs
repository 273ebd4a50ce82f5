/*
 * Describes a collection-valued property for the property grid, copying per-item settings (item
 * type, style and template keys, clone-on-set flag, item naming) from the collection property info
 * at construction. It builds an ObjectListPropertyAdapter for each object adapter, and that
 * adapter reads CloneListOnItemSet and IsExpanded back from it at run time.
 */
#region

using System;
using System.Linq;
using Obrivan.Utils;

#endregion

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public class ObjectListPropertyDescriptor : ObjectPropertyDescriptor
    {
        private Func<System.Collections.Generic.IEnumerable<object>, int, string> _itemDisplayName;
        private Type _itemType;
        private object _itemStyleKey;
        private object _itemTemplateKey;
        private bool _cloneListOnItemSet;
        private bool _isExpanded;

        public ObjectListPropertyDescriptor(ICollectionObjectProperty info, string displayMode)
            : base(info, displayMode)
        {
            // The item type is the first generic argument, e.g. string for List<string>; for a
            // non-generic property type it stays null.
            if (info.PropertyType.IsGenericType)
            {
                ItemType = info.PropertyType.GetGenericArguments().First();
            }
            ItemStyleKey = info.ItemStyleKey;
            ItemTemplateKey = info.ItemTemplateKey;
            CloneListOnItemSet = info.CloneListOnItemSet;
            // The default item name is the property name plus the index, e.g. "Points 2" for index
            // 2 of Points; the collection argument is ignored.
            ItemDisplayName = info.ItemDisplayName ?? ((o, i) => Name + " " + i);
        }

        public System.Func<System.Collections.Generic.IEnumerable<object>, int, string> ItemDisplayName
        {
            get
            {
                return _itemDisplayName;
            }
            set
            {
                _itemDisplayName = value;
            }
        }

        public Type ItemType
        {
            get
            {
                return _itemType;
            }
            private set
            {
                _itemType = value;
            }
        }

        public object ItemStyleKey
        {
            get
            {
                return _itemStyleKey;
            }
            private set
            {
                _itemStyleKey = value;
            }
        }



        public object ItemTemplateKey
        {
            get
            {
                return _itemTemplateKey;
            }
            private set
            {
                _itemTemplateKey = value;
            }
        }

        protected override ObjectItemAdapterBase CreateItemAdapter(ObjectAdapter objectAdapter)
        {
            return new ObjectListPropertyAdapter(objectAdapter, this);
        }

        /// <summary>
        /// When true, editing an item clones the list and replaces the whole property value instead
        /// of changing the item in place.
        /// </summary>
        public bool CloneListOnItemSet
        {
            get
            {
                return _cloneListOnItemSet;
            }
            set
            {
                _cloneListOnItemSet = value;
            }
        }

        /// <summary>
        /// Shared by every list adapter built from this descriptor.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                _isExpanded = value;
            }
        }
    }
}
