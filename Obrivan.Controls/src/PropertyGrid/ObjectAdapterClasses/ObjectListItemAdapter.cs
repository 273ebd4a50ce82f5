/*
 * Represents one element of a list property in the property grid, found by its position in each
 * selected object's list. The owning list adapter creates one per index and passes itself in, and
 * this adapter reads its type info and descriptor from it. A value is read by first getting the
 * whole list through the list descriptor's getter and then taking the element at Index. The name,
 * style, template, display mode and default type all come from the list descriptor. The insert,
 * move and delete commands come from the command manager.
 */
#region

using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Input;
using Obrivan.Core;
using Obrivan.Utils;

#endregion

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    /// <summary>
    /// Adapter for a single list element, addressed by its position in the parent list.
    /// </summary>
    public class ObjectListItemAdapter : ObjectComplexPropertyAdapterBase
    {
        /// <summary>
        /// Static and shared by every instance; the static constructor fills it before any instance
        /// can raise it.
        /// </summary>
        public static PropertyChangedEventArgs IsExpandedEventArgs;
        private readonly ObjectListPropertyDescriptor listDesc;
        private readonly ObjectListPropertyAdapter listAdapeter;
        private bool isExpanded;

        public ObjectListItemAdapter(ObjectAdapter adapter, int index, ObjectListPropertyAdapter listAdapeter)
            : base(adapter, null)
        {
            // Runs before the list fields are assigned, so this setter must not rely on
            // listAdapeter or listDesc.
            IsExpanded = true;
            this.listAdapeter = listAdapeter;
            // This cast throws unless the list adapter's descriptor is an
            // ObjectListPropertyDescriptor.
            listDesc = (ObjectListPropertyDescriptor)listAdapeter.Descriptor;
            Index = index;
            // Runs last because GetValue needs both listDesc and Index to be set.
            UpdateValue();
        }
        static ObjectListItemAdapter()
        {
            // Builds the expression o => o.IsExpanded by hand from the property's getter method,
            // so the helper can turn it into the event args.
            var o = Expression.Parameter(typeof(ObjectListItemAdapter), "o");
            // Cached once per type so every IsExpanded notification reuses the same event args.
            IsExpandedEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<ObjectListItemAdapter, bool>(Expression.Lambda<System.Func<ObjectListItemAdapter, bool>>(Expression.Property(o, typeof(ObjectListItemAdapter).GetMethod("get_IsExpanded")), o));





        }

        public int Index { get; private set; }
        public bool IsExpanded
        {
            get
            {
                return isExpanded;
            }

            set
            {
                if (isExpanded != value)
                {
                    isExpanded = value;
                    // Notifies only on a real change, so setting the same value twice raises
                    // nothing.
                    this.RaisePropertyChanged(IsExpandedEventArgs);
                }
            }
        }

        public override object GetValue(object o)
        {
            var typeInfo = listAdapeter.CollectionTypeInfo;
            // Prefers the index getter from the collection type info; otherwise it enumerates,
            // which gives null past the end.
            if (typeInfo != null && typeInfo.AtIndexGetter != null)
            {
                // The argument o is one selected object. The getter gives that object's list, and
                // the type info reads the element at Index from it.
                return typeInfo.AtIndexGetter(listDesc.Getter(o), Index);
            }
            // The enumeration walks from the start on each read, so reaching index 4 steps past
            // elements 0 to 3 first. A list that does not implement IEnumerable makes this cast
            // throw.
            return ((System.Collections.IEnumerable)listDesc.Getter(o)).Cast<object>().ElementAtOrDefault(Index);
        }
        public override IEnumerable<IItemDescriptor> CreateChildItemDescriptors(IEnumerable<object> values)
        {
            // The child descriptors come from the base class for the item's values, and are then
            // grouped under one category with no value column.
            var childDescriptors = base.CreateChildItemDescriptors(values);
            var itemsCategory = new ObjectCategoryDescriptor
            {
                Children = childDescriptors,
                StyleKey = "NoValuePropDescriptor"
            };
            // The same item category is yielded both wrapped for favourites and on its own.
            var categoryDescriptor = new FavouriteCategoryWrapperDescriptor(itemsCategory);
            yield return categoryDescriptor;
            yield return itemsCategory;
        }

        protected override CustomPropertyFormatInfo GetCustomFormat(System.Type type)
        {
            return null;
        }

        protected override System.Func<object, object, object> GetCustomCtor(string key)
        {
            throw new System.NotImplementedException();
        }

        protected override object InitObjectProperty(object obj)
        {
            throw new System.NotImplementedException();

        }

        protected override string DisplayMode
        {
            get
            {
                return listDesc.DisplayMode;
            }
        }
        public override string Name
        {
            get
            {
                // The name is computed on each get from the current objects, which is why
                // RaiseInvalidateValue re-raises Name.
                return listDesc.ItemDisplayName(SubObjectAdapter.Objects, Index);
            }
        }

        protected override System.Type DefaultValueType
        {
            get
            {
                // New or default values for this item use the list's declared item type, not the
                // runtime type of the current element.
                return listDesc.ItemType;
            }
        }
        public virtual ICommand InsertBeforeItemCommand
        {
            get
            {
                // Without a command manager, each item command falls back to the shared empty
                // command instead of returning null.
                return CommandManager == null ? EmptyCommand.Instance : CommandManager.GetListItemInsertBeforeCommand(this);
            }
        }
        public virtual ICommand InsertAfterItemCommand
        {
            get
            {
                return CommandManager == null ? EmptyCommand.Instance : CommandManager.GetListItemInsertAfterCommand(this);
            }
        }
        public virtual ICommand MoveItemUpCommand
        {
            get
            {
                return CommandManager == null ? EmptyCommand.Instance : CommandManager.GetListItemMoveUpCommand(this);
            }
        }
        public virtual ICommand MoveItemDownCommand
        {
            get
            {
                return CommandManager == null ? EmptyCommand.Instance : CommandManager.GetListItemMoveDownCommand(this);
            }
        }
        public virtual ICommand DeleteItemCommand
        {
            get
            {
                return CommandManager == null ? EmptyCommand.Instance : CommandManager.GetListItemDeleteCommand(this);
            }
        }

        public override object StyleKey
        {
            get { return listDesc.ItemStyleKey; }
        }
        public override object TemplateKey
        {
            get { return listDesc.ItemTemplateKey; }
        }

        protected override void RaiseInvalidateValue()
        {
            // Name is raised before the base invalidation, so bindings pick up the new index-based
            // name along with the value refresh.
            RaisePropertyChanged(new PropertyChangedEventArgs("Name"));
            base.RaiseInvalidateValue();
        }
    }
}
