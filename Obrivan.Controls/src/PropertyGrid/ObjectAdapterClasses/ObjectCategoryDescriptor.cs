/*
 * Describes a property grid category node that holds child item descriptors and an expanded flag,
 * and builds a category adapter bound to itself.
 */
using System.Collections.Generic;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public class ObjectCategoryDescriptor : ObjectDescriptorBase
    {
        public ObjectCategoryDescriptor()
        {
            // The name starts as an empty string instead of being left unset.
            Name = "";
        }

        public IEnumerable<IItemDescriptor> Children { get; set; }
        public bool IsExpanded { get; set; }

        protected override ObjectItemAdapterBase CreateItemAdapter(ObjectAdapter objectAdapter)
        {
            return new ObjectCategoryAdapter(objectAdapter, this);
        }
    }
}
