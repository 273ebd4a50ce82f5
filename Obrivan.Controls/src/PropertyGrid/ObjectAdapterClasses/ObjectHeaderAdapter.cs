/*
 * Reports on the owning ObjectAdapter's current selection for a property grid header: whether it
 * holds no objects, exactly one or several, and which object stands for it.
 */
using System.Linq;
using System.Windows;
using Obrivan.Utils;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public class ObjectHeaderAdapter : ObjectCategoryAdapter
    {
        public ObjectHeaderAdapter(ObjectAdapter objectAdapter, ObjectCategoryDescriptor itemDescriptor) : base(objectAdapter, itemDescriptor)
        {
        }

        public bool IsEmptySelection
        {
            get { return !ObjectAdapter.Objects.Any(); }
        }

        public bool IsSingleSelection
        {
            // Each of these checks enumerates Objects again on every read, and Count() walks the
            // whole sequence.
            get { return ObjectAdapter.Objects.Count() == 1; }
        }

        public bool IsMultipleSelection
        {
            get { return ObjectAdapter.Objects.Count() > 1; }
        }

        public virtual object Value
        {
            // Gives the first selected object, even when several are selected, or the default when
            // the selection is empty.
            get { return ObjectAdapter.Objects.FirstOrDefault(); }
        }
    }
}
