using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses;

namespace Obrivan.Controls.PropertyGrid.DepObjectAdapter
{
    /// <summary>
    /// Descriptor of a dynamic property list that creates a DepPropertyListAdapter as its item adapter.
    /// </summary>
    public class DepPropertyListDescriptor : ObjectDynamicPropertyListDescriptor
    {

        #region Constructors
        public DepPropertyListDescriptor(IPropertyInfo info, string displayMode) : base(info, displayMode) { }
        #endregion

        #region Methods

        protected override ObjectItemAdapterBase CreateItemAdapter(ObjectAdapter objectAdapter)
        {
            // A new adapter is built on every call, tied to this descriptor and the given object
            // adapter; nothing is cached.
            return new DepPropertyListAdapter(objectAdapter, this);
        }

        #endregion

    }
}
