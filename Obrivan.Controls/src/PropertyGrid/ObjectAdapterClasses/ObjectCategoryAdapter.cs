/*
 * Groups property items under a category. The child adapters are built once, on the first read of
 * Children, from the descriptor's child descriptors, and each one shares this category's object
 * adapter. The category listens to each child's PropertyChanged event. It stays visible only while
 * at least one ObjectItemAdapterBase child is visible.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public class ObjectCategoryAdapter : ObjectItemAdapterBase
    {
        readonly ObjectCategoryDescriptor itemDescriptor;

        IEnumerable<IItemAdapter> children = null;

        public ObjectCategoryAdapter(
            ObjectAdapter objectAdapter,
            ObjectCategoryDescriptor itemDescriptor
            )
            : base(objectAdapter)
        {
            Descriptor = this.itemDescriptor = itemDescriptor;
            // The category counts as visible until Children is first read, even if every child
            // later turns out hidden.
            this.IsVisible = true;
        }

        public override IEnumerable<IItemAdapter> Children
        {
            get
            {
                // Null means the children are not built yet. They are built only once, so later
                // changes to the descriptor's children are not picked up.
                if (children == null)
                {
                    children = CreateChildren();
                    foreach (var child in children)
                        child.PropertyChanged += c_PropertyChanged;

                    // Children that are not ObjectItemAdapterBase are ignored. With no children,
                    // Any returns false and the category hides.
                    IsVisible = children.OfType<ObjectItemAdapterBase>().Any(c => c.IsVisible);
                }
                return children;
            }
        }

        protected virtual IEnumerable<IItemAdapter> CreateChildren()
        {
            // ToList builds the adapters once, so the enumeration that subscribes them and every
            // later read see the same instances.
            return itemDescriptor.Children.Select(id => id.GetItemAdapter(this.ObjectAdapter)).ToList();
        }

        void c_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Rather than trusting the sender's value, visibility is recomputed over all children.
            if (e.PropertyName == "IsVisible")
                IsVisible = children.OfType<ObjectItemAdapterBase>().Any(c => c.IsVisible);
        }

        public virtual bool IsExpanded
        {
            get
            {
                // This reads and writes the descriptor, so every adapter made from the same
                // descriptor shares one expansion state.
                return itemDescriptor.IsExpanded;
            }
            set
            {
                itemDescriptor.IsExpanded = value;

            }
        }
    }
}
