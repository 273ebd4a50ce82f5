using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    /// <summary>
    /// Sub class of ObjectPropertyDescriptor that serves as the base for descriptors
    /// of dynamic property lists, like the DepPropertyListDescriptor class.
    /// </summary>
    public class ObjectDynamicPropertyListDescriptor : ObjectPropertyDescriptor
    {
        #region Constructors

        /// <summary>        
        /// Initializes a new instance of an ObjectDynamicPropertyListDescriptor with the IPropertyInfo and current displayMode.
        /// </summary> 
        public ObjectDynamicPropertyListDescriptor(IPropertyInfo info, string displayMode)
            : base(info, displayMode)
        {

        }

        #endregion
    }

}
