/*
 * Descriptor for a header category with no children, named "#Header", whose adapter is an
 * ObjectHeaderAdapter built from this descriptor.
 */
namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public class ObjectHeaderDescriptor : ObjectCategoryDescriptor
    {
        #region Constructor

        public ObjectHeaderDescriptor()
        {
            Name = "#Header";
            Children = new IItemDescriptor[0] { };
        }
        #endregion

        protected override ObjectItemAdapterBase CreateItemAdapter(ObjectAdapter objectAdapter)
        {
            return new ObjectHeaderAdapter(objectAdapter, this);
        }
    }
}
